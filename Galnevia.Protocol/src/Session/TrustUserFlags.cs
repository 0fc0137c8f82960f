/*
 * Four one-byte user flags in bits 0 to 3; all four set gives 0x0F.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum TrustUserFlags : byte
{
    None = 0b0000_0000,
    Administrator = 0b0000_0001,
    AdminsAllowed = 0b0000_0010,
    PlainName = 0b0000_0100,
    TrustOn = 0b0000_1000,
}
