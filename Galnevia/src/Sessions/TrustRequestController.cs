/*
 * Runs one trust request and turns its result into an observation about this device's trust. The
 * public RunAsync opens a signaling connection for this request alone and hands the work to the
 * internal overload, which takes the request as a delegate. That overload lets cancellation escape
 * and turns any other exception into a Failed outcome. It calls observe only for answers that came
 * from the PC: true for Trusted, false for the host's unconfirmed-trust text, and the wording
 * check in TrustObservation.Refused for declines and refusals.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Sessions;

/// <summary>
/// What a trust request needs, captured on the dialog's thread; the request uses a short connection of its own.
/// </summary>
internal sealed record TrustTarget(
    Uri ServerUrl,
    IAccessTokenProvider? Tokens,
    ClientIdentity Identity,
    string ClientName,
    string DeviceId);

/// <summary>
/// Runs a trust request and tells the observer what the PC itself decided. The request and its wait live in
/// <see cref="TrustRequest"/>; a request cancelled by the dialog is not an answer of the PC.
/// </summary>
internal static class TrustRequestController
{
    /// <summary>The request over its own signaling connection, closed again when it is done.</summary>
    public static async Task<TrustRequestOutcome> RunAsync(
        TrustTarget target,
        Action<TimeSpan> asking,
        Action<bool>? observe,
        CancellationToken cancellationToken)
    {
        return await RunAsync(
            async (progress, token) =>
            {
                // The token reaches the connect step as well, so closing the dialog also aborts
                // connecting.
                var signaling = await ClientSignaling.ConnectAsync(
                    target.ServerUrl, target.Tokens, target.Identity.PublicKey, target.ClientName, cancellationToken: token).ConfigureAwait(false);
                try
                {
                    return await TrustRequest.RunAsync(signaling, target.DeviceId, progress, token).ConfigureAwait(false);
                }
                finally
                {
                    // Disposed in finally, so the connection closes on success, failure and
                    // cancellation alike.
                    await signaling.DisposeAsync();
                }
            },
            asking, observe, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The same, with the request made here: the tests say what comes back without signaling.</summary>
    internal static async Task<TrustRequestOutcome> RunAsync(
        Func<Action<TimeSpan>, CancellationToken, Task<TrustRequestOutcome>> request,
        Action<TimeSpan> asking,
        Action<bool>? observe,
        CancellationToken cancellationToken)
    {
        TrustRequestOutcome outcome;
        try
        {
            outcome = await request(asking, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The dialog being closed is not the PC's "No to trust".
            throw;
        }
        catch (Exception failure)
        {
            // The exception message becomes the outcome text, which TrustTexts.Outcome then shows
            // through KnownText.
            return new TrustRequestOutcome(TrustRequestStatus.Failed, failure.Message, null);
        }

        if (outcome.Status == TrustRequestStatus.Given)
        {
            observe?.Invoke(true);
        }
        else if (outcome is { Status: TrustRequestStatus.Failed, Text: "The PC did not confirm trust." })
        {
            // Only this exact host text counts as a refusal; any other Failed outcome leaves the
            // remembered trust alone.
            observe?.Invoke(false);
        }
        else if (outcome.Status is TrustRequestStatus.Refused or TrustRequestStatus.Refused)
        {
            // Only the host's own wordings for a decision at the PC count as a refusal of trust.
            TrustObservation.Refused(observe, outcome.Text);
        }

        return outcome;
    }
}
