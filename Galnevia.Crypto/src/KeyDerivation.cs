/*
 * Implements the session key schedule with the platform's HKDF over SHA-256. The shared secret is
 * extracted into a root key, salted by the hash of the transcript. The root key is then expanded
 * twice, with distinct labels, into a 32-byte key for each direction. Every intermediate key sits
 * in a stack buffer that is zeroed in a finally block.
 */
using System.Security.Cryptography;

namespace Galnevia.Crypto;

/// <summary>
/// The handshake's key schedule: extract the shared secret into a root key,
/// then expand it into one key per direction.
/// </summary>
internal static class KeyDerivation
{
    /// <summary>
    /// The two labels differ, so the keys for the two directions are independent even though they
    /// share one root key.
    /// </summary>
    private static ReadOnlySpan<byte> ClientToHostInfo => "FV2 c2h"u8;

    private static ReadOnlySpan<byte> HostToClientInfo => "FV2 h2c"u8;

    /// <summary>
    /// RFC 5869 HKDF over SHA-256.
    /// </summary>
    public static void HkdfSha256(
        ReadOnlySpan<byte> inputKeyMaterial,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> info,
        Span<byte> output)
    {
        Span<byte> pseudoRandomKey = stackalloc byte[SHA256.HashSizeInBytes];

        try
        {
            Extract(inputKeyMaterial, salt, pseudoRandomKey);
            Expand(pseudoRandomKey, info, output);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pseudoRandomKey);
        }
    }

    /// <summary>
    /// Derives both directions' keys from the ephemeral agreement.
    /// </summary>
    /// <remarks>
    /// The salt is the SHA-256 of the transcript, the way TLS 1.3 chains its
    /// traffic secrets off the handshake, so a peer that did not see exactly
    /// these messages derives different keys even if the secrets match.
    /// </remarks>
    public static SessionKeys DeriveSessionKeys(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> transcript)
    {
        Span<byte> transcriptHash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(transcript, transcriptHash);

        Span<byte> pseudoRandomKey = stackalloc byte[SHA256.HashSizeInBytes];
        Span<byte> clientToHost = stackalloc byte[32];
        Span<byte> hostToClient = stackalloc byte[32];

        try
        {
            // Salting with the transcript hash makes the root key depend on every byte of both
            // hellos.
            Extract(sharedSecret, transcriptHash, pseudoRandomKey);
            Expand(pseudoRandomKey, ClientToHostInfo, clientToHost);
            Expand(pseudoRandomKey, HostToClientInfo, hostToClient);

            return new SessionKeys(clientToHost, hostToClient);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pseudoRandomKey);
            CryptographicOperations.ZeroMemory(clientToHost);
            CryptographicOperations.ZeroMemory(hostToClient);
        }
    }

    private static void Extract(ReadOnlySpan<byte> inputKeyMaterial, ReadOnlySpan<byte> salt, Span<byte> pseudoRandomKey)
    {
        HKDF.Extract(HashAlgorithmName.SHA256, inputKeyMaterial, salt, pseudoRandomKey);
    }

    /// <summary>
    /// Reorders the arguments into the order HKDF.Expand takes them, with output before info.
    /// </summary>
    private static void Expand(ReadOnlySpan<byte> pseudoRandomKey, ReadOnlySpan<byte> info, Span<byte> output)
    {
        HKDF.Expand(HashAlgorithmName.SHA256, pseudoRandomKey, output, info);
    }
}
