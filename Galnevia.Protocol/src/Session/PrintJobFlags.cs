/*
 * One-byte print job flags; only None, 0, is defined.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum PrintJobFlags : byte
{
    None = 0b0000_0000
}
