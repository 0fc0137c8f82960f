/*
 * Maps the page's on/off switch onto the installed "GalneviaHost" service, using the inspector,
 * starter/stopper and summary reader carried by ThisPcServices. Every read goes through Safely, so
 * a failing read becomes a fallback value instead of an exception. A client-only or incomplete
 * services object gives a "nothing here" outcome. TurnOn starts only a stopped service whose setup
 * summary is committed and whose install directory is not locked by a setup. TurnOff polls a
 * pending service before stopping it, and SomebodyIsConnected trusts the live mirror only while it
 * is fresh.
 */
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// whether somebody may reach this PC: the one switch of the window. It turns the
/// installed service on or off, and answers whether somebody is connected right
/// now. A client-only install has nothing to switch here.
/// </summary>
internal static class RemoteAccessSwitch
{
    /// <summary>
    /// how long the switch waits for a pending service to settle, and for a stop,
    /// before it gives up.
    /// </summary>
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// whether the service is installed at all. A read that fails counts as not
    /// installed.
    /// </summary>
    public static bool IsInstalled(ThisPcServices? services)
    {
        // Null services and client-only installs both leave control null, so the answer is false
        // without any read.
        var control = services is { ClientOnly: false } s ? s.Service : null;
        // The NotInstalled fallback means a throwing Inspect answers false, not true.
        return control is not null && Safely(() => control.Inspect("GalneviaHost").State,
            ServiceRunState.NotInstalled) is not ServiceRunState.NotInstalled;
    }

    /// <summary>
    /// whether somebody is connected right now, per the service's live mirror: a
    /// fresh one that names a state other than idle. None is told as false, which
    /// is also the answer when the service cannot be reached.
    /// </summary>
    public static bool SomebodyIsConnected(ThisPcServices? services)
    {
        var reader = services is { ClientOnly: false } s ? s.Summary : null;
        // The age test is negated rather than reversed, so a mirror exactly LiveStale old still
        // counts as fresh. A null or empty ReportedState counts as nobody connected.
        return reader is not null
            && Safely(reader.ReadLive, null) is { } l
            && !(services!.Clock.GetUtcNow() - l.WrittenUtc > ThisPcStates.LiveStale)
            && l is { ReportedState: { Length: > 0 } state }
            && state is not "Idle";
    }

    /// <summary>
    /// the on position: start the installed service. It is refused unless the
    /// service is stopped, and a stopped service with a setup not yet ended, or
    /// with a setup at work, belongs to the setup, which starts it itself.
    /// </summary>
    public static SwitchOutcome TurnOn(ThisPcServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // All three of Service, Switch and Summary must be present; a missing one refuses like a
        // client-only install.
        if (services is not { ClientOnly: false, Service: { } control, Switch: { } serviceSwitch, Summary: { } reader })
        {
            return new SwitchOutcome(false, "nothing to turn on here");
        }
        // A failed read gives Other, which the next case refuses as "the service is Other".
        var state = Safely(() => control.Inspect("GalneviaHost").State, ServiceRunState.Other);
        switch (state)
        {
            // NotInstalled and every pending state are refused here as well; only Stopped goes on.
            case not ServiceRunState.Stopped:
                return new SwitchOutcome(false, $"the service is {state}");
            default:
                {
                    // A summary that cannot be read is null, and null fails the Ready test, so
                    // it is refused.
                    var summary = Safely(reader.ReadSummary, null);
                    if (summary?.Phase is not HostSetupPhase.Ready)
                    {
                        return new SwitchOutcome(false,
                            "the service is stopped, and the setup has not ended: the setup starts it");
                    }
                    // A committed summary does not rule out a new setup at work: the
                    // setup lock is the real signal.
                    if (SetupAtWork(services, summary))
                    {
                        return new SwitchOutcome(false,
                            "the service is stopped while a setup is at work: the setup starts it");
                    }
                    // Failed is set only when Start throws; every refusal above reports Failed
                    // false.
                    try { serviceSwitch.Start("GalneviaHost"); return new(true, "the service was stopped and is started"); }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    { return new SwitchOutcome(false, "the service could not be started: " + exception.Message, Failed: true); }
                }
        }
    }

    /// <summary>
    /// the off position: wait (bounded) for a pending service to settle, then stop
    /// the service unless it is already stopped or not installed.
    /// </summary>
    public static SwitchOutcome TurnOff(ThisPcServices services)
    {
        // Summary is not needed to stop, and a null services object also lands here.
        if (services is not { ClientOnly: false, Service: { } control, Switch: { } serviceSwitch })
        {
            return new SwitchOutcome(false, "nothing to turn off here");
        }
        var state = Safely(() => control.Inspect("GalneviaHost").State, ServiceRunState.Other);
        // Polls every 200 ms, so a service stuck pending gets about 150 reads before StopTimeout
        // ends the wait. The last sleep and read can carry Elapsed a little past 30 s.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (state is ServiceRunState.StartPending or ServiceRunState.StopPending
            && clock.Elapsed < StopTimeout)
        {
            Thread.Sleep(200);
            state = Safely(() => control.Inspect("GalneviaHost").State, ServiceRunState.Other);
        }
        // Other and a still-pending state fall through to Stop.
        if (state is ServiceRunState.Stopped or ServiceRunState.NotInstalled)
        {
            return new SwitchOutcome(false, $"the service is {state}");
        }
        try
        {
            // Stop reporting false is not a failure: Done is false and Failed stays false.
            return serviceSwitch.Stop("GalneviaHost", StopTimeout)
                ? new SwitchOutcome(true, "the service was stopped")
                : new SwitchOutcome(false, "the service was not running");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return new SwitchOutcome(false, exception.Message, Failed: true); }
    }

    /// <summary>
    /// true when a setup holds the setup lock on the install directory (the one
    /// named by the summary's executable path, or the default layout's install
    /// directory). A probe that fails counts as held.
    /// </summary>
    private static bool SetupAtWork(ThisPcServices services, HostSummary summary)
    {
        // The directory comes from the summary's executable when it names one, else from the
        // default layout.
        var execPath = ThisPcStates.InstalledExecutable(summary)
            ?? SetupLayout.InstalledExecutable;
        var directory = Path.GetDirectoryName(execPath) ?? SetupLayout.InstallDirectory;
        var held = services.SetupLockHeld;
        // With no probe the lock counts as free. A throwing probe counts as held, so TurnOn
        // refuses rather than starting the service under a running setup.
        return held is not null && Safely(() => held(directory), fallback: true);
    }

    /// <summary>
    /// Every exception except OutOfMemoryException becomes the fallback.
    /// </summary>
    private static T Safely<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return fallback; }
    }
}
