/*
 * One-byte repair flags; both bits set gives the value 3.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum RepairFlags : byte
{
    None = 0b0000_0000,

    Undecodable = 0b0000_0001,

    Damaged = 0b0000_0010
}
