/*
 * Seals a secret under a 256-bit key with AES-GCM and opens it again. The purpose is bound in as
 * associated data, so a secret sealed for one purpose does not open for another. An envelope is a
 * version byte, a random 12-byte nonce, the ciphertext and the 16-byte tag; anything shorter,
 * altered, of another version or of another key fails with CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galnevia.Crypto;

/// <summary>Authenticated sealing of small secrets (tokens, caches) under a caller-held key.</summary>
public static class SecretEnvelope
{
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    /// <summary>Seals <paramref name="plaintext"/> for <paramref name="purpose"/>.</summary>
    public static byte[] Seal(byte[] key, string purpose, ReadOnlySpan<byte> plaintext)
    {
        CheckKey(key);
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        var envelope = new byte[1 + NonceSize + plaintext.Length + TagSize];
        envelope[0] = Version;
        var nonce = envelope.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, envelope.AsSpan(1 + NonceSize, plaintext.Length),
            envelope.AsSpan(1 + NonceSize + plaintext.Length), Encoding.UTF8.GetBytes(purpose));
        return envelope;
    }

    /// <summary>Opens an envelope sealed for <paramref name="purpose"/> under <paramref name="key"/>.</summary>
    /// <exception cref="CryptographicException">The envelope is not one this key sealed for this purpose.</exception>
    public static byte[] Open(byte[] key, string purpose, ReadOnlySpan<byte> envelope)
    {
        CheckKey(key);
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        if (envelope.Length < 1 + NonceSize + TagSize || envelope[0] != Version)
        {
            throw new CryptographicException("The sealed data is not an envelope of this version.");
        }

        int length = envelope.Length - 1 - NonceSize - TagSize;
        var plaintext = new byte[length];
        using var aes = new AesGcm(key, TagSize);
        try
        {
            aes.Decrypt(envelope.Slice(1, NonceSize), envelope.Slice(1 + NonceSize, length),
                envelope.Slice(1 + NonceSize + length), plaintext, Encoding.UTF8.GetBytes(purpose));
        }
        catch (AuthenticationTagMismatchException ex)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw new CryptographicException("The sealed data does not open with this key for this purpose.", ex);
        }
        return plaintext;
    }

    private static void CheckKey(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != KeySize)
        {
            throw new ArgumentException("The key must be 32 bytes.", nameof(key));
        }
    }
}
