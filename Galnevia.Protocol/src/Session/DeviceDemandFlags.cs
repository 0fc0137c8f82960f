/*
 * One-byte flags of a device demand; bit 0 marks the device as wanted.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum DeviceDemandFlags : byte
{
    None = 0b0000_0000,
    Wanted = 0b0000_0001,
}
