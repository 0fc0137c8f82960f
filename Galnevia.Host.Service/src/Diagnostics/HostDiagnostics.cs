/*
 * Runs the host's self-reporting. The constructor builds a cached configuration reader, an
 * outbox-backed reporter, and a sender whose transport reads the current credentials on every
 * request. It also builds a crash reporter, a log journal, a FailureLogJournal that is handed
 * SendNewLogs as its callback, and an exit-receipt journal. It then recovers pending receipts and
 * subscribes to supervisor and session events. Start launches the sender and a loop that wakes
 * every Poll to refresh the device id, report the environment once after enrollment, ship new log
 * excerpts, track state, exit and restart changes, send debounced or hourly health reports and
 * scan for dumps. Event handlers only count or journal. DisposeAsync unsubscribes first, then
 * cancels and awaits the loop before disposing the sender.
 */
using Galnevia.Diagnostics;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Reports;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Diagnostics;

/// <summary>
/// Wires the host service into the observability product: reads the ingest URL and
/// the device secret from the configuration the host itself keeps (through
/// <see cref="HostConfigReader"/>, every minute, so a re-enrollment is noticed
/// without a restart), aims a <see cref="Reporter"/> and its outbox at them, watches
/// the supervisor for lifecycle changes, reads the streamer's
/// dumps, and sends a health
/// report once an hour. Reading a crash changes nothing about how the host supervises.
/// </summary>
/// <remarks>
/// The outbox and the device key live in DataDirectory, which LocalSystem can write
/// and nobody else here can read — §16.9. The health pass is part of the service, not
/// something the session host wakes up for: it has to keep running when nobody has a
/// session open, which is exactly when a restart loop would otherwise go unseen.
/// </remarks>
internal sealed class HostDiagnostics : IAsyncDisposable
{
    /// <summary>How often the supervisor is asked how it is doing, at most.</summary>
    public static readonly TimeSpan HealthInterval = TimeSpan.FromHours(1);

    /// <summary>The first health report comes early, so a broken host is known of before the hour runs out.</summary>
    public static readonly TimeSpan FirstHealthDelay = TimeSpan.FromMinutes(2);

    /// <summary>Changes that land this close together become one report.</summary>
    public static readonly TimeSpan ChangeDebounce = TimeSpan.FromSeconds(30);

    /// <summary>How often the pass wakes up.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(5);

    /// <summary>How often the ingest URL is re-read from the configuration.</summary>
    public static readonly TimeSpan ConfigRefresh = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The biggest dump that is even offered for upload. A full memory dump of a
    /// streamer is most of its working set, so a bigger one is recorded by its size only —
    /// the file stays where Windows put it.
    /// </summary>
    public const long MaxDumpBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Lines taken from the newest streamer log for every failure report; the previous run's output
    /// log adds up to 60 more in front of them.
    /// </summary>
    private const int TailLines = 120;

    private readonly string _dataDirectory;
    private readonly string _version;
    private readonly LogDigest _digest;
    private readonly StreamerSupervisor _supervisor;
    private readonly StreamerExitJournal _exitJournal;
    private readonly ISessionSource _sessions;
    private readonly Func<bool?> _sshRunning;
    private readonly IMachineSetup? _machine;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    private readonly HostConfigReader _config;
    private readonly Reporter _reporter;
    private readonly ReportSender _sender;
    private readonly LogJournal _journal;
    private readonly FailureLogJournal _failureJournal;
    private readonly object _journalGate = new();
    /// <summary>
    /// When SendNewLogs last ran, written under _journalGate and compared by the loop against the
    /// periodic log interval; it is stamped before the archive is built, so a failed attempt still
    /// waits a full interval.
    /// </summary>
    private DateTimeOffset _journalSentAt;
    private readonly DateTimeOffset _started;
    private readonly CancellationTokenSource _stop = new();
    private Task _loop = Task.CompletedTask;
    /// <summary>
    /// Console-relevant session events since the last health report; incremented from event threads
    /// and read-and-zeroed atomically when a health report takes it.
    /// </summary>
    private int _consoleChanges;
    /// <summary>
    /// 0 until DisposeAsync first runs, then 1; an atomic once-flag also read by Start and
    /// SendNewLogs.
    /// </summary>
    private int _disposed;

    public HostDiagnostics(
        string dataDirectory,
        string version,
        RecentLogBuffer recent,
        LogDigest digest,
        StreamerSupervisor supervisor,
        ISessionSource sessions,
        Func<bool?> sshRunning,
        IMachineSetup? machine,
        ILoggerFactory loggers,
        TimeProvider? clock = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        // recent is not kept as a field; it only goes to the crash reporter and the failure log
        // journal below.
        ArgumentNullException.ThrowIfNull(recent);

        _dataDirectory = dataDirectory;
        _version = version;
        _digest = digest ?? throw new ArgumentNullException(nameof(digest));
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _sshRunning = sshRunning ?? throw new ArgumentNullException(nameof(sshRunning));
        _machine = machine;
        _clock = clock ?? TimeProvider.System;
        _logger = loggers.CreateLogger("Diagnostics");
        // Anchor for the uptime in health reports and for scheduling the first health report in
        // RunAsync.
        _started = _clock.GetUtcNow();

        _config = new HostConfigReader(dataDirectory, _clock);

        var outbox = new ReportOutbox(DiagnosticsLayout.Outbox(dataDirectory), 64L * 1024 * 1024, 400, _clock);
        // The constructor argument takes the device id once, falling back to "unenrolled", while
        // the DeviceId property is refreshed on every loop pass; the enabled check answers true
        // when no configuration can be read.
        _reporter = new Reporter(
            outbox,
            side: "host-service",
            version: version,
            installId: _config.Current?.DeviceId ?? "unenrolled",
            enabled: () => _config.Current?.Options.DiagnosticsEnabled ?? true,
            clock: _clock)
        {
            DeviceId = _config.Current?.DeviceId
        };

        // The transport asks for the host's current device secret on every request
        // (so a re-enrollment is picked up) through a HttpReportTransport it keeps.
        IReportTransport transport = new LazyReportTransport(() =>
        {
            var config = _config.Current;
            // Null (no configuration) makes the lazy transport answer Unauthorized instead of
            // sending; the values come through HostConfigReader, so they are at most ConfigRefresh
            // old.
            return config is null ? null : (HostConfig.ParseServerUrl(config.ServerUrl), config.DeviceId, config.DeviceSecret);
        });

        // Uses the same enabled predicate as the reporter, so writing and sending switch off
        // together.
        _sender = new ReportSender(outbox, transport, new ReportSenderOptions
        {
            Enabled = () => _config.Current?.Options.DiagnosticsEnabled ?? true
        }, _clock, _logger);

        // The environment is passed as a callback rather than a value, so it is gathered whenever
        // the crash reporter asks for it instead of once here.
        Crash = new CrashReporter(_reporter,
            process: EnvironmentFacts.ProcessName("run"),
            recent: recent,
            environment: () => Environment());

        // Reads the *.log files under the logs folder and keeps its own state in log-marks.txt
        // inside the diagnostics folder; 8L * 1024 * 1024 is 8,388,608 bytes.
        _journal = new LogJournal(
            Path.Combine(dataDirectory, "logs"),
            pattern: "*.log",
            marksPath: Path.Combine(DiagnosticsLayout.Folder(dataDirectory), "log-marks.txt"),
            folderInArchive: "logs",
            maxBytes: 8L * 1024 * 1024);
        // Starting at construction time puts the first periodic excerpt one interval away; the
        // loop's startup call to SendNewLogs stamps it again anyway.
        _journalSentAt = _clock.GetUtcNow();
        _failureJournal = new FailureLogJournal(
            recent,
            SendNewLogs,
            () => _config.Current?.Options.DiagnosticsEnabled ?? true,
            _clock);

        _exitJournal = new StreamerExitJournal(
            Path.Combine(DiagnosticsLayout.Folder(dataDirectory), "streamer-exits"),
            receipt =>
            {
                // The bool goes back to the journal as whether the receipt was taken care of;
                // ReportRawExit also answers true while reporting is disabled.
                return ReportRawExit(receipt);
            });
        _exitJournal.RecoveryFailed += (file, error) => _logger.LogError(error, "Streamer exit receipt {File} could not be recovered", file);
        try
        {
            // Runs before the supervisor handlers are attached, so receipts left on disk are
            // handed to ReportRawExit here first; read, access and JSON failures are logged and do
            // not stop construction.
            _exitJournal.Recover();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger.LogError(error, "Pending streamer exit receipts could not be recovered");
        }
        // Observed receipts pass through OnExitObserved, which checks Enabled; the expected and
        // unexpected notifications go straight to the journal.
        _supervisor.ExitObserved += OnExitObserved;
        _supervisor.ExitUnexpected += _exitJournal.Unexpected;
        _supervisor.ExitExpected += _exitJournal.Expected;
        _sessions.Changed += OnSessionChanged;
    }

    public CrashReporter Crash { get; }

    public ReportOutbox Outbox => _reporter.Outbox;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // The sender runs before the loop, so the startup excerpt the loop queues first can be
        // woken for and sent.
        _sender.Start();
        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Returns the sender's own result unchanged; nothing here waits on the loop.
    /// </summary>
    public Task<bool> FlushAsync(TimeSpan timeout)
        => _sender.TrySendNowAsync(timeout);

    public async ValueTask DisposeAsync()
    {
        // A second or concurrent call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Handlers come off first, so no supervisor or session event reaches a journal or counter
        // while the loop and sender wind down.
        _supervisor.ExitObserved -= OnExitObserved;
        _supervisor.ExitUnexpected -= _exitJournal.Unexpected;
        _supervisor.ExitExpected -= _exitJournal.Expected;
        _sessions.Changed -= OnSessionChanged;
        _failureJournal.Dispose();
        _stop.Cancel();
        // The loop ends quietly on cancellation, but awaiting it waits out any pass in progress,
        // including a SendNewLogs that may still wake the sender; only then is the sender
        // disposed.
        try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        await _sender.DisposeAsync().ConfigureAwait(false);
        // Disposed last, once nothing can still read its token.
        _stop.Dispose();
    }

    private async Task RunAsync()
    {
        var token = _stop.Token;
        // Backdating makes the hourly check first fire FirstHealthDelay after start: started at
        // 10:00, lastHealth is 9:02, and now - lastHealth reaches one hour at 10:02.
        var lastHealth = _started + FirstHealthDelay - HealthInterval;
        // MinValue makes the first pass scan dumps immediately.
        var lastDumpScan = DateTimeOffset.MinValue;
        // Baselines come from the current status, so an exit or state from before the loop started
        // is not counted as a change.
        var lastExit = _supervisor.GetStatus().LastExit;
        // Starting at zero means a supervisor that already has restarts counts as changed on the
        // first pass: with 2 restarts, a health report follows about ChangeDebounce later.
        var lastRestarts = 0;
        var lastState = _supervisor.GetStatus().ReportedState;
        // Transitions into "Active" since the last health report, sent as its session count.
        var sessions = 0;
        // Time of the first unreported change, or null; ??= keeps the earliest, so the debounce
        // runs from the first change and later changes do not push it back.
        DateTimeOffset? changedAt = null;
        var environmentReported = false;

        // Ticks every Poll on the given TimeProvider, so a fake provider drives the loop as well.
        using var timer = new PeriodicTimer(Poll, _clock);
        try
        {
            SendNewLogs("startup");
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                var now = _clock.GetUtcNow();
                try
                {
                    // Cheap on most passes, because HostConfigReader rereads at most once per
                    // ConfigRefresh.
                    _reporter.DeviceId = _config.Current?.DeviceId;

                    // The machine's own identity, once the host is enrolled (GAP 8):
                    // a report is only of use when it can be pinned to one machine.
                    if (!environmentReported && _config.Current is not null)
                    {
                        // Set before the call, so the environment is tried once per run; a
                        // rejected write leaves the stored fingerprint untouched and the next run
                        // tries again.
                        environmentReported = true;
                        ReportEnvironmentIfChanged();
                    }

                    var status = _supervisor.GetStatus();
                    // Logs go every 15 minutes while the supervisor reports "Active", otherwise
                    // hourly; SendNewLogs restamps _journalSentAt itself.
                    var logInterval = status.ReportedState == "Active"
                        ? TimeSpan.FromMinutes(15)
                        : TimeSpan.FromHours(1);
                    if (now - _journalSentAt >= logInterval)
                        SendNewLogs("periodic");

                    if (status.ReportedState != lastState)
                    {
                        // Only entries into "Active" count; leaving it only moves the baseline.
                        if (status.ReportedState == "Active")
                            sessions++;
                        lastState = status.ReportedState;
                    }

                    // String != compares by value, so a repeated identical exit text is not seen
                    // as a new exit.
                    if (status.LastExit != lastExit)
                    {
                        lastExit = status.LastExit;
                        changedAt ??= now;
                        if (status.LastExit is not null &&
                            !status.LastExit.StartsWith("exited with code ", StringComparison.Ordinal))
                        {
                            // A clean exit and "restart service" are normal operation. Every non-zero
                            // raw exit is reported once from the receipt journal instead, naturally
                            // combining the expected and unexpected restart paths.
                            ReportStreamerExit(status.LastExit, now);
                        }
                    }

                    if (status.Restarts != lastRestarts)
                    {
                        lastRestarts = status.Restarts;
                        changedAt ??= now;
                    }

                    // Either an hour since the last report or a change older than the debounce: a
                    // change at 10:15:00 is reported on the first 5-second tick at or after
                    // 10:15:30. Both clocks reset together.
                    if (now - lastHealth >= HealthInterval || (changedAt is { } at && now - at >= ChangeDebounce))
                    {
                        lastHealth = now;
                        changedAt = null;
                        // Reads and zeroes the console counter in one step, so an event arriving
                        // meanwhile lands in the next report.
                        ReportHealth(status, sessions, Interlocked.Exchange(ref _consoleChanges, 0));
                        sessions = 0;
                    }

                    // Dumps are scanned hourly on their own clock, starting on the first pass.
                    if (now - lastDumpScan >= HealthInterval)
                    {
                        lastDumpScan = now;
                        ScanDumps();
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
                {
                    _logger.LogWarning(error, "The diagnostics pass failed; tried again later");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs on the session source's thread and only counts, so it does no I/O there.
    /// </summary>
    private void OnSessionChanged(SupervisorSessionEvent sessionEvent)
    {
        // Connections and authentication helpers are normal product operation.
        // Only Console Mode host-swap state is interesting on its own.
        if (sessionEvent.Kind is SupervisorSessionEventKind.ConsoleConnect or SupervisorSessionEventKind.ConsoleDisconnect)
            Interlocked.Increment(ref _consoleChanges);
    }

    /// <summary>
    /// Puts together what the host's own productive log grew by since the last report,
    /// as one log-report of its own — whether something broke or not. This is the half
    /// that does not need a crash to have happened (§16.17 EF-7). A fresh archive
    /// identity is part of every enqueue: adding only UploadedAt could survive a crash
    /// and leave the temporary entitled to another upload later. Held in a
    /// small zip under DataDirectory (LocalSystem-only); the stored stamp stays behind
    /// if the bytes never landed.
    /// </summary>
    internal void SendNewLogs(string reason)
    {
        // Returns without stamping _journalSentAt, so while disabled the loop calls again on every
        // tick and each call returns here.
        if (!_reporter.Enabled || Volatile.Read(ref _disposed) != 0)
            return;

        // Serialises the startup call, the periodic loop call and the failure journal's calls,
        // which can come from different threads.
        lock (_journalGate)
        {
            _journalSentAt = _clock.GetUtcNow();
            string? archive = null;

            try
            {
                Directory.CreateDirectory(DiagnosticsLayout.Folder(_dataDirectory));
                // A UTC timestamp to the millisecond plus a 32-hex-digit GUID, so two calls in the
                // same millisecond still get different names.
                archive = Path.Combine(DiagnosticsLayout.Folder(_dataDirectory),
                    $"journal-{_clock.GetUtcNow():yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.zip");

                var queued = false;
                // The callback decides whether the archive is queued; queued carries that answer
                // back out of it.
                var result = _journal.TakeNew(archive, entitledResult =>
                {
                    var report = new LogsReport(reason, entitledResult.Files, entitledResult.Bytes, entitledResult.LeftOut);
                    // A non-null result means the outbox accepted the report with the archive
                    // attached; Bytes / 1024 is integer division, so 1,536 bytes shows as 1 KB.
                    queued = _reporter.Write("logs",
                        $"the logs of the host since they last went ({entitledResult.Bytes / 1024} KB, {reason})",
                        report, null, null, _config.Current?.DeviceId, null, archive, true) is not null;
                    return queued;
                });
                // Null from TakeNew returns here, neither deleting the archive path nor waking the
                // sender.
                if (result is null)
                    return;

                // A rejected archive is deleted at once; an accepted one wakes the sender instead
                // of waiting for its next round.
                if (!queued)
                    File.Delete(archive);
                else
                    _sender.Wake();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _logger.LogInformation("The new part of the host log could not be put together: {Message}", error.Message);

                // A zip that was put together but never queued stays in DiagnosticsFiles
                // until something asks for it — take it away, or the leftover is uploaded
                // with an archive name the report never carried.
                try
                {
                    if (archive is not null && File.Exists(archive)) File.Delete(archive);
                }
                catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private void ReportHealth(SupervisorStatus status, int sessions, int consoleChanges)
    {
        // Uptime is clamped so a clock reading earlier than _started never gives a negative value;
        // Top(10) takes the digest's leading entries.
        var health = new HealthReport(
            Phase: status.Phase.ToString(),
            ReportedState: status.ReportedState,
            Starts: status.Starts,
            Restarts: status.Restarts,
            FailedStarts: status.FailedStarts,
            WatchdogTerminations: status.WatchdogTerminations,
            ForcedStops: status.ForcedStops,
            LastExit: status.LastExit,
            UptimeSeconds: Math.Max(0d, (_clock.GetUtcNow() - _started).TotalSeconds),
            Driver: Driver(),
            SshRunning: _sshRunning(),
            FreeDiskMb: FreeDiskMb(),
            LogBytes: LogBytes(),
            Warnings: _digest.Warnings,
            Errors: _digest.Errors,
            TopMessages: _digest.Top(10),
            Sessions: sessions,
            ConsoleChanges: consoleChanges);

        // For example "<phase>, 2 restart(s), 5 error(s) in the last hour, last exit: terminated
        // by the watchdog".
        var summary = $"{health.Phase}, {health.Restarts} restart(s), {health.Errors} error(s) in the last hour" +
                      (health.LastExit is not null ? ", last exit: " + health.LastExit : string.Empty);
        _reporter.Write("health", summary, health);
    }

    /// <summary>
    /// Makes the raw process exit durable before any subsequent restart can replace
    /// <c>streamer-process.json</c>. The writer queues asynchronously and must not
    /// be allowed to perform diagnostic work itself.
    /// </summary>
    private void OnExitObserved(StreamerExitReceipt receipt)
    {
        // While disabled the receipt is not journaled at all.
        if (!_reporter.Enabled)
            return;
        _exitJournal.Observed(receipt);
    }

    private bool ReportRawExit(StreamerExitReceipt receipt)
    {
        if (!_reporter.Enabled)
            return true;

        // Previous run's output (up to 60 lines), then the newest streamer log (up to TailLines),
        // then one line naming the receipt.
        var tail = Tail(Path.Combine(_dataDirectory, "logs", "streamer-output.previous.log"), 60)
            .Concat(Tail(NewestStreamerLog(), TailLines))
            .Append($"Exit receipt {receipt.Id:N}: process {receipt.ProcessId}, session {receipt.SessionId}, exited {receipt.At:O}, observed {receipt.ObservedAt:O}")
            .ToArray();
        // True only when the crash reporter accepted the report, which the exit journal receives
        // as the callback result.
        return Crash.ReportFailure(
            "exit",
            $"The streamer exited with code {receipt.ExitCode}",
            tail,
            exitCode: receipt.ExitCode,
            at: receipt.At) is not null;
    }

    private void ReportStreamerExit(string lastExit, DateTimeOffset now)
    {
        string kind;
        int? code = null;
        // The kind is picked by the text's prefix; any other text reports nothing.
        if (lastExit.StartsWith("terminated by the watchdog", StringComparison.Ordinal))
        {
            kind = "watchdog";
        }
        else if (lastExit.StartsWith("terminated after ignoring", StringComparison.Ordinal))
        {
            kind = "forced-stop";
        }
        else if (lastExit.StartsWith("exited with code ", StringComparison.Ordinal) &&
                 int.TryParse(lastExit.AsSpan("exited with code ".Length), System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture, out var exitCode))
        {
            // These exit codes are the streamer ending normally, not crashes.
            if (exitCode is 0 or 1 or 3 or 5)
                return;
            kind = "exit";
            code = exitCode;
        }
        else
        {
            return;
        }

        var tail = Tail(Path.Combine(_dataDirectory, "logs", "streamer-output.previous.log"), 60)
            .Concat(Tail(NewestStreamerLog(), TailLines))
            .ToArray();
        // at is the tick that noticed the change, so it can trail the exit by up to one
        // Poll.
        Crash.ReportFailure(kind, "The streamer " + lastExit, tail, exitCode: code, at: now);
    }

    /// <summary>
    /// Looks for dump files the streamer and its child processes wrote and were
    /// not reported yet. A dump younger than a minute is left for a later pass:
    /// it may still be being written.
    /// </summary>
    private void ScanDumps()
    {
        var folder = DiagnosticsLayout.Dumps(_dataDirectory);
        if (!Directory.Exists(folder))
            return;

        var statePath = DiagnosticsLayout.DumpsState(_dataDirectory);
        // Dump names are compared ignoring case, both here and when the list is written back.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(statePath))
                reported.UnionWith(File.ReadAllLines(statePath).Where(l => l.Length > 0));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // When the list cannot be read the scan stops, so no dump is reported without being
            // checked against it.
            return;
        }

        var changed = false;
        // Oldest first, so reports and the stored list follow the order the dumps were written.
        foreach (var dump in new DirectoryInfo(folder).GetFiles("*.dmp").OrderBy(f => f.LastWriteTimeUtc))
        {
            if (reported.Contains(dump.Name))
                continue;
            // Example: a dump last written 40 seconds ago is skipped and picked up on the next
            // hourly scan.
            if (_clock.GetUtcNow() - new DateTimeOffset(dump.LastWriteTimeUtc) < TimeSpan.FromMinutes(1))
                continue;

            var tail = Tail(Path.Combine(_dataDirectory, "logs", "streamer-output.previous.log"), 60)
                .Concat(Tail(NewestStreamerLog(), TailLines))
                .ToArray();
            var process = dump.Name.Contains("streamer", StringComparison.OrdinalIgnoreCase)
                ? "the streamer"
                : "a process of the product";
            // The file is attached only up to MaxDumpBytes (20,971,520 bytes): a 25 MB dump sends
            // its size with a null file.
            Crash.ReportFailure(
                "native",
                $"Windows wrote a dump of {process} ({dump.Name}, {dump.Length / 1024} KB)",
                tail,
                dump: dump.Length <= MaxDumpBytes ? dump.FullName : null,
                dumpBytes: dump.Length,
                at: dump.LastWriteTimeUtc);
            // Marked as reported whatever ReportFailure returned.
            reported.Add(dump.Name);
            changed = true;
            _logger.LogWarning("A dump of a crashed process was found and reported: {Dump}", dump.Name);
        }

        if (changed)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
                // A failed write leaves the old list on disk, and the next scan reads that older
                // list.
                File.WriteAllLines(statePath, reported.Order(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Writes one environment report, only when the environment differs from what
    /// the host last reported. State only advances once the report is accepted by
    /// the outbox — a spool at its cap must not lose the environment behind it,
    /// because no other trigger asks again.
    /// </summary>
    private void ReportEnvironmentIfChanged()
    {
        var environment = Environment();
        var fingerprint = EnvironmentFacts.Fingerprint(environment);
        var statePath = DiagnosticsLayout.EnvironmentState(_dataDirectory);
        try
        {
            // The stored line is fingerprint plus version, so a new host version reports the
            // environment again even on unchanged hardware.
            if (File.Exists(statePath) && File.ReadAllText(statePath).Trim() == fingerprint + " " + _version)
                return;

            // The state is written only after the outbox accepts the report.
            if (_reporter.Write("environment", EnvironmentFacts.Line(environment), environment) is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
                File.WriteAllText(statePath, fingerprint + " " + _version);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private EnvironmentReport Environment()
    {
        // Only hardware graphics cards are listed; software adapters say nothing
        // about the machine.
        var graphics = new List<string>();
        var notes = new List<string>();
        try
        {
            foreach (var card in GraphicsCards.Enumerate())
                if (!card.Software) graphics.Add(card.Name);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            notes.Add("the graphics cards could not be listed: " + error.Message);
        }
        // The driver line is added even when the card listing failed.
        notes.Add("display driver: " + Driver());
        return EnvironmentFacts.Collect(graphics, elevated: true, notes: notes);
    }

    private string Driver()
    {
        // Without an IMachineSetup the driver is never queried.
        if (_machine is null)
            return "not asked (console run)";
        try
        {
            var watchdog = _machine.QueryDisplayWatchdog();
            // An int is the watchdog in seconds; null means the device answered nothing.
            return watchdog is int seconds
                ? $"SudoVDA, watchdog {seconds} s"
                : "not available (the device cannot be asked)";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return "not available (" + error.Message + ")";
        }
    }

    private long FreeDiskMb()
    {
        try
        {
            // Free space of the drive that holds the data directory; any failure gives 0.
            var root = Path.GetPathRoot(Path.GetFullPath(_dataDirectory));
            if (root is null) return 0;
            var info = new DriveInfo(root);
            // Whole megabytes, rounded down: 1,610,612,736 bytes gives 1536.
            return info.AvailableFreeSpace / (1024 * 1024);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }

    private long LogBytes()
    {
        try
        {
            var logs = new DirectoryInfo(Path.Combine(_dataDirectory, "logs"));
            // Every file directly in the logs folder counts, not only *.log; subfolders are not
            // included.
            return logs.Exists ? logs.EnumerateFiles().Sum(f => f.Length) : 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The newest file matching streamer-*.log in the logs folder, as chosen by LogTail.Newest.
    /// </summary>
    private string NewestStreamerLog() =>
        LogTail.Newest(Path.Combine(_dataDirectory, "logs"), "streamer-*.log");

    /// <summary>
    /// The last lines of a text file, without reading it whole: the streamer's log
    /// can be large by the time a report is put together.
    /// </summary>
    internal static IReadOnlyList<string> Tail(string path, int lines) => LogTail.Read(path, lines);
}
