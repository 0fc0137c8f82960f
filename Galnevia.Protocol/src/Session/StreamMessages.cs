/*
 * Records for starting a link and for opening, confirming and closing tunnels. The link messages
 * and the close message keep the member-wise equality that records generate. The two tunnel
 * messages that carry a byte payload replace it so that Parameters is compared and hashed by
 * content rather than by which buffer it sits in.
 */
namespace Galnevia.Protocol.Session;

public sealed record StartLinkMessage(LinkFlags Flags) : SessionMessage(SessionMessageType.StartLink)
{
    public override StartLinkMessage Copy() => this with { };
}

public sealed record LinkStartedMessage(LinkFeatures Features) : SessionMessage(SessionMessageType.LinkStarted)
{
    public override LinkStartedMessage Copy() => this with { };
}

public sealed record TunnelOpenMessage(
    ushort TunnelId,
    TunnelKind Kind,
    string Host,
    ushort Port,
    ReadOnlyMemory<byte> Parameters) : SessionMessage(SessionMessageType.TunnelOpen)
{
    /// <summary>
    /// Host is compared with ordinal, case-sensitive string equality, so two hosts that differ only
    /// in letter case make unequal messages.
    /// </summary>
    public bool Equals(TunnelOpenMessage? other)
    {
        return other is not null
            && TunnelId == other.TunnelId
            && Kind == other.Kind
            && Host == other.Host
            && Port == other.Port
            && Parameters.Span.SequenceEqual(other.Parameters.Span);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(TunnelId);
        hash.Add(Kind);
        hash.Add(Host);
        hash.Add(Port);
        // AddBytes mixes in every payload byte, matching SequenceEqual in Equals, and an empty
        // payload contributes no bytes.
        hash.AddBytes(Parameters.Span);
        return hash.ToHashCode();
    }

    public override TunnelOpenMessage Copy() => this with { };
}

public sealed record TunnelOpenedMessage(
    ushort TunnelId,
    TunnelOpenStatus Status,
    string Text,
    ReadOnlyMemory<byte> Parameters = default) : SessionMessage(SessionMessageType.TunnelOpened)
{
    /// <summary>
    /// Follows the same content-based rule as TunnelOpenMessage over the fields of this reply, and
    /// Text is compared ordinally.
    /// </summary>
    public bool Equals(TunnelOpenedMessage? other)
    {
        return other is not null
            && TunnelId == other.TunnelId
            && Status == other.Status
            && Text == other.Text
            && Parameters.Span.SequenceEqual(other.Parameters.Span);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(TunnelId);
        hash.Add(Status);
        hash.Add(Text);
        hash.AddBytes(Parameters.Span);
        return hash.ToHashCode();
    }

    public override TunnelOpenedMessage Copy() => this with { };
}

public sealed record TunnelCloseMessage(
    ushort TunnelId,
    TunnelCloseReason Reason,
    string Text) : SessionMessage(SessionMessageType.TunnelClose)
{
    public override TunnelCloseMessage Copy() => this with { };
}
