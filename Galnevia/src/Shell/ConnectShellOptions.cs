/*
 * Describes one connect attempt from start to finish: what the hosting head hands the connecting
 * shell, and what it gets back. ConnectShellOptions carries the screens, the connector and the
 * optional services and callbacks. A ConnectResult names which outcome happened. Only on success
 * does it hold a ConnectedSession, which bundles the live session with the device row, plan,
 * frames, lent devices, shared names and lag recorded for it. UpdateRequired and Failure are set
 * with init, so each outcome fills in only the extra detail that belongs to it.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol;

namespace Galnevia.Client.Shell;

/// <summary>
/// The outcome of one connect attempt — what the shell must do about it.
/// A sum rather than a void method: callers cannot forget to handle the
/// other outcomes, and tests assert cases without booting the UI.
/// </summary>
internal sealed record ConnectResult(
    ConnectOutcome Outcome,
    string? Message = null,
    ConnectedSession? Session = null,
    string? Note = null)
{
    /// <summary>
    /// True for the Connected outcome alone, so an UpgradeRequired or Crashed result reads as not
    /// succeeded even when Message or Session happens to be set.
    /// </summary>
    public bool Succeeded => Outcome == ConnectOutcome.Connected;

    /// <summary>
    /// Set on <see cref="ConnectOutcome.UpgradeRequired"/> only — the server named a
    /// build newer than this one, and the shell needs the full
    /// <see cref="UpdateRequirement"/> to act on it (retry, offer the update).
    /// Null on every other outcome.
    /// </summary>
    public UpdateRequirement? UpdateRequired { get; init; }

    /// <summary>
    /// The exception behind <see cref="ConnectOutcome.Crashed"/>, kept whole so its
    /// name reaches the log line — an OOM in the screen grab needs to look that way
    /// instead of being filed as one more failed reachability ping.
    /// </summary>
    internal Exception? Failure { get; init; }
}

/// <summary>
/// A remote PC the user reached — the live session plus everything beside it the
/// shell keeps between connects: the row the devices screen named it by, the plan it
/// was sized to, what runs on it and how far behind the picture is, so a reconnect or
/// a device change starts from facts instead of going back to the directory.
/// </summary>
internal sealed record ConnectedSession(
    DeviceRow Device,
    ConnectPlan Plan,
    IClientSession Session,
    SessionFrames Frames,
    LentDevices Devices,
    IReadOnlyList<string> Shared,
    StreamLag Lag,
    DateTimeOffset? SignedInAt);

/// <summary>
/// Everything <see cref="ConnectShell"/> needs from the head that hosts it.
/// </summary>
internal sealed class ConnectShellOptions
{
    /// <summary>
    /// Marked required, so the compiler rejects any object initializer that leaves it out, unlike
    /// the nullable services below.
    /// </summary>
    public required ILocalScreens Screens { get; init; }
    /// <summary>
    /// Not required and given no initializer, so a head that skips it leaves the default value of
    /// its type.
    /// </summary>
    public Settings.ClientSettings Settings { get; init; }
    /// <summary>Where the settings go on this machine — kept so changing the roster can be saved.</summary>
    public ClientSettingsStore? Store { get; init; }
    /// <summary>
    /// The other required member; Screens and Connector are the only two a head must always supply.
    /// </summary>
    public required ISessionConnector Connector { get; init; }
    /// <summary>The directory and the roster writes; null only in tests that never reach a server.</summary>
    public IConnectServer? Server { get; init; }
    /// <summary>The delayed "connecting…" popup; null in tests that have no screen to show it on.</summary>
    public IWaiting? Waiting { get; init; }
    /// <summary>Windows logins this machine has on file, one per computer; null disables lending.</summary>
    public IWindowsLoginStore? Logins { get; init; }
    /// <summary>
    /// Commits <c>DeviceSync</c> permissions to the Windows service and returns the
    /// names genuinely lent, or null when there is nothing on this machine to lend
    /// them to. Just before a session opens, because the share list travels inside
    /// the Hello.
    /// </summary>
    public Func<string, DeviceSettings, CancellationToken, Task<LentDevices>>? LendDevices { get; init; }
    /// <summary>
    /// Optional like the rest below; it stays null whenever the head does not set it.
    /// </summary>
    public RemoteSessionOptions? SessionOptions { get; init; }
    public RemotePcUpdateTiming? RemoteUpdate { get; init; }
    /// <summary>
    /// TimeProvider is the .NET abstraction over the current time and timers, so a fake one can be
    /// set here to control time.
    /// </summary>
    public TimeProvider? Clock { get; init; }
    /// <summary>The device id of this very machine, so it can be left out of its own update list.</summary>
    public string? ThisPcDeviceId { get; init; }
    /// <summary>The app's dialogs — how the shell reports a pending update and reads the user's answer.</summary>
    public IDialogs? Dialogs { get; init; }
}
