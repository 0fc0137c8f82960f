/*
 * Defines the SSH key list reply, whose equality and hash use the bytes of Entries rather than the
 * buffer's identity.
 */
namespace Galnevia.Protocol.Session;

// SshKeyListResult (0x47) carries the status, a human-readable note and the
// public-key entries, at most MaxEntriesBytes.
public sealed record SshKeyListResultMessage(
    SshKeysStatus Status,
    string Text,
    ReadOnlyMemory<byte> Entries) : SessionMessage(SessionMessageType.SshKeyListResult)
{
    /// <summary>
    /// At most 4 * 1024 = 4096 bytes of entries.
    /// </summary>
    public const int MaxEntriesBytes = 4 * 1024;

    public bool Equals(SshKeyListResultMessage? other) =>
        other is not null
        && Status == other.Status
        && Text == other.Text
        && Entries.Span.SequenceEqual(other.Entries.Span);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Status);
        hash.Add(Text);
        // Hashes Entries by content so it matches the SequenceEqual check in Equals.
        hash.AddBytes(Entries.Span);
        return hash.ToHashCode();
    }

    public override SshKeyListResultMessage Copy() => this with { };
}
