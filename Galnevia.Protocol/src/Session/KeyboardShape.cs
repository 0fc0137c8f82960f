/*
 * One-byte physical keyboard shape; Unknown, 0, is what an unset field reads as.
 */
namespace Galnevia.Protocol.Session;

public enum KeyboardShape : byte
{
    Unknown = 0,

    /// <summary>The American layout.</summary>
    Ansi = 1,

    /// <summary>The European layout.</summary>
    Iso = 2,

    /// <summary>The Japanese layout.</summary>
    Jis = 3,
}
