/*
 * Runs one SSH key change against a remote PC in a short-lived session: attaching a key, detaching
 * one, or only retrying earlier detaches. All three public entry points funnel into RunAsync with
 * an optional operation. RunAsync connects signaling, then the session, checks the PC's link
 * features, replays pending detaches in order, runs the operation, and disposes both connections.
 * Every failure is turned into an SshKeyResult carrying an outcome, a localized reason, and the
 * pending detaches the PC finished, so callers can drop those from their list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Session;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Gives the client's SSH keys to, and takes them away from, the PC by its number: one signaling
/// and one data connection that does the one thing and ends.
/// </summary>
internal static class SshKeyController
{
    /// <summary>Put one key on what the client signed in as at the PC by its number.</summary>
    public static Task<SshKeyResult> AttachAsync(SshKeyRequest request, SshKey key, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(key);
        // A lost key fails at once without any connection, so pending detaches in the request are
        // not retried on this path either.
        if (key.IsLost)
        {
            return Task.FromResult(new SshKeyResult(
                SshKeyOutcome.Failed,
                Tr.T("The file of the key is gone from this PC: delete the key and make another."),
                string.Empty,
                Array.Empty<SshPendingDetach>()));
        }

        // Only the key's Line is sent; the PC answers with the account it was attached to, which
        // Read passes on as the result's user.
        return RunAsync(request, (session, token) => session.AttachSshKeyAsync(key.Line, token), cancellationToken);
    }

    /// <summary>Take one key off what <paramref name="user"/> signed in as at the PC.</summary>
    public static Task<SshKeyResult> DetachAsync(
        SshKeyRequest request, string user, string publicKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(publicKey);
        return RunAsync(request, (session, token) => session.DetachSshKeyAsync(user, publicKey, token), cancellationToken);
    }

    /// <summary>
    /// Do only what the request carries, and end: the detaches still pending from earlier.
    /// </summary>
    /// <remarks>
    /// With nothing pending, no connection to the PC is made at all.
    /// </remarks>
    public static Task<SshKeyResult> FlushAsync(SshKeyRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunAsync(request, null, cancellationToken);
    }

    private static async Task<SshKeyResult> RunAsync(
        SshKeyRequest request,
        Func<RemoteSession, CancellationToken, Task<SshKeysResult>>? operation,
        CancellationToken cancellationToken)
    {
        // The pending detaches that the PC finished: they go along with the result.
        var done = new List<SshPendingDetach>();

        // A pattern covering both a null Pending and an empty one: with no operation and nothing
        // pending, the result is Done with an empty finished list.
        if (operation is null && request.Pending is not { Count: > 0 })
        {
            return new SshKeyResult(SshKeyOutcome.Done, string.Empty, string.Empty, done);
        }

        ClientSignaling? signaling = null;
        RemoteSession? session = null;
        SshKeyResult result;
        try
        {
            signaling = await ClientSignaling.ConnectAsync(
                request.ServerUrl, request.Tokens, request.Identity.PublicKey, request.ClientName,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // Request fields override the options only where they are non-null; for example, a
            // request with only Purpose set keeps the options' AskedSshKey and Asking.
            var options = request.Options ?? new RemoteSessionOptions();
            if (request.Purpose is not null
                || request.AskedSshKey is not null
                || request.Asking is not null)
            {
                options = options with
                {
                    Purpose     = request.Purpose ?? options.Purpose,
                    AskedSshKey = request.AskedSshKey ?? options.AskedSshKey,
                    Asking      = request.Asking ?? options.Asking,
                };
            }

            // The null sink is passed because this session carries no tunnel traffic, only the SSH
            // key requests.
            session = await RemoteSession.ConnectAsync(
                signaling, request.Identity, request.DeviceId,
                SessionParameters.ForLink(), new SshTunnelController.NullSink(), options,
                cancellationToken).ConfigureAwait(false);

            TrustObservation.Ready(request.ObserveTrust, session.ByTrust, session.Completion);

            // A PC without the features needed gets its own reason, before anything is asked of it.
            var unable = Unable(session.LinkFeatures);
            // When the PC lacks the features, no pending detach is sent and the returned result
            // lists none as finished, so they all stay pending for a later try.
            if (unable is not null)
            {
                result = unable;
            }
            else
            {
                // The detaches still pending from earlier go first.
                foreach (var pending in request.Pending ?? Array.Empty<SshPendingDetach>())
                {
                    // Detaches run one at a time in request order. If one throws, the loop stops
                    // and the catch below reports only those finished before it.
                    var answer = await session.DetachSshKeyAsync(pending.User, pending.PublicKey, cancellationToken)
                        .ConfigureAwait(false);

                    // Done, or the PC cannot use the key or the account: either way it is finished.
                    if (answer.IsDone || answer.Status == SshKeysStatus.Failed)
                    {
                        // Any other answer, such as nobody signed in, leaves the entry out so the
                        // caller keeps it and retries later.
                        done.Add(pending);
                    }
                }

                // With no operation, only the pending detaches were wanted.
                result = operation is null
                    ? new SshKeyResult(SshKeyOutcome.Done, string.Empty, string.Empty, done)
                    : Read(await operation(session, cancellationToken).ConfigureAwait(false), done);
            }
        }
        catch (RemoteSessionException exception) when (
            SessionPurposes.IsSsh(request.Purpose) && WasDeclined(exception))
        {
            // This clause is tried before the general one and only for SSH purposes with a
            // recognized refusal. It reports Declined with the connect text rather than Failed.
            TrustObservation.Refused(request.ObserveTrust, exception);
            result = new SshKeyResult(SshKeyOutcome.Declined, SessionTexts.ConnectFailure(exception), string.Empty, done);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded, so it propagates to the caller; the finally block still
            // disposes both connections.
            TrustObservation.Refused(request.ObserveTrust, exception);
            // Offline gets its own outcome; any other exception becomes Failed with the connect
            // failure text.
            result = IsOffline(exception)
                ? new SshKeyResult(SshKeyOutcome.NotOnline, Tr.T("The PC is not online."), string.Empty, done)
                : new SshKeyResult(SshKeyOutcome.Failed, SessionTexts.ConnectFailure(exception), string.Empty, done);
        }
        finally
        {
            // The data connection before the signaling one under it.
            if (session is not null)
            {
                // Either connection may still be null if its connect threw, so each is disposed
                // only if it was created.
                await session.DisposeAsync().ConfigureAwait(false);
            }

            if (signaling is not null)
            {
                await signaling.DisposeAsync().ConfigureAwait(false);
            }
        }

        return result;
    }

    /// <summary>
    /// Why this Galnevia does not take the key, when it is not the PC that is at fault: the one place
    /// that says what each switch being off means, in this PC's own words rather than the protocol's.
    /// </summary>
    private static SshKeyResult? Unable(LinkFeatures features)
    {
        // The SSH keys feature alone is enough, whatever the other flags say.
        if (features.HasFlag(LinkFeatures.SshKeys))
        {
            return null;
        }

        // Checks run from the most basic feature upward. For example, Tunnels and Ssh set without
        // SshKeysPlane falls through both checks to the final update message.
        if (!features.HasFlag(LinkFeatures.Tunnels))
        {
            return new SshKeyResult(
                SshKeyOutcome.TooOld,
                Tr.T("The PC takes no tunnel: tunnels are off there, or its Galnevia is of an older version."),
                string.Empty,
                Array.Empty<SshPendingDetach>());
        }

        if (!features.HasFlag(LinkFeatures.SshOfThisPc))
        {
            return new SshKeyResult(
                SshKeyOutcome.NoServer,
                Tr.T("The PC has no SSH server: its Galnevia could not start one, or is of an older version."),
                string.Empty,
                Array.Empty<SshPendingDetach>());
        }

        return new SshKeyResult(
            SshKeyOutcome.TooOld,
            Tr.T("Galnevia on the PC is too old to take SSH keys: update it there."),
            string.Empty,
            Array.Empty<SshPendingDetach>());
    }

    private static SshKeyResult Read(SshKeysResult? answer, IReadOnlyList<SshPendingDetach> done)
    {
        // A null answer skips every branch and ends in the generic failure at the bottom.
        if (answer is not null)
        {
            // IsDone is checked before HostTooOld and the status, so a done answer wins even if
            // other fields are set.
            if (answer.IsDone)
            {
                return new SshKeyResult(SshKeyOutcome.Done, string.Empty, answer.User, done);
            }

            if (answer.HostTooOld)
            {
                return new SshKeyResult(
                    SshKeyOutcome.TooOld, Tr.T("Galnevia on the PC is too old to take SSH keys: update it there."),
                    string.Empty, done);
            }

            switch (answer.Status)
            {
                case SshKeysStatus.NobodySignedIn:
                    return new SshKeyResult(
                        SshKeyOutcome.NobodySignedIn,
                        Tr.T("Nobody is signed in to Windows at the PC, so there is no account to give the key to."),
                        string.Empty, done);
                case SshKeysStatus.NoServer:
                    return new SshKeyResult(
                        SshKeyOutcome.NoServer,
                        Tr.T("The PC has no SSH server: its Galnevia could not start one, or is of an older version."),
                        string.Empty, done);
                // The same Error status that marks a pending detach as finished is reported here
                // as a failure of the requested operation.
                case SshKeysStatus.Failed:
                    return new SshKeyResult(
                        SshKeyOutcome.Failed, Tr.T("The PC cannot use the key or the account."), string.Empty, done);
            }
        }

        // Reached for a null answer or a status not handled above. With a null answer, the
        // comparison of a null length with zero is false, so the message without detail is used;
        // otherwise the PC's text is translated and inserted.
        return new SshKeyResult(
            SshKeyOutcome.Failed,
            answer?.Text.Length > 0
                ? Tr.F("The PC could not do it: {0}", Tr.T(answer.Text))
                : Tr.T("The PC could not do it."),
            string.Empty,
            done);
    }

    /// <summary>Whether the signaling failed because the PC is offline.</summary>
    private static bool IsOffline(Exception exception)
    {
        // Both conditions must hold: a signaling failure whose message contains "offline" in any
        // letter case; other signaling failures are not offline.
        return exception is RemoteSessionException { Error: RemoteSessionError.Signaling } &&
               exception.Message.Contains("offline", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the PC declined the connection, in the cases an SSH route is asked.
    /// </summary>
    private static bool WasDeclined(RemoteSessionException exception)
    {
        // Only refusals can count as a decline; any other session error goes to the
        // general handler.
        if (exception.Error != RemoteSessionError.Refused)
        {
            return false;
        }

        // A refusal wrapped inside gives its own reason; otherwise the outer message is compared.
        var reason = exception.InnerException is SessionRefusedException refusal
            ? refusal.Reason
            : exception.Message;

        // Matching is exact and case-sensitive against these texts, so any other wording of a
        // refusal falls to the general handler and becomes Failed.
        return reason is "The person at the PC declined the connection."
                      or "The PC has no key of yours: attach one first."
                      or "Nobody at the PC answered in time."
                      or "The PC is locked: nobody at it can allow the connection."
                      or "Nobody is signed in at the PC to allow the connection."
                      or "The PC cannot ask about SSH: it needs a newer Galnevia."
                      or "The PC is busy with another connection."
                      or "The PC could not ask the person at it."
                      or "SSH by number is turned off on the PC."
                      or "The person at the PC was asked a moment ago: try again in a minute."
                      or "The PC has no SSH server."
                      or "SSH by number is not available on this PC: ask its owner.";
    }
}
