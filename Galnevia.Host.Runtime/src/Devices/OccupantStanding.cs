/*
 * Reports whether an occupant still holds a device, is gone, or is unknown.
 */
namespace Galnevia.Host.Runtime.Devices;

public enum OccupantStanding
{
    Gone = 0,
    Occupying = 1,
    Unknown = 2,
}
