/*
 * Defines the trust-management requests and replies, each record passing its message type to the
 * SessionMessage base. The two reply records with byte payloads override equality and hashing so
 * that their Entries are compared by content.
 */
namespace Galnevia.Protocol.Session;

// TrustList (0x48): asks for the trust entries; Flags selects which view
// the reply carries.
public sealed record TrustListMessage(byte Flags) : SessionMessage(SessionMessageType.TrustList)
{
    public override TrustListMessage Copy() => this with { };
}

// TrustListResult (0x49): the trust policy as seen by the requester. Entries
// carries the encoded entry blob, at most MaxEntriesBytes; the user flags
// describe the requesting Windows user.
public sealed record TrustListResultMessage(
    TrustStatus Status,
    string Text,
    string WindowsUser,
    TrustUserFlags UserFlags,
    ReadOnlyMemory<byte> Entries) : SessionMessage(SessionMessageType.TrustListResult)
{
    /// <summary>
    /// Upper bound on the Entries blob, 16 * 1024 = 16384 bytes.
    /// </summary>
    public const int MaxEntriesBytes = 16 * 1024;

    /// <summary>
    /// SequenceEqual compares Entries byte by byte, so two messages whose buffers differ but hold
    /// the same bytes are equal; ReadOnlyMemory's own equality would compare the underlying array,
    /// offset and length instead.
    /// </summary>
    public bool Equals(TrustListResultMessage? other) =>
        other is not null
        && Status == other.Status
        && Text == other.Text
        && WindowsUser == other.WindowsUser
        && UserFlags == other.UserFlags
        && Entries.Span.SequenceEqual(other.Entries.Span);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Status);
        hash.Add(Text);
        hash.Add(WindowsUser);
        hash.Add(UserFlags);
        // AddBytes hashes the payload content, keeping the hash consistent with Equals for equal
        // bytes held in different buffers.
        hash.AddBytes(Entries.Span);
        return hash.ToHashCode();
    }

    public override TrustListResultMessage Copy() => this with { };
}

// TrustAdd (0x4A): adds one client key for an account under a Windows user
// in the given scope.
public sealed record TrustAddMessage(string AccountKey, string WindowsUser, TrustScope Scope, string ClientKey)
    : SessionMessage(SessionMessageType.TrustAdd)
{
    /// <summary>
    /// Returns only the type name, replacing the record's generated text that would list
    /// AccountKey, WindowsUser and ClientKey.
    /// </summary>
    public override string ToString() => "TrustAddMessage";

    public override TrustAddMessage Copy() => this with { };
}

// TrustRemove (0x4B): removes a client key from an account in the given
// scope.
public sealed record TrustRemoveMessage(string AccountKey, TrustScope Scope, string? ClientKey) : SessionMessage(SessionMessageType.TrustRemove)
{
    /// <summary>
    /// Likewise prints no field values, including the nullable ClientKey.
    /// </summary>
    public override string ToString() => "TrustRemoveMessage";

    public override TrustRemoveMessage Copy() => this with { };
}

// TrustResult (0x4C): the outcome of TrustAdd / TrustRemove, with the
// affected account and the resulting counts.
public sealed record TrustResultMessage(TrustStatus Status, string Text, string Account, ushort Closed, ushort Keys) : SessionMessage(SessionMessageType.TrustResult)
{
    public override TrustResultMessage Copy() => this with { };
}
