/*
 * Holds a client-hello, checks its field lengths on construction, and converts it to and from its
 * wire form. The wire form is a type byte, the session id block and the 32-byte ticket hash, then
 * the ephemeral key, identity key and signature as length-prefixed blobs. TryRead parses through
 * the same constructor, Write and ToArray emit the bytes, and BuildSignedTranscript gives the
 * bytes the signature covers.
 */
using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The first message of the handshake, sent by the client.
/// </summary>
public sealed class ClientHello
{
	public ClientHello(SessionId sessionId, ReadOnlyMemory<byte> ticketHash,
		ReadOnlyMemory<byte> clientEphemeral, ReadOnlyMemory<byte> clientIdentity,
		ReadOnlyMemory<byte> signature)
	{
		// Lengths are checked before anything is stored, so a ClientHello never holds a hash other
		// than 32 bytes or an empty or over-long key or signature; the memory is kept as given,
		// sharing the caller's buffers.
		HandshakeFormat.CheckTicketHash(ticketHash.Span, nameof(ticketHash));
		HandshakeFormat.CheckKey(clientEphemeral.Span, nameof(clientEphemeral));
		HandshakeFormat.CheckKey(clientIdentity.Span, nameof(clientIdentity));
		HandshakeFormat.CheckSignature(signature.Span, nameof(signature));

		SessionId = sessionId;
		TicketHash = ticketHash;
		ClientEphemeral = clientEphemeral;
		ClientIdentity = clientIdentity;
		Signature = signature;
	}

	public SessionId SessionId { get; }

	/// <summary>The hash of the ticket the client presents.</summary>
	public ReadOnlyMemory<byte> TicketHash { get; }

	/// <summary>The client's ephemeral public key.</summary>
	public ReadOnlyMemory<byte> ClientEphemeral { get; }

	/// <summary>The client's identity public key.</summary>
	public ReadOnlyMemory<byte> ClientIdentity { get; }

	/// <summary>The client's signature over <see cref="BuildSignedTranscript"/>.</summary>
	public ReadOnlyMemory<byte> Signature { get; }

	/// <summary>
	/// Example: 32-byte keys and a 64-byte signature give 1 + Block16.Size + 32 + 34 + 34 + 66
	/// bytes, with two bytes ahead of each blob, as Write emits them.
	/// </summary>
	public int EncodedSize => 1 + Block16.Size + 32 + 2 + ClientEphemeral.Length
		+ 2 + ClientIdentity.Length + 2 + Signature.Length;

	/// <summary>The bytes the client signs.</summary>
	public byte[] BuildSignedTranscript() =>
		HandshakeFormat.BuildClientTranscript(SessionId, TicketHash.Span, ClientEphemeral.Span);

	/// <summary>Reads one, returning <see langword="false"/> for anything that is not one to the byte.</summary>
	public static bool TryRead(ReadOnlySpan<byte> data, [NotNullWhen(true)] out ClientHello? message)
	{
		message = null;
		SpanReader reader = new(data);
		// Every field must be present and within the constructor's limits, and no bytes may trail,
		// so the constructor call below cannot throw for input that passes.
		if (!reader.TryU8(out byte type) || type != HandshakeFormat.ClientHelloType ||
			!reader.TryBlock16(out Block16 id) ||
			!reader.TryBytes(HandshakeFormat.TicketHashSize, out ReadOnlySpan<byte> hash) ||
			!reader.TryBlob(1, HandshakeFormat.MaxKeyLength, out ReadOnlySpan<byte> clientKey) ||
			!reader.TryBlob(1, HandshakeFormat.MaxKeyLength, out ReadOnlySpan<byte> identity) ||
			!reader.TryBlob(1, HandshakeFormat.MaxSignatureLength, out ReadOnlySpan<byte> signature) ||
			reader.Remaining != 0)
			return false;

		// ToArray copies each span, so the message does not refer to the caller's buffer.
		message = new ClientHello(new SessionId(id), hash.ToArray(), clientKey.ToArray(),
			identity.ToArray(), signature.ToArray());
		return true;
	}

	/// <summary>Writes the wire form into <paramref name="destination"/> and gives the advance.</summary>
	public int Write(Span<byte> destination)
	{
		SpanWriter writer = new(destination);
		writer.U8(HandshakeFormat.ClientHelloType);
		writer.Block16(SessionId.Value);
		writer.Bytes(TicketHash.Span);
		writer.Blob(ClientEphemeral.Span);
		writer.Blob(ClientIdentity.Span);
		writer.Blob(Signature.Span);
		return writer.Position;
	}

	/// <summary>Returns the wire form in a new, exactly sized array.</summary>
	public byte[] ToArray()
	{
		// EncodedSize is exact, so Write fills the array with no spare bytes.
		byte[] result = new byte[EncodedSize];
		Write(result);
		return result;
	}
}
