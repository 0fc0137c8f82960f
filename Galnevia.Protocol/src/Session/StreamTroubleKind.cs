/*
 * One-byte trouble kinds, 1 and 2; the value 0 names no kind.
 */
namespace Galnevia.Protocol.Session;

/// <summary>The kind of a <see cref="SessionMessageType.StreamTrouble"/>.</summary>
public enum StreamTroubleKind : byte
{
    DecoderBehind = 1,

    Stalled = 2,
}
