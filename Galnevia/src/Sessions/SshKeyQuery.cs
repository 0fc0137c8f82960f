/*
 * Two immutable records frame one host-key confirmation round: SshKeyRequest bundles what the
 * round needs, and SshKeyResult reports how it ended. In the request, every parameter after
 * DeviceName is optional and defaults to null, so callers name only what they use. In the result,
 * PendingDone is non-nullable, unlike the request's Pending, so readers can enumerate it without a
 * null check.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;

namespace Galnevia.Client.Sessions;

/// <summary>
/// One host-key-confirmation round's inputs: the login state (server URL, tokens, device
/// identity), the session options and any parked detaches carried through this round.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="AskedSshKey"/> is the key fingerprint the user was asked to confirm, or <c>null</c>.
/// </para>
/// <para>
/// <see cref="Asking"/> is told a wait's length before the confirmation is asked; a null one
/// reports nothing.
/// </para>
/// <para>
/// <see cref="ObserveTrust"/> relays the client-side trust check during the connect; a null one
/// reports nothing.
/// </para>
/// </remarks>
internal sealed record SshKeyRequest(Uri ServerUrl, IAccessTokenProvider Tokens, ClientIdentity Identity, string ClientName, string? DeviceId, string? DeviceName, RemoteSessionOptions? Options = null, IReadOnlyList<SshPendingDetach>? Pending = null, string? Purpose = null, string? AskedSshKey = null, Action<TimeSpan>? Asking = null, Action<bool>? ObserveTrust = null);

/// <summary>The result of one host-key-confirmation round.</summary>
/// <param name="Outcome">How the round ended.</param>
/// <param name="Text">The round's summary line, or <c>null</c>.</param>
/// <param name="User">The signed-in user on success, else <c>null</c>.</param>
/// <param name="PendingDone">The triggering request's leftover parked detaches.</param>
internal sealed record SshKeyResult(SshKeyOutcome Outcome, string? Text, string? User, IReadOnlyList<SshPendingDetach> PendingDone)
{
    /// <summary>
    /// True only when Outcome equals SshKeyOutcome.Done; every other outcome gives false, so a
    /// check on IsDone treats all non-Done endings the same.
    /// </summary>
    public bool IsDone => Outcome == SshKeyOutcome.Done;
}
