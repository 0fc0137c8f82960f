/*
 * Sends the platform's keyboard layouts to the host as serial-numbered messages, marks one of them
 * as selected, and matches the host's state answers back to those serials. Start hooks the
 * source's Changed event and applies the first snapshot. Each snapshot selects the active layout
 * and offers newly enabled ones. OnState records answers and shows a notice when setup is
 * unsupported or failed. A one-shot timer, armed only while the session is active, shows an
 * outcome-unknown notice if no answer arrives. One lock guards all state, and notices are
 * delivered in order on a thread-pool task.
 */
using Galnevia.Client.Input;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// Manages one client's physical keyboard layout offers. The caller owns transport and platform listener lifetime.
/// </summary>
public sealed class KeyboardLayoutSync
{
    /// <summary>
    /// How long a selected layout, or an unknown active layout, may wait for a host state before
    /// the no-answer notice appears.
    /// </summary>
    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Caps only the initial snapshot: the selected active layout counts as one, so at most eight
    /// layouts go out at startup.
    /// </summary>
    public const int MaxLayouts = 8;
    private const int MaxReportEntries = 64;
    /// <summary>
    /// Only the 32 most recent serials can be matched by OnState; ApplyState still matches the
    /// selected serial through _selected after it is evicted.
    /// </summary>
    private const int MaxSentLayouts = 32;

    private readonly Lock _gate = new();
    private readonly Func<KeyboardLayoutMessage, bool> _send;
    private readonly Func<bool> _isActive;
    private readonly Action<string>? _trace;
    private readonly TimeProvider _clock;
    private readonly Action<KeyboardLayoutStateMessage>? _keyboardStates;
    /// <summary>
    /// Each entry pairs a notice with the handler that was subscribed when the notice was set.
    /// </summary>
    private readonly Queue<(Action<KeyboardLayoutNotice?>, KeyboardLayoutNotice?)> _notices = new();
    private readonly Dictionary<ushort, SentLayout> _sent = [];
    /// <summary>
    /// Records the insertion order of _sent, so the oldest serial is evicted first once 32 are
    /// held.
    /// </summary>
    private readonly Queue<ushort> _sentOrder = new(MaxSentLayouts);
    private readonly Queue<KeyboardLayoutReport> _report = new(MaxReportEntries);

    private IKeyboardLayoutSource? _source;
    private ITimer? _answerTimer;
    /// <summary>
    /// Bumped for each new timer, so a callback from a replaced or disposed timer that already
    /// fired is ignored.
    /// </summary>
    private long _answerTimerVersion;
    private SentLayout? _selected;
    private KeyboardLayoutResult? _activeResult;
    private KeyboardLayoutNotice? _notice;
    /// <summary>
    /// Holds the last serial that was sent successfully; it starts at 0, and 0 is never used again
    /// because NextSerial wraps to 1.
    /// </summary>
    private ushort _serial;
    /// <summary>
    /// Holds the enabled ids from the previous snapshot, so later snapshots offer only layouts that
    /// have newly appeared.
    /// </summary>
    private HashSet<string> _enabled = [];
    private bool _activeLayoutUnavailable;
    /// <summary>
    /// True while a PublishNotices task is draining _notices; SetNotice then only enqueues.
    /// </summary>
    private bool _publishing;
    private bool _stopped;

    internal KeyboardLayoutSync(
        Func<KeyboardLayoutMessage, bool> send,
        Func<bool> isActive,
        Action<string>? trace = null,
        TimeProvider? clock = null,
        Action<KeyboardLayoutStateMessage>? keyboardStates = null)
    {
        _send = send;
        _isActive = isActive;
        _trace = trace;
        _clock = clock ?? TimeProvider.System;
        _keyboardStates = keyboardStates;
    }

    /// <summary>The latest current-session setup answer.</summary>
    public KeyboardLayoutResult? ActiveResult
    {
        get
        {
            lock (_gate)
                return _activeResult;
        }
    }

    /// <summary>Latest visible notice, for a client status line polling on its own cadence.</summary>
    public KeyboardLayoutNotice? CurrentNotice
    {
        get
        {
            lock (_gate)
                return _notice;
        }
    }

    /// <summary>Invoked off the caller's thread when a notice appears or clears.</summary>
    public event Action<KeyboardLayoutNotice?>? NoticeChanged;

    /// <summary>The one explicit GUI action that chooses which physical layout should be active.</summary>
    public void Select(ClientKeyboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        lock (_gate)
            SelectLayout(layout);
    }

    /// <summary>Make a physical variant resolvable before any keypress selects it.</summary>
    public void Offer(ClientKeyboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        lock (_gate)
            Send(layout, select: false);
    }

    /// <summary>
    /// Subscribes before applying the first snapshot; a Changed raised meanwhile blocks on the same
    /// lock until the initial apply is done. Layout messages therefore go out before sendStart
    /// runs.
    /// </summary>
    internal bool Start(IKeyboardLayoutSource source, Func<bool> sendStart)
    {
        lock (_gate)
        {
            if (_stopped)
                return false;
            _source = source;
            source.Changed += OnSnapshotChanged;
            ApplySnapshot(source.Snapshot, initial: true);
            return sendStart();
        }
    }

    /// <summary>
    /// Called when the session becomes active, which arms the answer timer if an answer is still
    /// pending.
    /// </summary>
    internal void OnActive()
    {
        lock (_gate)
            StartAnswerTimeoutIfNeeded();
    }

    internal void Stop()
    {
        IKeyboardLayoutSource? source;
        lock (_gate)
        {
            _stopped = true;
            CancelTimeout();
            source = _source;
            _source = null;
        }
        // The source is detached outside the lock; after _stopped is set, Send refuses any late
        // snapshot.
        if (source is not null)
            source.Changed -= OnSnapshotChanged;
    }

    internal IReadOnlyList<KeyboardLayoutReport>? SnapshotReport()
    {
        lock (_gate)
            return _report.Count == 0 ? null : [.. _report];
    }

    internal void OnState(KeyboardLayoutStateMessage state)
    {
        lock (_gate)
            if (!_stopped)
                ApplyState(state);

        // App-level key-action safety relaxation. It is independent of the offered-layout policy and bridge state.
        try { _keyboardStates?.Invoke(state); } catch (Exception ex) { Trace($"Keyboard layout: state {state.Serial} handler failed ({ex.GetType().Name})"); }
    }

    private void ApplyState(KeyboardLayoutStateMessage state)
    {
        // Values unknown to the enum are mapped to Failed and "other" rather than rejected.
        var result = Enum.IsDefined(state.Result) ? state.Result : KeyboardLayoutResult.Failed;
        var reason = Enum.IsDefined(state.Reason) ? state.Reason.ToString().ToLowerInvariant() : "other";
        // A serial evicted from _sent still resolves when it belongs to the current selection.
        if (!_sent.TryGetValue(state.Serial, out var sent) && _selected?.Serial == state.Serial)
            sent = _selected;
        if (sent is null) { Trace($"Keyboard layout: state {state.Serial} → {result} ({reason})"); return; }
        // An answer for an earlier serial is reported as superseded and changes neither the result
        // nor the notice.
        var superseded = !ReferenceEquals(sent, _selected);
        Record(sent, "state", result, reason, state.HostLayout, superseded);
        if (superseded) return;
        CancelTimeout();
        _activeResult = result;
        // Only Failed (the reason says why, Unsupported among them) produces a notice; any other
        // answer clears the current one.
        SetNotice(result is KeyboardLayoutResult.Failed
            ? new KeyboardLayoutNotice(sent.Name, result, state.Reason, state.HostLayout) : null);
    }

    private void OnSnapshotChanged(KeyboardLayoutSnapshot snapshot)
    {
        lock (_gate)
            ApplySnapshot(snapshot, initial: false);
    }

    private void ApplySnapshot(KeyboardLayoutSnapshot snapshot, bool initial)
    {
        _activeLayoutUnavailable = snapshot.Active is null;
        // The count starts at 1 only when the active layout was newly selected and sent.
        var count = snapshot.Active is { } active && SelectLayout(active) ? 1 : 0;
        var current = new HashSet<string>();
        foreach (var layout in snapshot.Enabled)
        {
            var id = layout.Wire.Id;
            // Duplicate ids within a snapshot and the active layout itself are skipped, because
            // the active layout was already sent with Select.
            if (!current.Add(id) || id == snapshot.Active?.Wire.Id)
                continue;
            // Service startup marks its active layout as enabled. Put that initial current-session offer first
            // so MaxLayouts bounds later preferences instead of dropping whichever layout enumerates last.
            if (initial ? count >= MaxLayouts : _enabled.Contains(id))
                continue;
            if (Send(layout, select: false))
                count++;
        }
        _enabled = current;

        // With an active layout unavailable and no selection yet, the client owns "outcome unknown" after a
        // bounded answer wait. Arm once activation is known so a failed first offer cannot wait for activation.
        if (_selected is null)
        {
            // The active layout is known but nothing is selected, so no answer is awaited.
            if (!_activeLayoutUnavailable)
                CancelTimeout();
            else if (_isActive())
                StartAnswerTimeoutIfNeeded();
        }
    }

    /// <summary>
    /// Returns false without sending when the same id is already selected, so repeated snapshots
    /// don't resend the selection.
    /// </summary>
    private bool SelectLayout(ClientKeyboardLayout layout) => layout.Wire.Id != _selected?.Id && Send(layout, select: true);

    private bool Send(ClientKeyboardLayout layout, bool select)
    {
        if (_stopped)
            return false;
        // The selected serial is skipped so that a new message never reuses it; for example, with
        // _serial 65535 and the selection at 1, the result is 2.
        var serial = NextSerial(_serial);
        if (serial == _selected?.Serial)
            serial = NextSerial(serial);
        var wire = layout.Wire;
        // Activity is read before sending; the timer is armed only if the session was active at
        // that moment.
        var active = select && _isActive();
        // On a failed send, nothing changes: the serial is not advanced and nothing is recorded.
        if (!_send(new KeyboardLayoutMessage(serial, select ? KeyboardLayoutFlags.Select : 0, wire.ToBytes())))
            return false;

        _serial = serial;
        var sent = new SentLayout(serial, wire.Id, wire.Platform.ToString().ToLowerInvariant(), wire.SourceId, wire.Language, wire.Name);
        if (_sentOrder.Count == MaxSentLayouts)
            _sent.Remove(_sentOrder.Dequeue());
        _sent[serial] = sent;
        _sentOrder.Enqueue(serial);
        if (select)
        {
            // A new selection drops the previous wait, answer and notice before it starts its own
            // wait.
            CancelTimeout();
            _selected = sent;
            _activeResult = null;
            SetNotice(null);
            if (active)
                StartAnswerTimeoutIfNeeded();
        }
        Record(sent, select ? "selected" : "offered");
        return true;
    }

    /// <summary>
    /// Wraps from 65535 to 1, skipping 0.
    /// </summary>
    private static ushort NextSerial(ushort serial) => serial == ushort.MaxValue ? (ushort)1 : (ushort)(serial + 1);

    private void StartAnswerTimeoutIfNeeded()
    {
        // A timer is armed only when no answer has arrived, no timer is running, and there is
        // either a selection or an unknown active layout.
        if (_stopped || _activeResult is not null || _answerTimer is not null || _selected is null && !_activeLayoutUnavailable)
            return;

        var version = ++_answerTimerVersion;
        _answerTimer = _clock.CreateTimer(_ => OnTimeout(version), null, AnswerTimeout, Timeout.InfiniteTimeSpan);
    }

    private void OnTimeout(long version)
    {
        lock (_gate)
        {
            // The timer was cancelled after it fired, or another timer replaced it.
            if (_answerTimer is null || version != _answerTimerVersion)
                return;
            CancelTimeout();
            var selected = _selected;
            if (selected is not null)
                Record(selected, "no-answer");
            // A null Result marks the outcome as unknown; the name is empty when nothing was
            // selected.
            SetNotice(new KeyboardLayoutNotice(selected?.Name ?? string.Empty, null, KeyboardLayoutReason.None, string.Empty));
        }
    }

    private void CancelTimeout()
    {
        _answerTimer?.Dispose();
        _answerTimer = null;
    }

    private void SetNotice(KeyboardLayoutNotice? notice)
    {
        // Records compare by value, so a notice with the same content is not published again.
        if (_notice == notice)
            return;
        _notice = notice;
        var changed = NoticeChanged;
        if (changed is null)
            return;
        _notices.Enqueue((changed, notice));
        // The running publisher will dequeue this entry before it exits.
        if (_publishing)
            return;
        _publishing = true;
        // Publish asynchronously under a single publisher: state notices may occur on the receive thread and
        // clients may invoke UI through the callback. Keeping one publisher also preserves notice order.
        _ = Task.Run(PublishNotices);
    }

    private void PublishNotices()
    {
        while (true)
        {
            (Action<KeyboardLayoutNotice?> Changed, KeyboardLayoutNotice? Notice) notification;
            lock (_gate)
                if (!_notices.TryDequeue(out notification))
                {
                    _publishing = false;
                    return;
                }
            // The handler runs outside the lock so it can read CurrentNotice; its exceptions are
            // swallowed, except OutOfMemoryException, so later notices still arrive.
            try { notification.Changed(notification.Notice); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
		}
    }

    private void Record(
        SentLayout sent,
        string action,
        KeyboardLayoutResult? result = null,
        string? reason = null,
        string? hostLayout = null,
        bool superseded = false)
    {
        if (_report.Count == MaxReportEntries)
            _report.Dequeue();
        // A superseded entry replaces the action and drops the result, the reason and the host
        // layout.
        _report.Enqueue(new KeyboardLayoutReport(
            _clock.GetUtcNow(),
            "client",
            superseded ? "superseded" : action,
            sent.Platform,
            sent.SourceId,
            sent.Language,
            superseded ? null : result?.ToString().ToLowerInvariant(),
            superseded ? null : reason,
            superseded ? null : hostLayout));
        var detail = result is null ? "" : $" → {result} ({reason}), {hostLayout?.ReplaceLineEndings(" ")}";
        Trace($"Keyboard layout: {action} {sent.Serial} {sent.Language} {sent.SourceId} {sent.Id[..12]}{detail}");
    }

    private sealed record SentLayout(ushort Serial, string Id, string Platform, string SourceId, string Language, string Name);

    private void Trace(string line)
    {
        try { _trace?.Invoke(line); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
}
