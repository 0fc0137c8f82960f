/*
 * Public results of ending a device occupant: ended, or one of several refusal reasons.
 */
namespace Galnevia.Host.Runtime.Devices;

public enum OccupantEnd
{
    Ended = 0,
    Gone = 1,
    AccessDenied = 2,
    NotAllowed = 3,
}
