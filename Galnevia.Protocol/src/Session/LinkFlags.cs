/*
 * One-byte link flags with no bit defined; None, 0, is the only named value.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum LinkFlags : byte
{
    None = 0b0000_0000,
}
