/*
 * Turns what the server reports about one PC into an offer, then answers the Mode screen's two
 * questions from it: which mode a request uses and what text explains it. Of tries its early exits
 * in turn, from unknown or offline PCs to PCs with no monitors, and builds a fresh offer only when
 * HostMonitors.Error finds nothing, storing the monitors in HostMonitors.Ordered's order. An
 * unavailable offer's Monitors list is always empty, and its OtherAccount flag alone picks both
 * the forced mode and the hint.
 */
using Galnevia.Client.Localization;
using Galnevia.Protocol;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>
/// What the client may offer for one PC: can it work on a PC's monitors itself, and with
/// what monitors. The Mode screen shows this and nothing else.
/// </summary>
internal sealed record OpenModeOffer(
    bool Available,
    IReadOnlyList<HostMonitor> Monitors,
    bool OtherAccount = false,
    bool WithoutMonitors = false)
{
    /// <summary>Nothing is offered: the PC has not reported it can.</summary>
    public static OpenModeOffer None { get; } =
        new(false, Array.Empty<HostMonitor>());

    /// <summary>It may be hidden, and shown as it is, and it has no monitor.</summary>
    public static OpenModeOffer NoMonitor { get; } =
        new(true, Array.Empty<HostMonitor>(), WithoutMonitors: true);

    /// <summary>
    /// The PC is of another account: it has not said whether it trusts the client.
    /// The capability is not known, and the request is only a <b>Shown</b> one.
    /// </summary>
    public static OpenModeOffer ForOtherAccount { get; } =
        new(false, Array.Empty<HostMonitor>(), OtherAccount: true);

    /// <summary>
    /// The PC of another account that trusts the client: it may be hidden.
    /// </summary>
    public static OpenModeOffer ForTrustedAccount { get; } =
        new(true, Array.Empty<HostMonitor>(), OtherAccount: true);

    /// <summary>
    /// The offer for a PC added by hand: only one known to trust the client may be hidden.
    /// </summary>
    /// <param name="trusted">
    /// Null — the trust is not known yet — is taken for not trusted.
    /// </param>
    public static OpenModeOffer ForAdded(bool? trusted) =>
        trusted != true ? ForOtherAccount : ForTrustedAccount;

    /// <summary>The offer for one PC the server knows, verbatim.</summary>
    public static OpenModeOffer Of(DeviceInfo? device)
    {
        // One property pattern rejects a null device, an offline one or one with null Features, so
        // Contains is only reached on a real list; lacking the "open-mode" feature also gives
        // None.
        if (device is not { Online: true, Features: not null } ||
            !device.Features.Contains("open-mode"))
            return None;            // old server, or a vanished or outdated PC
        // Binds monitors only when the list is non-null and has at least one entry; null or empty
        // gives NoMonitor, which unlike None is still Available.
        if (device.Monitors is not { Count: > 0 } monitors)
            return NoMonitor;        // the PC cannot be put in view of a person
        // Any non-null result from HostMonitors.Error discards the whole list and gives None
        // rather than an offer with some of the monitors.
        return HostMonitors.Error(monitors) is not null ? None
             : new OpenModeOffer(true, HostMonitors.Ordered(monitors));
    }

    /// <summary>
    /// The mode it would be asked in: what is offered when the client cannot, and the one
    /// under the cursor otherwise — so both cards show what is asked of a PC they do not.
    /// </summary>
    public SessionMode ModeFor(SessionMode chosen) =>
        !Available ? (OtherAccount ? SessionMode.Open : SessionMode.Hidden) : chosen;

    /// <summary>
    /// What the client says about it: why it is not offered, or what is asked of the PC
    /// in the chosen mode.
    /// </summary>
    public string HintFor(SessionMode chosen)
    {
        // An unavailable offer gets one of two fixed reasons, chosen by OtherAccount alone:
        // ForOtherAccount gets the trust text, None gets the generic one.
        if (!Available)
            return OtherAccount
                ? Tr.T("The PC is of another account and does not trust you: you work on its screen in view of the person at it. Hidden needs its trust.")
                : Tr.T("The PC does not offer it: it is a Mac, has no monitor, runs an older Galnevia or does not allow it.");
        // Once available, the text depends only on the chosen mode, not on Monitors or
        // OtherAccount, so it matches HintOf for that mode.
        return HintOf(chosen);
    }

    /// <summary>What is asked of the PC in it, for one of its own modes.</summary>
    public static string HintOf(SessionMode mode) => mode == SessionMode.Open
        ? Tr.T("You work on the monitors of the PC as they are: everything is seen at the PC, and both of you can use it.")
        : Tr.T("The PC gets monitors like yours and shows that it is in use.");
}
