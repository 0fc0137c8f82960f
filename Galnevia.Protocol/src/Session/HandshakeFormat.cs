/*
 * Holds the handshake's type bytes and size limits, the length checks the message classes share,
 * and the builders of the two signed transcripts. Each transcript is a label, the session id
 * block, the ticket hash and length-prefixed ephemeral keys. The labels differ, so no client
 * transcript equals a host transcript.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The bytes the handshake's two signatures are made over.
/// </summary>
public static class HandshakeFormat
{
	/// <summary>Identifies a client-hello.</summary>
	public const byte ClientHelloType = 3;

	/// <summary>Identifies a host-hello.</summary>
	public const byte HostHelloType = 4;

	/// <summary>The length of a ticket hash.</summary>
	public const int TicketHashSize = 32;

	/// <summary>The longest a public key may be.</summary>
	public const int MaxKeyLength = 256;

	/// <summary>The longest a signature may be.</summary>
	public const int MaxSignatureLength = 256;

	/// <summary>The biggest a client-hello can be, for a caller that has to spend before anything arrives.</summary>
	public const int MaxClientHelloSize = 1 + Block16.Size + TicketHashSize
		+ 2 * (2 + MaxKeyLength) + 2 + MaxSignatureLength;

	/// <summary>The biggest a host-hello can be, for a caller that has to spend before anything arrives.</summary>
	public const int MaxHostHelloSize = 775;

	/// <summary>
	/// Each label opens its side's transcript; as u8 literals they allocate nothing when read.
	/// </summary>
	public static ReadOnlySpan<byte> ClientLabel => "FV2-client"u8;
	public static ReadOnlySpan<byte> HostLabel => "FV2-host"u8;

	/// <summary>The bytes the client's identity signature is made over.</summary>
	public static byte[] BuildClientTranscript(SessionId sessionId, ReadOnlySpan<byte> ticketHash,
		ReadOnlySpan<byte> clientEphemeral)
	{
		// These are the same checks as in the ClientHello constructor, so direct callers meet the
		// same ArgumentException.
		CheckTicketHash(ticketHash, nameof(ticketHash));
		CheckKey(clientEphemeral, nameof(clientEphemeral));

		// Sized exactly: with a 32-byte ephemeral key the transcript is 10 + Block16.Size + 32 +
		// 34 bytes.
		byte[] result = new byte[ClientLabel.Length + Block16.Size + TicketHashSize
			+ 2 + clientEphemeral.Length];
		SpanWriter writer = new(result);
		writer.Bytes(ClientLabel);
		writer.Block16(sessionId.Value);
		writer.Bytes(ticketHash);
		writer.Blob(clientEphemeral);
		return result;
	}

	/// <summary>The bytes the host's identity signature is made over.</summary>
	public static byte[] BuildHostTranscript(SessionId sessionId, ReadOnlySpan<byte> ticketHash,
		ReadOnlySpan<byte> clientEphemeral, ReadOnlySpan<byte> hostEphemeral)
	{
		// The host's transcript repeats the client's fields and adds the host's ephemeral key;
		// neither transcript includes an identity key.
		CheckTicketHash(ticketHash, nameof(ticketHash));
		CheckKey(clientEphemeral, nameof(clientEphemeral));
		CheckKey(hostEphemeral, nameof(hostEphemeral));

		byte[] result = new byte[HostLabel.Length + Block16.Size + TicketHashSize
			+ 2 + clientEphemeral.Length + 2 + hostEphemeral.Length];
		SpanWriter writer = new(result);
		writer.Bytes(HostLabel);
		writer.Block16(sessionId.Value);
		writer.Bytes(ticketHash);
		writer.Blob(clientEphemeral);
		writer.Blob(hostEphemeral);
		return result;
	}

	internal static void CheckTicketHash(ReadOnlySpan<byte> ticketHash, string name)
	{
		// The name passed in becomes the exception's parameter name, so the error points at the
		// caller's argument.
		if (ticketHash.Length != TicketHashSize)
			throw new ArgumentException($"The hash of a ticket is {TicketHashSize} bytes long.", name);
	}

	internal static void CheckKey(ReadOnlySpan<byte> key, string name)
	{
		// Lengths from 1 to 256 pass; an empty key is rejected.
		if (key.Length is < 1 or > MaxKeyLength)
			throw new ArgumentException($"A public key is 1 to {MaxKeyLength} bytes long.", name);
	}

	internal static void CheckSignature(ReadOnlySpan<byte> signature, string name)
	{
		if (signature.Length is < 1 or > MaxSignatureLength)
			throw new ArgumentException($"A signature is 1 to {MaxSignatureLength} bytes long.", name);
	}
}
