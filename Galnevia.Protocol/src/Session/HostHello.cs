/*
 * Encodes and decodes the host's handshake reply: a type byte followed by three length-prefixed
 * blobs holding the host's ephemeral key, identity key and signature. The constructor runs the
 * HandshakeFormat checks on all three blobs, so an instance built locally and one read by TryRead
 * pass the same checks. TryRead accepts exactly one message with no bytes after it, and Write and
 * ToArray produce the same field order. BuildSignedTranscript hands the session data and this
 * message's ephemeral key to HandshakeFormat to build the bytes that the signature covers.
 */
using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>Host signed handshake response. Fields: type (1 byte = 4), host_x25519 (length-prefixed, 1-256), host_ed25519 (length-prefixed, 1-256), host_sig (length-prefixed, 1-256).</summary>
public sealed class HostHello
{
    /// <summary>
    /// Upper bound for each blob when reading; TryRead's lower bound of 1 rejects empty blobs.
    /// </summary>
    private const int MaxBlobBytes = 256;

    public HostHello(ReadOnlyMemory<byte> hostEphemeral, ReadOnlyMemory<byte> hostIdentity, ReadOnlyMemory<byte> signature)
    {
        HandshakeFormat.CheckKey(hostEphemeral.Span, nameof(hostEphemeral));
        HandshakeFormat.CheckKey(hostIdentity.Span, nameof(hostIdentity));
        HandshakeFormat.CheckSignature(signature.Span, nameof(signature));
        HostEphemeral = hostEphemeral;
        HostIdentity = hostIdentity;
        Signature = signature;
    }

    public ReadOnlyMemory<byte> HostEphemeral { get; }

    public ReadOnlyMemory<byte> HostIdentity { get; }

    public ReadOnlyMemory<byte> Signature { get; }

    /// <summary>
    /// Counts one type byte plus two bytes ahead of each blob; for example, 32-byte keys and a
    /// 64-byte signature give 3+32+2+32+2+64 = 135.
    /// </summary>
    public int EncodedSize => 3 + HostEphemeral.Length + 2 + HostIdentity.Length + 2 + Signature.Length;

    /// <summary>Builds the deterministic transcript the host signs.</summary>
    public byte[] BuildSignedTranscript(SessionId sessionId, ReadOnlySpan<byte> ticketHash, ReadOnlySpan<byte> clientEphemeral) =>
        HandshakeFormat.BuildHostTranscript(sessionId, ticketHash, clientEphemeral, HostEphemeral.Span);

    /// <summary>Tries to read a HostHello from the given data.</summary>
    public static bool TryRead(ReadOnlySpan<byte> data, [NotNullWhen(true)] out HostHello? message)
    {
        message = null;
        SpanReader reader = new(data);
        // A single byte after the signature makes the whole read fail, so one buffer holds exactly
        // one message.
        if (!reader.TryU8(out byte type) || type != HandshakeFormat.HostHelloType
            || !reader.TryBlob(1, MaxBlobBytes, out ReadOnlySpan<byte> hostEphemeral)
            || !reader.TryBlob(1, MaxBlobBytes, out ReadOnlySpan<byte> hostIdentity)
            || !reader.TryBlob(1, MaxBlobBytes, out ReadOnlySpan<byte> signature)
            || reader.Remaining != 0)
        {
            return false;
        }

        // The spans point into the caller's buffer, so they are copied before the message keeps
        // them.
        message = new HostHello(hostEphemeral.ToArray(), hostIdentity.ToArray(), signature.ToArray());
        return true;
    }

    /// <summary>Writes this HostHello to the destination buffer.</summary>
    public int Write(Span<byte> destination)
    {
        SpanWriter writer = new(destination);
        writer.U8(HandshakeFormat.HostHelloType);
        writer.Blob(HostEphemeral.Span);
        writer.Blob(HostIdentity.Span);
        writer.Blob(Signature.Span);
        return writer.Position;
    }

    /// <summary>Returns a copy of all encoded bytes.</summary>
    public byte[] ToArray()
    {
        byte[] destination = new byte[EncodedSize];
        Write(destination);
        return destination;
    }
}
