/*
 * One-byte layout flags; only bit 0, Select, is defined.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum KeyboardLayoutFlags : byte
{
    None = 0b0000_0000,
    Select = 0b0000_0001
}
