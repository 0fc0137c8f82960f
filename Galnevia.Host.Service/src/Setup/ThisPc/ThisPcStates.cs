/*
 * Reduces the facts of this PC to the one assessment the window shows: a state, the action of the
 * strip's button, a colour and, for an offline PC, the reason. The rules are taken in a fixed
 * order, so the first that holds decides: what the window itself is doing, what blocks a host at
 * all, what the setup left behind, whose PC it is, what is broken on the machine, which build runs,
 * and last whether the server sees the PC. Nothing here reads the machine; every input is a fact.
 */
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;

namespace Galnevia.Host.Service.Setup.ThisPc;

/// <summary>The assessment of this PC from its facts, and the small rules the window shares with it.</summary>
public static class ThisPcStates
{
    /// <summary>
    /// How old the live status of the service may be and still be believed: the service writes it
    /// every few seconds while it runs (see <see cref="LiveStatusMirror.Refresh"/>).
    /// </summary>
    public static readonly TimeSpan LiveStale = TimeSpan.FromSeconds(30);

    /// <summary>How long after its start a service whose PC the server does not show yet counts as starting.</summary>
    public static readonly TimeSpan StartGrace = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How far two readings of one boot's time may lie apart: each is the clock less the time since the
    /// boot, read at another moment.
    /// </summary>
    private static readonly TimeSpan SameBoot = TimeSpan.FromMinutes(1);

    /// <summary>The problem code a display device reports while it waits for a restart (CM_PROB_NEED_RESTART).</summary>
    private const int ProblemNeedsRestart = 14;

    /// <summary>The oldest Windows 10 that can be a host: version 2004.</summary>
    private const int FirstHostBuild = 19041;

    /// <summary>Where this PC stands, what the strip's button does, and how the strip looks.</summary>
    public static ThisPcAssessment Assess(ThisPcFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        if (facts.ClientOnly)
        {
            return new(ThisPcState.None, ThisPcAction.None, ThisPcKind.Neutral);
        }

        // What this window is doing, then a setup that another process runs.
        if (facts.SetupRunning)
        {
            return new(facts.SetupRemoving ? ThisPcState.Unpreparing : ThisPcState.Preparing, ThisPcAction.None, ThisPcKind.Neutral);
        }

        HostSummary? summary = facts.Summary;
        if (facts.SetupElsewhere)
        {
            return new(summary?.Phase == HostSetupPhase.Removing ? ThisPcState.Unpreparing : ThisPcState.UpdatePending,
                ThisPcAction.None, ThisPcKind.Neutral);
        }

        if (!facts.OsSupported)
        {
            return new(ThisPcState.Unsupported, ThisPcAction.None, ThisPcKind.Neutral);
        }

        if (facts.RemovalPending)
        {
            return new(ThisPcState.RemovalRestartRequired, ThisPcAction.Restart, ThisPcKind.Warning);
        }

        // Nothing prepared, or only the rest of a removal.
        if (summary is null || summary.Phase == HostSetupPhase.Removing)
        {
            return NotPrepared(facts);
        }

        if (summary.Phase == HostSetupPhase.RestartRequired
            && (summary.BootTimeWhenRebootWasRequested is not { } askedAt || facts.BootTime <= askedAt + SameBoot))
        {
            return new(ThisPcState.RestartRequired, ThisPcAction.Restart, ThisPcKind.Warning);
        }

        if (!string.IsNullOrWhiteSpace(summary.ServerUrl) && !string.IsNullOrWhiteSpace(facts.ServerUrl)
            && !SameServer(summary.ServerUrl, facts.ServerUrl))
        {
            return new(ThisPcState.WrongServer, ThisPcAction.None, ThisPcKind.Warning);
        }

        // Whose PC it is can only be said once the account's list has been read.
        if (facts.Devices is null)
        {
            return new(ThisPcState.ReadingList, ThisPcAction.None, ThisPcKind.Neutral);
        }

        if (IsOtherAccountsDevice(facts))
        {
            return NotPrepared(facts);
        }

        if (summary.Phase == HostSetupPhase.InProgress)
        {
            return new(ThisPcState.Interrupted, ThisPcAction.Repair, ThisPcKind.Warning);
        }

        if (string.IsNullOrWhiteSpace(summary.DeviceId))
        {
            return new(ThisPcState.NotRegistered, ThisPcAction.Repair, ThisPcKind.Warning);
        }

        // The machine: the service, the display and the streamer.
        ServiceDetails service = facts.Service;
        if (service.State == ServiceRunState.NotInstalled)
        {
            return new(ThisPcState.ServiceNotInstalled, ThisPcAction.Repair, ThisPcKind.Problem);
        }

        string installed = InstalledExecutable(summary) ?? SetupLayout.InstalledExecutable;
        if (!string.IsNullOrWhiteSpace(service.ExecutablePath) && !SamePath(service.ExecutablePath, installed))
        {
            return new(ThisPcState.WrongService, ThisPcAction.Repair, ThisPcKind.Problem);
        }

        if (service.State is ServiceRunState.Stopped or ServiceRunState.StopPending)
        {
            return new(ThisPcState.ServiceStopped, ThisPcAction.Enable, ThisPcKind.Problem);
        }

        switch (facts.Display.State)
        {
            case DisplayDeviceState.NotInstalled:
                return new(ThisPcState.DisplayDriverMissing, ThisPcAction.Repair, ThisPcKind.Problem);
            case DisplayDeviceState.Problem:
                // A device that waits for a restart is not mended by a setup.
                return new(ThisPcState.DisplayDriverBroken,
                    facts.Display.ProblemCode == ProblemNeedsRestart ? ThisPcAction.None : ThisPcAction.Repair,
                    ThisPcKind.Problem);
        }

        if (Fresh(facts) is { Phase: nameof(SupervisorPhase.BackingOff) })
        {
            return new(ThisPcState.StreamerUnhealthy, ThisPcAction.None, ThisPcKind.Problem);
        }

        // Which build runs here, where this window is not the installed copy.
        if (!facts.RunningIsInstalled
            && BuildVersion.TryParse(facts.RunningVersion, out BuildVersion? running) && running is not null
            && BuildVersion.TryParse(summary.Version, out BuildVersion? installedVersion) && installedVersion is not null)
        {
            int order = running.CompareTo(installedVersion);
            if (order > 0)
            {
                return new(ThisPcState.ExecutableUpdatePending, ThisPcAction.None, ThisPcKind.Neutral);
            }

            if (order < 0)
            {
                return new(ThisPcState.ExecutableDowngradePending, Offer(facts, ThisPcAction.None), ThisPcKind.Neutral);
            }
        }

        // Last, whether the server sees the PC.
        DeviceInfo? device = facts.Devices.FirstOrDefault(
            d => string.Equals(d.DeviceId, summary.DeviceId, StringComparison.OrdinalIgnoreCase));
        if (device is { Online: true })
        {
            return new(ThisPcState.Ready, Offer(facts, ThisPcAction.Remove), ThisPcKind.Good);
        }

        if (service.State == ServiceRunState.StartPending
            || (facts.ServiceStartedAt is { } started && facts.Now - started < StartGrace))
        {
            return new(ThisPcState.Starting, ThisPcAction.None, ThisPcKind.Neutral);
        }

        return new(ThisPcState.Offline, ThisPcAction.Remove, ThisPcKind.Warning, OfflineReason(facts));
    }

    /// <summary>
    /// Whether the PC is linked to a device of this server that the signed-in account does not have:
    /// another account's device, which a setup joins instead of making a new one.
    /// </summary>
    public static bool IsOtherAccountsDevice(ThisPcFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        return facts.Summary is { DeviceId: { Length: > 0 } deviceId } summary
            && facts.Devices is { } devices
            && (string.IsNullOrWhiteSpace(summary.ServerUrl) || string.IsNullOrWhiteSpace(facts.ServerUrl)
                || SameServer(summary.ServerUrl, facts.ServerUrl))
            && !devices.Any(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether this Windows can be a host: 64-bit Windows 10, version 2004 or later.</summary>
    public static bool IsSupportedWindows(Version version, System.Runtime.InteropServices.Architecture architecture)
    {
        ArgumentNullException.ThrowIfNull(version);
        return OperatingSystem.IsWindows()
            && version.Major >= 10 && version.Build >= FirstHostBuild
            && architecture is System.Runtime.InteropServices.Architecture.X64 or System.Runtime.InteropServices.Architecture.Arm64;
    }

    /// <summary>The installed program the summary names, or null where it names none.</summary>
    public static string? InstalledExecutable(HostSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        string? path = summary.InstallPath?.Trim();
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // An older summary may name the folder rather than the program in it.
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.Combine(path, SetupLayout.ExecutableName);
    }

    /// <summary>Whether two Windows paths name the same file: separators and case do not count.</summary>
    public static bool SamePath(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        return string.Equals(Normal(first), Normal(second), StringComparison.OrdinalIgnoreCase);

        static string Normal(string path) => path.Trim().Replace('/', '\\').TrimEnd('\\');
    }

    /// <summary>The not-prepared state, or why a preparation cannot be offered.</summary>
    private static ThisPcAssessment NotPrepared(ThisPcFacts facts)
        => facts.ServerTooOld
            ? new(ThisPcState.ServerTooOld, ThisPcAction.None, ThisPcKind.Warning)
            : new(ThisPcState.NotPrepared, ThisPcAction.Setup, ThisPcKind.Neutral);

    /// <summary>A newer build is offered instead of <paramref name="otherwise"/>, unless somebody is connected.</summary>
    private static ThisPcAction Offer(ThisPcFacts facts, ThisPcAction otherwise)
        => facts.NewerBuild is { Length: > 0 } && !SomebodyConnected(facts) ? ThisPcAction.Update : otherwise;

    /// <summary>Whether the fresh live status names a session: any state other than idle.</summary>
    private static bool SomebodyConnected(ThisPcFacts facts)
        => Fresh(facts) is { ReportedState: { Length: > 0 } state } && state != "Idle";

    /// <summary>The live status, where it is recent enough to believe.</summary>
    private static HostLiveStatus? Fresh(ThisPcFacts facts)
        => facts.Live is { } live && !(facts.Now - live.WrittenUtc > LiveStale) ? live : null;

    /// <summary>Why a PC the service runs on is not seen by the server.</summary>
    private static ThisPcOfflineReason OfflineReason(ThisPcFacts facts)
        => Fresh(facts) switch
        {
            null => ThisPcOfflineReason.ServiceSilent,
            { Phase: nameof(SupervisorPhase.WaitingForConsoleSession) } => ThisPcOfflineReason.NoScreen,
            _ => ThisPcOfflineReason.NotRegistered,
        };

    /// <summary>Whether two server addresses are the same server: case and a closing slash do not count.</summary>
    private static bool SameServer(string first, string second)
        => string.Equals(first.Trim().TrimEnd('/'), second.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
}
