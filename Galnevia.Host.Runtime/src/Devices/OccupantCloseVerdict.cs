/*
 * Internal verdicts on closing a device occupant: allowed, or refused for a reason.
 */
namespace Galnevia.Host.Runtime.Devices;

internal enum OccupantCloseVerdict
{
    Allowed = 0,
    Busy = 1,
    TooSoon = 2,
    TooMany = 3,
}
