/*
 * Builds and runs everything that keeps the streamer alive, and picks each piece by how the
 * process runs: as LocalSystem or not, elevated or not, as the service or in a console. The
 * constructor wires the loggers and the streamer supervisor with its launcher and emergency lock.
 * It also wires, when their conditions hold, the SSH server, pair listener, updater and lifecycle
 * publisher. Start launches the supervisor loop, the status writers and the updater as background
 * tasks, and the last three share one cancellation source. Stop must follow Start and tears down
 * in a fixed order: supervisor, side services, cancelled tasks, diagnostics. Dispose then releases
 * the event handlers, keyboard slots and loggers.
 */
using Galnevia.Diagnostics;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Host.Service.Diagnostics;
using Galnevia.Host.Service.Keyboard;
using Galnevia.Host.Service.Pairing;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Ssh;
using Galnevia.Host.Service.Supervision;
using Galnevia.Host.Service.Updates;
using Galnevia.Host.Service.Windows;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Host.Service.Hosting;

/// <summary>
/// The work run while the supervisor owns the PC: the supervisor, the status file for the
/// tray, and the service's own log. `galnevia-host.exe run` runs the same pieces in a
/// console, so everything below is the platform's and nothing about how it started.
/// </summary>
internal sealed class SupervisorHost : IDisposable
{
    /// <summary>The longest the graphics profile is waited for: the driver can take long, and starting cannot wait for that.</summary>
    private static readonly TimeSpan GraphicsProfileWait = TimeSpan.FromSeconds(5);

    private readonly ILoggerFactory _loggers;
    private readonly ILogger _logger;
    private readonly StreamerSupervisor _supervisor;
    private readonly ISessionSource _sessions;
    private readonly string _dataDirectory;
    private readonly string _streamerFileName;
    private readonly bool _elevated;
    private readonly SshServerSupervisor? _ssh;
    private readonly ServiceUpdater? _updater;
    private readonly KeyboardSlots? _keyboard;
    private readonly PairPipeServer? _pairs;
    private readonly HostDiagnostics _diagnostics;
    private readonly HostLifecyclePublisher? _lifecycle;
    /// <summary>
    /// Kept in a field so Dispose can remove the same delegate it added.
    /// </summary>
    private readonly UnhandledExceptionEventHandler _onUnhandled;
    /// <summary>
    /// Cancels only the status writer, the registry mirror and the updater loop; the supervisor
    /// loop is ended through RequestStop instead.
    /// </summary>
    private readonly CancellationTokenSource _statusStop = new();
    /// <summary>
    /// 0 until Shutdown first runs, then 1. It is set atomically so a repeated Shutdown does
    /// nothing, and Stop reads it to skip the "stopping" announcement.
    /// </summary>
    private int _shutdown;
    /// <summary>
    /// These start as completed tasks, so Stop can await all four even when a piece was never
    /// started, for example the updater in a run that is not the installed service.
    /// </summary>
    private Task _supervising = Task.CompletedTask;
    private Task _reporting = Task.CompletedTask;
    private Task _mirroring = Task.CompletedTask;
    private Task _updating = Task.CompletedTask;

    /// <summary>The listener for pairings from a session signed in on the PC; null when the run is not LocalSystem.</summary>
    internal static PairPipeServer? PairPipeFor(bool system, string dataDirectory, ILoggerFactory loggers) =>
        system
            ? new PairPipeServer(dataDirectory, new PairPipeServerOptions(), loggers.CreateLogger("Pairs"), TimeProvider.System)
            : null;

    /// <summary>
    /// Only constructs; nothing runs until Start. Any exception here leaves the host unbuilt, and
    /// HostWindowsService reports IO, access and invalid-operation failures to the event log.
    /// </summary>
    public SupervisorHost(string dataDirectory, ISessionSource sessions, bool console)
    {
        _dataDirectory = dataDirectory;
        _sessions = sessions;
        var logDirectory = Path.Combine(dataDirectory, "logs");

        // An elevated run applies DataDirectoryAccess to the folder; an unelevated one only makes
        // sure the folder exists.
        var elevated = MachineSetup.IsProcessElevated();
        _elevated = elevated;
        if (elevated)
        {
            DataDirectoryAccess.Apply(dataDirectory);
        }
        else
        {
            Directory.CreateDirectory(dataDirectory);
        }

        // Both the recent buffer and the digest are logging providers and are also handed to
        // HostDiagnostics, so diagnostics read exactly what was logged here.
        var recent = new RecentLogBuffer(500, LogLevel.Information);
        var digest = new LogDigest();
        _loggers = LoggerFactory.Create(builder =>
        {
            // Applies to every provider, so the LogDebug calls in this class are dropped
            // everywhere.
            builder.SetMinimumLevel(LogLevel.Information);
            // The file is the diagnosable record when nothing was watching; the event log
            // is what a machine's own monitoring already watches; the console is the one
            // somebody is already looking at when the service is run from it and not from
            // `sc`.
            builder.AddProvider(new FileLoggerProvider(logDirectory, "service"));
            // The recent window the remote diagnosis reads.
            builder.AddProvider(recent);
            // The errors and warnings, grouped.
            builder.AddProvider(digest);
            // The event log is used only when elevated and only from Error up. A warning therefore
            // reaches the file, the buffer and the digest but never the event log.
            if (elevated)
            {
                builder.AddEventLog(settings =>
                {
                    settings.SourceName = "GalneviaHost";
                    settings.LogName = "Application";
                    settings.Filter = (_, level) => level >= LogLevel.Error;
                });
            }
            if (console)
            {
                builder.AddSimpleConsole(options =>
                {
                    options.SingleLine = true;
                    // A line is prefixed like "14:03:07.215 ".
                    options.TimestampFormat = "HH:mm:ss.fff ";
                });
            }
        });
        _logger = _loggers.CreateLogger("Supervisor");

        // LocalSystem decides the launcher, the emergency lock, SSH, pairing, the keyboard slots,
        // the updater and the warning below.
        var machine = MachineSetup.IsLocalSystem();
        if (!machine)
        {
            _logger.LogWarning("Not running as LocalSystem: the streamer is started as a child process in this session, which is for debugging only");
        }

        // The streamer is started from this same executable, so the path of this process is the
        // streamer's path. Without it nothing can run, and the exception stops construction.
        var streamerPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of this executable is unknown, so the streamer cannot be started.");
        // Only the file name is kept, to name the streamer in the NVIDIA profile.
        _streamerFileName = Path.GetFileName(streamerPath);
        // The keyboard slots are installed only as LocalSystem, elevated, on a 64-bit machine.
        if (machine && elevated && WindowsKeyboardLayoutStore.IsX64)
        {
            _keyboard = KeyboardSlots.ForThisMachine(_loggers.CreateLogger("Keyboard"));
        }

        // Cleanup is set only when keyboard slots exist, so a run without them passes null for
        // both.
        var options = new SupervisorOptions
        {
            StreamerPath = streamerPath,
            DataDirectory = dataDirectory,
            ShutdownIntent = WindowsShutdownIntent.WasInProgressAt,
            Keyboard = _keyboard,
            Cleanup = _keyboard is null ? null : _keyboard.CleanupAsync,
        };
        IStreamerLauncher launcher;
        IEmergencyLock emergencyLock;
        if (machine)
        {
            // As the service it cannot start it in the session it is in; that session is
            // not the console's and nobody who uses the PC is in it.
            launcher = new ConsoleSessionStreamerLauncher(logDirectory);
            emergencyLock = new ConsoleSessionEmergencyLock(streamerPath);
        }
        else
        {
            launcher = new SameSessionStreamerLauncher();
            emergencyLock = new SameSessionEmergencyLock(streamerPath);
        }
        // The crash-reporter lambda reads _diagnostics when called, and _diagnostics is assigned
        // further down. It therefore yields null if it is called before the constructor finishes.
        _supervisor = new StreamerSupervisor(options, launcher, sessions: sessions,
            secureAttention: new SecureAttention(), emergencyLock, TimeProvider.System,
            logger: _logger, streamerLogger: _loggers.CreateLogger("Streamer"),
            hangs: new HangEvidence(dataDirectory, streamerPath, machine,
                // A method rather than the reporter read here: the diagnostics are built below.
                () => _diagnostics.Crash, _loggers.CreateLogger("Diagnostics")));

        // The SSH server sits beside the streamer, and only LocalSystem runs it.
        var streamerFolder = Path.GetDirectoryName(streamerPath)!;
        // Both conditions must hold: LocalSystem, and the server executable present in the
        // streamer's folder.
        if (machine && SshServerSupervisor.IsAvailable(streamerFolder))
        {
            _ssh = new SshServerSupervisor(streamerFolder, dataDirectory, _loggers.CreateLogger("Ssh"));
        }
        else
        {
            _logger.LogInformation(machine
                ? "No SSH server: '{Path}' is not there; the PC takes no SSH tunnel"
                : "No SSH server: not running as LocalSystem", SshServerLayout.ServerExecutable(streamerFolder));
        }

        // Non-null only as LocalSystem; Start and Stop use null-conditional calls for it.
        _pairs = PairPipeFor(machine, dataDirectory, _loggers);

        // Only the installed service may replace the installer that serves it: an elevated
        // run from a build folder or a portable copy is not the thing being updated, and
        // pointing the update area at its folder would replace an installed one with a
        // copy of itself.
        if (machine && elevated && string.Equals(
                Path.GetFullPath(streamerFolder),
                Path.GetFullPath(SetupLayout.InstallDirectory), StringComparison.OrdinalIgnoreCase))
        {
            _updater = new ServiceUpdater(
                new ServiceUpdaterOptions
                {
                    DataDirectory = dataDirectory,
                    RunningVersion = BuildVersion.OfThisProcess(),
                    ServerUrl = () => ServiceUpdater.ReadServerUrl(dataDirectory),
                    Status = _supervisor.GetStatus,
                },
                new ServerUpdateSource(),
                new ProcessUpdateApplier(),
                TimeProvider.System,
                _loggers.CreateLogger("Updates"));
            // A supervisor request for an update is routed to the updater's immediate check.
            _supervisor.UpdateRequested += _updater.RequestNow;
        }
        else
        {
            _logger.LogInformation("Updates: this run does not keep the installed copy current (not the service from '{Folder}')",
                SetupLayout.InstallDirectory);
        }

        // The SSH callback reports true when a server exists and null otherwise, never false. The
        // setup object is passed only to an elevated run.
        _diagnostics = new HostDiagnostics(
            dataDirectory,
            ProductVersion.Of(typeof(SupervisorHost).Assembly),
            recent, digest,
            _supervisor, sessions,
            () => _ssh is null ? null : true,
            elevated ? new MachineSetup() : null,
            _loggers);

        // Only the service publishes lifecycle events. The computer name is read from the
        // supervisor each time it is needed, not captured now.
        if (!console)
        {
            // Only the service announces its lifecycle.
            _lifecycle = new HostLifecyclePublisher(dataDirectory, _loggers.CreateLogger("Lifecycle"),
                presence: () => _supervisor.LastPresenceId);
        }

        // Non-Exception objects are ignored. Otherwise the exception is logged and reported as
        // fatal, and the diagnostics get up to 3 seconds to flush, because the process is about to
        // end.
        _onUnhandled = (_, e) =>
        {
            if (e.ExceptionObject is not Exception exception)
            {
                return;
            }

            _logger.LogCritical(exception, "Unhandled exception; the service exits");
            _diagnostics.Crash.Report(exception, fatal: true);
            _diagnostics.FlushAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
        };
        AppDomain.CurrentDomain.UnhandledException += _onUnhandled;
        // Subscribed only when an updater exists. Dispose removes the handler in every case, and
        // removing a handler that was never added does nothing.
        if (_updater is not null)
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
    }

    /// <summary>
    /// Asks the NVIDIA driver to prefer maximum performance for the streamer; a failure is
    /// logged and otherwise left alone.
    /// </summary>
    private void PreferGraphicsPerformance()
    {
        try
        {
            // Set is logged as information and Unavailable as a warning. Any other outcome is
            // logged at debug, which the Information minimum drops.
            var result = NvidiaDriverProfile.PreferMaximumPerformance(_streamerFileName);
            switch (result.Outcome)
            {
                case NvidiaProfileOutcome.Written:
                    _logger.LogInformation("Graphics driver: NVIDIA profile '{Profile}' written for {Streamer}",
                        "Galnevia", _streamerFileName);
                    break;
                case NvidiaProfileOutcome.Failed:
                    _logger.LogWarning("Graphics driver: the NVIDIA profile could not be written ({Detail})", result.Detail);
                    break;
                default:
                    _logger.LogDebug("Graphics driver: {Result}", result);
                    break;
            }
        }
        catch (Exception error)
        {
            // Every exception is caught, so the task in Start that runs this method never faults.
            _logger.LogWarning("Graphics driver: the NVIDIA settings could not be reached ({Error})", error.Message);
        }
    }

    /// <summary>
    /// Prepares what a started streamer is given: the machine-wide key where the graphics
    /// adapter to encode on is chosen.
    /// </summary>
    private void PrepareChoices()
    {
        // The key is machine-wide, so an unelevated run leaves it untouched.
        if (!_elevated)
        {
            _logger.LogDebug("Graphics card: not running with privileges; the key where the card to encode on is chosen is left as it is");
            return;
        }

        try
        {
            EncodingCardChoice.Prepare();
        }
        catch (Exception error)
        {
            // A failure is only logged, and starting goes on.
            _logger.LogWarning("Graphics card: the key where the card to encode on is chosen could not be made ({Error}); the most powerful card is used", error.Message);
        }
    }

    public Task Supervising => _supervising;

    public void Start()
    {
        _logger.LogInformation("Supervisor starting, data directory '{DataDirectory}'", _dataDirectory);

        // Runs before the loop starts, so a started streamer finds the key prepared.
        PrepareChoices();

        // Started before the loop, so the streamer is started with the profile in place,
        // but waited for for at most `GraphicsProfileWait`, not for good: the driver can
        // take long, and a start must not hang on it.
        var profiling = Task.Run(PreferGraphicsPerformance);
        // On timeout the task is not cancelled. It keeps writing in the background while the
        // supervisor starts.
        if (!profiling.Wait(GraphicsProfileWait))
        {
            _logger.LogWarning("Graphics driver: the NVIDIA settings are still being written after {Seconds} s; not waited for",
                GraphicsProfileWait.TotalSeconds);
        }

        // This is the task both hosts watch: the service exits when it faults, and the console
        // stops when it ends.
        _supervising = Task.Run(() => _supervisor.RunAsync());
        // Runs until _statusStop is cancelled in Stop.
        _reporting = Task.Run(() => StatusFileWriter.RunAsync(_supervisor, _sessions, _dataDirectory,
            TimeProvider.System, logger: _logger, cancellationToken: _statusStop.Token));

        _ssh?.Start();
        _pairs?.Start();
        _diagnostics.Start();
        // The lifecycle publisher starts only after the loop and the side services are running.
        _lifecycle?.Start(true);

        // Only an elevated run can write the machine's summary.
        if (_elevated)
        {
            // Writes to HKLM\SOFTWARE\Galnevia\Host, which needs elevation; it is stopped by the
            // same token as the status file.
            _mirroring = Task.Run(() => LiveStatusMirror.RunAsync(
                _supervisor, new HostSummaryStore(RegistryHive.LocalMachine, "SOFTWARE\\Galnevia\\Host"),
                TimeProvider.System, logger: _logger, cancellationToken: _statusStop.Token));
        }

        if (_updater is not null)
        {
            _updating = Task.Run(() => _updater.RunAsync(_statusStop.Token));
        }
    }

    public void Stop()
    {
        // The stop is requested first, so the loop winds down while the announcement below is
        // written.
        _supervisor.RequestStop();
        // Not after a shutdown, which has announced the end already.
        if (_lifecycle is not null && Volatile.Read(ref _shutdown) == 0)
        {
            _lifecycle.Publish("stopping");
            // Waits at most 1 second for the announcement to be written.
            _lifecycle.Flush(TimeSpan.FromSeconds(1));
        }
        try
        {
            // Loop failures are logged, not rethrown, so the rest of the teardown still runs.
            _supervising.GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            _logger.LogCritical(error, "The supervisor loop failed");
        }

        _ssh?.Stop();
        _pairs?.Dispose();
        // Cancelled only after the loop has ended, so status writing continues until the
        // supervisor has stopped.
        _statusStop.Cancel();
        _reporting.GetAwaiter().GetResult();
        _mirroring.GetAwaiter().GetResult();
        _updating.GetAwaiter().GetResult();
        // Disposed synchronously after every task that reports through it has ended.
        _diagnostics.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _lifecycle?.Dispose();
        _logger.LogInformation("Supervisor stopped");
    }

    /// <summary>A failure that made the host stop, logged and reported as fatal.</summary>
    public void LogCritical(Exception exception, string message)
    {
        // The message is passed as a template value, so braces inside it are not read as
        // placeholders.
        _logger.LogCritical(exception, "{Message}", message);
        _diagnostics.Crash.Report(exception, fatal: true);
    }

    /// <summary>The machine is going to sleep: tells the supervisor and announces it.</summary>
    public void Suspend()
    {
        // The supervisor is told before the announcement.
        _supervisor.NotifySuspend();
        // Flushed: the machine may be asleep before a later write.
        _lifecycle?.Publish("suspending");
        _lifecycle?.Flush(TimeSpan.FromSeconds(1));
    }

    /// <summary>The machine has resumed: tells the supervisor and announces it.</summary>
    public void Resume()
    {
        _supervisor.NotifyResume();
        _lifecycle?.Publish("resumed");
        // An update check is asked for now rather than at the next tick.
        _updater?.RequestNow();
    }

    /// <summary>The network came back: an update check is asked for now.</summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args)
    {
        // Reacts only when the network becomes available and Stop has not yet cancelled the loops.
        if (args.IsAvailable && !_statusStop.IsCancellationRequested)
        {
            _updater?.RequestNow();
        }
    }

    /// <summary>The machine is shutting down: tells the supervisor and announces it, once.</summary>
    public void Shutdown()
    {
        // The first caller sets 1 and proceeds; any later caller sees 1 and returns.
        if (Interlocked.Exchange(ref _shutdown, 1) != 0)
        {
            return;
        }

        _supervisor.NotifyShutdown();
        _lifecycle?.Publish("shutting-down");
        _lifecycle?.Flush(TimeSpan.FromSeconds(1));
    }

    public void Dispose()
    {
        // The handlers are removed first, so no later event reaches the token source or loggers
        // after they are disposed.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        AppDomain.CurrentDomain.UnhandledException -= _onUnhandled;
        // Dispose does not call Stop, so Stop is expected to have run first.
        _keyboard?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _statusStop.Dispose();
        // Disposed last, so logging during the keyboard cleanup still reaches the providers.
        _loggers.Dispose();
    }
}
