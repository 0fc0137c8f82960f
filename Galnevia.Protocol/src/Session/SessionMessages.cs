/*
 * Defines the remaining session messages: state changes, host moves with a reconnect token,
 * keyframe requests and pings. Only SessionMovedMessage overrides equality, so tokens held in
 * different buffers but with equal bytes compare and hash alike.
 */
using System;

namespace Galnevia.Protocol.Session;

/// <summary>host → viewer: the session changed state, with a reason and a text.</summary>
public sealed record SessionStateMessage(SessionStateKind State, EndReason Reason, string Text)
    : SessionMessage(SessionMessageType.SessionState)
{
    public override SessionStateMessage Copy() => this with { };
}

/// <summary>Host → viewer: this Host ID is being served elsewhere; reconnect shortly.</summary>
public sealed record SessionMovedMessage(ReadOnlyMemory<byte> Token, byte WaitSeconds)
    : SessionMessage(SessionMessageType.SessionMoved)
{
    /// <summary>Upper bound on the token's length, in bytes.</summary>
    public const int MaxTokenBytes = 32;

    /// <summary>Structural equality over the token <i>contents</i> — see <see cref="PointerShapeMessage.Equals"/>.</summary>
    public bool Equals(SessionMovedMessage? other)
        => other is not null && WaitSeconds == other.WaitSeconds
            && Token.Span.SequenceEqual(other.Token.Span);

    /// <summary>
    /// Hashes exactly the fields that Equals compares, reading the token by content. Two messages
    /// whose tokens hold equal bytes in separate arrays therefore get the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(WaitSeconds);
        hash.AddBytes(Token.Span);
        return hash.ToHashCode();
    }

    public override SessionMovedMessage Copy() => this with { };
}

/// <summary>viewer → host: ask one monitor for a fresh image.</summary>
public sealed record RequestKeyframeMessage(byte StreamId)
    : SessionMessage(SessionMessageType.RequestKeyframe)
{
    public override RequestKeyframeMessage Copy() => this with { };
}

/// <summary>viewer ↔ host: liveness, stamped with the send time in microseconds.</summary>
public sealed record PingMessage(ulong SentAtMicros) : SessionMessage(SessionMessageType.Ping)
{
    public override PingMessage Copy() => this with { };
}
