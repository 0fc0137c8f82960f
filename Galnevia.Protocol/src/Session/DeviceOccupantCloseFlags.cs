/*
 * One-byte flags for closing a device's occupant; only bit 0, Force, is defined.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum DeviceOccupantCloseFlags : byte
{
    None = 0b0000_0000,
    Force = 0b0000_0001,
}
