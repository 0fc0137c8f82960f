/*
 * Defines the device redirection offer and answer messages, both keyed by a RedirectId, with
 * equality overridden so the Parameters bytes compare by content.
 */
namespace Galnevia.Protocol.Session;

public sealed record DeviceOfferMessage(
    byte RedirectId, DeviceKind Kind, DeviceOfferFlags Flags, string Name, ReadOnlyMemory<byte> Parameters)
    : SessionMessage(SessionMessageType.DeviceOffer)
{
    /// <summary>
    /// Default record equality compares ReadOnlyMemory by buffer and range, so identical bytes in
    /// separate buffers would differ; SequenceEqual compares the bytes themselves.
    /// </summary>
    public bool Equals(DeviceOfferMessage? other) =>
        other is not null
        && RedirectId == other.RedirectId && Kind == other.Kind && Flags == other.Flags && Name == other.Name
        && Parameters.Span.SequenceEqual(other.Parameters.Span);

    /// <summary>
    /// Hashes the parameter bytes with AddBytes so messages equal under Equals always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RedirectId);
        hash.Add(Kind);
        hash.Add(Flags);
        hash.Add(Name);
        hash.AddBytes(Parameters.Span);
        return hash.ToHashCode();
    }

    public override DeviceOfferMessage Copy() => this with { };
}

public sealed record DeviceAnswerMessage(
    byte RedirectId, DeviceAnswerStatus Status, string Text, ReadOnlyMemory<byte> Parameters)
    : SessionMessage(SessionMessageType.DeviceAnswer)
{
    /// <summary>
    /// Uses the same content-based byte comparison as the offer message.
    /// </summary>
    public bool Equals(DeviceAnswerMessage? other) =>
        other is not null
        && RedirectId == other.RedirectId && Status == other.Status && Text == other.Text
        && Parameters.Span.SequenceEqual(other.Parameters.Span);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RedirectId);
        hash.Add(Status);
        hash.Add(Text);
        hash.AddBytes(Parameters.Span);
        return hash.ToHashCode();
    }

    public override DeviceAnswerMessage Copy() => this with { };
}
