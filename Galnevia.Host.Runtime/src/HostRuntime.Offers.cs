/*
 * Serves one session offer from the signalling server. The ticket is checked first; an offer that
 * asks the person at the PC then goes through AskAsync and is recorded as seen, while any other
 * offer may name its owner. A trust request is answered with the scope given and starts no
 * connection. An offer let in has the link start accepting before it is answered, so the client
 * finds the socket open, and the question it raised is forgotten once the offer is served.
 */
using System.Security.Cryptography;
using Galnevia.Crypto;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Trust;
using Galnevia.Protocol;
using Galnevia.Protocol.Signaling;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime;

public sealed partial class HostRuntime
{
    /// <summary>Serves an offer to its end; every failure is logged and answered as a refusal.</summary>
    private async Task ServeOfferAsync(HostSessionOffer offer)
    {
        var signal = offer.Signal;
        var sessionId = signal.SessionId;
        try
        {
            var ticket = CheckTicket(signal);
            if (ticket is null)
            {
                await Signaling.AnswerAsync(sessionId, false, "The PC could not check the ticket of the connection.")
                    .ConfigureAwait(false);
                return;
            }

            AskedGrant? grant = null;
            SessionOwner? owner = null;
            if (signal.Ask is { } ask)
            {
                var purpose = ask.Purpose ?? SessionPurposes.Desktop;
                var clientKey = ClientKeyOf(ticket.ClientIdentity);
                // A withdrawal of the offer, or the host stopping, takes the question away.
                using var asking = CancellationTokenSource.CreateLinkedTokenSource(
                    _asks.TryGetValue(sessionId, out var question) ? question.Token : CancellationToken.None,
                    _stopping.Token);
                var (asked, refusal, scope) = await AskAsync(signal, ask, purpose, clientKey, asking.Token)
                    .ConfigureAwait(false);
                NoteSeen(signal, ask, purpose, clientKey, asked, refusal, scope);
                if (purpose == SessionPurposes.Trust)
                {
                    await Signaling.AnswerAsync(sessionId, refusal is null, refusal, trustScope: scope)
                        .ConfigureAwait(false);
                    return;
                }
                if (refusal is not null)
                {
                    await Signaling.AnswerAsync(sessionId, false, refusal).ConfigureAwait(false);
                    return;
                }
                if (asked is null)
                {
                    await RejectOfferWithoutGrantAsync(sessionId).ConfigureAwait(false);
                    return;
                }
                grant = asked;
            }
            else
            {
                owner = OwnerOf(signal, ticket);
            }

            if (offer.UdpEndPoint is null)
            {
                _sessions.LogWarning("Session {SessionId}: the server gave no rendezvous; the offer is refused", sessionId);
                await Signaling.AnswerAsync(sessionId, false, "The PC could not reach the rendezvous.")
                    .ConfigureAwait(false);
                return;
            }

            // The socket opens at once; the answer goes out after it, so the client finds it open.
            var accepting = Link.AcceptAsync(signal, ticket, offer.UdpEndPoint, grant, owner, _stopping.Token);
            await Signaling.AnswerAsync(sessionId, true, trustScope: grant?.Trust?.Entry.Scope).ConfigureAwait(false);
            var started = await accepting.ConfigureAwait(false);
            _sessions.LogInformation("Session {SessionId}: {Outcome}", sessionId,
                started ? "the client connected" : "the client did not connect");
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Session {SessionId}: the offer could not be served", sessionId);
            try { await Signaling.AnswerAsync(sessionId, false, "The PC could not take the connection.").ConfigureAwait(false); }
            catch (Exception) { }
        }
        finally
        {
            if (_asks.TryRemove(sessionId, out var question))
                question.Dispose();
        }
    }

    /// <summary>
    /// Records how an asked offer went, so the page of trust knows the account and client by name.
    /// Only an ask with an account key is recorded.
    /// </summary>
    private void NoteSeen(SessionOfferSignal offer, SessionAsk ask, string purpose, string clientKey,
        AskedGrant? grant, string? refusal, string? scope)
    {
        if (!TrustRules.IsAccountKey(ask.AccountKey))
            return;
        var outcome = purpose == SessionPurposes.Trust
            ? refusal is null ? "trust-given" : "refused"
            : grant?.ByTrust == true ? "trusted"
            : refusal is null ? "allowed"
            : refusal.Contains("declined", StringComparison.Ordinal) ? "declined"
            : "refused";
        try
        {
            Trust.NoteSeen(new TrustSeen(ask.AccountKey!, ask.Account, offer.ClientName, clientKey, purpose, outcome,
                _time.GetUtcNow()));
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Session {SessionId}: the visit was not recorded", offer.SessionId);
        }
    }

    /// <summary>
    /// The client key trust is kept under: the first half of the SHA-256 of the client's identity
    /// key, in lower-case hex, 32 characters.
    /// </summary>
    internal static string ClientKeyOf(IdentityPublicKey identity)
        => Convert.ToHexStringLower(SHA256.HashData(identity.Spki.Span)[..16]);
}
