/*
 * Two one-byte flag bits: whether a device's occupant can be closed, and whether it can be ended.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum DeviceOccupantFlags : byte
{
    None = 0b0000_0000,
    CanClose = 0b0000_0001,
    CanEnd = 0b0000_0010,
}
