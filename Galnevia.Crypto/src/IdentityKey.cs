/*
 * Wraps a P-256 ECDSA key pair used as a long-lived identity, covering generation, PKCS#8 import
 * and export, signing and verification. Every instance is built through Wrap, which derives and
 * validates the public half once and stores it as an IdentityPublicKey. A lock serializes signing
 * and export against Dispose, so the key is never used after it is released. Verification touches
 * only the public half and keeps working after disposal.
 */
using System;
using System.Security.Cryptography;
using System.Threading;

namespace Galnevia.Crypto;

/// <summary>
/// A P-256 (<b>ECDSA</b>) identity key pair — the host's or the visitor's
/// identity.
/// </summary>
/// <remarks>
/// Signatures are in IEEE P1363 form (raw r||s), the form WebCrypto's
/// <c>&#123; name: "ECDSA", hash: "SHA-256" &#125;</c> produces and verifies, so a
/// signature made on one side verifies on the other with no DER conversion.
/// ECDSA signatures are randomized: check them by verifying, never by
/// comparing their bytes.
/// </remarks>
public sealed class IdentityKey : IDisposable
{
    /// <summary>
    /// Owned by this instance from Wrap onward and disposed only in Dispose.
    /// </summary>
    private readonly ECDsa _ecdsa;
    private readonly Lock _gate = new();
    private bool _disposed;

    private IdentityKey(ECDsa ecdsa, IdentityPublicKey publicKey)
    {
        _ecdsa = ecdsa;
        PublicKey = publicKey;
    }

    /// <summary>The public half, in SubjectPublicKeyInfo form. Safe to share and to log.</summary>
    public IdentityPublicKey PublicKey { get; }

    /// <summary>Generates a fresh <c>P-256 / secp256r1</c> key pair.</summary>
    public static IdentityKey Generate()
    {
        return Wrap(ECDsa.Create(ECCurve.NamedCurves.nistP256));
    }

    /// <summary>Imports a key pair from its unencrypted PKCS#8 form.</summary>
    /// <exception cref="CryptographicException"><paramref name="pkcs8"/> is not a P-256 private key.</exception>
    public static IdentityKey ImportPkcs8PrivateKey(ReadOnlySpan<byte> pkcs8)
    {
        ECDsa ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportPkcs8PrivateKey(pkcs8, out int bytesRead);
            // Import accepts a leading part of the span, so comparing the count read with the
            // length rejects trailing bytes.
            if (bytesRead != pkcs8.Length)
            {
                throw new CryptographicException("The key is followed by unexpected data.");
            }
        }
        catch
        {
            ecdsa.Dispose();
            throw;
        }

        // Wrap rejects a key that is not on P-256, because EncodePublicKey requires 32-byte
        // coordinates and a point on that curve.
        return Wrap(ecdsa);
    }

    /// <summary>This key pair in unencrypted PKCS#8 form. Handle it like the secret it is.</summary>
    public byte[] ExportPkcs8PrivateKey()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _ecdsa.ExportPkcs8PrivateKey();
        }
    }

    /// <summary>This key pair's public half as a Base64 SubjectPublicKeyInfo string.</summary>
    public string ExportPublicKey() => PublicKey.ToBase64();

    /// <summary>Signs <paramref name="data"/> (a message, not a precomputed digest).</summary>
    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _ecdsa.SignData(
                data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
    }

    /// <summary>Checks a signature made by <see cref="Sign"/> with this key.</summary>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature) =>
        PublicKey.Verify(data, signature);

    /// <summary>The public key's fingerprint — see <see cref="IdentityPublicKey.Fingerprint"/>.</summary>
    public string Fingerprint() => PublicKey.Fingerprint();

    /// <summary>Releases the underlying key material. Later signing or export throws.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // The flag makes repeated Dispose calls harmless and lets signing and export detect
            // disposal under the same lock.
            if (!_disposed)
            {
                _disposed = true;
                _ecdsa.Dispose();
            }
        }
    }

    /// <summary>
    /// Takes ownership of ecdsa. On success it belongs to the new IdentityKey, and on any failure
    /// it is disposed here so it does not leak.
    /// </summary>
    private static IdentityKey Wrap(ECDsa ecdsa)
    {
        try
        {
            byte[] spki = P256.EncodePublicKey(ecdsa.ExportParameters(false).Q);
            return new IdentityKey(ecdsa, IdentityPublicKey.FromSpki(spki));
        }
        catch
        {
            ecdsa.Dispose();
            throw;
        }
    }
}
