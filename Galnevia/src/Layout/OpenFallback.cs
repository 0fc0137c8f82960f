/*
 * Decides when a Shown (Open) connection should give way to Hidden, and builds that plan.
 * BeforeConnecting catches the planner's OpenNeedsMonitor failure and AfterRefusal catches a host
 * refusal of an Open plan; both also need an Available offer. HiddenInsteadAsync then asks the
 * user through the supplied callback and, on yes, plans the same options again in Hidden mode with
 * LayoutPlanner.TryPlan.
 */
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>
/// Decides what to do when the host cannot show its own screen: a PC with no monitor at all, or one
/// whose owner says no.
///
/// Such a refusal can be transient, so the fallback is a question asked of the user: connect in
/// Hidden this time instead.
/// </summary>
internal static class OpenFallback
{
    /// <summary>Whether the PC's offer is available at all.</summary>
    public static bool Allowed(OpenModeOffer? offer)
    {
        // A null offer counts as unavailable. Because && short-circuits, the
        // callers only reach this check once their other conditions hold.
        return offer is { Available: true };
    }

    /// <summary>Before connecting: did the plan fail because Shown needs a monitor the PC does not
    /// have, with an offer available to connect on instead?</summary>
    public static bool BeforeConnecting(PlanError error, OpenModeOffer? offer) => error == PlanError.OpenNeedsMonitor && Allowed(offer);

    /// <summary>After the host's refusal: was a Shown request refused by the host, with an offer
    /// available to connect on instead?</summary>
    public static bool AfterRefusal(ConnectPlan plan, Exception failure, OpenModeOffer? offer)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Only a RemoteSessionException whose Reason is Refused counts. Any other failure, or a
        // Hidden plan, gives false before the offer is checked.
        return plan.Mode is SessionMode.Open
            && failure is RemoteSessionException { Reason: EndReason.ModeUnavailable }
            && Allowed(offer);
    }

    /// <summary>The question put to the user.</summary>
    public static string Question(string device)
    {
        return Localization.Tr.F("{0} cannot show its own screen now: it has no monitor, or does not allow it. Connect in Hidden this time?", device);
    }

    /// <summary>
    /// Asks the user, and builds the Hidden™ plan when they agree. The caller drops its Shown™ plan and
    /// connects with this one, so the two are never committed to at once, and declining costs nothing.
    /// </summary>
    public static async Task<ConnectPlan?> HiddenInsteadAsync(
        string device, ConnectOptions options, IReadOnlyList<LocalScreen> screens,
        Func<string, CancellationToken, Task<bool>> ask, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(ask);
        // Declining returns null before any plan is built.
        if (!await ask(Question(device), cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // The with-copy changes only Mode, so the caller's options still say Open. No offer is
        // passed, so TryPlan skips its Open checks, and any other planning failure also gives
        // null.
        var copy = options with { Mode = SessionMode.Hidden };
        return LayoutPlanner.TryPlan(copy, screens, out var plan, out _) ? plan : null;
    }
}
