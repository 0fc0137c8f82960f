/*
 * Drives the accepting side of the handshake. TryAccept checks a ClientHello against the session,
 * ticket hash and client identity fixed at construction. Only then does it create an ephemeral
 * key, sign a HostHello and derive session keys. The object is single-use, guarded by an atomic
 * flag, and no ephemeral state outlives the call.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Crypto;

/// <summary>
/// The accepting peer's half of the handshake.
/// </summary>
/// <remarks>
/// Beyond the session and the ticket's hash, the caller has to present the
/// identity the ticket is bound to and prove possession of its private key by
/// signing the transcript with it.
/// </remarks>
public sealed class HostHandshake
{
    private readonly IdentityKey _hostIdentity;
    private readonly SessionId _sessionId;
    private readonly IdentityPublicKey _expectedClientIdentity;
    private readonly byte[] _ticketHash;
    /// <summary>
    /// Zero until TryAccept first runs, then one for good.
    /// </summary>
    private int _used;

    /// <param name="hostIdentity">This host's permanent key.</param>
    /// <param name="sessionId">The session the ticket is for.</param>
    /// <param name="expectedClientIdentity">The identity the ticket is bound to.</param>
    /// <param name="ticketHash">Hash of the ticket, as carried by the session's tickets.</param>
    public HostHandshake(
        IdentityKey hostIdentity,
        SessionId sessionId,
        IdentityPublicKey expectedClientIdentity,
        ReadOnlyMemory<byte> ticketHash)
    {
        ArgumentNullException.ThrowIfNull(hostIdentity);
        ArgumentNullException.ThrowIfNull(expectedClientIdentity);

        _ticketHash = HandshakeSecrets.CopyTicketHash(ticketHash, nameof(ticketHash));
        _hostIdentity = hostIdentity;
        _sessionId = sessionId;
        _expectedClientIdentity = expectedClientIdentity;
    }

    /// <summary>
    /// Accepts a client that presented the expected identity and proof of its
    /// private key, and that speaks with the right ticket hash. This is a
    /// one-shot object: once it has been used, every later attempt is refused.
    /// </summary>
    public bool TryAccept(
        ClientHello clientHello,
        [NotNullWhen(true)] out HostHello? hostHello,
        [NotNullWhen(true)] out SessionKeys? keys)
    {
        ArgumentNullException.ThrowIfNull(clientHello);

        hostHello = null;
        keys = null;

        // The flag is set before any check, so even a refused hello uses up this object. A caller
        // must construct a new one to try again.
        if (Interlocked.Exchange(ref _used, 1) != 0)
        {
            return false;
        }

        // The non-short-circuiting & runs all three fixed-time comparisons whatever their outcome,
        // so the time taken does not reveal which field differed.
        bool matches =
            HandshakeSecrets.SessionIdsEqual(clientHello.SessionId, _sessionId) &
            CryptographicOperations.FixedTimeEquals(clientHello.TicketHash.Span, _ticketHash) &
            CryptographicOperations.FixedTimeEquals(clientHello.ClientIdentity.Span, _expectedClientIdentity.Spki.Span);

        // The transcript is rebuilt from this host's own session id and ticket hash, not the
        // client's fields. The signature therefore verifies only if the client signed exactly the
        // values this host expects.
        byte[] transcript = HandshakeFormat.BuildClientTranscript(
            _sessionId,
            _ticketHash,
            clientHello.ClientEphemeral.Span);

        // The client's ephemeral is validated here as well, before this host creates an ephemeral
        // of its own for the exchange.
        if (!(matches & _expectedClientIdentity.Verify(transcript, clientHello.Signature.Span))
            || !P256.IsValidPublicKey(clientHello.ClientEphemeral.Span))
        {
            return false;
        }

        ECDiffieHellman ephemeral = HandshakeSecrets.CreateEphemeral(out byte[] ephemeralPublic);
        try
        {
            // This side signs over the session, the ticket hash and both ephemerals, which is the
            // same transcript ClientHandshake rebuilds to check it.
            byte[] hostTranscript = HandshakeFormat.BuildHostTranscript(
                _sessionId,
                _ticketHash,
                clientHello.ClientEphemeral.Span,
                ephemeralPublic);

            var response = new HostHello(
                ephemeralPublic,
                _hostIdentity.PublicKey.ToArray(),
                _hostIdentity.Sign(hostTranscript));

            // Keys are derived over the client hello and the response just built, in the same
            // order ClientHandshake uses.
            if (!HandshakeSecrets.TryDeriveSessionKeys(
                    ephemeral,
                    clientHello.ClientEphemeral.Span,
                    clientHello,
                    response,
                    out keys))
            {
                // On failure hostHello stays null, so the signed response is dropped and nothing
                // is returned to send.
                return false;
            }

            hostHello = response;
            return true;
        }
        finally
        {
            // The ephemeral private key lives only for this call and is disposed on success and
            // failure alike.
            ephemeral?.Dispose();
        }
    }
}
