/*
 * Notifies that one stream has stalled, with a seconds count, a cause and text.
 */
namespace Galnevia.Protocol.Session;

public sealed record StreamStalledMessage(
    byte StreamId,
    ushort Seconds,
    StreamStallCause Cause,
    string Text
) : SessionMessage(SessionMessageType.StreamStalled)
{
    public const int MaxTextBytes = 256;

    public override StreamStalledMessage Copy() => this with { };
}
