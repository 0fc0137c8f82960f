/*
 * Sends the shared outbox to a server through IReportTransport, one report at a time and oldest
 * first, removing each only once the server has answered it. A background loop started by Start
 * runs a round and picks its next wait from the outcome and the retry schedule. It then sleeps
 * until that wait ends or a wake arrives from a filing, a directory change or an explicit Wake.
 * TrySendNowAsync runs the same round on demand under a timeout. A semaphore serialises rounds
 * within a process, and an exclusive lock file serialises them across processes.
 */
using Galnevia.Protocol.Reports;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Diagnostics;

/// <summary>The timing of a <see cref="ReportSender"/>.</summary>
public sealed record ReportSenderOptions
{
    /// <summary>The defaults of a background service.</summary>
    public ReportSenderOptions()
    {
        // With these values a first failed round waits one minute, the third five minutes, and
        // from the fifth consecutive failure on an hour every time.
        RetryDelays = [
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15), TimeSpan.FromHours(1)
        ];
        NotAuthorizedDelay = TimeSpan.FromMinutes(10);
        IdleCheck = TimeSpan.FromSeconds(30);
        // A delegate polled before each round, so a change of setting needs no restart; the
        // default never disables sending.
        Enabled = () => true;
    }

    /// <summary>
    /// The delays of the successive attempts on a transient failure, the last one repeated as long as
    /// the server remains out of reach.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; }

    /// <summary>The pause while the server waits for an operator to link the installation.</summary>
    public TimeSpan NotAuthorizedDelay { get; init; }

    /// <summary>
    /// The pause of a transmission loop with nothing to send: the reports filed by another application
    /// instance are otherwise seen only at the next pending request.
    /// </summary>
    public TimeSpan IdleCheck { get; init; }

    /// <summary>
    /// Whether this installation still sends its reports. It is polled again before each round: a
    /// server's request for silence, which covers all the instances of the installation since they
    /// share the outbox, takes effect at the next round.
    /// </summary>
    public Func<bool> Enabled { get; init; }
}

/// <summary>
/// Transmits the reports of a <see cref="ReportOutbox"/> to a server, and deletes each one only
/// once the server acknowledged it.
///
/// The sender works as a background service, but everything it does is also available on demand:
/// the "Send my reports now" command shows the actual outcome to the operator instead of a line
/// buried in a log.
/// </summary>
public sealed class ReportSender : IAsyncDisposable
{
    private readonly ReportOutbox _outbox;
    private readonly IReportTransport _transport;
    private readonly ReportSenderOptions _options;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts at zero so the loop blocks until a wake or its timeout; several releases are folded
    /// into one round by RunAsync.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    /// <summary>
    /// Admits one round at a time in this process, from the loop or from TrySendNowAsync. This also
    /// serialises the updates of _failures, _lastRetryAfter and Delivered made during a round.
    /// </summary>
    private readonly SemaphoreSlim _draining = new(1, 1);
    /// <summary>
    /// Task.CompletedTask until Start replaces it: Start detects a second call by this, and
    /// DisposeAsync can await it even when the sender was never started.
    /// </summary>
    private Task _loop = Task.CompletedTask;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Cleared at the start of each round that owns the outbox. It is set whenever a transmission
    /// ends neither sent nor refused, and RunAsync waits at least this long.
    /// </summary>
    private TimeSpan? _lastRetryAfter;
    /// <summary>
    /// Consecutive rounds that ended in RetryLater, used to index RetryDelays; only a round that
    /// empties the outbox resets it.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Switched from 0 to 1 atomically by DisposeAsync so disposal runs once; Start and Wake read
    /// it to refuse work afterwards.
    /// </summary>
    private int _disposed;

    /// <param name="outbox">The reports to transmit.</param>
    /// <param name="transport">The server's transport.</param>
    /// <param name="options">The timing; service defaults when <see langword="null"/>.</param>
    /// <param name="clock">The clock of the timings.</param>
    /// <param name="logger">Where failures are reported — never to the console: this is a TUI application.</param>
    public ReportSender(
        ReportOutbox outbox,
        IReportTransport transport,
        ReportSenderOptions? options = null,
        TimeProvider? clock = null,
        ILogger? logger = null)
    {
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _options = options ?? new ReportSenderOptions();
        _clock = clock ?? TimeProvider.System;
        _logger = logger ?? NullLogger.Instance;

        // RunAsync indexes RetryDelays with [^1] and with a clamped failure count, and both need
        // at least one entry.
        if (_options.RetryDelays.Count == 0)
            throw new ArgumentException("At least one retry delay is required.", nameof(options));

        // Filings by this process wake the loop at once. DisposeAsync undoes the subscription, so
        // the outbox no longer calls, or keeps reachable, a disposed sender.
        _outbox.Added += Wake;
    }

    /// <summary>The delay asked by the server at the last moment, if any; see <see cref="DrainOutcome.RetryLater"/>.</summary>
    public TimeSpan? LastRetryAfter => _lastRetryAfter;

    /// <summary>The number of reports transmitted and acknowledged so far.</summary>
    public int Delivered { get; private set; }

    /// <summary>Raised for each envelope the server acknowledged, for every process sending one.</summary>
    public event Action<ReportEnvelope, ReportAccepted>? Accepted;

    /// <summary>
    /// Starts the transmission loop.
    ///
    /// The loop sends every pending report once at start, then whenever the outbox announces one, and
    /// falls back to polling at <see cref="ReportSenderOptions.IdleCheck"/> to pick up the reports
    /// filed by the other application instances of the installation.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        // _loop stays Task.CompletedTask until Start, so any other task means a loop was already
        // started.
        if (!ReferenceEquals(_loop, Task.CompletedTask))
            throw new InvalidOperationException("The sender was already started.");

        // The watch is set up before the first round, so an envelope another instance files while
        // that round runs still releases _wake and causes another round.
        WatchSharedOutbox();
        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Asks for a transmission soon: a report was just filed, or the server just told the
    /// application instance to send it.
    /// </summary>
    public void Wake()
    {
        if (_disposed != 0)
            return;

        try {
            // Each release adds one to the semaphore's count; RunAsync folds a burst of them into
            // a single round.
            _wake.Release();
        }
        catch (ObjectDisposedException) {
            // Disposal raced the test: nothing is left to wake.
        }
    }

    /// <summary>
    /// Transmits every report now, and reports whether the outbox is empty.
    ///
    /// Unlike the background loop, a failure is reported through the return value rather than left
    /// to the operator to read in a log: the button next to the counter needs an answer.
    /// </summary>
    /// <param name="timeout">The longest the transmission may take, so that the interface cannot wait on a dead server.</param>
    /// <returns>Whether the outbox was emptied before <paramref name="timeout"/>.</returns>
    public async Task<bool> TrySendNowAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Linking to _stop lets disposal abort an on-demand transmission as well as the caller's
        // token. The timeout also covers the wait for a running round to release _draining.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, cancellationToken);
        cancel.CancelAfter(timeout);

        try {
            // Only an emptied outbox counts as success. Disabled, Busy, NotAuthorized and
            // RetryLater all yield false, as does cancellation by the timeout.
            return await DrainAsync(cancel.Token).ConfigureAwait(false) == DrainOutcome.Empty;
        }
        catch (OperationCanceledException) {
            return false;
        }
    }

    /// <summary>Stops the loop, and waits for a transmission in flight to be abandoned.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // The wake sources, event and watcher, are cut first; then the loop is cancelled and
        // awaited, and only then are the token source and semaphores disposed, so the loop never
        // touches a disposed one.
        _outbox.Added -= Wake;
        _watcher?.Dispose();
        _stop.Cancel();
        try {
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
            // The loop does not let cancellation propagate, but the wait may end so.
        }
        _stop.Dispose();
        _wake.Dispose();
        _draining.Dispose();
    }

    private void WatchSharedOutbox()
    {
        try {
            // FileSystemWatcher needs an existing directory, and the outbox creates its own only
            // at the first filing.
            Directory.CreateDirectory(_outbox.Directory);
            _watcher = new FileSystemWatcher(_outbox.Directory, "*" + ReportOutbox.EnvelopeExtension) {
                NotifyFilter = global::System.IO.NotifyFilters.FileName
            };
            _watcher.Created += (_, _) => Wake();
            _watcher.Renamed += (_, _) => Wake();
            // A watcher error, such as an overflowed event buffer, may have lost notifications, so
            // it triggers a full round that lists the directory afresh.
            _watcher.Error += (_, _) => Wake();
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException) {
            // No watch: reports filed while the application is running are picked up at the next
            // idle check, which is all the installation needs.
            _watcher?.Dispose();
            // Cleared so that DisposeAsync has nothing to dispose; the idle poll then carries all
            // detection of other instances' filings.
            _watcher = null;

            _logger.LogInformation(
                "The shared outbox could not be watched; reports are checked every {Seconds} s",
                _options.IdleCheck.TotalSeconds);
        }
    }

    /// <summary>
    /// The transmission loop, and the delay between two of its rounds.
    ///
    /// A failed envelope keeps the loop on its retry schedule even when the files of another
    /// process are what make the outbox non-empty: a permanently failing envelope would otherwise
    /// attempt a transmission every <see cref="ReportSenderOptions.IdleCheck"/> for as long as it
    /// stays.
    /// </summary>
    private async Task RunAsync()
    {
        var token = _stop.Token;

        while (!token.IsCancellationRequested) {
            TimeSpan next;
            try {
                var outcome = await DrainAsync(token).ConfigureAwait(false);

                // Empty, Disabled and Busy, the last through the default arm, fall back to the
                // idle poll, and NotAuthorized waits the linking pause. RetryLater follows the
                // schedule: the second consecutive failure has _failures at 2 and takes
                // RetryDelays[1], two minutes by default, which a server asking for ten minutes
                // then raises to ten.
                next = outcome switch {
                    DrainOutcome.Empty => _options.IdleCheck,
                    DrainOutcome.Disabled => _options.IdleCheck,
                    DrainOutcome.NotAuthorized => _options.NotAuthorizedDelay,
                    DrainOutcome.RetryLater => _options.RetryDelays[Math.Clamp(_failures - 1, 0, _options.RetryDelays.Count - 1)],
                    _ => _options.IdleCheck
                };

                // A longer delay asked by the server is honoured.
                if (_lastRetryAfter is { } asked && asked > next)
                    next = asked;
            }
            catch (OperationCanceledException) {
                // The only token here is _stop's, so this is disposal, and the loop ends instead
                // of scheduling another round.
                break;
            }
            catch (Exception error) when (error is not OutOfMemoryException) {
                _logger.LogWarning(error, "Sending the reports failed; tried again later");
                // An unexpected error, such as one thrown by the Enabled delegate or by the
                // transport, waits the longest scheduled delay. It does not count toward
                // _failures, so the schedule does not advance.
                next = _options.RetryDelays[^1];
            }

            try {
                // Returns early on any wake and otherwise once next has elapsed. The result is
                // ignored, since both lead to the next round.
                await _wake.WaitAsync(next, token).ConfigureAwait(false);

                // Several reports may have announced themselves at once: they are one round.
                while (_wake.CurrentCount > 0 && await _wake.WaitAsync(0, token).ConfigureAwait(false)) {
                }
            }
            catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// <summary>Transmits the reports which are there now.</summary>
    /// <remarks>
    /// The semaphore keeps an operator's "Send my reports now" and the background loop of this
    /// application instance apart; the lock file keeps the other application instances of the
    /// installation apart.
    /// </remarks>
    private async Task<DrainOutcome> DrainAsync(CancellationToken cancellationToken)
    {
        // Checked before taking _draining, so a silenced installation takes neither the semaphore
        // nor the lock file.
        if (!_options.Enabled())
            return DrainOutcome.Disabled;

        await _draining.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            Directory.CreateDirectory(_outbox.Directory);

            // The lock file stays open, shutting out the other processes, until this round
            // returns: the using closes it on every exit path.
            using var ownership = TryOwnSending();
            if (ownership == null)
                return DrainOutcome.Busy;

            // A request for silence from an earlier round no longer holds.
            _lastRetryAfter = null;

            // List is a snapshot taken once; reports filed during the round are left to the round
            // their wake triggers.
            foreach (var item in _outbox.List()) {
                cancellationToken.ThrowIfCancellationRequested();

                switch (await SendItemAsync(item, cancellationToken).ConfigureAwait(false)) {
                case ReportSendOutcome.Sent:
                case ReportSendOutcome.Rejected:
                    break; // Dropped from the outbox.

                // A missing link is no transient failure: _failures is left unchanged, and the
                // loop waits the fixed linking pause instead of climbing the schedule.
                case ReportSendOutcome.NotAuthorized:
                    return DrainOutcome.NotAuthorized;

                // Any other outcome ends the round with the remaining reports unsent. Since the
                // oldest goes first, later reports wait behind this one until it goes through.
                default:
                    _failures++;
                    return DrainOutcome.RetryLater;
                }
            }

            // Reaching here means every listed report was sent or dropped; only this restarts the
            // schedule at its first delay.
            _failures = 0;
            return DrainOutcome.Empty;
        }
        finally {
            _draining.Release();
        }
    }

    /// <summary>The ownership of the outbox: one process transmits at a time.</summary>
    /// <remarks>
    /// Several application instances of one installation may run at once: without this exclusion,
    /// two of them may read the same report and transmit it twice.
    /// </remarks>
    private FileStream? TryOwnSending()
    {
        // FileShare.None makes this open fail with an IOException while another process holds the
        // file open. The file is only held, never deleted, so its mere existence blocks no one.
        try {
            return new FileStream(
                Path.Combine(_outbox.Directory, ".send.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) {
            return null; // Held by another process.
        }
    }

    /// <summary>
    /// Sends one report in up to two steps: the envelope unless already acknowledged, then the
    /// archive. The report is removed once both are settled. Sent and Rejected tell DrainAsync to
    /// go on; any other outcome is handed back unchanged and ends the round.
    /// </summary>
    private async Task<ReportSendOutcome> SendItemAsync(OutboxItem item, CancellationToken cancellationToken)
    {
        var envelope = _outbox.Read(item);
        if (envelope == null)
            return ReportSendOutcome.Rejected; // The outbox has already cleaned up after itself.

        // Envelope and archive are acknowledged separately: a transmission which failed only on the
        // attachment must not end in a new envelope and a new identifier a day later, so the
        // accepted identifier is kept in the outbox from the first contact.
        var id = item.AcceptedId;
        // Stays null when the envelope was acknowledged in an earlier round, so Accepted is raised
        // only in the round that received the acknowledgement, while Delivered counts the report
        // either way.
        ReportAccepted? accepted = null;

        if (id == null) {
            var result = await _transport.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
            switch (result.Outcome) {
            case ReportSendOutcome.Sent:
                // The null-forgiving operator relies on the transport attaching an acknowledgement
                // to every Sent result.
                accepted = result.Accepted!;
                id = accepted.Id;
                // The marker is worth writing only when an archive still has to follow; without
                // one the report is removed a few lines on.
                if (item.AttachmentPath != null)
                    _outbox.MarkEnvelopeSent(item, id);
                break;

            case ReportSendOutcome.Rejected:
                _logger.LogWarning("The server refused a {Kind} report ({Detail}); it is dropped", envelope.Kind, result.Detail);
                _outbox.Remove(item);
                return ReportSendOutcome.Rejected;

            default:
                // Takes the server's requested pause, or null when it gave none, for RunAsync to
                // honour.
                _lastRetryAfter = result.RetryAfter;
                _logger.LogDebug("A {Kind} report waits: {Detail}", envelope.Kind, result.Detail);
                return result.Outcome;
            }
        }

        // The attachment goes after the acknowledged report: when the file is unreadable or refused,
        // the report is still delivered — without its archive rather than not at all.
        if (item.AttachmentPath != null) {
            Stream? content;
            try {
                // FileShare.Read lets other readers share the file. An open for writing held
                // elsewhere makes this open fail, and the report then goes without its archive.
                content = new FileStream(item.AttachmentPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                _logger.LogWarning("The file of a {Kind} report cannot be read ({Error}); the report goes without it",
                    envelope.Kind, error.Message);
                content = null;
            }

            if (content != null) {
                using (content) {
                    // The archive is uploaded under the report's name with a .zip extension,
                    // whatever its .bin name in the outbox.
                    var sent = await _transport.SendFileAsync(id, content, item.Name + ".zip", cancellationToken)
                        .ConfigureAwait(false);
                    switch (sent.Outcome) {
                    case ReportSendOutcome.Sent:
                        break;

                    case ReportSendOutcome.Rejected:
                        _logger.LogWarning("The server refused the file of a {Kind} report ({Detail}); the report stays without it",
                            envelope.Kind, sent.Detail);
                        break;

                    default:
                        // The envelope stays in the outbox, acknowledged: a reconnection sends only
                        // the archive, without duplicating the report.
                        _lastRetryAfter = sent.RetryAfter;
                        return sent.Outcome;
                    }
                }
            }
        }

        // Reached once the envelope is acknowledged and the archive is sent, refused, unreadable
        // or absent; the report then leaves the outbox, marker included.
        _outbox.Remove(item);
        Delivered++;
        if (accepted != null) {
            // A throwing listener is logged and swallowed. The report is already removed, and the
            // exception would otherwise abort the round and push the loop to its longest delay.
            try {
                Accepted?.Invoke(envelope, accepted);
            }
            catch (Exception error) when (error is not OutOfMemoryException) {
                _logger.LogWarning(error, "A listener of accepted reports failed");
            }
        }

        return ReportSendOutcome.Sent;
    }

    /// <summary>
    /// Busy means another process holds the lock file. RunAsync's default arm gives it the idle
    /// poll, by which time that process may have emptied the outbox.
    /// </summary>
    private enum DrainOutcome { Empty, Disabled, NotAuthorized, RetryLater, Busy }
}

/// <summary>The outcome of the transmission of one report envelope.</summary>
/// <param name="Accepted">The server's acknowledgement, when the envelope was accepted.</param>
/// <param name="Detail">What happened, for the log and for the operator.</param>
/// <param name="RetryAfter">The server's request for silence, when it made one.</param>
public sealed record ReportSendResult(
    ReportSendOutcome Outcome,
    ReportAccepted? Accepted = null,
    string? Detail = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>An instance which was never linked: there is nothing to authenticate with.</summary>
    public static readonly ReportSendResult Unauthorized =
        new(ReportSendOutcome.NotAuthorized, Detail: "no credentials");
}
