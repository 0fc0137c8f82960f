/*
 * Gathers the streamer's diagnostics and queues them through one Reporter: an environment report
 * when the fingerprint or version changes, a session report each time a session falls back to
 * Idle, and zipped log archives. Attach wires the runtime's signaling, orchestrator and link
 * events and starts the periodic journal timer, so it must come before any session or log event
 * can reach this class. Session records live in a concurrent map from offer until their report is
 * written. SendNewLogs is serialised by one lock and called from the timer, startup, session ends
 * and the failure journal, while CollectLogs answers server requests.
 */
using System.Collections.Concurrent;
using Galnevia.Diagnostics;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Host.Runtime;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Signaling;
using Microsoft.Extensions.Logging;
using PlSession = Galnevia.Protocol.Session;

namespace Galnevia.Host.Streamer.Diagnostics;

/// <summary>
/// What the streamer sends away about itself to the diagnostics server: what the host is, what
/// the graphics card is, what the display driver can do, what the link did and why a session
/// ended, plus the logs of the host.
/// </summary>
/// <remarks>
/// Crashes and faults are captured by <see cref="CrashReporter"/>. The logs go out after a
/// failure, after a session ended, when the server asks for them, and once in a while so that
/// what happened is there even when the program does not come back up.
/// </remarks>
internal sealed class StreamerDiagnostics : IDisposable
{
    private readonly HostConfig _config;
    private readonly string _dataDirectory;
    private readonly string _version;
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Reporter _reporter;
    private HostRuntime? _runtime;
    /// <summary>
    /// One record per offered session, added in OnOffer and removed when its report is written;
    /// OnOffer caps it at 16 entries.
    /// </summary>
    private readonly ConcurrentDictionary<SessionId, SessionRecord> _sessions = new();
    private Func<VirtualDisplayDiagnostics>? _driver;
    private readonly LogJournal _journal;
    private readonly FailureLogJournal _failureJournal;
    private ITimer? _journalTimer;
    private DateTimeOffset _journalSentAt;
    /// <summary>
    /// Starts at MinValue, so the first request for logs is always answered.
    /// </summary>
    private DateTimeOffset _lastLogs = DateTimeOffset.MinValue;
    /// <summary>
    /// Serialises SendNewLogs across the timer, the startup task, session ends and the failure
    /// journal.
    /// </summary>
    private readonly object _journalGate = new();
    /// <summary>
    /// Set to 1 once by Dispose; SendNewLogs reads it and stops producing archives afterwards.
    /// </summary>
    private int _disposed;

    /// <summary>The lowest spacing between two answers to a request for the logs - the request
    /// comes from the server and an answer every few seconds would only make them unreadable.
    /// </summary>
    public static readonly TimeSpan LogsRequestSpacing = TimeSpan.FromMinutes(2);

    /// <summary>How often logs go out even without a failure or an explicit request, to be
    /// readable after the fact - while a session is up.</summary>
    public static readonly TimeSpan JournalInSession = TimeSpan.FromMinutes(15);

    /// <summary>And while the host lives without a session.</summary>
    public static readonly TimeSpan JournalIdle = TimeSpan.FromHours(1);

    public StreamerDiagnostics(
        HostConfig config, string dataDirectory, string version, RecentLogBuffer recent,
        Microsoft.Extensions.Logging.ILogger logger, TimeProvider? clock = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);

        _dataDirectory = dataDirectory;
        _version = version;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clock = clock ?? TimeProvider.System;
        // The enabled check is a delegate that reads the options on every write, so a change to
        // DiagnosticsEnabled takes effect without rebuilding the reporter.
        _reporter = new Reporter(
            new ReportOutbox(DiagnosticsLayout.Outbox(dataDirectory), 64L * 1024 * 1024,
                400, _clock),
            "host-streamer", version, config.DeviceId, () => config.Options.DiagnosticsEnabled,
            _clock)
        { DeviceId = config.DeviceId };

        // Crash reports get the Environment method, so they carry the same graphics and driver
        // facts as the environment report.
        Crash = new CrashReporter(
            _reporter, EnvironmentFacts.ProcessName("streamer"), recent, Environment);

        // The journal reads *.log under the logs folder, keeps its marks in log-marks.txt and
        // works within a budget of 8 MiB.
        _journal = new LogJournal(
            Path.Combine(dataDirectory, "logs"),
            "*.log",
            Path.Combine(DiagnosticsLayout.Folder(dataDirectory), "log-marks.txt"),
            folderInArchive: "logs",
            maxBytes: 8 * 1024 * 1024);

        // The failure journal sends logs only through SendNewLogs, so its archives share the lock,
        // naming and cleanup of the other triggers.
        _failureJournal = new FailureLogJournal(recent,
            reason => SendNewLogs(reason),
            () => config.Options.DiagnosticsEnabled,
            _clock);

        // The idle interval in OnJournalTick counts from construction until the first send.
        _journalSentAt = _clock.GetUtcNow();
    }

    /// <summary>The capture of the crashes and the faults of the host - the processes wire the
    /// exception handlers and the fault watcher to it.</summary>
    public CrashReporter Crash { get; }

    /// <summary>The id of the session being served now, for a fault that belongs to one.</summary>
    public string? CurrentSessionId => _runtime?.Orchestrator.CurrentSessionId?.ToString();

    /// <summary>
    /// Requires a non-null runtime; the driver delegate may be null, and then the environment
    /// report carries no display driver note.
    /// </summary>
    public void Attach(HostRuntime runtime, Func<VirtualDisplayDiagnostics>? driver)
    {
        ArgumentNullException.ThrowIfNull(runtime);

        _runtime = runtime;
        _driver = driver;

        runtime.Signaling.OfferReceived += OnOffer;
        runtime.Orchestrator.StateChanged += OnStateChanged;
        runtime.Link.StartRefused += OnStartRefused;
        runtime.Signaling.LogsRequested += OnLogsRequested;

        // Runs before the timer starts, so the environment check happens once per attach.
        ReportEnvironmentIfChanged();

        // First tick after 15 minutes, then every 15 minutes; OnJournalTick decides whether a tick
        // actually sends.
        _journalTimer = _clock.CreateTimer(_ => OnJournalTick(), null, JournalInSession, JournalInSession)!;

        // A fault captured in an earlier run needs the logs of that time, not of
        // whenever contact comes next.
        Task.Run(() => SendNewLogs("startup"));
    }

    public void Dispose()
    {
        // The exchange makes Dispose run its body only once, even when it is called from several
        // threads.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _failureJournal.Dispose();
        _journalTimer?.Dispose();

        // Without Attach no handlers were added, so there is nothing to remove.
        if (_runtime is not null)
        {
            _runtime.Signaling.OfferReceived -= OnOffer;
            _runtime.Orchestrator.StateChanged -= OnStateChanged;
            _runtime.Link.StartRefused -= OnStartRefused;
            _runtime.Signaling.LogsRequested -= OnLogsRequested;
        }
    }

    // -------------------------------------------------------------------------------------------
    // Sessions

    private void OnOffer(HostSessionOffer offer)
    {
        // A repeated offer for the same id replaces the record and resets its offer time.
        _sessions[offer.Signal.SessionId] = new SessionRecord(offer.Signal.ClientName, _clock.GetUtcNow());

        // A session that never got going must not stay until there are thousands of them.
        if (_sessions.Count > 16)
        {
            // The keys are copied into an array before removal; with 17 records, Take(1) removes
            // the one offered earliest, leaving 16.
            foreach (SessionId stale in _sessions
                .OrderBy(s => s.Value.Offered).Take(_sessions.Count - 16).Select(s => s.Key).ToArray())
            {
                _sessions.TryRemove(stale, out _);
            }
        }
    }

    private void OnStartRefused(SessionId sessionId, PlSession.EndReason reason, string text)
    {
        // Builds a Connecting to Idle change on the thread pool, so a refused start goes through the
        // same report path as an ended session; it has no Started time, so it gets the note that
        // it never became active.
        Task.Run(() => OnStateChanged(new SessionStateChange(
            HostSessionState.Connecting, HostSessionState.Idle, sessionId, reason, text, _clock.GetUtcNow())));
    }

    private void OnStateChanged(SessionStateChange change)
    {
        // A change without a session id can't be matched to a record and produces neither a report
        // nor logs.
        if (change.SessionId is not { } sessionId)
        {
            return;
        }

        if (change.Current == HostSessionState.Active && _sessions.TryGetValue(sessionId, out SessionRecord? record))
        {
            // The ??= keeps the first time the session reached Active, so a later Active
            // change does not shorten the measured length.
            record.Started ??= change.Timestamp;
        }

        // Only a move into Idle from another state ends a session; Idle to Idle and every other
        // change stop here.
        if (change.Current != HostSessionState.Idle || change.Previous == HostSessionState.Idle)
        {
            return;
        }

        try
        {
            ReportSession(sessionId, change);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failed report is only logged, and the log archive below is still sent for the
            // session.
            _logger.LogWarning(e, "The report of the session could not be written");
        }

        // A session that ended is what the next log archive is about - and during a spell of bad
        // contact this is what comes through, hours before a periodic flush is due.
        Task.Run(() => SendNewLogs("session", sessionId.ToString()));
    }

    /// <summary>
    /// The per-stream figures of a session: only the ones that belong to it - a stream of another
    /// session would describe a session that never was.
    /// </summary>
    internal static IReadOnlyList<StreamStatistics> StatisticsForSession(
        IReadOnlyList<StreamStatistics> streams, SessionId expectedSessionId) =>
        streams.Where(stream => stream.SessionId is { } id && id == expectedSessionId).ToArray();

    private void ReportSession(SessionId sessionId, SessionStateChange change)
    {
        // Only the event handlers wired in Attach call this, and Attach has already set _runtime.
        HostRuntime runtime = _runtime!;
        // The record is taken out of the map here; it is null for a session that was pruned or
        // never offered.
        _sessions.TryRemove(sessionId, out SessionRecord? record);

        IReadOnlyList<StreamStatistics> statistics = StatisticsForSession(runtime.Streams.LastStatistics, sessionId);
        LinkView link = runtime.Streams.Link;
        // Length counts from Started, else from Offered, else zero, and is never negative; offered
        // at 10:00:00, streaming at 10:00:05 and idle at 10:01:05 gives 60 s.
        double seconds = Math.Max(0, (change.Timestamp - (record?.Started ?? record?.Offered ?? change.Timestamp)).TotalSeconds);

        // The notes start from those derived for the session's streams, then gain link, size,
        // speed and activity notes.
        List<string> problems = new(HostStreamDiagnosticNotes.Of(statistics));
        if (link.Lossy)
        {
            problems.Add("the link was lossy at the end");
        }

        foreach (StreamStatistics stream in statistics)
        {
            // A picture width of zero means no picture size was recorded; 1280 wide on a 1920-wide
            // stream produces "gave up size: 1280x720 of 1920x1080".
            if (stream.PictureWidth > 0 && stream.PictureWidth < stream.Width)
            {
                problems.Add($"stream {stream.StreamId} gave up size: {stream.PictureWidth}x{stream.PictureHeight} of {stream.Width}x{stream.Height}");
            }

            if (stream.Speed > 0)
            {
                problems.Add($"stream {stream.StreamId} ended at encoder speed level {stream.Speed}");
            }
        }

        // Also true when no record was found, so a refused or pruned session is reported as never
        // active.
        if (record?.Started is null)
        {
            problems.Add("the session never became active");
        }

        DevicesReport? devices = runtime.Devices?.ReportOf(sessionId);
        IReadOnlyList<StallReport>? stalls = runtime.Streams.Stalls;
        // Frame and bit rates divide by the measured seconds and fall back to zero for a
        // zero-length session: 1800 frames and 7,500,000 bytes over 60 s give 30 fps and 1000
        // kbps. Round trip and loss come only from a fresh link view, and loss is scaled by 100,
        // so 0.02 becomes 2. An empty stall list goes out as null.
        SessionReport report = new(
            Role: SessionReport.HostRole,
            PeerName: record?.ClientName ?? string.Empty,
            Seconds: seconds,
            EndReason: change.Reason.ToString(),
            EndText: change.Detail,
            Path: "unknown",
            Profile: null,
            Quality: null,
            TargetFps: null,
            Streams: statistics.Select(s => new StreamReport(
                s.StreamId, s.Width, s.Height,
                s.PictureWidth > 0 ? s.PictureWidth : s.Width,
                s.PictureHeight > 0 ? s.PictureHeight : s.Height,
                s.EncoderName,
                seconds > 0 ? s.FramesSent / seconds : 0,
                s.FramesSent, s.FramesSkipped, s.Keyframes, s.RepairRequests, 0,
                seconds > 0 ? s.BytesSent * 8 / 1000 / seconds : 0,
                s.CeilingKbps,
                s.AverageEncodeMilliseconds,
                null, null, s.Speed, s.Lossy)
            {
                Rate = s.Rate > 0 ? s.Rate : null,
                ChangesSkipped = s.ChangesSkipped,
                HostCaptureAge = s.HostCaptureAge,
                HostEncodeDuration = s.HostEncodeDuration,
                HostSendDuration = s.HostSendDuration,
                HostPacingDelay = s.HostPacingDelay
            }).ToArray(),
            RoundTripMs: link.Fresh ? link.RoundTripMs : null,
            LossPercent: link.Fresh ? link.Loss * 100 : null,
            RejectedPackets: 0, DroppedPackets: 0, FramesLost: 0,
            Devices: devices!,
            Tunnels: (int)(runtime.Tunnels.StatisticsOf(sessionId)?.Opened ?? 0),
            Notes: problems,
            Shared: null,
            Stalls: stalls is { Count: > 0 } ? stalls : null,
            CanonicalSessionId: null,
            Keyboard: runtime.Link.KeyboardReportOf(sessionId),
            Mode: SessionModes.Of(change.Mode));

        // Max is only taken when there are streams, since it has none to work on otherwise; a
        // typical line reads "<reason>: 60 s, 2 monitor(s), 30 fps (detail)".
        string summary = $"{report.EndReason}: {seconds:0} s, {statistics.Count} monitor(s)" +
                         (statistics.Count > 0 ? $", {report.Streams.Max(s => s.Fps):0} fps" : "") +
                         (change.Detail.Length > 0 ? $" ({change.Detail})" : "");

        // The report is dated at the change, not at the moment it is written.
        _reporter.Write("session", summary, report, sessionId: sessionId.ToString(), at: change.Timestamp);
    }

    /// <summary>Comes by every once in a while so that what happened is there after the fact
    /// even when the host did not get to its last words.</summary>
    private void OnJournalTick()
    {
        // During a session every tick sends; without one, a send happens once 59 minutes have
        // passed since the last, so the fourth 15-minute tick after a send still qualifies if it
        // comes slightly before the full hour.
        if (_runtime?.Orchestrator.CurrentSessionId is not null
            || _clock.GetUtcNow() - _journalSentAt >= JournalIdle - TimeSpan.FromMinutes(1))
        {
            SendNewLogs("periodic");
        }
    }

    /// <summary>
    /// Puts together what was written since the last one and queues it for the server. An
    /// archive the reporter did not take, or one that could not be put together, is taken away.
    /// </summary>
    public void SendNewLogs(string reason, string? sessionId = null)
    {
        // Nothing is assembled while diagnostics are off or after Dispose.
        if (!_config.Options.DiagnosticsEnabled || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        lock (_journalGate)
        {
            // The time is stamped before anything is assembled, so even a failed attempt restarts
            // the idle interval of OnJournalTick.
            _journalSentAt = _clock.GetUtcNow();

            string? archive = null;

            try
            {
                Directory.CreateDirectory(DiagnosticsLayout.Folder(_dataDirectory));

                // The millisecond timestamp and a GUID keep names distinct even when two triggers
                // run within the same instant.
                archive = Path.Combine(
                    DiagnosticsLayout.Folder(_dataDirectory),
                    $"journal-{_clock.GetUtcNow():yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.zip");

                bool queued = false;

                // The callback reports back whether the reporter queued the archive; with
                // moveAttachment the file becomes the reporter's once it is queued.
                if (_journal.TakeNew(archive, result =>
                    {
                        LogsReport report = new(reason, result.Files, result.Bytes, result.LeftOut);
                        queued = _reporter.Write("logs",
                            $"the logs of the host since they last went ({result.Bytes / 1024} KB, {reason})",
                            report, sessionId: sessionId, attachment: archive,
                            moveAttachment: true) is not null;
                        return queued;
                    }) is null)
                {
                    // When TakeNew returns null, this method does nothing further with the archive
                    // path.
                    return;
                }

                // The reporter refused (an unwritable machine is a degraded mode that shows in
                // the status, not a reason to retry every few seconds).
                if (!queued)
                {
                    // Deleted only when the reporter refused it, so an archive it queued is left
                    // in place.
                    File.Delete(archive);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Logged as information only; the next trigger simply tries again with whatever is
                // new by then.
                _logger.LogInformation("The new part of the logs could not be put together: {Message}", e.Message);

                // A half-written archive is removed on a best-effort basis, and a second failure
                // is ignored.
                try
                {
                    if (archive is not null && File.Exists(archive))
                    {
                        File.Delete(archive);
                    }
                }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    // -------------------------------------------------------------------------------------------
    // Logs

    /// <summary>What the server asked for: the logs of the host, whatever happened here.</summary>
    private void OnLogsRequested(DiagnosticsCollectSignal signal)
    {
        DateTimeOffset now = _clock.GetUtcNow();

        // Within two minutes of the last answered request the new one is only logged; a request at
        // 10:01 after one at 10:00 is ignored.
        if (now - _lastLogs < LogsRequestSpacing)
        {
            _logger.LogInformation(
                "The server asked for the logs again ({RequestId}); answered a moment ago", signal.RequestId);
            return;
        }

        // Stamped before collection runs, so a request whose collection fails still counts toward
        // the spacing.
        _lastLogs = now;

        // Collection runs on the thread pool so the signaling handler returns at once.
        Task.Run(() => CollectLogs(signal.RequestId, "requested"));
    }

    /// <summary>
    /// Unlike SendNewLogs, this takes every log file and not only what is new, plus status.json and
    /// at most two dumps, capped at 32 MiB in all. It holds no lock of its own.
    /// </summary>
    public void CollectLogs(string requestId, string reason)
    {
        string? archive = null;
        try
        {
            // The daily files of the last days: what happened around the question is in them.
            List<LogArchiveEntry> entries = LogArchive.FilesOf(
                Path.Combine(_dataDirectory, "logs"), "*.log", baseline: "logs", recursive: true).ToList();

            // The status the host last wrote.
            string statusPath = Path.Combine(_dataDirectory, "status.json");

            // The status file is added only when it exists, so a host that never wrote one still
            // produces an archive.
            if (File.Exists(statusPath))
            {
                entries.Add(new LogArchiveEntry(statusPath, "status.json", true));
            }

            // A few of the most recent dumps: what crashed recently rarely repeated in the days.
            entries.AddRange(LogArchive.FilesOf(DiagnosticsLayout.Dumps(_dataDirectory), "*.dmp",
                baseline: "dumps", recursive: false).Take(2));

            Directory.CreateDirectory(DiagnosticsLayout.Folder(_dataDirectory));

            archive = Path.Combine(
                DiagnosticsLayout.Folder(_dataDirectory), $"logs-{_clock.GetUtcNow():yyyyMMddHHmmss}.zip");

            // Files that do not fit the 32 MiB cap end up in LeftOut, and that list goes into both
            // the report and the log line.
            LogArchiveResult result = LogArchive.Create(archive, entries, maxBytes: 32 * 1024 * 1024);
            LogsReport report = new(reason, result.Files, result.Bytes, result.LeftOut);

            if (_reporter.Write("logs", $"logs of the host ({result.Files.Count} file(s), {result.Bytes / 1024} KB)",
                report, attachment: archive, moveAttachment: true) is null)
            {
                // An archive the reporter did not take is deleted so it does not pile up in the
                // folder.
                File.Delete(archive);
            }

            _logger.LogInformation(
                "The logs were put together for the server (request {RequestId}): {Files} file(s), {Bytes} bytes{LeftOut}",
                requestId, result.Files.Count, result.Bytes,
                result.LeftOut.Count > 0 ? ", left out: " + string.Join(", ", result.LeftOut) : string.Empty);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; the request is then left unanswered until
            // the server asks again.
            _logger.LogWarning(e, "The logs could not be put together for the server");
            try
            {
                // A half-written archive is removed on a best-effort basis; a failure to delete
                // it is ignored.
                if (archive is not null && File.Exists(archive))
                {
                    File.Delete(archive);
                }
            }
            catch (Exception again) when (again is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Writes a new report whenever something that matters to the host changed in the
    /// environment or the version changed - but only then.</summary>
    private void ReportEnvironmentIfChanged()
    {
        // This call lists the graphics cards and asks the driver each time, whether or not
        // anything changed.
        EnvironmentReport environment = Environment();
        string fingerprint = EnvironmentFacts.Fingerprint(environment);

        string stateFile = Path.Combine(DiagnosticsLayout.Folder(_dataDirectory), "environment-streamer.txt");

        try
        {
            // The state file holds the fingerprint, a space and the version, so a new version
            // alone is enough to write a fresh report.
            if (File.Exists(stateFile) && File.ReadAllText(stateFile).Trim() == fingerprint + " " + _version)
            {
                return;
            }

            // The fingerprint is recorded only when the report was kept.
            if (_reporter.Write("environment", EnvironmentFacts.Line(environment), environment) is not null)
            {
                // The fingerprint is written only after the reporter kept the report, so a refused
                // report is tried again at the next attach.
                Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
                File.WriteAllText(stateFile, fingerprint + " " + _version);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Failures while listing cards or asking the driver become notes instead of exceptions, so the
    /// report is always built; before Attach there is no driver delegate and no driver note.
    /// </summary>
    private EnvironmentReport Environment()
    {
        List<string> graphics = new();
        List<string> notes = new();

        try
        {
            foreach (GraphicsCard card in GraphicsCards.Enumerate())
            {
                // Software cards are left out, so only hardware adapters are named.
                if (!card.Software)
                {
                    graphics.Add(card.Name);
                }
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            notes.Add("the graphics cards could not be listed: " + e.Message);
        }

        string? encoder = _config.Options.Encoder;

        // The note is added only when an encoder is set in the options.
        if (encoder is not null)
        {
            notes.Add("encoder asked for: " + encoder);
        }

        try
        {
            VirtualDisplayDiagnostics? driver = _driver?.Invoke();

            if (driver is not null)
            {
                notes.Add(driver.Available
                    ? $"display driver {driver.Driver} {driver.ProtocolVersion}, watchdog {driver.WatchdogTimeoutSeconds} s"
                    : "display driver not available: " + driver.Problem);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            notes.Add("the display driver could not be asked: " + e.Message);
        }

        return EnvironmentFacts.Collect(graphics, null, true, notes);
    }

    /// <summary>What is known of a session from its offer on.</summary>
    private sealed class SessionRecord
    {
        /// <summary>
        /// Started stays null until OnStateChanged sees the session streaming, and ReportSession
        /// reads that null as a session that never became active.
        /// </summary>
        public SessionRecord(string clientName, DateTimeOffset offered)
        {
            ClientName = clientName;
            Offered = offered;
        }

        public string ClientName { get; }

        public DateTimeOffset Offered { get; }

        public DateTimeOffset? Started { get; set; }
    }
}
