/*
 * Asks the signaling server for a session tagged "trust" to the given number and passes the PC's
 * waiting time to the optional callback. It always tries to end that session afterward. Trusted
 * true gives Given with the mapped scope; anything else gives Failed. A refusal with one of two
 * exact reasons becomes Refused, and any other refusal becomes NotReached. Other errors become
 * Failed with their message, while cancellation goes on to the caller.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Client.Core;

/// <summary>
/// How a trust request turned out, the way it is told to the caller: it is not refused by a declining person and
/// not by a connection that failed - those are not the same thing, and the connecting screen says them a different
/// way.
/// </summary>
public enum TrustRequestStatus
{
    /// <summary>The person granted one of the two scopes - <see cref="TrustRequestOutcome.Scope"/> says which.</summary>
    Given,

    /// <summary>The person declined it, or nobody answered in time.</summary>
    Refused,

    /// <summary>The request was refused before it reached the person, for the reason the server gave.</summary>
    NotReached,

    /// <summary>The request did not reach a decision: server unreachable, or the PC did not confirm trust.</summary>
    Failed,
}

/// <summary>What the attempt came to, together with the sentence to tell it in.</summary>
public sealed record TrustRequestOutcome(TrustRequestStatus Status, string Text, TrustScope? Scope = null);

/// <summary>
/// Asks the PC that a number belongs to to trust this device - for every device of the account, or for this one.
/// Only asks to be trusted, not to connect: it asks, answers "trust" when the person says yes, and takes itself
/// down again in either case; no device to trust, a declined answer, and a connection that did not go as asked are
/// told apart, so the connecting screen can say what happened instead of the same thing every time.
/// </summary>
public static class TrustRequest
{
    public static async Task<TrustRequestOutcome> RunAsync(
        ClientSignaling signaling, string number,
        Action<TimeSpan>? asking, CancellationToken ct)
    {
        // The arguments are checked before any network call, so a bad argument throws instead of
        // becoming an outcome.
        ArgumentNullException.ThrowIfNull(signaling);
        ArgumentException.ThrowIfNullOrEmpty(number);
        try
        {
            // The callback is only wrapped when one was given, turning the signal's seconds into a
            // TimeSpan.
            var ready = await signaling.RequestSessionAsync(
                number,
                asking is null ? null : (Action<SessionAskingSignal>)(signal =>
                {
                    // How soon doing nothing turns into no, as the PC said it.
                    asking(TimeSpan.FromSeconds(signal.Seconds));
                }), ct, "trust", null).ConfigureAwait(false);
            // The session was only asked for to ask about trust: a request that never becomes, or never ends, a
            // connection, so it is taken down again in every case.
            try { await signaling.EndSessionAsync(ready.SessionId, "trust request done", ct).ConfigureAwait(false); }
            catch (Exception) { /* the server drops an asked session that what asked it goes away from - trust is settled on the PC */ }
            // An unknown or missing scope string gives a null scope, even when trust was granted.
            var scope = ready.TrustScope switch { "device" => TrustScope.Device, "account" => TrustScope.Account, _ => (TrustScope?)null };
            // Trusted is nullable; both null and false count as Failed, and Given carries empty
            // text.
            return ready.Trusted == true
                ? new TrustRequestOutcome(TrustRequestStatus.Given, string.Empty, scope)
                : new TrustRequestOutcome(TrustRequestStatus.Failed, "The PC did not confirm trust.");
        }
        catch (SessionRefusedException ex)
        {
            // What the PC says when the answer is no or the question runs out - not a failure of the request.
            var declined = ex.Reason is "The person at the PC declined the connection." or "Nobody at the PC answered in time.";
            // The reason is matched as exact text, so any other wording counts as NotReached and
            // is shown as the server gave it.
            return new TrustRequestOutcome(declined ? TrustRequestStatus.Refused : TrustRequestStatus.NotReached, ex.Reason);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new TrustRequestOutcome(TrustRequestStatus.Failed, ex.Message);
        }
    }
}
