/*
 * Records a hung streamer when diagnostics allow it. Collect checks that reporting is on and that
 * the spacing permits another capture, then starts two background tasks and returns at once. One
 * task runs a helper that writes the desktop to a text file. The other takes the dump, waits for
 * that text, adds machine state and the streamer's log tail, and files the report. Callers get
 * both tasks through HangProgress, and the second finishes as soon as the dump attempt ends.
 */
using Galnevia.Diagnostics;
using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Service.Supervision;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Diagnostics;

/// <summary>
/// Writes down, at the moment the streamer is given up on, what it looks like: the desktop as a helper reads it,
/// a dump of the streamer, the machine's state and the tail of the streamer's log.
/// </summary>
internal sealed class HangEvidence : IHangEvidence
{
    /// <summary>How far back the log goes.</summary>
    private const int LogLines = 120;

    /// <summary>
    /// The helper is killed after this long, and the dump attempt is given six seconds.
    /// </summary>
    private static readonly TimeSpan HelperWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DumpWait = TimeSpan.FromSeconds(6);
    private readonly string _dataDirectory;
    private readonly string _executable;
    private readonly bool _asSystem;
    /// <summary>
    /// Called anew on each use, so whether diagnostics are on is read at every hang rather than
    /// fixed at construction.
    /// </summary>
    private readonly Func<CrashReporter> _reporter;
    private readonly EvidenceSpacing _spacing;
    private readonly ILogger _logger;

    public HangEvidence(string dataDirectory, string executable, bool asSystem, Func<CrashReporter> reporter, ILogger logger, EvidenceSpacing? spacing = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentException.ThrowIfNullOrEmpty(executable);
        _dataDirectory = dataDirectory;
        _executable = executable;
        _asSystem = asSystem;
        _reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _spacing = spacing ?? new EvidenceSpacing();
    }

    public HangProgress Collect(HangCase hang)
    {
        ArgumentNullException.ThrowIfNull(hang);
        var reporter = _reporter();
        if(!reporter.Enabled)
        {
            _logger.LogInformation("The streamer is {Reason} ({Detail}); diagnostics are off, so nothing of it is written down", hang.Reason, hang.Detail);
            return HangProgress.Nothing;
        }
        // Checked only after the enabled test, so the spacing is never consulted while diagnostics
        // are off.
        if(!_spacing.TryTake())
        {
            _logger.LogInformation("The streamer is {Reason} ({Detail}); the last dump is too recent for another", hang.Reason, hang.Detail);
            return HangProgress.Nothing;
        }
        var folder = DiagnosticsLayout.Folder(_dataDirectory);
        var dump = ProcessDump.NewFile(folder, ".dmp");
        var snapshot = ProcessDump.NewFile(folder, ".txt");
        ProcessDump.ClearLeftovers(folder);
        // The desktop is read by a helper while the dump is taken from here.
        var snapshotReady = Task.Run(() => ReadDesktop(folder, snapshot));
        // Continuations run asynchronously so that anyone waiting on the dump does not run inline
        // on the thread that still has to build the report.
        var dumped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Not awaited: Collect returns while the dump is still being taken, and failures inside
        // Finish only reach the log.
        _ = Task.Run(() => Finish(hang, snapshotReady, dump, snapshot, dumped));
        return new HangProgress(snapshotReady, dumped.Task);
    }

    private void Finish(HangCase hang, Task<string> snapshotReady, string dump, string snapshot, TaskCompletionSource dumped)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dump)!);
            var (size, failure) = ProcessDump.Attempt(hang.ProcessId, dump, DumpWait);
            // Signalled as soon as the dump attempt ends, so waiters can go on before the slower
            // report is built.
            dumped.TrySetResult();
            // Waited for after the dump is written.
            var report = new System.Text.StringBuilder(snapshotReady.GetAwaiter().GetResult());
            if(failure is not null)
            {
                report.Append("== The dump\nnot written: ").Append(failure).Append("\n\n");
            }
            // The machine's own state, read by the service itself.
            report.Append(SystemSnapshot.Machine());
            // The log tail is the last 120 lines of the newest streamer-*.log under the data
            // directory's logs folder. A dump larger than 20 × 1024 × 1024 = 20,971,520 bytes is
            // passed as a null path with its size still given, so a 30 MiB dump is described but
            // not attached.
            _reporter().ReportHang(EnvironmentFacts.ProcessName("streamer"), hang.Reason, "The streamer: " + hang.Detail, hang.LastPulse?.Describe(), report.ToString(),
                LogTail.Read(LogTail.Newest(Path.Combine(_dataDirectory, "logs"), "streamer-*.log"), LogLines), size is <= 20L * 1024 * 1024 ? dump : null, size, hang.LastPulse?.SessionId);
            _logger.LogWarning("The streamer is {Reason}: written down with a dump of {Bytes} bytes", hang.Reason, size);
        }
        catch(Exception exception) when(exception is not OutOfMemoryException)
        {
            _logger.LogError(exception, "What the streamer looks like could not be written down");
        }
        finally
        {
            // Covers an early throw, before the dump ran or finished. If the task is already
            // complete, TrySetResult does nothing.
            dumped.TrySetResult();
            // Both files are removed after the report step returns, whether it succeeded or not.
            ProcessDump.Delete(dump);
            ProcessDump.Delete(snapshot);
        }
    }

    /// <summary>
    /// Runs the helper that writes what the desktop looks like to <paramref name="file"/> and returns what it wrote.
    /// </summary>
    private string ReadDesktop(string folder, string file)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var arguments = SnapshotMode.Arguments(file);
            // As SYSTEM, into the console session.
            if(_asSystem)
            {
                // The launcher's result is discarded. Success is judged only by whether the file
                // exists afterwards.
                _ = ConsoleSessionLauncher.RunAsSystem(new LaunchRequest
                {
                    ExecutablePath = _executable,
                    Arguments = arguments,
                    WorkingDirectory = Path.GetDirectoryName(_executable),
                    WaitTimeout = HelperWait,
                    KillOnTimeout = true,
                });
            }
            else
            {
                RunBesideThis(arguments);
            }
            // Each outcome yields a section in the same "== The desktop" form, so the report
            // always has one.
            return File.Exists(file) ? File.ReadAllText(file) : "== The desktop\nthe helper wrote nothing\n\n";
        }
        catch(Exception exception) when(exception is not OutOfMemoryException)
        {
            return "== The desktop\nthe helper could not be run: " + exception.Message + "\n\n";
        }
    }

    /// <summary>
    /// Runs the helper as a child of this process, killing it if it does not finish in time.
    /// </summary>
    private void RunBesideThis(IReadOnlyList<string> arguments)
    {
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        var start = new System.Diagnostics.ProcessStartInfo(_executable) { UseShellExecute = false, CreateNoWindow = true };
        foreach(var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using var process = System.Diagnostics.Process.Start(start);
        // Start can return null, in which case there is nothing to wait for.
        if(process is not null && !process.WaitForExit(HelperWait))
        {
            // Kill without arguments ends only this process, not any children it started.
            process.Kill();
        }
    }
}
