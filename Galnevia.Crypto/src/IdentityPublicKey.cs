/*
 * Represents a validated P-256 public key in its 91-byte SubjectPublicKeyInfo encoding. It offers
 * Base64 parsing and formatting, a SHA-256 fingerprint, signature checking and equality. The
 * constructor is private and reached only through TryFromSpki, which runs P256.IsValidPublicKey
 * first, so every instance holds a well-formed point on the curve. GetHashCode, Verify and the
 * handshake classes rely on that invariant instead of checking again. The array itself is never
 * exposed: Spki is read-only and ToArray hands out copies.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Galnevia.Crypto;

/// <summary>
/// A <b>P-256 ECDSA</b> public key in X.509 <b>SubjectPublicKeyInfo</b> form. In Base64
/// it is the string <see cref="IdentityKey.ExportPublicKey"/> returns. It is the host's
/// and the visitor's identity.
/// </summary>
/// <remarks>
/// The SubjectPublicKeyInfo form is directly usable from .NET
/// (<c>ECDsa.ImportSubjectPublicKeyInfo</c>) and from a browser
/// (<c>Crypto.subtle.importKey("spki", …)</c>).
/// </remarks>
public sealed class IdentityPublicKey : IEquatable<IdentityPublicKey>
{
    /// <summary>The size of a P-256 public key in SubjectPublicKeyInfo form.</summary>
    public const int EncodedSize = P256.SpkiSize;

    /// <summary>The size of a P-256 signature in ieee-p1363 form, as WebCrypto emits it.</summary>
    public const int SignatureSize = P256.SignatureSize;

    /// <summary>Hex digits per group in the fingerprint.</summary>
    private const int FingerprintGroupSize = 4;

    /// <summary>
    /// Always exactly EncodedSize bytes, checked as a curve point before this object exists.
    /// </summary>
    private readonly byte[] _spki;

    private IdentityPublicKey(byte[] spki)
    {
        _spki = spki;
    }

    /// <summary>The key in SubjectPublicKeyInfo form, ready for .NET or WebCrypto.</summary>
    public ReadOnlyMemory<byte> Spki => _spki;

    /// <summary>Wraps a SubjectPublicKeyInfo value.</summary>
    /// <exception cref="FormatException">It is not a valid P-256 public key.</exception>
    public static IdentityPublicKey FromSpki(ReadOnlySpan<byte> spki)
    {
        if (!TryFromSpki(spki, out IdentityPublicKey? key))
        {
            throw new FormatException("Not a P-256 public key in SubjectPublicKeyInfo form.");
        }

        return key;
    }

    /// <inheritdoc cref="FromSpki"/>
    public static bool TryFromSpki(ReadOnlySpan<byte> spki, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IdentityPublicKey? key)
    {
        // The input is copied, so later changes to the caller's span do not affect this key.
        key = P256.IsValidPublicKey(spki) ? new IdentityPublicKey(spki.ToArray()) : null;
        return key is not null;
    }

    /// <summary>Parses the Base64 string <see cref="IdentityKey.ExportPublicKey"/> returns.</summary>
    /// <exception cref="FormatException">It is not a valid P-256 public key.</exception>
    public static IdentityPublicKey Parse(string base64)
    {
        if (!TryParse(base64, out IdentityPublicKey? key))
        {
            throw new FormatException("Not a base64-encoded P-256 public key.");
        }

        return key;
    }

    /// <inheritdoc cref="Parse"/>
    public static bool TryParse(string base64, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IdentityPublicKey? key)
    {
        key = null;

        // The key is always EncodedSize bytes, so anything that decodes to more
        // does not fit and is rejected.
        Span<byte> decoded = stackalloc byte[EncodedSize];
        // TryFromBase64String fails when the decoded data would not fit the 91-byte buffer, and a
        // shorter result fails the length check in TryFromSpki. Only exactly 91 valid bytes
        // succeed, and a null string returns false instead of throwing.
        return base64 is not null &&
            Convert.TryFromBase64String(base64, decoded, out int written) &&
            TryFromSpki(decoded[..written], out key);
    }

    /// <summary>A copy of the SubjectPublicKeyInfo bytes, which callers may mutate freely.</summary>
    public byte[] ToArray() => _spki.AsSpan().ToArray();

    /// <summary>The key in the Base64 form <see cref="Parse"/> reads.</summary>
    public string ToBase64() => Convert.ToBase64String(_spki);

    public override string ToString() => ToBase64();

    /// <summary>
    /// A form of the key for telling one apart by eye: the SHA-256 of its
    /// encoded form, in hex and four digits per group.
    /// </summary>
    public string Fingerprint()
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(_spki, hash);

        // The 32 hash bytes give 64 hex digits in 16 groups of four, so the result is 64 + 15 = 79
        // characters with a dash between groups.
        string hex = Convert.ToHexString(hash);
        int groups = hex.Length / FingerprintGroupSize;

        return string.Create(
            hex.Length + groups - 1,
            hex,
            static (destination, source) =>
            {
                int written = 0;
                for (int i = 0; i < source.Length; i++)
                {
                    // A dash goes before every fourth digit except the first, so "ABCD1234"
                    // becomes "ABCD-1234".
                    if (i != 0 && i % FingerprintGroupSize == 0)
                    {
                        destination[written++] = '-';
                    }

                    destination[written++] = source[i];
                }
            });
    }

    /// <summary>
    /// Checks an ieee-p1363 (raw <c>r||s</c>) signature over <paramref name="data"/> — a host's
    /// handshake signature, or anything else signed with the matching private key.
    /// </summary>
    /// <returns><c>false</c> rather than throwing for a wrong-size or malformed signature.</returns>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // Rejecting any other length first means the verification below only sees signatures of
        // the fixed size.
        if (signature.Length != SignatureSize)
        {
            return false;
        }

        try
        {
            using ECDsa ecdsa = ECDsa.Create(P256.ToParameters(_spki));
            // A fresh ECDsa is imported from the stored point on each call, so no key object is
            // kept or shared between calls.
            return ecdsa.VerifyData(
                data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The fixed-time comparison avoids exposing how many leading bytes two keys share; both arrays
    /// are always 91 bytes.
    /// </summary>
    public bool Equals(IdentityPublicKey? other) =>
        other is not null &&
        CryptographicOperations.FixedTimeEquals(_spki, other._spki);

    public override bool Equals(object? obj) => Equals(obj as IdentityPublicKey);

    /// <summary>
    /// Offset 87 is the last four bytes of the 91-byte encoding, which lie inside the y coordinate.
    /// Equal keys have equal bytes, so they always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        // Part of the key, since the head of every key is the same constant
        // DER preamble.
        return BinaryPrimitives.ReadInt32LittleEndian(_spki.AsSpan(87));
    }

    /// <summary>
    /// Two nulls are equal and a null never equals a key; otherwise this defers to the fixed-time
    /// Equals.
    /// </summary>
    public static bool operator ==(IdentityPublicKey? left, IdentityPublicKey? right) =>
        left is not null ? left.Equals(right) : right is null;

    public static bool operator !=(IdentityPublicKey? left, IdentityPublicKey? right) =>
        !(left == right);
}
