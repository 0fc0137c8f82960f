/*
 * Gathers the client's diagnostics: one logger factory feeds a file provider, the in-memory recent
 * buffer and the digest, and a reporter writes crash, environment, session and log reports into a
 * local outbox. A sender drains that outbox through a switchable transport, which answers
 * Unauthorized until SignedIn installs an HTTP transport, so reports stay on disk while the device
 * is signed out. The constructor does no network I/O; Start must come next, to start the sender,
 * send the unsent log, arm the periodic timer and hook the process-wide exception events.
 * SendNewLog is the one path that archives new log parts, and it runs under a lock so the startup,
 * periodic, failure and session callers never archive the same part twice. DisposeAsync runs once
 * and undoes Start.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Diagnostics;
using Galnevia.Protocol.Reports;
using Microsoft.Extensions.Logging;
using Timer = System.Threading.Timer;

namespace Galnevia.Client.Diagnostics;

/// <summary>
/// The diagnostics of the client: the log, the reports, and their delivery
/// to the server.
/// </summary>
internal class ClientDiagnosticsCore : IAsyncDisposable
{
    /// <summary>The identifier of the installation, as the server's diagnostic console sees it.</summary>
    public string InstallId { get; }

    /// <summary>The version of the program, as the server's diagnostic console sees it.</summary>
    public string Version => _version;

    /// <summary>What the client wrote and still remembers, for the crash reports.</summary>
    public RecentLogBuffer Recent => _recent;

    /// <summary>The log-file prefix, and the prefix in the program log of a session.</summary>
    public const string LogPrefix = "client";

    /// <summary>
    /// Root for the marker files, the outbox, the log marks and the archives; the logs themselves
    /// may live elsewhere when a logs directory is passed in.
    /// </summary>
    private readonly string _stateDirectory;
    private readonly string _logsDirectory;
    private readonly string _version;

    private readonly IClientDiagnosticsFacts _facts;
    private readonly RecentLogBuffer _recent;
    private readonly Galnevia.Diagnostics.Reporter _reporter;
    /// <summary>
    /// Shared with the sender for its whole life; only the transport inside it changes on sign-in
    /// and sign-out.
    /// </summary>
    private readonly SwitchableTransport _transport;
    private readonly ReportSender _sender;
    /// <summary>
    /// Passed on to every HTTP transport that SignedIn builds, so one handler serves all sign-ins.
    /// </summary>
    private readonly HttpMessageHandler? _handler;

    /// <summary>Takes the part of the log of the program that was not sent yet.</summary>
    private readonly LogJournal _journal;

    /// <summary>
    /// Set while a session is running: every periodic check then sends the new
    /// part of the log.
    /// </summary>
    private volatile bool _inSession;

    /// <summary>Sends the new part of the log when the recent log shows a failure.</summary>
    private readonly FailureLogJournal _failureJournal;

    /// <summary>
    /// The setter writes the volatile field that the timer callback reads on a pool thread.
    /// </summary>
    public bool InSession { get => _inSession; set => _inSession = value; }

    /// <summary>Build the log, the reporter, and the sender — all of them without network I/O.</summary>
    /// <param name="logFile">Overrides the rolling file provider for tests.</param>
    public ClientDiagnosticsCore(
        string stateDirectory, string installId, Func<bool> enabled, IClientDiagnosticsFacts facts,
        HttpMessageHandler? handler = null, string? logsDirectory = null, ILoggerProvider? logFile = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        ArgumentException.ThrowIfNullOrEmpty(installId);
        ArgumentNullException.ThrowIfNull(facts);

        InstallId = installId;
        _stateDirectory = stateDirectory;
        // Without an override the logs go under the state folder, for example a state folder
        // C:\state gives C:\state\logs.
        _logsDirectory = logsDirectory ?? Path.Combine(stateDirectory, "logs");
        _facts = facts;
        _handler = handler;
        _version = ProductVersion.Of(GetType().Assembly);

        // The same buffer is a logging provider, the crash reporter's recent log and the failure
        // journal's source, so all three see one set of entries.
        _recent = new RecentLogBuffer(500, LogLevel.Information);
        Digest = new LogDigest();

        // The minimum level filters entries before any of the three providers receives them.
        Loggers = LoggerFactory.Create(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(logFile ?? new FileLoggerProvider(_logsDirectory, LogPrefix));
            builder.AddProvider(_recent);
            builder.AddProvider(Digest);
        });
        Logger = Loggers.CreateLogger("Diagnostics");

        // Reporter and sender share this outbox: the reporter only writes into it, and the sender
        // only reads from it and delivers.
        var outbox = new ReportOutbox(DiagnosticsLayout.Outbox(stateDirectory));
        _reporter = new Galnevia.Diagnostics.Reporter(outbox, "client-window", _version, installId, enabled);
        _transport = new SwitchableTransport();
        // The same enabled delegate goes to the reporter, the sender and the failure journal, so
        // one switch governs writing, sending and failure-driven log sends.
        _sender = new ReportSender(outbox, _transport, new ReportSenderOptions { Enabled = enabled }, logger: Logger);
        // The crash reporter collects the environment without screens, so a crash never waits on
        // listing monitors.
        Crash = new CrashReporter(_reporter, EnvironmentFacts.ProcessName(), _recent, () => CollectEnvironment(null));

        // The journal reads the *.log files of the logs directory and keeps its progress in
        // log-marks.txt in the diagnostics folder; the last argument is 8 MiB.
        _journal = new Galnevia.Diagnostics.LogJournal(_logsDirectory, "*.log", Path.Combine(DiagnosticsLayout.Folder(stateDirectory), "log-marks.txt"), "logs", 8L * 1024 * 1024);
        // Failure-driven sends go through SendNewLog and so take the same lock and the same
        // disabled and disposed checks as every other send.
        _failureJournal = new Galnevia.Diagnostics.FailureLogJournal(_recent, reason => SendNewLog(reason), enabled);
    }

    /// <summary>
    /// Disposed last in DisposeAsync, so logging during shutdown still reaches the providers.
    /// </summary>
    public Microsoft.Extensions.Logging.ILoggerFactory Loggers { get; }

    public LogDigest Digest { get; }

    /// <summary>
    /// Protected so that derived types log under the same "Diagnostics" category that the sender
    /// uses.
    /// </summary>
    protected Microsoft.Extensions.Logging.ILogger Logger { get; }

    public CrashReporter Crash { get; }

    /// <summary>Start sending, start the periodic check of the log, and start catching everything that escapes.</summary>
    public virtual void Start()
    {
        // The sender starts first, so the Wake calls of the startup send reach a running sender.
        _sender.Start();
        // Archiving runs on the thread pool, so Start does not block on file I/O.
        Task.Run(() => SendNewLog("startup"));

        // The due time equals the period: the first check comes 15 minutes after Start, then every
        // 15 minutes.
        _journalTimer = new Timer(_ =>
        {
            OnJournalTick();
        }, null, JournalInSession, JournalInSession);

        _onUnhandled = (_, e) =>
        {
            // Objects thrown that are not exceptions are ignored: nothing is logged or reported
            // for them.
            if (e.ExceptionObject is not Exception failure)
            {
                return;
            }

            Logger.LogCritical(failure, "Unhandled exception; the program exits");
            Crash.Report(failure, fatal: true);
            // Records the UTC time of the fatal failure under the state folder.
            FatalMarks.Note(_stateDirectory, DateTimeOffset.UtcNow);

            // The process is about to die, so the report is sent here and now,
            // with a short deadline so that the process does not hang when the
            // server is unreachable.
            _sender.TrySendNowAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
        };
        _onUnobserved = (_, e) =>
        {
            // Marked observed before anything else, so later steps that throw do not leave it
            // unobserved.
            e.SetObserved();
            Logger.LogError(e.Exception, "A task that nobody waited for failed");
            // GetBaseException reports the innermost cause instead of the wrapping
            // AggregateException.
            Crash.Report(e.Exception.GetBaseException(), fatal: false);
        };
        // The handlers are kept in fields so that DisposeAsync removes exactly the delegates added
        // here.
        AppDomain.CurrentDomain.UnhandledException += _onUnhandled;
        TaskScheduler.UnobservedTaskException += _onUnobserved;
    }

    /// <summary>
    /// The sender starts as soon as the process starts, but the address of the
    /// server and the sign-in exist only since the sign-in. Until this is called
    /// the reports wait in the store; after the sign-in every report of the
    /// device reaches the diagnostic console of the server, so that the support
    /// does not have to collect any file.
    /// </summary>
    public void SignedIn(Uri serverUrl, IAccessTokenProvider tokens)
    {
        ArgumentNullException.ThrowIfNull(serverUrl);
        ArgumentNullException.ThrowIfNull(tokens);

        // Each sign-in builds a new transport; Use disposes the one it replaces.
        _transport.Use(new HttpReportTransport(serverUrl, ReportCredentials.Bearer(async cancellationToken =>
        {
            try
            {
                // A signed-out or failed refresh yields null instead of an exception; any other
                // exception from the token provider propagates.
                return await tokens.GetAccessTokenAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception caught) when (caught is SignedOutException or TokenRefreshException)
            {
                return null;
            }
        }), _handler));

        // Prompts the sender, so reports that waited while signed out need not wait for its next
        // cycle.
        _sender.Wake();
    }

    /// <summary>Stop addressing the server: the signed-out device collects reports, but does not send them.</summary>
    public void SignedOut() => _transport.Use(null);

    /// <summary>Write a report of the environment when it differs from the one last reported for this version.</summary>
    public void ReportEnvironmentIfChanged(ILocalScreens? screens)
    {
        try
        {
            var environment = CollectEnvironment(screens);
            var fingerprint = EnvironmentFacts.Fingerprint(environment);
            // The marker holds the fingerprint and the version separated by a space, such as "F
            // 2.1.0" for fingerprint F and version 2.1.0.
            var marker = DiagnosticsLayout.EnvironmentState(_stateDirectory);

            // An unchanged environment is reported again after an upgrade, because the version in
            // the marker no longer matches.
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == $"{fingerprint} {_version}")
            {
                return;
            }

            // The marker is written only when the reporter stored the report; after a null result
            // (reporting off or a failed write) the next call tries again.
            if (_reporter.Write("environment", EnvironmentFacts.Line(environment), environment) is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                File.WriteAllText(marker, $"{fingerprint} {_version}");
            }
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // A read-only profile does not stop the client.
        }
    }

    /// <summary>Write the report of a session that ended at <paramref name="endedAt"/>, wake the sender, and send the new part of the log with the ids of that session.</summary>
    public void ReportSession(SessionReport report, string title, string? deviceId, string? sessionId, DateTimeOffset endedAt)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The report is dated at the session's end rather than at the time of writing.
        _reporter.Write("session", title, report, sessionId: sessionId, deviceId: deviceId, at: endedAt);
        _sender.Wake();

        // The log send runs off the caller's thread, so ending a session does not wait on
        // archiving.
        Task.Run(() => SendNewLog("session", deviceId: deviceId, sessionId: sessionId));
    }

    /// <summary>The facts of this installation, as the server's diagnostic console sees them.</summary>
    /// <param name="screens">The monitors of the system, or null where the caller cannot list them.</param>
    /// <remarks>Collection, not reporting: nothing is written from here.</remarks>
    public EnvironmentReport CollectEnvironment(ILocalScreens? screens)
    {
        // Each probe below has its own try, so one failing probe only adds a note and the others
        // still contribute; OutOfMemoryException always propagates.
        var notes = new List<string>();

        var graphicsCards = new List<string>();
        try
        {
            graphicsCards.AddRange(_facts.GraphicsCards());
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            notes.Add($"the graphics cards could not be listed: {caught.Message}");
        }

        var monitors = new List<MonitorReport>();
        if (screens is not null)
        {
            try
            {
                var all = screens.GetScreens();
                // An empty list adds a note and yields no monitors; it is not treated as a
                // failure.
                if (all.Count == 0)
                {
                    notes.Add("the system listed no monitors");
                }

                for (var index = 0; index < all.Count; index++)
                {
                    var screen = all[index];
                    monitors.Add(new MonitorReport(screen.Bounds.Width, screen.Bounds.Height, ScaleOf(all, index, notes), screen.RefreshHz, screen.Primary));
                }
            }
            catch (Exception caught) when (caught is not OutOfMemoryException)
            {
                notes.Add($"the monitors could not be listed: {caught.Message}");
            }
        }

        bool elevated;
        try
        {
            // A failed elevation check counts as not elevated and, unlike the other probes, leaves
            // no note.
            elevated = _facts.Elevated();
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            elevated = false;
        }

        try
        {
            notes.AddRange(_facts.Notes());
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            notes.Add($"the notes of the system could not be read: {caught.Message}");
        }

        // Every note, the system's and the failure messages alike, passes through Scrub.Text
        // before it is collected.
        var collected = EnvironmentFacts.Collect(
            graphicsCards,
            monitors,
            elevated,
            notes.Select(Scrub.Text).ToList());

        // The system's own name of the operating system wins; its culture only
        // fills in where none was collected.
        string? os = null;
        string? culture = null;
        try
        {
            // Both facts share one try: if Os throws, culture stays null as well; if Culture
            // throws, the name of the system is kept.
            os = _facts.Os;
            culture = _facts.Culture;
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            // The facts collected so far stay.
        }

        // For example, collected Os "X" and system Os "Windows 11" give "Windows 11"; collected
        // Culture empty and system Culture "de-DE" give "de-DE", while a non-empty collected
        // culture is kept.
        return collected with
        {
            Os = string.IsNullOrEmpty(os) ? collected.Os : os,
            Culture = string.IsNullOrEmpty(collected.Culture) && !string.IsNullOrEmpty(culture) ? culture : collected.Culture,
        };
    }

    /// <summary>
    /// A scale that cannot be read becomes 100 with a note; monitors are numbered from 1 in that
    /// note, so index 0 is "monitor 1".
    /// </summary>
    private int ScaleOf(IReadOnlyList<LocalScreen> screens, int index, List<string> notes)
    {
        try
        {
            return _facts.ScaleOf(screens, index);
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            notes.Add($"the scale of monitor {index + 1} could not be read: {caught.Message}");
            return 100;
        }
    }

    /// <summary>The interval of the periodic check of the log; while a session runs, every check sends the new part of the log.</summary>
    public static readonly TimeSpan JournalInSession = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Null until Start; DisposeAsync checks it for that reason.
    /// </summary>
    private Timer? _journalTimer;

    /// <summary>While no session runs, the check sends only when nothing was sent for about this long.</summary>
    public static readonly TimeSpan JournalIdle = TimeSpan.FromHours(1);

    /// <summary>The lock that keeps the marker and the archive in step across the periodic check and the session-time check.</summary>
    private readonly object _journalGate = new();

    /// <summary>
    /// Starts at construction time, so the first idle hour is counted from the creation of the
    /// object.
    /// </summary>
    private long _journalSentAt = Environment.TickCount64;

    private void OnJournalTick()
    {
        // Interlocked.Read keeps the 64-bit read whole, since SendNewLog writes the value from
        // other threads.
        var idle = TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _journalSentAt));

        // The minute of slack absorbs timer drift: after a send at 0, the ticks at 15, 30 and 45
        // minutes do nothing, and a tick that measures 59.9 minutes still sends instead of waiting
        // for the tick at 75.
        if (_inSession || idle >= JournalIdle - TimeSpan.FromMinutes(1))
        {
            SendNewLog("periodic");
        }
    }

    /// <summary>
    /// Put the part of the log of the program that is not sent yet into one
    /// archive, write one log report about it, and hand the archive over to the
    /// delivery. With the ids of a session this is also called when that
    /// session ends, so that the report belongs to that session. Runs on any
    /// thread; it does nothing while reporting is off or after disposal.
    /// </summary>
    public void SendNewLog(string reason, string? deviceId = null, string? sessionId = null)
    {
        // The disposed check sits outside the lock, so a call already inside the lock finishes its
        // work.
        if (!_reporter.Enabled || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // One at a time as a whole: the marker decides what the archive holds,
        // also when the session-time call and the periodic check meet.
        lock (_journalGate)
        {
            // The clock is reset before archiving, so a failed attempt also postpones the next
            // idle send by an hour.
            Interlocked.Exchange(ref _journalSentAt, Environment.TickCount64);

            string? archive = null;
            try
            {
                Directory.CreateDirectory(DiagnosticsLayout.Folder(_stateDirectory));
                // Milliseconds plus a GUID keep two archives apart even when two calls fall in the
                // same millisecond.
                archive = Path.Combine(
                    DiagnosticsLayout.Folder(_stateDirectory),
                    $"journal-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.zip");

                var queued = false;
                // The callback writes the log report pointing at the archive and returns whether
                // the report was queued; that answer goes back to the journal.
                var archived = _journal.TakeNew(archive, result =>
                {
                    var report = new LogsReport(reason, result.Files, result.Bytes, result.LeftOut);
                    var summary = $"the log of the program since it last went ({result.Bytes / 1024} KB, {reason})";
                    queued = _reporter.Write("logs", summary, report, sessionId: sessionId, deviceId: deviceId, attachment: archive, moveAttachment: true) is not null;

                    return queued;
                });

                // A null result means nothing was archived, so there is nothing to delete or send.
                if (archived is null)
                {
                    return;
                }
                if (!queued)
                {
                    // The outbox had no room or could not write: do not let a half-written file pile up.
                    File.Delete(archive);
                    return;
                }

                _sender.Wake();
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                // Logged at Information only: a failed log archive does not count as a failure of
                // the program.
                Logger.LogInformation("The new part of the log could not be put together: {Message}", caught.Message);
                DeleteHalfWritten(archive);
            }
        }
    }

    /// <summary>The support action of collecting the logs, for the window to show its result.</summary>
    /// <returns>Text that the window shows to the person.</returns>
    public string SendLogs()
    {
        // Unlike SendNewLog, this archives every log file, takes no lock and leaves the journal's
        // marks untouched.
        string? archive = null;
        try
        {
            var files = LogArchive.FilesOf(_logsDirectory, "*.log", "logs").ToList();

            // client.json sits in the state folder, not in the folder of the logs.
            var alongside = Path.Combine(_stateDirectory, "client.json");
            if (File.Exists(alongside))
            {
                files.Add(new LogArchiveEntry(alongside, "client.json"));
            }

            if (files.Count == 0)
            {
                return Tr.T("There are no log files yet.");
            }

            Directory.CreateDirectory(DiagnosticsLayout.Folder(_stateDirectory));
            archive = Path.Combine(
                DiagnosticsLayout.Folder(_stateDirectory),
                $"logs-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.zip");
            var created = LogArchive.Create(archive, files);

            var report = new LogsReport("sent", created.Files, created.Bytes, created.LeftOut);
            var stored = _reporter.Write(
                "logs",
                $"logs of the program ({created.Files.Count} file(s), {created.Bytes / 1024} KB)",
                report,
                attachment: archive,
                moveAttachment: true);

            // A null result comes either from reporting being off or from a failed write; Enabled
            // picks which message the person sees.
            if (stored is null)
            {
                // Nothing was sent: an archive would only stay in the state folder.
                File.Delete(archive);
                return _reporter.Enabled ? Tr.T("The archive could not be written.") : Tr.T("Diagnostics are off: nothing is sent.");
            }

            _sender.Wake();
            // The sizes use integer division, for example 2,560,000 bytes shows as 2500 KB and
            // 1023 bytes as 0 KB.
            return Tr.F("{0} file(s), {1} KB, on their way.", created.Files.Count, created.Bytes / 1024);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            DeleteHalfWritten(archive);
            return Tr.F("The logs could not be put together: {0}", caught.Message);
        }
    }

    /// <summary>
    /// Removes a half-written archive on a best-effort basis; a failure to delete it is ignored.
    /// </summary>
    private static void DeleteHalfWritten(string? archive)
    {
        try
        {
            if (archive is not null && File.Exists(archive))
            {
                File.Delete(archive);
            }
        }
        catch (Exception deleteFailure) when (deleteFailure is IOException or UnauthorizedAccessException)
        {
        }
    }

    private EventHandler<UnobservedTaskExceptionEventArgs>? _onUnobserved;
    private UnhandledExceptionEventHandler? _onUnhandled;
    private int _disposed;

    public async ValueTask DisposeAsync()
    {
        // Only the first call gets past this point; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        OnDisposing();
        // The failure journal stops before the sender; any call it still makes returns early,
        // because _disposed is already set.
        _failureJournal.Dispose();

        // Both handlers are set together in Start, so one check covers both.
        if (_onUnhandled is not null)
        {
            AppDomain.CurrentDomain.UnhandledException -= _onUnhandled;
            TaskScheduler.UnobservedTaskException -= _onUnobserved;
        }

        if (_journalTimer is not null)
        {
            // The timer's DisposeAsync completes only after running callbacks finish, so no
            // periodic send overlaps the sender's shutdown.
            await _journalTimer.DisposeAsync().ConfigureAwait(false);
        }

        // The sender goes before the transport, so it never sends through a disposed transport.
        await _sender.DisposeAsync().ConfigureAwait(false);
        _transport.Dispose();
        Loggers.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Called first on disposal, before the sender stops, for derived types to stop what they run.</summary>
    protected virtual void OnDisposing()
    {
    }

    /// <summary>The signed-out device holds on to the reports and sends nothing; after the sign-in the same sender delivers them.</summary>
    private sealed class SwitchableTransport : IReportTransport, IDisposable
    {
        /// <summary>
        /// Swapped and read atomically, because SignedIn and SignedOut run on other threads than
        /// the sender.
        /// </summary>
        private HttpReportTransport? _current;

        public void Use(HttpReportTransport? transport)
        {
            // The previous transport is disposed as soon as it is replaced; with none set, nothing
            // is disposed.
            Interlocked.Exchange(ref _current, transport)?.Dispose();
        }

        public Task<ReportSendResult> SendAsync(ReportEnvelope envelope, CancellationToken cancellationToken)
        {
            var transport = Volatile.Read(ref _current);

            // Without a transport every send answers Unauthorized, and the reports stay in the
            // outbox.
            return transport is null
                ? Task.FromResult(ReportSendResult.Unauthorized)
                : transport.SendAsync(envelope, cancellationToken);
        }

        public Task<ReportSendResult> SendFileAsync(string reportId, Stream file, string fileName, CancellationToken cancellationToken)
        {
            var transport = Volatile.Read(ref _current);

            return transport is null
                ? Task.FromResult(ReportSendResult.Unauthorized)
                : transport.SendFileAsync(reportId, file, fileName, cancellationToken);
        }

        /// <summary>
        /// Disposing clears and disposes the current transport through Use, as SignedOut does.
        /// </summary>
        public void Dispose() => Use(null);
    }
}

internal sealed record MacCrashSummary(DateTimeOffset At, string Message);
