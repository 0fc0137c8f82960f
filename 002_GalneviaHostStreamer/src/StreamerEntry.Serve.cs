/*
 * The streamer's serving: the Windows platform adapters are made and handed to the host runtime
 * (virtual displays, topology, session lock, input guard and injector, devices, pointer watch,
 * placard, panel, physical monitors, recording indicator, SSH server, keyboard layouts, the
 * connection question), the runtime and the supervisor link are started, and the process waits for
 * the supervisor's stop. At the end the virtual monitors are left to the console session's
 * streamer or the workstation is locked before they go.
 */
using System.Reflection;
using Galnevia.Diagnostics;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Streamer.Diagnostics;
using Galnevia.Host.Streamer.Platform;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer;

public static partial class StreamerEntry
{
    static partial void Serve(StreamerArguments arguments, HostConfig config, ILoggerFactory loggers, ref int exit, ref bool served)
    {
        served = true;
        exit = ServeAsync(arguments, config, loggers).GetAwaiter().GetResult();
    }

    private static async Task<int> ServeAsync(StreamerArguments arguments, HostConfig config, ILoggerFactory loggers)
    {
        var log = loggers.CreateLogger("Streamer");
        var data = arguments.DataDirectory;
        var ownSession = (int)ConsoleSession.CurrentProcessSessionId;
        var stopped = new TaskCompletionSource<SupervisorStopReason>(TaskCreationOptions.RunContinuationsAsynchronously);

        var events = new LateBoundSessionEventSink();
        using var diagnostics = new StreamerDiagnostics(config, data, ProductVersion.Of(Assembly.GetExecutingAssembly()),
            new RecentLogBuffer(), loggers.CreateLogger("Diagnostics"));
        var lockState = new LockStateWatcher(events, WorkstationLock.IsLocked, ownSession, loggers.CreateLogger("Lock"));
        var pipe = new NamedPipeSupervisorLink(arguments.PipeName, StreamerHost.HeartbeatInterval);
        // Lock notices of the supervisor go to the lock watcher; the recording stops when the
        // console moves; everything goes on to the runtime.
        await using var supervisor = new FilteringSupervisorLink(pipe, change =>
        {
            if (StreamerHost.StopsRecording(change, ownSession))
            {
                diagnostics.StopRecording();
            }

            return lockState.OnSupervisorEvent(change) && false;
        });
        supervisor.StopRequested += reason => stopped.TrySetResult(reason);

        var driver = new SudoVdaController();
        var selfCheck = new GuardSelfCheck();
        using var physical = (GuardPhysicalInputSource)PhysicalInputSourceFactory.Create(loggers, selfCheck);
        var guard = new InputGuardAdapter(physical, events);
        var placard = new PlacardAdapter(new PlacardWindow(), loggers.CreateLogger("Placard"));
        var topology = new DisplayTopologyAdapter(new DisplayTopology(), loggers.CreateLogger("Topology"), events,
            () => WorkstationLock.EnsureLocked(LockWait).Locked,
            shepherd: new WindowShepherd(new DesktopWindows(), loggers.CreateLogger("Windows")),
            icons: new IconShepherd(new DesktopIcons(), loggers.CreateLogger("Icons")));
        using var displays = new VirtualDisplayAdapter(driver, events, () => DisplayConfig.Query(false).Targets,
            loggers.CreateLogger("Displays"), lockWorkstation: () => WorkstationLock.EnsureLocked(LockWait).Locked);
        using var monitors = new PhysicalMonitorWatch(() => DisplayConfig.Query(false).Targets, TimeProvider.System,
            loggers.CreateLogger("Monitors"));
        using var panel = new SessionPanelAdapter(SessionPanelWindow.ForSession(), SessionPanelWindow.ForLockScreen(),
            loggers.CreateLogger("Panel"));
        var injector = new InputInjectorAdapter(new InputInjector(), loggers.CreateLogger("Input"));
        var devices = DeviceBackendsFactory.Start(loggers, data, config.Options.Devices);

        var platform = new HostPlatformServices(
            displays, topology, new SessionLockAdapter(), injector, guard,
            EventSink: events,
            Devices: devices,
            Placard: placard,
            Asker: new WindowConnectAsker(Environment.ProcessPath ?? "Galnevia", loggers.CreateLogger("Ask")),
            Ssh: new SshServerAdapter(data, loggers.CreateLogger("Ssh")),
            Keyboard: new WindowsKeyboardLayouts(supervisor, injector.Injector, new WindowsKeyboardWin32(),
                new WindowsLayoutReader(), data, ownSession, loggers.CreateLogger("Keyboard")),
            ConsoleAccount: () => ConsoleAccount.Read()!,
            Monitors: monitors,
            Panel: panel,
            ConsoleSid: () => ConsoleAccount.ReadSid()!,
            DiagnosticIndicator: new DiagnosticRecordingIndicator(placard, guard));

        await using var runtime = new HostRuntime(platform, new ScreenFrameSourceFactory(loggers.CreateLogger("Capture")),
            supervisor, data, new HostRuntimeOptions(), loggers);
        diagnostics.Attach(runtime, driver.GetDiagnostics);
        using var pulse = new PulseSource(new PulseFacts(runtime, injector, selfCheck).Read, pipe.SendPulse,
            loggers.CreateLogger("Pulse"));

        await supervisor.StartAsync(() => runtime.State).ConfigureAwait(false);
        lockState.Start();
        pulse.Start();
        await runtime.StartAsync().ConfigureAwait(false);
        log.LogInformation("Serving session {Session}", ownSession);

        var reason = await Task.WhenAny(stopped.Task, runtime.StopRequested).ConfigureAwait(false) == stopped.Task
            ? stopped.Task.Result
            : SupervisorStopReason.Requested;
        await runtime.StopAsync().ConfigureAwait(false);
        lockState.Dispose();

        if (!StreamerHost.LeaveToConsoleHost(driver, ownSession, log))
        {
            StreamerHost.LockBeforeLeaving(driver, log);
        }

        driver.Dispose();
        return ExitOf(reason);
    }
}
