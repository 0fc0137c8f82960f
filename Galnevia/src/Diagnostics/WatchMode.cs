/*
 * Runs the watcher process. It reads the six arguments that Arguments builds, opens the window
 * process and its pulse memory, then polls until that process exits. Each pulse goes to a
 * WindowWatchJudge. A Hung or Blind verdict, if its own EvidenceSpacing allows, makes Collect send
 * a report through a CrashReporter whose outbox lies under the state directory. Only hung reports
 * try a memory dump, and the dump file is deleted afterwards. If the window or its pulse cannot be
 * reached, the listed exceptions end the process with 0.
 */
using System.Diagnostics;
using System.Globalization;
using Galnevia.Diagnostics;
using Galnevia.Host.Service.Diagnostics;

namespace Galnevia.Client.Diagnostics;

/// <summary>
/// The second process's whole life. It reads the window's pulse once a second, judges it,
/// and sends a report when the window hangs or shows nothing, spaced out while that lasts.
/// It ends when the window does.
/// </summary>
internal static class WatchMode
{
    /// <summary>
    /// WaitForExit(Tick) both paces the loop and notices the window's exit, so a pulse is read
    /// about once a second and the loop ends within a second of the exit.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DumpWait = TimeSpan.FromSeconds(10);

    private const int LogLines = 120;
    private const long OutboxBytes = 64L * 1024 * 1024;
    /// <summary>
    /// A dump larger than 20 MiB (20,971,520 bytes) is not attached. A 25 MiB dump, for example,
    /// sends only its size, and the file is still deleted.
    /// </summary>
    private const long LargestDump = 20L * 1024 * 1024;

    public static int Run(IReadOnlyList<string> args)
    {
        // Exit code 2 marks arguments that do not match the layout Arguments builds; every other
        // ending returns 0.
        if (!TryRead(args, out var processId, out var stateDirectory, out var install))
        {
            return 2;
        }

        try
        {
            using var window = Process.GetProcessById(processId);
            using var memory = WindowPulseMemory.Open(processId);
            var reports = new CrashReporter(new Reporter(new ReportOutbox(
                DiagnosticsLayout.Outbox(stateDirectory), OutboxBytes),
                "client-window", ProductVersion.Of(typeof(WatchMode).Assembly), install),
                EnvironmentFacts.ProcessName());
            var judge = new WindowWatchJudge();
            var builtAt = new EvidenceSpacing();
            var blindAt = new EvidenceSpacing();
            while (!window.WaitForExit(Tick))
            {
                switch (judge.Check(memory.Read()))
                {
                    // The two verdicts have separate spacings, so a run of hung verdicts does not
                    // hold back a blind report. A verdict whose spacing refuses does nothing on
                    // that tick.
                    case WindowVerdict.Hung when builtAt.TryTake():
                        Collect(reports, stateDirectory, processId, "hung",
                            "The window: its pulse stopped (5 s) while the process lives",
                            judge.Last, dump: true);
                        break;
                    case WindowVerdict.Blind when blindAt.TryTake():
                        Collect(reports, stateDirectory, processId, "blind",
                            "The window: pictures arrive and none is shown (15 s)",
                            judge.Last, dump: false);
                        break;
                }
            }
            return 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The window is gone already, or its pulse cannot be reached. Nothing can be
            // reported from here.
            return 0;
        }
    }

    public static IReadOnlyList<string> Arguments(int processId, string stateDirectory, string install)
    {
        return
        [
            "--watch", processId.ToString(CultureInfo.InvariantCulture),
            "--state-dir", stateDirectory,
            "--install", install
        ];
    }

    private static bool TryRead(IReadOnlyList<string> args, out int processId, out string stateDirectory,
        out string install)
    {
        processId = 0;
        stateDirectory = string.Empty;
        install = string.Empty;
        // NumberStyles.None accepts digits only, so "-5", " 12" or "+12" fail to parse and Run
        // returns 2.
        if (args.Count != 6 || args[0] != "--watch" || args[2] != "--state-dir" || args[4] != "--install"
            || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out processId))
        {
            return false;
        }
        stateDirectory = args[3];
        install = args[5];
        // An empty one cannot be told apart from a real one later, so it is refused here.
        return stateDirectory.Length > 0 && install.Length > 0;
    }

    private static void Collect(CrashReporter reports, string stateDirectory, int processId, string reason,
        string detail, WindowPulse? pulse, bool dump)
    {
        // Inside the Galnevia directory. A dump goes with the report only while it is small.
        var folder = DiagnosticsLayout.Folder(stateDirectory);
        // The path is chosen before the try so the finally can always delete it, whether the dump
        // was attached, too large or never written.
        var path = ProcessDump.NewFile(folder, ".dmp");
        try
        {
            Directory.CreateDirectory(folder);
            ProcessDump.ClearLeftovers(folder);
            // Only hung reports try a dump, waiting up to DumpWait; otherwise size and missed both
            // stay null.
            var (size, missed) = dump ? ProcessDump.Attempt(processId, path, DumpWait) : (null, null);
            var why = missed is null ? string.Empty : $"== The dump\nnot written: {missed}\n\n";
            var lines = LogTail.Read(LogTail.Newest(Path.Combine(stateDirectory, "logs"), "client*.log"), LogLines);
            // A null size fails the <= pattern, so no dump means no attached path, while the size
            // is still passed as it is.
            reports.ReportHang(
                EnvironmentFacts.ProcessName(), reason, detail, pulse?.Describe(),
                SystemSnapshot.Desktop() + why + SystemSnapshot.Machine(),
                lines, size is <= LargestDump ? path : null, size, pulse?.SessionId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The report is lost, and everything else about it.
        }
        finally
        {
            ProcessDump.Delete(path);
        }
    }
}
