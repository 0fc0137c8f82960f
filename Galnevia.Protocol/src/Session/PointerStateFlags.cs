/*
 * One-byte pointer flags; a clear Shown bit, value 0, means the pointer is not shown.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum PointerStateFlags : byte
{
    None = 0b0000_0000,

    /// <summary>The pointer is shown.</summary>
    Shown = 0b0000_0001,
}
