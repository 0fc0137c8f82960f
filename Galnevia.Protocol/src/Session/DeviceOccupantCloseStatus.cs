/*
 * One-byte result of closing an occupant, from Closed at 0 to Gone at 4.
 */
namespace Galnevia.Protocol.Session;

public enum DeviceOccupantCloseStatus : byte
{
    Closed = 0,
    StillRunning = 1,
    Refused = 2,
    Failed = 3,
    Gone = 4,
}
