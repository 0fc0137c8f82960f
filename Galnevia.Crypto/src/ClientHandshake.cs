/*
 * Drives the connecting side of the handshake. The constructor creates an ephemeral key and a
 * signed ClientHello, and TryComplete checks the host's reply and derives session keys. The
 * ephemeral private key is held between the two calls and handed out at most once through an
 * atomic swap, so whichever of TryComplete or Dispose runs first consumes it. Transcript layout
 * and key derivation come from HandshakeFormat and HandshakeSecrets, which HostHandshake also
 * uses, so both sides compute identical bytes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Crypto;

/// <summary>The connecting peer's half of the handshake.</summary>
/// <remarks>
/// It knows the session, the hash of the ticket and the host's identity in
/// advance, signs its half of the transcript with its own identity, and checks
/// the host's signature over the rest.
/// </remarks>
public sealed class ClientHandshake : IDisposable
{
    private readonly SessionId _sessionId;
    private readonly IdentityPublicKey _expectedHostIdentity;
    private ECDiffieHellman? _ephemeral;

    public ClientHandshake(
        IdentityKey clientIdentity,
        SessionId sessionId,
        IdentityPublicKey expectedHostIdentity,
        ReadOnlyMemory<byte> ticketHash)
    {
        ArgumentNullException.ThrowIfNull(clientIdentity);
        ArgumentNullException.ThrowIfNull(expectedHostIdentity);

        // The copy checks the 32-byte length and keeps later changes to the caller's buffer out of
        // the hello.
        byte[] ticketHashCopy = HandshakeSecrets.CopyTicketHash(ticketHash, nameof(ticketHash));

        _sessionId = sessionId;
        _expectedHostIdentity = expectedHostIdentity;

        ECDiffieHellman ephemeral = HandshakeSecrets.CreateEphemeral(out byte[] ephemeralPublic);
        try
        {
            byte[] transcript = HandshakeFormat.BuildClientTranscript(
                sessionId,
                ticketHashCopy,
                ephemeralPublic);

            Hello = new ClientHello(
                sessionId,
                ticketHashCopy,
                ephemeralPublic,
                clientIdentity.PublicKey.ToArray(),
                clientIdentity.Sign(transcript));
        }
        catch
        {
            // The ephemeral key is disposed if building or signing the hello fails, since no field
            // owns it yet.
            ephemeral.Dispose();
            throw;
        }

        _ephemeral = ephemeral;
    }

    /// <summary>The first message this peer sends.</summary>
    public ClientHello Hello { get; }

    /// <summary>
    /// Completes the handshake. A peer whose host does not present the
    /// expected key, or who cannot prove possession of it, is refused; so is
    /// one who cannot speak with the same hash of the same ticket.
    /// </summary>
    public bool TryComplete(HostHello hostHello, [NotNullWhen(true)] out SessionKeys? keys)
    {
        ArgumentNullException.ThrowIfNull(hostHello);

        keys = null;

        using ECDiffieHellman? ephemeral = Interlocked.Exchange(ref _ephemeral, null);
        // Null means the handshake already ran or the object was disposed, so a second completion
        // always fails.
        if (ephemeral is null)
        {
            return false;
        }

        bool expectedIdentity = CryptographicOperations.FixedTimeEquals(
            hostHello.HostIdentity.Span,
            _expectedHostIdentity.Spki.Span);

        // The host's signature must cover this side's own session, ticket hash and ephemeral as it
        // sent them, so any change to them in transit breaks verification.
        byte[] transcript = HandshakeFormat.BuildHostTranscript(
            _sessionId,
            Hello.TicketHash.Span,
            Hello.ClientEphemeral.Span,
            hostHello.HostEphemeral.Span);

        // The signature is checked against the expected identity, not the one the host sent. A
        // host presenting another key therefore cannot pass, even with a valid signature of its
        // own.
        bool signed = _expectedHostIdentity.Verify(transcript, hostHello.Signature.Span);

        // Both checks are already evaluated, and key derivation runs only when both hold. The
        // ephemeral is disposed by the using declaration on every path.
        return expectedIdentity &
            signed &&
            HandshakeSecrets.TryDeriveSessionKeys(ephemeral, hostHello.HostEphemeral.Span, Hello, hostHello, out keys);
    }

    public void Dispose()
    {
        ECDiffieHellman? ephemeral = Interlocked.Exchange(ref _ephemeral, null);
        ephemeral?.Dispose();
    }
}
