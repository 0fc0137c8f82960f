/*
 * Tracks, for one connection, the keyboard layout tables a client offers or selects, and drives
 * host-side preparation, activation and release of them. Handle runs on the caller's thread under
 * one lock and answers selections through the send callback. Preparations and platform state
 * changes are posted to an unbounded channel that one background loop drains; Start begins that
 * loop. A selection becomes the desired entry and is activated once its table is prepared, input
 * is open and acceptsInput agrees; an answer is sent again only when the outcome changes. End
 * answers any pending selection, releases owned leases in the background and completes the channel
 * so the loop can finish.
 */
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Collections.Concurrent;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Protocol.Reports;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime;

/// <summary>
/// One connection's keyboard layout state.
/// </summary>
internal sealed class HostKeyboardLayoutSession(
    SessionId sessionId,
    IKeyboardLayouts? platform,
    Func<bool> acceptsInput,
    Action<KeyboardLayoutStateMessage> send,
    ILogger logger,
    TimeProvider clock)
{
    /// <summary>
    /// A new table beyond eight needs an eviction; when none is possible the table is not kept.
    /// </summary>
    private const int MaxTables = 8;
    private const int MaxReportEntries = 64;
    private const int MaxLayoutMessagesPerSecond = 20;
    private static readonly TimeSpan s_rateWindow = TimeSpan.FromSeconds(1);

    /// <summary>
    /// OwnsLease is true only after a successful preparation, so only those entries are released on
    /// eviction or End.
    /// </summary>
    private sealed class Entry(KeyboardLayoutTable table)
    {
        public KeyboardLayoutTable Table => table;
        public PreparedKeyboardLayout? Prepared { get; set; }
        public bool OwnsLease { get; set; }
        /// <summary>
        /// Value of _selectionOrder at the last selection; tables that were only offered stay at 0,
        /// so TryEvict removes them before any selected table.
        /// </summary>
        public long LastSelected { get; set; }

    }

    /// <summary>
    /// LastOutcome stays null until the selection is answered, which is what AnswerPendingSelection
    /// and ApplyPendingSelection test.
    /// </summary>
    private sealed class Selection(Entry entry, ushort serial)
    {
        public Entry Entry => entry;
        public ushort Serial => serial;
        public Outcome? LastOutcome { get; set; }
    }

    /// <summary>
    /// A record struct, so ReportOutcome compares field values and skips sending an identical
    /// answer twice.
    /// </summary>
    private readonly record struct Outcome(
        KeyboardLayoutResult Result,
        KeyboardLayoutReason Reason,
        string HostLayout);

    /// <summary>
    /// Guards all session state except _preparations, which only the work loop touches.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _tables = [];
    /// <summary>
    /// Release tasks of evicted tables, keyed by table id, so a re-offer of the same id waits for
    /// that release before preparing again.
    /// </summary>
    private readonly Dictionary<string, Task> _evictions = [];
    private readonly Queue<KeyboardLayoutReport> _report = [];
    /// <summary>
    /// Every message draws from this limiter, and selections also draw from _selects, so a
    /// selection costs a token in both windows.
    /// </summary>
    private readonly WindowRateLimiter _messages = new(
        MaxLayoutMessagesPerSecond,
        s_rateWindow,
        clock);
    private readonly WindowRateLimiter _selects = new(
        MaxLayoutMessagesPerSecond,
        s_rateWindow,
        clock);
    private readonly CancellationTokenSource _preparationLifetime = new();
    /// <summary>
    /// Work runs in order on a single reader. Writes made before Start are buffered until the loop
    /// begins, and after End completes the writer, TryWrite fails and the action never runs.
    /// </summary>
    private readonly Channel<Action> _work = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly List<Task> _preparations = [];
    /// <summary>
    /// Result of cancelling the preparation lifetime; the loop awaits it before disposing the token
    /// source.
    /// </summary>
    private Task _cancelling = Task.CompletedTask;
    private bool _started;
    private bool _ended;
    private bool _inputOpen;
    private ITimer? _dropTimer;
    private int _dropped;
    private long _selectionOrder;
    private Selection? _desired;
    private Entry? _active;
    /// <summary>
    /// Name reported to the client as the current host layout; empty until a layout is activated,
    /// and again after Pause.
    /// </summary>
    private string _hostLayout = string.Empty;

    /// <summary>Handles one authenticated message from the client.</summary>
    public void Handle(KeyboardLayoutMessage message)
    {
        using var _ = _gate.EnterScope();
        if (_ended)
        {
            return;
        }

        var selects = message.Flags.HasFlag(KeyboardLayoutFlags.Select);
        var allowed = _messages.TryAcquire();
        // A selection over its own limit is answered as superseded without a report entry, so the
        // client still gets a reply for that serial.
        if (selects && !_selects.TryAcquire())
        {
            CountDrop();
            SendState(
                message.Serial,
                null,
                Failure(KeyboardLayoutReason.Busy),
                record: false);
            return;
        }

        // An offer over the general limit is dropped silently; a selection over it continues,
        // because only selections of unprepared tables are dropped below.
        if (!allowed && !selects)
        {
            CountDrop();
            return;
        }

        var kind = selects ? "selected" : "offered";
        if (!KeyboardLayoutTable.TryParse(message.Table.Span, out var table, out var _))
        {
            // Malformed input over the limit gets no answer at all.
            if (!allowed)
            {
                CountDrop();
                return;
            }

            Record(kind, null, message.Serial);
            SendState(message.Serial, null, Failure(KeyboardLayoutReason.InvalidTable), record: true);
            return;
        }

        _tables.TryGetValue(table.Id, out var entry);
        // Only selections reach here over the limit; one whose table is already prepared still
        // proceeds, since switching needs no new host work.
        if (!allowed && entry?.Prepared == null)
        {
            CountDrop();
            return;
        }

        Record(kind, table, message.Serial);
        if (entry == null)
        {
            Task? eviction = null;
            // At eight tables a slot must be freed; if every table is unprepared, desired or
            // active, the new table is refused and only a selection gets an answer. With no
            // platform nothing is ever prepared, so a full library then means Unsupported.
            if (_tables.Count == MaxTables
                && (eviction = TryEvict()) == null)
            {
                if (selects)
                {
                    var failure = platform == null
                        ? KeyboardLayoutReason.Unsupported
                        : KeyboardLayoutReason.TooManyLayouts;
                    SendState(message.Serial, table, Failure(failure), record: true);
                }

                return;
            }

            entry = new Entry(table);
            _tables.Add(table.Id, entry);
            // Before Start the entry is only stored and Start queues it later. Passing the
            // eviction task makes the preparation wait for the evicted lease to be released.
            if (_started && platform != null)
            {
                QueuePreparation(entry, eviction);
            }
        }

        if (!selects)
        {
            return;
        }

        if (platform == null)
        {
            SendState(
                message.Serial,
                table,
                Failure(KeyboardLayoutReason.Unsupported),
                record: true);
            return;
        }

        // Only one selection is pending at a time; an unanswered earlier one is answered as
        // superseded before it is replaced.
        AnswerPendingSelection(KeyboardLayoutReason.Busy);
        _desired = new Selection(entry, message.Serial);
        // Stamping the order protects the most recently selected tables from eviction.
        entry.LastSelected = ++_selectionOrder;
        // Answers now if the table is prepared and input is open; otherwise PrepareAsync,
        // OpenInput or ApplyPendingSelection calls it later.
        ActivateDesired();
    }

    /// <summary>
    /// Observes platform changes and queues already-offered tables for preparation.
    /// </summary>
    public void Start()
    {
        using var scope = _gate.EnterScope();
        // Repeated calls do nothing, and so does a call after End.
        if (_started || _ended)
        {
            return;
        }

        _started = true;
        // Without a platform no work loop runs, and Handle never queues a preparation.
        if (platform == null)
        {
            return;
        }

        platform.StateChanged += OnStateChanged;
        // The desired table is queued first, so the worker starts preparing it before the others.
        if (_desired is { } desired)
        {
            QueuePreparation(desired.Entry);
        }

        foreach (var table in _tables.Values)
        {
            if (table != _desired?.Entry)
            {
                QueuePreparation(table);
            }
        }

        // Started after the queue writes; the channel holds them until the loop reads.
        _ = Task.Run(RunWorkAsync);
    }

    /// <summary>
    /// Permits host layout changes after remote keyboard input has been accepted.
    /// </summary>
    public void OpenInput()
    {
        using var _ = _gate.EnterScope();
        if (_ended || _inputOpen)
        {
            return;
        }

        // Activates a selection that was waiting only for input to open.
        _inputOpen = true;
        ActivateDesired();
    }

    /// <summary>
    /// Retries activating the selection that has not been answered yet.
    /// </summary>
    public void ApplyPendingSelection()
    {
        using var _ = _gate.EnterScope();
        // Answered selections are not retried, including ones that failed to activate.
        if (_ended || _desired is not { LastOutcome: null })
        {
            return;
        }

        ActivateDesired();
    }

    /// <summary>Restores the host layout until remote keyboard input is accepted again.</summary>
    public void Pause()
    {
        using var _ = _gate.EnterScope();
        if (_ended || !_inputOpen)
        {
            return;
        }

        _inputOpen = false;
        // Clearing _active makes ApplyStateChange ignore platform events until a layout is active
        // again. The selection keeps its outcome, so OpenInput re-activates it and sends only if
        // the outcome differs. Restore failures are logged and otherwise ignored.
        _active = null;
        _hostLayout = string.Empty;
        try
        {
            platform?.Restore();
        }
        catch (Exception)
        {
            logger.LogWarning(
                "Session {SessionId}: restoring the keyboard layout failed",
                sessionId);
        }
    }

    /// <summary>Releases leases and stops observation when the session ends.</summary>
    public void End()
    {
        Galnevia.Host.Core.PreparedKeyboardLayout[] prepared;
        using (var scope = _gate.EnterScope())
        {
            if (_ended)
            {
                return;
            }

            _ended = true;
            FlushDrops();
            // A pending selection is answered while its state still exists, before everything is
            // cleared.
            AnswerPendingSelection(KeyboardLayoutReason.Busy);
            _desired = null;
            _active = null;
            // Only entries holding a lease are collected. Failed preparations hold none, and
            // unfinished ones release their own lease in PrepareAsync once they see _ended.
            prepared = [.. _tables.Values
                .Where(entry => entry.OwnsLease)
                .Select(entry => entry.Prepared!)];
            _tables.Clear();
            _evictions.Clear();
            // When the loop runs, it disposes the token source after the cancellation and all
            // preparations complete; otherwise nothing else uses it and it is disposed here.
            if (_started && platform != null)
            {
                platform.StateChanged -= OnStateChanged;
                _cancelling = _preparationLifetime.CancelAsync();
            }
            else
            {
                _preparationLifetime.Dispose();
            }

            // Completing the writer lets the loop drain queued work and exit.
            _work.Writer.TryComplete();
            if (prepared.Length > 0)
            {
                // Release runs on the thread pool, outside the lock.
                _ = Task.Run(() => ReleaseAsync(prepared));
            }
        }
    }

    /// <summary>Returns the recent layout decisions, or null when there are none.</summary>
    public IReadOnlyList<KeyboardLayoutReport>? Report()
    {
        using var _ = _gate.EnterScope();
        // Returns a copy, so callers do not see later changes.
        return _report.Count == 0 ? null : _report.ToArray();
    }

    /// <summary>Evicts one selectable prepared table while the gate is held.</summary>
    private Task? TryEvict()
    {
        // Picks the least recently selected prepared table that is neither desired nor active.
        // Unprepared tables are skipped because their preparation is still in flight. Example:
        // with LastSelected values 0, 3 and 5, the table at 0 is evicted.
        var candidate = _tables.Values
            .Where(entry =>
                entry.Prepared != null
                && entry != _desired?.Entry
                && entry != _active)
            .MinBy(entry => entry.LastSelected);
        if (candidate?.Prepared is not { } prepared)
        {
            return null;
        }

        _tables.Remove(candidate.Table.Id);
        // A failed preparation owns no lease, so there is nothing to release.
        if (!candidate.OwnsLease)
        {
            return Task.CompletedTask;
        }

        // Prunes finished releases so the map holds only ones still running.
        foreach (var key in _evictions
            .Where(eviction => eviction.Value.IsCompleted)
            .Select(eviction => eviction.Key)
            .ToArray())
        {
            _evictions.Remove(key);
        }

        var task = Task.Run(() => ReleaseAsync([prepared]));
        _evictions[candidate.Table.Id] = task;
        return task;
    }

    private void QueuePreparation(Entry entry, Task? eviction = null)
    {
        // The earlier release for this id is read now, under the lock, rather than when the queued
        // action runs.
        _evictions.TryGetValue(entry.Table.Id, out var previousLease);
        _work.Writer.TryWrite(() =>
        {
            // _preparations is touched only by the worker, so it needs no lock; finished
            // preparations are removed to keep the list short.
            _preparations.RemoveAll(task => task.IsCompletedSuccessfully);
            _preparations.Add(PrepareAsync(entry, eviction, previousLease));
        });
    }

    private async Task RunWorkAsync()
    {
        try
        {
            await foreach (var operation in _work.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // A failing action is logged and the loop moves on to the next one.
                try
                {
                    operation();
                }
                catch (Exception)
                {
                    logger.LogWarning(
                        "Session {SessionId}: keyboard layout background work failed",
                        sessionId);
                }
            }

            // Waits for in-flight preparations and for cancellation before disposing the token
            // source they read.
            await Task.WhenAll([.. _preparations, _cancelling]).ConfigureAwait(false);
        }
        catch (Exception)
        {
            logger.LogWarning(
                "Session {SessionId}: keyboard layout background work failed",
                sessionId);
        }
        finally
        {
            _preparationLifetime.Dispose();
        }
    }

    private async Task PrepareAsync(
        Entry entry,
        Task? eviction,
        Task? previousLease)
    {
        var cancellationToken = _preparationLifetime.Token;
        var ownsLease = false;
        PreparedKeyboardLayout prepared;
        try
        {
            // Waiting on the eviction and on any earlier release of the same id means the old
            // lease is released before this preparation asks the host for a new one.
            if (eviction != null)
            {
                await eviction.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            if (previousLease != null)
            {
                await previousLease.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            prepared = await platform!
                .PrepareAsync(entry.Table, cancellationToken)
                .ConfigureAwait(false);
            ownsLease = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation from End returns with no lease taken.
            return;
        }
        catch (Exception)
        {
            logger.LogWarning(
                "Session {SessionId}: preparing keyboard layout {LayoutId} failed",
                sessionId,
                entry.Table.ShortId);
            // Any other failure yields a failed placeholder with no lease, which ActivateDesired
            // answers as an Invalid failure.
            prepared = new PreparedKeyboardLayout(
                entry.Table.Id,
                KeyboardLayoutResult.Failed,
                KeyboardLayoutReason.InvalidTable,
                string.Empty,
                null);
        }

        using (var _ = _gate.EnterScope())
        {
            if (!_ended)
            {
                entry.Prepared = prepared;
                entry.OwnsLease = ownsLease;
                // A desired table is activated as soon as it is ready.
                if (_desired?.Entry == entry)
                {
                    ActivateDesired();
                }

                return;
            }
        }

        // The session ended during preparation, so the lease just obtained is released here,
        // outside the lock.
        if (ownsLease)
        {
            await ReleaseAsync([prepared]).ConfigureAwait(false);
        }
    }

    private async Task ReleaseAsync(IReadOnlyCollection<PreparedKeyboardLayout> layouts)
    {
        try
        {
            // No cancellation is used, so releases complete even after the preparation lifetime is
            // cancelled; failures are only logged.
            await platform!.ReleaseAsync(layouts, CancellationToken.None)
                .ConfigureAwait(false);
            logger.LogInformation(
                "Session {SessionId}: released {Count} keyboard layout(s)",
                sessionId,
                layouts.Count);
        }
        catch (Exception)
        {
            logger.LogWarning(
                "Session {SessionId}: releasing {Count} keyboard layout(s) failed",
                sessionId,
                layouts.Count);
        }
    }

    private void CountDrop()
    {
        _dropped++;
        // The first drop arms a one-shot timer for one window; when it fires, FlushDrops logs the
        // total, so a flood produces one log line per window instead of one per message.
        _dropTimer ??= clock.CreateTimer(
            _ =>
            {
                using var scope = _gate.EnterScope();
                FlushDrops();
            },
            null,
            s_rateWindow,
            Timeout.InfiniteTimeSpan);
    }

    private void FlushDrops()
    {
        // Also called from End, which disposes a pending timer and logs the remaining count.
        _dropTimer?.Dispose();
        _dropTimer = null;
        if (_dropped == 0)
        {
            return;
        }

        logger.LogInformation(
            "Session {SessionId}: keyboard layout rate limit dropped {Count} message(s)",
            sessionId,
            _dropped);
        _dropped = 0;
    }

    private void ActivateDesired()
    {
        if (_desired?.Entry.Prepared is not { } prepared)
        {
            return;
        }

        // A failed preparation is answered once with its own reason; the host layout is the
        // current one, or the prepared name when none is active.
        if (prepared.Result == KeyboardLayoutResult.Failed)
        {
            if (_desired.LastOutcome is null)
            {
                ReportOutcome(
                    _desired,
                    new Outcome(prepared.Result, prepared.Reason, _hostLayout.Length == 0
                        ? prepared.HostLayoutName
                        : _hostLayout));
            }

            return;
        }

        // Waits without answering until input is open and the host accepts input.
        if (!_inputOpen || !acceptsInput())
        {
            return;
        }

        var applied = false;
        try
        {
            // An exception is treated as not applied.
            applied = platform!.Activate(prepared);
        }
        catch (Exception)
        {
            logger.LogWarning(
                "Session {SessionId}: activating keyboard layout {LayoutId} failed",
                sessionId,
                _desired.Entry.Table.ShortId);
        }

        // This sets LastOutcome, so ApplyPendingSelection will not retry the selection.
        if (!applied)
        {
            ReportOutcome(
                _desired,
                Failure(KeyboardLayoutReason.ServiceUnavailable));
            return;
        }

        _active = _desired.Entry;
        _hostLayout = prepared.HostLayoutName;
        ReportOutcome(
            _desired,
            new Outcome(prepared.Result, prepared.Reason, _hostLayout));
    }

    private void OnStateChanged(
        PreparedKeyboardLayout layout,
        KeyboardLayoutResult result,
        KeyboardLayoutReason reason)
    {
        // The platform event is posted to the work loop instead of taking the lock on the
        // platform's thread; after End the write fails and the event is dropped.
        _work.Writer.TryWrite(() => ApplyStateChange(layout, result, reason));
    }

    private void ApplyStateChange(
        PreparedKeyboardLayout layout,
        KeyboardLayoutResult result,
        KeyboardLayoutReason reason)
    {
        using var _ = _gate.EnterScope();
        // Only changes to the active table count, and only while input is open.
        if (_ended || !_inputOpen
            || _active?.Table.Id != layout.TableId || !acceptsInput())
        {
            return;
        }

        _hostLayout = layout.HostLayoutName;
        // Only an already answered selection of the active table gets an update, so a pending
        // selection is answered by ActivateDesired, never by a platform event.
        if (_desired is { LastOutcome: not null } desired && desired.Entry == _active)
        {
            ReportOutcome(desired, new Outcome(result, reason, _hostLayout));
        }
    }

    private void ReportOutcome(Selection selection, Outcome outcome)
    {
        // Sends only when the outcome differs from the last one sent for this selection.
        if (selection.LastOutcome != outcome)
        {
            selection.LastOutcome = outcome;
            SendState(selection.Serial, selection.Entry.Table, outcome);
        }
    }

    private void AnswerPendingSelection(KeyboardLayoutReason reason)
    {
        if (_desired is { LastOutcome: null } selection)
        {
            ReportOutcome(selection, Failure(reason));
        }
    }

    /// <summary>
    /// Failures carry the current host layout name, so the client still learns which layout is in
    /// use.
    /// </summary>
    private Outcome Failure(KeyboardLayoutReason reason) => new(
        KeyboardLayoutResult.Failed,
        reason,
        _hostLayout);

    private void SendState(
        ushort serial,
        KeyboardLayoutTable? table,
        Outcome outcome,
        bool record = true)
    {
        var hostLayout = outcome.HostLayout;
        // Cuts the name to at most 128 characters and 128 UTF-8 bytes, one character at a time,
        // never ending on a high surrogate so a pair is not split. Example: 50 characters of three
        // bytes each (150 bytes) shrink to 42 characters, 126 bytes.
        var length = Math.Min(hostLayout.Length, 128);
        while (length > 0
            && (Encoding.UTF8.GetByteCount(hostLayout.AsSpan(0, length))
                > 128
                || char.IsHighSurrogate(hostLayout[length - 1])))
        {
            length--;
        }

        hostLayout = hostLayout[..length];
        // Rate-limited selection answers pass false and leave no report entry.
        if (record)
        {
            Record(
                "state",
                table,
                serial,
                outcome with { HostLayout = hostLayout });
        }

        send(new KeyboardLayoutStateMessage(
            serial,
            outcome.Result,
            outcome.Reason,
            hostLayout));
    }

    private void Record(
        string kind,
        KeyboardLayoutTable? table,
        ushort serial,
        Outcome? outcome = null)
    {
        // This local shadows the constructor's platform parameter. Enum names are lower-cased, and
        // a missing table gives empty strings in the report.
        var platform = table?.Platform.ToString().ToLowerInvariant() ?? string.Empty;
        var result = outcome?.Result.ToString().ToLowerInvariant();
        var reason = outcome?.Reason.ToString().ToLowerInvariant();
        logger.LogInformation(
            "Session {SessionId}: keyboard layout {Event} {Serial} {Platform} {Language} {SourceId} {LayoutId} {Result} {Reason} {HostLayout}",
            sessionId,
            kind,
            serial,
            platform,
            table?.Language,
            table?.SourceId,
            table?.ShortId,
            result,
            reason,
            outcome?.HostLayout);
        // Keeps the 64 newest entries, dropping the oldest first.
        if (_report.Count == MaxReportEntries)
        {
            _report.Dequeue();
        }

        _report.Enqueue(new KeyboardLayoutReport(
            clock.GetUtcNow(),
            "host",
            kind,
            platform,
            table?.SourceId ?? string.Empty,
            table?.Language ?? string.Empty,
            result,
            reason,
            outcome?.HostLayout));
    }
}
