using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Answer to a ping (session.md §7.2, messages.md section 4.6.2). The receiving
/// end computes the host's clock skew as <c>ReceiverNowMicros − EchoSentAtMicros − measured
/// one-way latency</c>; it is informational only and never timestamps shared state
/// (design.md §8.6).
/// </summary>
public sealed record PongMessage(ulong EchoSentAtMicros, ulong ReceiverNowMicros)
    : SessionMessage(SessionMessageType.Pong)
{
    public override PongMessage Copy() => this with { };
}

/// <summary>
/// Orderly session end (session.md §7.3, messages.md section 4.6.3), sent by the client on the
/// Control stream. Not itself an error.
/// </summary>
public sealed record ByeMessage(EndReason Reason, string? Text) : SessionMessage(SessionMessageType.Bye)
{
    public override ByeMessage Copy() => this with { };
}
