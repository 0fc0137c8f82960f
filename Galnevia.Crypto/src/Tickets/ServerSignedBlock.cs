/*
 * Holds the signed-block layout used by the owner and pair proofs: writing a 66-byte signature
 * blob over a label and the signed fields, checking that a block ends in exactly one such blob,
 * and verifying it against up to two public keys. Their parsers call EndsWithSignature, their
 * Check methods call CheckKeys and then IsSigned, and their Issue methods call CheckSize and then
 * PutSignature.
 */
using System.Buffers.Binary;

namespace Galnevia.Crypto.Tickets;

/// <summary>
/// Helpers for signed blocks: a block is its signed fields followed by a 66 bytes blob, a length
/// of 64 and a 64 bytes signature, and the transcript it is signed under is the label followed by
/// the signed fields.
/// </summary>
internal static class ServerSignedBlock
{
    /// <summary>The most keys a block is checked with: the key that is in use and the key after it.</summary>
    public const int MaxKeys = 2;

    /// <summary>The size of the length header of a blob.</summary>
    public const int BlobHeaderSize = 2;

    /// <summary>The size of a signature blob, the length 64 and the signature.</summary>
    public const int SignatureBlobSize = 66;

    /// <summary>True when the block ends, from the position on, in a signature blob and nothing more.</summary>
    public static bool EndsWithSignature(ReadOnlySpan<byte> block, int position)
    {
        // The length test comes first, so the two-byte read only happens when exactly 66 bytes
        // remain; a position past the end fails without reading.
        return block.Length - position == SignatureBlobSize &&
               BinaryPrimitives.ReadUInt16LittleEndian(block[position..]) == 64;
    }

    /// <summary>The transcript of a block, the label and the signed fields, in one place for the sign and the check.</summary>
    public static byte[] Transcript(ReadOnlySpan<byte> label, ReadOnlySpan<byte> signed)
    {
        // The label comes first, then the signed fields, with no separator; signing and checking
        // both build the transcript here so they always match.
        var transcript = new byte[label.Length + signed.Length];
        label.CopyTo(transcript);
        signed.CopyTo(transcript.AsSpan(label.Length));
        return transcript;
    }

    /// <summary>Writes the signature blob of the signed fields, the length 64 and the signature.</summary>
    public static void PutSignature(Span<byte> blob, IdentityKey signer, ReadOnlySpan<byte> label,
        ReadOnlySpan<byte> signed)
    {
        // The blob must be 66 bytes: the header takes 2, and CopyTo throws if the signature is
        // longer than the 64 bytes after it.
        BinaryPrimitives.WriteUInt16LittleEndian(blob, 64);
        signer.Sign(Transcript(label, signed)).CopyTo(blob[BlobHeaderSize..]);
    }

    /// <summary>Checks the keys given: there are at most two and none is null.</summary>
    public static void CheckKeys(IReadOnlyList<IdentityPublicKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        if (keys.Count > MaxKeys)
        {
            throw new ArgumentException($"A block of the server is checked with at most {MaxKeys} keys.", nameof(keys));
        }

        foreach (var key in keys)
        {
            // Every key is checked here so that IsSigned can call Verify on each one without a
            // null test.
            ArgumentNullException.ThrowIfNull(key, nameof(keys));
        }
    }

    /// <summary>True when the signature at the end of a block is valid under one of the keys.</summary>
    public static bool IsSigned(IReadOnlyList<IdentityPublicKey> keys, ReadOnlySpan<byte> label,
        ReadOnlySpan<byte> block)
    {
        // Assumes at least 66 bytes; the parsers have already checked that the block ends in a
        // full blob.
        var signatureOffset = block.Length - SignatureBlobSize;
        var transcript = Transcript(label, block[..signatureOffset]);
        var signature = block[(signatureOffset + BlobHeaderSize)..];

        // Keys are tried in list order and the first that verifies wins; an empty list gives
        // false.
        foreach (var key in keys)
        {
            if (key.Verify(transcript, signature))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Checks a fixed length part of a block.</summary>
    public static void CheckSize(ReadOnlySpan<byte> value, int size, string name)
    {
        if (value.Length != size)
        {
            throw new ArgumentException($"This part of a block of the server is {size} bytes long.", name);
        }
    }
}
