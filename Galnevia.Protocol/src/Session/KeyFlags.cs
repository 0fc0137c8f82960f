/*
 * One-byte key flags that combine: an extended key that was released is Extended | Up, value 3.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum KeyFlags : byte
{
    None = 0b0000_0000,

    /// <summary>The key is an extended key, such as the right <c>Ctrl</c> or the <c>Enter</c> of the number pad.</summary>
    Extended = 0b0000_0001,

    /// <summary>The key was released.</summary>
    Up = 0b0000_0010
}
