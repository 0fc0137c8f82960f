/*
 * One-byte lock-key state; NumLock and CapsLock both on gives 3.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum LockKeys : byte
{
    None = 0b0000_0000,
    NumLock = 0b0000_0001,
    CapsLock = 0b0000_0010,
    ScrollLock = 0b0000_0100
}
