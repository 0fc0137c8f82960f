/*
 * One-byte button numbers that start with Left at 0, so the default value is Left.
 */
namespace Galnevia.Protocol.Session;

public enum PointerButton : byte
{
    Left = 0,
    Right = 1,
    Middle = 2,

    /// <summary>The first extra button.</summary>
    X1 = 3,

    /// <summary>The second extra button.</summary>
    X2 = 4,
}
