/*
 * Encodes a build's version and SHA-256 into a labelled, length-prefixed transcript that an
 * authority key signs. Sign returns that signature in Base64, and Verify checks a signature
 * against the built-in keys.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Galnevia.Crypto.Tickets;

/// <summary>
/// The signature over a supported client build: its version and the SHA-256 of its binary,
/// checked against the built-in authority keys.
/// </summary>
public static partial class BuildSignature
{
    private const int MaxKeys = 2;

    private const int EncodedSignatureSize = 88;

    // The ASCII label that opens every signed transcript.
    private static ReadOnlySpan<byte> SignatureLabel => "FV1-build"u8;

    // Strict UTF-8: a version with unpaired surrogates fails to encode instead of being replaced.
    private static readonly UTF8Encoding VersionEncoding = new(encoderShouldEmitUTF8Identifier: false,
                                                              throwOnInvalidBytes: true);

    /// <summary>Checks a build's signature, using the built-in authority keys.</summary>
    public static bool Verify(string version, string sha256, string signature)
        => Verify(version, sha256, signature, TicketKeys.BuiltIn);

    /// <summary>
    /// Checks a build's signature against the given authority keys, at most two: the key in use
    /// and the key after it. A malformed version, digest or signature is not signed.
    /// </summary>
    public static bool Verify(string version, string sha256, string signature,
        IReadOnlyList<IdentityPublicKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (keys.Count > MaxKeys)
        {
            throw new ArgumentException($"A build is checked with at most {MaxKeys} keys.", nameof(keys));
        }

        // The 64-byte signature is 88 characters of Base64; anything else is refused unread.
        Span<byte> raw = stackalloc byte[IdentityPublicKey.SignatureSize];
        if (signature is null ||
            signature.Length != EncodedSignatureSize ||
            !Convert.TryFromBase64String(signature, raw, out int written) ||
            written != raw.Length ||
            !TryBuildSignedTranscript(version, sha256, out byte[] transcript))
        {
            return false;
        }

        foreach (var key in keys)
        {
            if (key.Verify(transcript, raw))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Signs a build with an authority key and returns the signature in Base64. Internal: a host
    /// only asks whether a build is supported.
    /// </summary>
    internal static string Sign(IdentityKey key, string version, string sha256)
    {
        // An unencodable version or a malformed digest throws here instead of producing a
        // signature.
        if (!TryBuildSignedTranscript(version, sha256, out byte[]? transcript))
        {
            throw new ArgumentException("A build signature needs a nonempty UTF-8 version and a 32-byte SHA-256 in hexadecimal.");
        }

        return Convert.ToBase64String(key.Sign(transcript));
    }

    // A nonempty version of at most 65535 UTF-8 bytes, and the hexadecimal of a 32-byte SHA-256.
    private static bool TryBuildSignedTranscript(string version, string sha256, out byte[] transcript)
    {
        transcript = [];
        // A whitespace-only version is refused, and the digest must be exactly 64 hex characters,
        // 32 bytes.
        if (string.IsNullOrWhiteSpace(version) ||
            version.Length > ushort.MaxValue ||
            sha256 is null ||
            sha256.Length != 64)
        {
            return false;
        }

        int versionSize;
        byte[] digest;
        try
        {
            versionSize = VersionEncoding.GetByteCount(version);
            // FromHexString accepts upper- and lower-case hex and throws FormatException on any
            // other character.
            digest = Convert.FromHexString(sha256);
        }
        catch (EncoderFallbackException) { return false; }
        catch (FormatException) { return false; }
        // Checked again in bytes: a version under 65536 characters can still need more UTF-8
        // bytes, up to three per character, and the prefix holds only 16 bits.
        if (versionSize > ushort.MaxValue)
        {
            return false;
        }

        // FV1-build || le16(bytelen(version)) || utf8(version) || sha256.
        int transcriptSize = SignatureLabel.Length + sizeof(ushort) + versionSize + digest.Length;
        // Example: version "1.2.3" gives 9 label bytes, the prefix 05 00, 5 version bytes and 32
        // digest bytes, 48 bytes in all.
        transcript = new byte[transcriptSize];
        SignatureLabel.CopyTo(transcript);
        int offset = SignatureLabel.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(transcript.AsSpan(offset), (ushort)versionSize);
        // Cannot fail: the same strict encoding already counted these bytes without throwing.
        VersionEncoding.GetBytes(version.AsSpan(), transcript.AsSpan(offset + sizeof(ushort), versionSize));
        digest.CopyTo(transcript.AsSpan(offset + sizeof(ushort) + versionSize));
        return true;
    }
}
