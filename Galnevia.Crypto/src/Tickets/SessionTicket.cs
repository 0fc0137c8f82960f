/*
 * Writes and reads a fixed 311-byte session ticket: version, session id, issue and start-by dates,
 * the client and agent keys, the agent id, the granted limits and a server signature. Issue fills
 * the fields in order through Take and PutBlob, signs the label plus the first 245 bytes, then
 * reparses. TryParse walks the same order with TryBlob and demands each blob's exact expected
 * length. A parsed ticket keeps its bytes and their SHA256, and gives other code in the assembly
 * the signed transcript and the signature.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Galnevia.Crypto.Tickets;

/// <summary>
/// A signed claim that says that someone was allowed to start a session on the agent: the key of
/// the client, the key of the agent, the agent id, the limits that were granted and the date until
/// which the claim holds.
/// </summary>
public sealed class SessionTicket
{
    /// <summary>The version of a ticket.</summary>
    public const byte Version = 1;

    /// <summary>The size of a session id and an agent id in bytes.</summary>
    private const int IdSize = 16;

    private const int BlobHeaderSize = ServerSignedBlock.BlobHeaderSize;

    private static ReadOnlySpan<byte> SignatureLabel => "FV1-ticket"u8;

    /// <summary>
    /// 1 + 16 + 8 + 8 + (2 + 91) × 2 + (2 + 16) + 1 + 1 + 2 + 4 = 245, every byte before the
    /// signature blob.
    /// </summary>
    private const int SignedSize = 245;
    /// <summary>
    /// 245 + 2 + 64 = 311, so the signature occupies the final 64 bytes.
    /// </summary>
    private const int EncodedSize = SignedSize + BlobHeaderSize + 64;

    private readonly byte[] _bytes;
    /// <summary>
    /// The hash covers the whole ticket, signature included.
    /// </summary>
    private readonly byte[] _hash;

    private SessionTicket(byte[] bytes, ReadOnlyMemory<byte> sessionId, long issuedAt, long startBy,
        IdentityPublicKey clientIdentity, IdentityPublicKey hostIdentity, ReadOnlyMemory<byte> hostDeviceId,
        TicketLimits limits)
    {
        _bytes = bytes;
        // Computed once at construction over the same array the ticket keeps.
        _hash = SHA256.HashData(bytes);

        SessionId = sessionId;
        IssuedAt = issuedAt;
        StartBy = startBy;
        ClientIdentity = clientIdentity;
        HostIdentity = hostIdentity;
        HostDeviceId = hostDeviceId;
        Limits = limits;
    }

    /// <summary>The session id of the admission this ticket belongs to.</summary>
    public ReadOnlyMemory<byte> SessionId { get; }

    /// <summary>The date on which the server signed it, in seconds of the Unix epoch.</summary>
    public long IssuedAt { get; }

    /// <summary>The date until which the agent accepts it.</summary>
    public long StartBy { get; }

    /// <summary>The key of the client that asked.</summary>
    public IdentityPublicKey ClientIdentity { get; }

    /// <summary>The key of the agent that may control the session.</summary>
    public IdentityPublicKey HostIdentity { get; }

    /// <summary>The agent id to which the ticket was issued.</summary>
    public ReadOnlyMemory<byte> HostDeviceId { get; }

    /// <summary>The limits of this session.</summary>
    public TicketLimits Limits { get; }

    /// <summary>The ticket as the server sends it to the client, fixed.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes;

    /// <summary>The SHA256 of the ticket.</summary>
    public ReadOnlyMemory<byte> Hash => _hash;

    /// <summary>The signature of the server in the ticket, the last 64 bytes.</summary>
    internal ReadOnlySpan<byte> Signature => _bytes.AsSpan(SignedSize + BlobHeaderSize);

    /// <summary>Reads a ticket someone received. Needs 311 bytes.</summary>
    public static SessionTicket Parse(ReadOnlySpan<byte> bytes)
    {
        return TryParse(bytes, out var ticket) ? ticket : throw new FormatException("Not a session ticket.");
    }

    /// <summary>Reads a ticket, false when it is not one of this version.</summary>
    public static bool TryParse(ReadOnlySpan<byte> bytes, [NotNullWhen(true)] out SessionTicket? ticket)
    {
        ticket = null;

        if (bytes.Length != EncodedSize || bytes[0] != Version)
        {
            return false;
        }

        // A private copy, so SessionId, HostDeviceId and the key slices point at bytes no caller
        // can change.
        var fixedBytes = bytes.ToArray();
        var position = 1;

        ReadOnlyMemory<byte> sessionId = fixedBytes.AsMemory(position, IdSize);
        position += IdSize;

        // Dates are read as unsigned and refused above long.MaxValue, so the casts to long stay
        // non-negative.
        var issuedAt = BinaryPrimitives.ReadUInt64LittleEndian(fixedBytes.AsSpan(position));
        position += sizeof(ulong);

        var startBy = BinaryPrimitives.ReadUInt64LittleEndian(fixedBytes.AsSpan(position));
        position += sizeof(ulong);

        // Conditions run left to right and each TryBlob advances the position only on success; a
        // blob header other than 91, 91 or 16, or a key that TryFromSpki rejects, refuses the
        // ticket.
        if (issuedAt > long.MaxValue || startBy > long.MaxValue ||
            !TryBlob(fixedBytes, ref position, 91, out var clientBytes) ||
            !IdentityPublicKey.TryFromSpki(clientBytes.Span, out var clientIdentity) ||
            !TryBlob(fixedBytes, ref position, 91, out var hostBytes) ||
            !IdentityPublicKey.TryFromSpki(hostBytes.Span, out var hostIdentity) ||
            !TryBlob(fixedBytes, ref position, IdSize, out var hostDeviceId))
        {
            return false;
        }

        // The limits sit at fixed positions 237 to 244, right after the agent id blob.
        var plan = fixedBytes[position++];
        var maxMonitors = fixedBytes[position++];
        var maxFps = BinaryPrimitives.ReadUInt16LittleEndian(fixedBytes.AsSpan(position));
        position += sizeof(ushort);
        var grants = (TicketGrants)BinaryPrimitives.ReadUInt32LittleEndian(fixedBytes.AsSpan(position));
        position += sizeof(uint);

        // The signature blob's header must be 64, after which the position ends at 311, the whole
        // ticket.
        if (!TryBlob(fixedBytes, ref position, 64, out _))
        {
            return false;
        }

        var limits = new TicketLimits(plan, maxMonitors, maxFps, grants);

        ticket = new SessionTicket(fixedBytes, sessionId, (long)issuedAt, (long)startBy, clientIdentity,
            hostIdentity, hostDeviceId, limits);
        return true;
    }

    /// <summary>The text the signature is over: the signature label followed by the signed part of the ticket.</summary>
    internal byte[] BuildSignedTranscript()
    {
        // Uses the same builder as Issue, so the transcript matches what was signed.
        return BuildSignedTranscript(_bytes.AsSpan(0, SignedSize));
    }

    /// <summary>Writes and signs a ticket.</summary>
    internal static SessionTicket Issue(IdentityKey signer, ReadOnlySpan<byte> sessionId, long issuedAt,
        long startBy, IdentityPublicKey clientIdentity, IdentityPublicKey hostIdentity,
        ReadOnlySpan<byte> hostDeviceId, TicketLimits limits)
    {
        // Both ids must be 16 bytes before anything is written.
        CheckId(sessionId, nameof(sessionId));
        CheckId(hostDeviceId, nameof(hostDeviceId));

        var bytes = new byte[EncodedSize];
        var rest = bytes.AsSpan();

        Take(ref rest, 1)[0] = Version;
        sessionId.CopyTo(Take(ref rest, IdSize));
        // The checked casts throw OverflowException for a negative date, so only non-negative
        // dates are written.
        BinaryPrimitives.WriteUInt64LittleEndian(Take(ref rest, sizeof(ulong)), checked((ulong)issuedAt));
        BinaryPrimitives.WriteUInt64LittleEndian(Take(ref rest, sizeof(ulong)), checked((ulong)startBy));
        PutBlob(ref rest, clientIdentity.Spki.Span);
        PutBlob(ref rest, hostIdentity.Spki.Span);
        PutBlob(ref rest, hostDeviceId);

        var plan = Take(ref rest, 1);
        plan[0] = limits.Plan;

        var maxMonitors = Take(ref rest, 1);
        maxMonitors[0] = limits.MaxMonitors;

        BinaryPrimitives.WriteUInt16LittleEndian(Take(ref rest, sizeof(ushort)), limits.MaxFps);
        BinaryPrimitives.WriteUInt32LittleEndian(Take(ref rest, sizeof(uint)), (uint)limits.Grants);

        // Signed only after every field is written; the blob header gets the signature's length,
        // and Parse accepts only 64.
        PutBlob(ref rest, signer.Sign(BuildSignedTranscript(bytes.AsSpan(0, SignedSize))));

        // Reparsing builds the returned ticket along the same path as a received one.
        return Parse(bytes);
    }

    private static byte[] BuildSignedTranscript(ReadOnlySpan<byte> signedBytes)
    {
        // Same layout as ServerSignedBlock.Transcript: the label followed by the signed bytes.
        var signature = SignatureLabel;
        var transcript = new byte[signature.Length + signedBytes.Length];

        signature.CopyTo(transcript);
        signedBytes.CopyTo(transcript.AsSpan(signature.Length));

        return transcript;
    }

    private static void CheckId(ReadOnlySpan<byte> id, string name)
    {
        if (id.Length != IdSize)
        {
            throw new ArgumentException($"An id in a ticket is {IdSize} bytes long.", name);
        }
    }

    /// <summary>
    /// Hands out the next count bytes and advances rest; slicing past the end throws.
    /// </summary>
    private static Span<byte> Take(ref Span<byte> rest, int count)
    {
        var part = rest[..count];
        rest = rest[count..];
        return part;
    }

    private static void PutBlob(ref Span<byte> rest, ReadOnlySpan<byte> value)
    {
        // The checked ushort cast throws OverflowException for a value longer than 65535 bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(Take(ref rest, BlobHeaderSize), checked((ushort)value.Length));
        value.CopyTo(Take(ref rest, value.Length));
    }

    private static bool TryBlob(byte[] bytes, ref int position, int length, out ReadOnlyMemory<byte> value)
    {
        value = default;

        // Only a header exactly equal to the expected length is accepted; the content is sliced
        // from the copied array, so the memory stays valid.
        if (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(position)) != length)
        {
            return false;
        }

        value = bytes.AsMemory(position + BlobHeaderSize, length);
        position += BlobHeaderSize + length;
        return true;
    }
}

/// <summary>
/// The limits that were granted to one session in a ticket.
/// </summary>
/// <param name="Plan">The edition given; the full edition is 1.</param>
/// <param name="MaxMonitors">The most monitors a client may choose together, 0 is all of them.</param>
/// <param name="MaxFps">The FPS cap, 0 is no cap.</param>
public sealed record TicketLimits(byte Plan, byte MaxMonitors, ushort MaxFps, TicketGrants Grants)
{
    /// <summary>The limits of the full edition: every grant on, no cap.</summary>
    public static TicketLimits Full { get; } = new(1, 0, 0,
        TicketGrants.Clipboard | TicketGrants.Audio | TicketGrants.Microphone | TicketGrants.Camera |
        TicketGrants.Printers | TicketGrants.Tunnels | TicketGrants.WindowsSignIn | TicketGrants.AccountKeys);
}
