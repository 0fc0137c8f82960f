/*
 * Supports the exit and reporting paths of one session's streamer. Supervisor events are filtered
 * by kind and session, and the virtual display driver's state and watchdog length are written to
 * the log. At exit, the monitors held by the SudoVdaController are either kept for the console
 * session's streamer or, while they remain, preceded by a lock of the workstation. Both exit steps
 * catch every exception and only log it. The update feature is offered only to a copy run from the
 * Program Files folder with no updates-off marker.
 */
using System.Globalization;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime.Supervisor;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer;

/// <summary>The streamer process of one Windows session, started by the supervisor above it.</summary>
internal static partial class StreamerHost
{
    /// <summary>
    /// 250 ms gives four heartbeats a second.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>How long the locking at exit may wait for the workstation to be locked.</summary>
    private static readonly TimeSpan ExitLockWait = TimeSpan.FromSeconds(3);

    /// <summary>The least driver watchdog, in seconds, that the emergency lock of the service is timed for.</summary>
    public const int RequiredDriverWatchdogSeconds = 6;

    /// <summary>The folder that holds the ffmpeg build of this Galnevia release.</summary>
    private const string FfmpegFolder = "ffmpeg";

    /// <summary>
    /// Whether an event of the supervisor asks this streamer to stop its diagnostic recording: one of the kinds that
    /// do, naming this session or every session.
    /// </summary>
    internal static bool StopsRecording(SupervisorSessionEvent change, int ownSession) =>
        change.Kind is SupervisorSessionEventKind.ConsoleConnect
                or SupervisorSessionEventKind.ConsoleDisconnect
            && (change.SessionId < 0 || change.SessionId == ownSession);

    /// <summary>Logs the state of the virtual display driver and warns when its watchdog is too short.</summary>
    private static void ReportDriver(VirtualDisplayDiagnostics driver, Microsoft.Extensions.Logging.ILogger log)
    {
        // An unavailable driver is logged as an error with its problem, and the method returns
        // before the watchdog is looked at.
        if (!driver.Available)
        {
            LoggerExtensions.LogError(log,
                "The virtual display driver is not available ({Problem}): hidden sessions cannot start",
                driver.Problem);
            return;
        }

        LoggerExtensions.LogInformation(log, "Virtual display driver {Driver} {Version}, watchdog {Watchdog} s",
            driver.Driver, driver.ProtocolVersion, driver.WatchdogTimeoutSeconds);
        var watchdog = driver.WatchdogTimeoutSeconds;
        // A watchdog of zero or less is logged but not warned about. The bound is strict, so for
        // example 4 s warns while 6 s and 10 s do not.
        if (watchdog > 0 && watchdog < RequiredDriverWatchdogSeconds)
        {
            LoggerExtensions.LogWarning(log,
                "The driver's watchdog is {Watchdog} s, less than the {Required} s the emergency lock of the service is timed for: run 'Galnevia install' again and restart the display device or the PC",
                driver.WatchdogTimeoutSeconds, RequiredDriverWatchdogSeconds);
        }
    }

    /// <summary>
    /// Leaves the virtual monitors in place at exit when this session no longer has the console, so the streamer of
    /// the console session keeps them.
    /// </summary>
    private static bool LeaveToConsoleHost(SudoVdaController controller, int ownSession,
        Microsoft.Extensions.Logging.ILogger log)
    {
        try
        {
            // This read sits inside the try, so a failure to query the console session falls to
            // the catch and the method returns false.
            var console = ConsoleSession.ActiveSessionId;
            // With no monitors, or when this session is the console, there is nothing to hand
            // over, and returning false leaves RemoveOnDispose as it was.
            if (controller.Monitors.Count == 0 || (int)console == ownSession)
            {
                return false;
            }

            // Only this path clears RemoveOnDispose, which keeps the monitors in place for the
            // console session's streamer.
            controller.RemoveOnDispose = false;
            // A console id of uint.MaxValue is reported as "none yet" rather than as a number.
            LoggerExtensions.LogInformation(log,
                "{Count} virtual monitor(s) are left at exit for the streamer of the console session ({Console}): this session no longer has the console",
                controller.Monitors.Count,
                console == uint.MaxValue ? "none yet" : console.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception error)
        {
            LoggerExtensions.LogError(log, error,
                "Whether this session still has the console could not be told at exit");
            return false;
        }
    }

    /// <summary>Locks the workstation before leaving while virtual monitors still exist.</summary>
    private static void LockBeforeLeaving(SudoVdaController controller, Microsoft.Extensions.Logging.ILogger log)
    {
        try
        {
            // With no monitors left, no lock is attempted.
            if (controller.Monitors.Count == 0)
            {
                return;
            }

            // This waits at most ExitLockWait, 3 s. The outcome is logged either way, and failing
            // to lock does not stop the exit.
            var locking = WorkstationLock.EnsureLocked(ExitLockWait);
            LoggerExtensions.LogWarning(log,
                "Virtual monitors still exist at exit: workstation {Outcome} before they are removed",
                locking.Locked ? "locked" : "NOT locked");
        }
        catch (Exception error)
        {
            // Exceptions are logged and swallowed so the exit carries on.
            LoggerExtensions.LogError(log, error, "Locking the workstation at exit failed");
        }
    }

    /// <summary>
    /// The features this host offers its clients: an update on request, only for the program installed under the
    /// program files folder and while updates are not turned off in the data directory.
    /// </summary>
    internal static IReadOnlyList<string> HostFeaturesOf(string dataDirectory)
    {
        var installedDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Galnevia");
        // With no process path the directory is empty, and the Length check below then counts the
        // host as not installed.
        var programDirectory = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty) ?? string.Empty;
        // Both paths are made full and lose any trailing separator before an ordinal
        // case-insensitive compare, so differences in letter case or a final slash still match.
        var isInstalled = programDirectory.Length > 0 && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(programDirectory)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(installedDirectory)),
            StringComparison.OrdinalIgnoreCase);
        // Only the existence of the file updates/off under the data directory counts; its content
        // is not read.
        var updatesOff = File.Exists(Path.Combine(dataDirectory, "updates", "off"));
        if (!isInstalled || updatesOff)
        {
            // Either condition gives an empty list, so no feature is offered.
            return [];
        }

        return ["update-on-request"];
    }
}
