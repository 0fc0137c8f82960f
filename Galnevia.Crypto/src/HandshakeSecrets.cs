/*
 * Holds the pieces both handshake sides share: ticket-hash copying, ephemeral P-256 key creation,
 * the agreement and key schedule, and a fixed-time session id comparison. TryDeriveSessionKeys
 * binds the keys to the full encoded ClientHello followed by the HostHello. Client and host
 * therefore derive the same pair only when they saw the same two messages.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Crypto;

/// <summary>
/// State shared by both peers when deriving the handshake's session secret.
/// </summary>
internal static class HandshakeSecrets
{
    /// <summary>Copies the ticket hash, rejecting anything not SHA-256 sized.</summary>
    public static byte[] CopyTicketHash(ReadOnlyMemory<byte> ticketHash, string name)
    {
        if (ticketHash.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException($"The hash of a ticket is {SHA256.HashSizeInBytes} bytes long.", name);
        }

        return ticketHash.ToArray();
    }

    /// <summary>
    /// One half of an ephemeral P-256 Diffie-Hellman exchange, its public half
    /// already in SubjectPublicKeyInfo form, ready to send and to sign.
    /// </summary>
    public static ECDiffieHellman CreateEphemeral(out byte[] publicKey)
    {
        ECDiffieHellman ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        try
        {
            // EncodePublicKey also checks that the point lies on the curve, so the public half is
            // validated before it is ever sent.
            publicKey = P256.EncodePublicKey(ephemeral.ExportParameters(includePrivateParameters: false).Q);
            return ephemeral;
        }
        catch
        {
            ephemeral.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Completes the exchange and derives both directions' keys. Fails when the
    /// peer's half is not a valid P-256 key.
    /// </summary>
    public static bool TryDeriveSessionKeys(
        ECDiffieHellman ownEphemeral,
        ReadOnlySpan<byte> peerEphemeral,
        ClientHello clientHello,
        HostHello hostHello,
        [NotNullWhen(true)] out SessionKeys? keys)
    {
        keys = null;

        // The peer's key is checked as a P-256 point before import, so a malformed or off-curve
        // key yields false instead of reaching the agreement.
        if (!P256.IsValidPublicKey(peerEphemeral))
        {
            return false;
        }

        byte[]? shared = null;

        try
        {
            using ECDiffieHellman peer = ECDiffieHellman.Create(P256.ToParameters(peerEphemeral));
            using ECDiffieHellmanPublicKey peerPublic = peer.PublicKey;
            shared = ownEphemeral.DeriveRawSecretAgreement(peerPublic);

            // Defensive, since the curve is P-256 and so is the agreement.
            if (shared.Length != P256.SharedSecretSize)
            {
                return false;
            }

            // The transcript is the client hello's encoding followed directly by the host hello's,
            // in that order on both sides.
            byte[] transcript = new byte[clientHello.EncodedSize + hostHello.EncodedSize];
            int written = clientHello.Write(transcript);
            hostHello.Write(transcript.AsSpan(written));

            keys = KeyDerivation.DeriveSessionKeys(shared, transcript);
            return true;
        }
        catch (CryptographicException)
        {
            // Import or agreement failures become false, so callers only ever see success or
            // refusal.
            return false;
        }
        finally
        {
            // The raw agreement is wiped on every path, including the early return; a null array
            // converts to an empty span.
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>Compares without an early exit, so timing does not betray it.</summary>
    public static bool SessionIdsEqual(SessionId left, SessionId right)
    {
        // Each id is copied into its own 16-byte stack buffer, so the comparison always runs over
        // equal lengths.
        Span<byte> a = stackalloc byte[16];
        Span<byte> b = stackalloc byte[16];

        left.CopyTo(a);
        right.CopyTo(b);

        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
