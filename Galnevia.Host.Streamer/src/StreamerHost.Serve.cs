/*
 * The serving half of StreamerHost: the Windows platform adapters are made and handed to the host
 * runtime (virtual displays, topology, session lock, input guard, the injector with the ghost hand-
 * off, devices, pointer watch, placard, panel, physical monitors, recording indicator, SSH server,
 * keyboard layouts, clipboard, awake request, stall scene and the connection question), FFmpeg is
 * loaded from beside the program, the runtime is started with the supervisor link, and the process
 * waits for the supervisor's stop. At the end the virtual monitors are left to the console
 * session's streamer or the workstation is locked before they go.
 */
using System.Reflection;
using Galnevia.Diagnostics;
using Galnevia.Host.Platform.Clipboard;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Streamer.Diagnostics;
using Galnevia.Host.Streamer.Logging;
using Galnevia.Host.Streamer.Platform;
using Galnevia.Media;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer;

internal static partial class StreamerHost
{
    /// <summary>
    /// Serves this session for the supervisor on <paramref name="pipeName"/> until it asks the
    /// streamer to stop or its pipe breaks; gives the reason of the stop.
    /// </summary>
    internal static async Task<SupervisorStopReason> ServeAsync(string pipeName, string dataDirectory, HostConfig config,
        ILoggerFactory loggers, RecentLogBuffer recent, StandardErrorLoggerProvider printed)
    {
        var log = loggers.CreateLogger("Streamer");
        var ownSession = (int)ConsoleSession.CurrentProcessSessionId;
        using var diagnostics = new StreamerDiagnostics(config, dataDirectory, ProductVersion.Of(Assembly.GetExecutingAssembly()),
            recent, loggers.CreateLogger("Diagnostics"));
        AppDomain.CurrentDomain.UnhandledException += (_, failure) =>
        {
            if (failure.ExceptionObject is Exception exception)
            {
                diagnostics.Crash.Report(exception, fatal: failure.IsTerminating, sessionId: diagnostics.CurrentSessionId);
            }
        };

        LoadFfmpeg(log);
        var stopped = new TaskCompletionSource<SupervisorStopReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        var events = new LateBoundSessionEventSink();
        var lockState = new LockStateWatcher(events, WorkstationLock.IsLocked, ownSession, loggers.CreateLogger("Lock"));
        var pipe = new NamedPipeSupervisorLink(pipeName, HeartbeatInterval);
        // The lines the streamer prints go to the service's log as well.
        printed.Printed += pipe.SendLog;
        // The supervisor's lock notices go to the lock watcher, which tells the session; a move of
        // the console stops a diagnostic recording; everything else goes on to the runtime.
        await using var supervisor = new FilteringSupervisorLink(pipe, change =>
        {
            if (StopsRecording(change, ownSession))
            {
                events.StopDiagnosticRecording();
            }

            return lockState.OnSupervisorEvent(change);
        });
        supervisor.StopRequested += reason => stopped.TrySetResult(reason);

        using var driver = new SudoVdaController();
        ReportDriver(driver.GetDiagnostics(), log);
        var selfCheck = new GuardSelfCheck();
        using var physical = (GuardPhysicalInputSource)PhysicalInputSourceFactory.Create(loggers, selfCheck);
        var guard = new InputGuardAdapter(physical, events);
        var placard = new PlacardAdapter(new PlacardWindow(), loggers.CreateLogger("Placard"));
        var topology = new DisplayTopologyAdapter(new DisplayTopology(), loggers.CreateLogger("Topology"), events,
            () => WorkstationLock.EnsureLocked(StreamerEntry.LockWait).Locked,
            shepherd: new WindowShepherd(new DesktopWindows(), loggers.CreateLogger("Windows")),
            icons: new IconShepherd(new DesktopIcons(), loggers.CreateLogger("Icons")));
        using var displays = new VirtualDisplayAdapter(driver, events, () => DisplayConfig.Query(false).Targets,
            loggers.CreateLogger("Displays"), lockWorkstation: () => WorkstationLock.EnsureLocked(StreamerEntry.LockWait).Locked);
        using var monitors = new PhysicalMonitorWatch(() => DisplayConfig.Query(false).Targets, TimeProvider.System,
            loggers.CreateLogger("Monitors"));
        using var panel = new SessionPanelAdapter(SessionPanelWindow.ForSession(), SessionPanelWindow.ForLockScreen(),
            loggers.CreateLogger("Panel"));

        // The client's pointer goes onto the ghost while the person at the PC holds the mouse.
        using var ghost = new GhostPointerWindow();
        using var hold = new PointerHold(ghost, () => physical.Health, loggers.CreateLogger("Pointer"));
        physical.Observed += hold.OnPhysical;
        using var inputThread = new InputInjector();
        var injector = new InputInjectorAdapter(inputThread, loggers.CreateLogger("Input"), hold);
        using var pointer = new PointerWatchAdapter(() => injector.Map, events, loggers.CreateLogger("Pointer"),
            () => new PointerProbe(), interval: null, readWindow: PointerWindow.Read);
        using var keyboard = new WindowsKeyboardLayouts(supervisor, inputThread, new WindowsKeyboardWin32(),
            new WindowsLayoutReader(), dataDirectory, ownSession, loggers.CreateLogger("Keyboard"));
        using var awake = new SystemAwakeAdapter(loggers.CreateLogger("Awake"));
        using var clipboard = OpenClipboard(loggers.CreateLogger("Clipboard"));
        var devices = DeviceBackendsFactory.Start(loggers, dataDirectory, config.Options.Devices);

        var platform = new HostPlatformServices(
            displays, topology, new SessionLockAdapter(), injector, guard,
            EventSink: events,
            Awake: awake,
            Devices: devices,
            Pointer: pointer,
            Ssh: new SshServerAdapter(dataDirectory, loggers.CreateLogger("Ssh")),
            Placard: placard,
            Clipboard: clipboard,
            Asker: new WindowConnectAsker(Environment.ProcessPath ?? "Galnevia", loggers.CreateLogger("Ask")),
            Scene: new StallSceneAdapter(physical, selfCheck),
            Keyboard: keyboard,
            ConsoleAccount: () => ConsoleAccount.Read()!,
            Monitors: monitors,
            Panel: panel,
            ConsoleSid: () => ConsoleAccount.ReadSid()!,
            DiagnosticIndicator: new DiagnosticRecordingIndicator(placard, guard));

        var options = new HostRuntimeOptions { Signaling = new HostSignalingOptions { Features = HostFeaturesOf(dataDirectory) } };
        await using var runtime = new HostRuntime(platform, new ScreenFrameSourceFactory(loggers.CreateLogger("Capture")),
            supervisor, dataDirectory, options, loggers);
        diagnostics.Attach(runtime, driver.GetDiagnostics);
        // The presence id the server gives this host goes on to the service, which announces it.
        runtime.Signaling.PresenceReceived += pipe.ReportPresence;
        using var pulse = new PulseSource(new PulseFacts(runtime, injector, selfCheck).Read, pipe.SendPulse,
            loggers.CreateLogger("Pulse"));

        try
        {
            // The runtime starts the supervisor link itself.
            await runtime.StartAsync().ConfigureAwait(false);
            lockState.Start();
            pulse.Start();
            log.LogInformation("Serving session {Session}", ownSession);
            await runtime.StopRequested.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            diagnostics.Crash.Report(failure, fatal: true, sessionId: diagnostics.CurrentSessionId);
            throw;
        }
        finally
        {
            await runtime.StopAsync().ConfigureAwait(false);
            lockState.Dispose();
            if (!LeaveToConsoleHost(driver, ownSession, log))
            {
                LockBeforeLeaving(driver, log);
            }
        }

        // A stop the runtime asked for itself counts as asked for.
        return stopped.Task.IsCompleted ? stopped.Task.Result : SupervisorStopReason.Requested;
    }

    /// <summary>Loads FFmpeg from its folder beside the program; without it only card encoders can stream.</summary>
    private static void LoadFfmpeg(ILogger log)
    {
        var folder = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, FfmpegFolder);
        try
        {
            FfmpegLoader.Load(folder);
            log.LogInformation("FFmpeg {Version} loaded from {Folder}", FfmpegLoader.Version, folder);
        }
        catch (FfmpegLoadException failure)
        {
            log.LogWarning("FFmpeg is not available: {Error}", failure.Message);
        }
    }

    /// <summary>The clipboard of this session; null where it cannot be watched, and the session then has none.</summary>
    private static SystemClipboardAdapter? OpenClipboard(ILogger log)
    {
        try
        {
            return new SystemClipboardAdapter(new WindowsClipboard(ClipboardContent.MaxPackedBytes), log);
        }
        catch (Exception failure) when (failure is InvalidOperationException or DllNotFoundException)
        {
            log.LogWarning("The clipboard is not shared: {Error}", failure.Message);
            return null;
        }
    }
}
