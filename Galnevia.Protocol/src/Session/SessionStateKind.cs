/*
 * One-byte session states numbered 1 to 3, so the value 0 names no state.
 */
namespace Galnevia.Protocol.Session;

public enum SessionStateKind : byte
{
    Active = 1,
    Paused = 2,
    Ended = 3
}
