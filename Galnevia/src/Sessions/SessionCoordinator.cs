/*
 * Drives one connected remote session from Start, which opens a window per monitor, to CloseAsync,
 * which releases the windows, session, lent devices and activity mark, files a report and
 * completes Finished. Session events arrive on other threads and pass through OnUi, which takes
 * _gate and drops anything from a session that is no longer current. An end that carries a move,
 * when a ComeBack callback is set, switches to Returning and swaps the session under the same
 * windows. Any other end shows the ended banner until a timer calls CloseAsync. All input goes
 * through one relay whose target is cleared on pause, move and end.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Input;
using Galnevia.Client.Layout;
using Galnevia.Client.Rendering;
using Galnevia.Client.Redirection;
using Galnevia.Client.Shell;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>Runs one connected session from connected to not connected.</summary>
/// <remarks>
/// It owns the session itself and everything that is torn down with it: the lent
/// devices, the activity mark, and the session windows.
///
/// It relays input only while the session is streaming, so a session window left open
/// cannot type or move the mouse once the session pauses or ends.
/// </remarks>
internal sealed class SessionCoordinator : IAsyncDisposable
{
    /// <summary>How often the yield countdown is refreshed.</summary>
    private static readonly TimeSpan Second = TimeSpan.FromSeconds(1);

    private readonly ConnectedSession _connected;
    private readonly SessionCoordinatorOptions _options;
    private readonly ISessionWindows _windows;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Monitor ids whose windows Start opened and attached to the frame source; CloseAsync copies
    /// and clears the list, so each window is detached and closed once.
    /// </summary>
    private readonly List<byte> _opened = [];
    /// <summary>
    /// CloseAsync completes this with TrySetResult, so a second completion attempt is harmless;
    /// continuations run asynchronously, so awaiters do not run inside CloseAsync.
    /// </summary>
    private readonly TaskCompletionSource<SessionEnd> _finished
        = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly InputRelay _input = new();
    private readonly VideoProcessingLog _videoProcessingLog;
    private readonly FrameRateLog _frameRateLog;

    // All under _gate.
    private IClientSession _session;
    private LentDevices? _lent;
    /// <summary>
    /// Connecting until Start, then Running, Returning during a move, Ending while the ended banner
    /// shows, and Closed once CloseAsync has begun; most handlers act only while Running.
    /// </summary>
    private SessionPhase _phase;
    /// <summary>
    /// Why the session ended. HandleEnded sets it, DisconnectAsync and DisposeAsync set it only
    /// while it is null, and CloseAsync hands it to the report and Finished.
    /// </summary>
    private SessionEnd? _end;
    private IDisposable? _activity;
    private Listening? _listening;
    /// <summary>
    /// The token source of the move in progress. FinishReturnAsync compares it by reference to tell
    /// whether its attempt is still the current one, and CloseAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _returning;
    private ITimer? _endTimer;
    private ITimer? _yieldTimer;
    private DateTimeOffset _yieldDeadline;
    /// <summary>
    /// The session that asked the yield question; it is the one answered, even if _session changes
    /// meanwhile.
    /// </summary>
    private IClientSession? _yieldSession;
    /// <summary>
    /// Whether the paused banner is up, so repeated Paused or Streaming states notify the windows
    /// only when this changes.
    /// </summary>
    private bool _paused;

    /// <summary>Creates the coordinator for a connected session.</summary>
    public SessionCoordinator(ConnectedSession connected, SessionCoordinatorOptions options)
    {
        ArgumentNullException.ThrowIfNull(connected);
        ArgumentNullException.ThrowIfNull(options);

        _connected = connected;
        _options = options;
        _videoProcessingLog = new VideoProcessingLog(options.VideoLog);
        _frameRateLog = new FrameRateLog(options.VideoLog);
        _windows = options.Windows;
        // The same clock times the yield countdown and the ended banner timer, not just the start
        // and report times.
        _clock = options.Clock ?? TimeProvider.System;
        // Replaced by the returned session and devices after a successful move.
        _session = connected.Session;
        _lent = connected.Devices;
    }

    /// <summary>Raised once when the session ends, except on disposal.</summary>
    public event Action<SessionEnd>? Ended;

    /// <summary>Raised when the link falls behind a stream; those frames are gone.</summary>
    public event Action<string> FellBehind
    {
        // Subscribes straight to the connection's lag tracker, which belongs to _connected and so
        // stays the same across moves.
        add => _connected.Lag.Line += value;
        remove => _connected.Lag.Line -= value;
    }

    /// <summary>Where the session is.</summary>
    public SessionPhase Phase { get { lock (_gate) return _phase; } }

    /// <summary>The session currently shown. Changes while it moves.</summary>
    public IClientSession Session { get { lock (_gate) return _session; } }

    /// <summary>The relay every open window sends through.</summary>
    public IRemoteInput Input => _input;

    /// <summary>The keyboard layout agreement with the supporter.</summary>
    public KeyboardLayoutSync? KeyboardLayouts => Session.KeyboardLayouts;

    /// <summary>Whether the session is paused.</summary>
    public bool Paused { get { lock (_gate) return _paused; } }

    /// <summary>The yield question in effect, if any.</summary>
    public YieldQuestion? Yield
    {
        get
        {
            // A question exists only while its countdown timer runs; the seconds are recomputed
            // from the deadline on every read.
            lock (_gate)
                return _yieldTimer is null ? null : new YieldQuestion(SecondsLeft());
        }
    }

    /// <summary>The most recent measurements, or null before they arrive.</summary>
    public RemoteSessionStatistics? LastStatistics { get; private set; }

    /// <summary>The line shown on the menu and in the window's corner.</summary>
    public string? StatisticsLine { get; private set; }

    /// <summary>When the session began, for the report.</summary>
    public DateTimeOffset StartedAt { get; private set; }

    /// <summary>
    /// Completes when the session has ended and its resources are released, whether the
    /// local user closed it or the remote side did.
    /// </summary>
    public Task<SessionEnd> Finished => _finished.Task;

    /// <summary>
    /// Opens a window per monitor, marks the application in use, and starts listening.
    /// </summary>
    /// <remarks>
    /// Input is not relayed until this has run.
    /// </remarks>
    public void Start()
    {
        lock (_gate)
        {
            // Only a coordinator still in Connecting can start, so a second Start, or a Start
            // after closing, throws.
            if (_phase != SessionPhase.Connecting)
                throw new InvalidOperationException("The session coordinator was started already.");
            _phase = SessionPhase.Running;
            StartedAt = _clock.GetUtcNow();
            // The activity mark is held until CloseAsync disposes it; without a provider the
            // NoSessionActivity instance stands in.
            _activity = (_options.Activity ?? NoSessionActivity.Instance)
                .Begin($"A remote session with {_connected.Device.Name}");

            var plan = _connected.Plan;
            int index = 0;
            // Windows open in ascending id order and index is the position in that order: monitors
            // 3 and 1 get index 0 for monitor 1 and index 1 for monitor 3.
            foreach (var monitor in _session.Monitors.OrderBy(monitor => monitor.Id))
            {
                IFrameSink frames = _windows.Open(new SessionWindowRequest(
                    _connected.Device.Name, SessionTarget.Of(_connected.Device), monitor,
                    plan.ScreenOf(monitor.Id), index,
                    plan.Layout.Primary.Id == monitor.Id, SessionProfile.Work));
                // Routes this monitor's frames to the new window's sink; the id is recorded so
                // CloseAsync can detach it.
                _connected.Frames.Attach(monitor.Id, frames);
                _opened.Add(monitor.Id);
                index++;
            }

            // The relay is pointed at the session before the current state is applied; Apply
            // clears it again when that state is Paused or Ended.
            _input.Target = _session;
            // Events raised after subscribing wait in OnUi for this lock, so they are applied
            // after the current state below.
            Listen(_session);
            Apply(_session.Current);
        }
    }

    /// <summary>
    /// Ends the session as the local user asked, and completes when everything is
    /// released.
    /// </summary>
    public async Task<SessionEnd> DisconnectAsync()
    {
        // ??= keeps a reason HandleEnded already recorded, so closing after a remote end still
        // reports the remote reason.
        lock (_gate)
            _end ??= new SessionEnd(EndReason.ClientRequested, string.Empty, ByUser: true);
        // CloseAsync returns at once if a close is already running; awaiting Finished then waits
        // for that close, and every caller gets the same SessionEnd.
        await CloseAsync().ConfigureAwait(false);
        return await _finished.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Answers the yield question. Answering late is expected: the question times out
    /// on its own.
    /// </summary>
    public Task AnswerYieldAsync(bool giveUp)
    {
        IClientSession session;
        lock (_gate)
        {
            // Taking the session and clearing the question under the lock keeps the countdown from
            // also answering it; the answer itself is sent outside the lock.
            session = _yieldSession;
            if (session is null) return Task.CompletedTask;
            StopYield();
        }
        return session.AnswerYieldAsync(giveUp);
    }

    /// <summary>Tears everything down.</summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
            _end ??= new SessionEnd(EndReason.ClientRequested, string.Empty, ByUser: true);
        // Unlike DisconnectAsync this does not await Finished, so while another close is still
        // releasing, it returns before that close completes.
        await CloseAsync().ConfigureAwait(false);
    }

    // ---- Session level events ---------------------------------------------------

    private void Listen(IClientSession session)
    {
        // Captured with the session, so the staleness check and the notice always refer to this
        // session even after _session moves on.
        var keyboard = session.KeyboardLayouts;
        // What the windows last showed. Compared rather than resent, so an unchanged
        // notice is not shown again.
        KeyboardLayoutNotice? shown = null;

        // Runs the action under the lock. Dropping the event after the session has
        // moved is what keeps a signal queued during the move from changing what the
        // windows show for the new session.
        void OnUi(Action action)
        {
            lock (_gate)
            {
                // The first check drops events from a session that has been replaced; the second
                // drops events that arrive after StopListening.
                if (!ReferenceEquals(session, _session)) return;
                if (!ReferenceEquals(_listening?.Session, session)) return;
                action();
            }
        }

        // Called with the coordinator lock held.
        void ApplyKeyboardNotice()
        {
            var notice = keyboard?.CurrentNotice;
            // Comparing with the last notice shown, null included, keeps an unchanged notice from
            // being pushed to the windows again.
            if (shown == notice) return;
            shown = notice;
            _windows.ShowKeyboardNotice(notice);
        }

        // These delegates are stored in Listening so StopListening can remove exactly the
        // instances that were added.
        void State(RemoteSessionStateChange change) => OnUi(() => Apply(change));
        void Stats(RemoteSessionStatistics statistics) => OnUi(() => OnStatistics(statistics));
        void Ask(TimeSpan wait) => OnUi(() => OnYieldAsked(wait));
        void Keyboard(KeyboardLayoutNotice _) => OnUi(() => ApplyKeyboardNotice());

        _listening = new Listening(session, State, Stats, Ask, Keyboard);
        session.StateChanged += State;
        session.StatisticsUpdated += Stats;
        session.YieldAsked += Ask;
        if (keyboard is not null)
        {
            keyboard.NoticeChanged += Keyboard;
            // The supporter may already have replaced the layout while the window was
            // still being prepared; applying now starts from what it displays.
            ApplyKeyboardNotice();
        }
        // The continuation is never removed; it ignores faulted or cancelled completions, and OnUi
        // drops it once the session is no longer current or listened to.
        session.Completion.ContinueWith(
            task => { if (task.IsCompletedSuccessfully) OnUi(() => HandleEnded(task.Result.Reason, task.Result.Text, task.Result.Move)); },
            TaskScheduler.Default);
    }

    private void StopListening()
    {
        // Removes only the event handlers; a later Completion continuation is then dropped by OnUi
        // because _listening is null or belongs to another session.
        var listening = _listening;
        if (listening is null) return;
        listening.Session.StateChanged -= listening.OnState;
        listening.Session.StatisticsUpdated -= listening.OnStatistics;
        listening.Session.YieldAsked -= listening.OnYield;
        if (listening.Session.KeyboardLayouts is { } keyboard)
            keyboard.NoticeChanged -= listening.OnKeyboardNotice;
        _listening = null;
    }

    /// <summary>Applies a state change to the windows and the relay. Called under the lock.</summary>
    private void Apply(RemoteSessionStateChange change)
    {
        // State changes are ignored outside Running, so nothing changes during a move, the ended
        // banner or after close.
        if (_phase != SessionPhase.Running) return;

        switch (change.State)
        {
            case RemoteSessionState.Active:
                _input.Target = _session;
                if (OperatingSystem.IsWindows())
                    _input.SendKeyboardIndicators(LockKeys.CapsLock,
                                                  Console.CapsLock ? LockKeys.CapsLock : default);
                if (_paused)
                {
                    _paused = false;
                    _windows.Notify(SessionNotice.Resumed, string.Empty);
                }
                break;

            case RemoteSessionState.Paused:
                // With no target, the relay drops every key and pointer event while paused.
                _input.Target = null;
                if (!_paused)
                {
                    _paused = true;
                    _windows.Notify(SessionNotice.Paused, PausedText());
                }
                break;

            case RemoteSessionState.Ended:
                HandleEnded(change.Reason, change.Text, change.Move);
                break;
        }
    }

    /// <summary>The banner text for the current devices.</summary>
    private string PausedText()
        => SessionDeviceTexts.PausedBanner(_connected.Shared.Contains("microphone"),
                                           _connected.Shared.Contains("camera"));

    private void OnStatistics(RemoteSessionStatistics statistics)
    {
        // Statistics are kept and logged in any phase; the windows' bars are refreshed only while
        // Running.
        LastStatistics = statistics;
        _videoProcessingLog.Observe(_session.SessionId, statistics);
        _frameRateLog.Observe(_session.SessionId, statistics);
        if (_phase != SessionPhase.Running) return;
        foreach (var monitorId in _opened)
        {
            _windows.ShowStatistics(monitorId, SessionTexts.Bar(statistics, monitorId,
                                                                _connected.Device.Name));
        }
        // The menu line uses the primary monitor's bar, with the latest lag line on a second line
        // when there is one.
        var baseline = SessionTexts.Bar(statistics, _connected.Plan.Layout.Primary.Id,
                                        _connected.Device.Name).Text;
        var lag = _connected.Lag.Last;
        StatisticsLine = lag is null ? baseline : baseline + "\n" + lag;
    }

    private void OnYieldAsked(TimeSpan wait)
    {
        if (_phase != SessionPhase.Running)
        {
            // The session is not running, so there is no one to ask; give it up.
            _ = _session.AnswerYieldAsync(@yield: true);
            return;
        }
        // A new question replaces any open one; StopYield withdraws the old prompt first.
        StopYield();
        _yieldSession = _session;
        // For a 10 second wait the prompt first shows 10, and the tick one second later shows 9.
        _yieldDeadline = _clock.GetUtcNow() + wait;
        _windows.AskYield(new YieldQuestion(SecondsLeft()));
        // Ticks every second after the first second, until StopYield disposes the timer.
        _yieldTimer = _clock.CreateTimer(
            _ => OnYieldTick(), state: null,
            dueTime: Second, period: Second);
    }

    private void OnYieldTick()
    {
        IClientSession? answer = null;
        lock (_gate)
        {
            // A tick that arrives after StopYield has nothing to answer.
            if (_yieldTimer is null || _yieldSession is null) return;
            int left = SecondsLeft();
            if (left > 0)
            {
                _windows.AskYield(new YieldQuestion(left));
                return;
            }
            // Once no seconds are left the question is given up, outside the lock, for the session
            // that asked.
            answer = _yieldSession;
            StopYield();
        }
        _ = answer.AnswerYieldAsync(@yield: true);
    }

    private int SecondsLeft()
        => (int)Math.Max(0, Math.Ceiling((_yieldDeadline - _clock.GetUtcNow()).TotalSeconds));

    private void StopYield()
    {
        // Returns early when no question is open, so the windows are told to withdraw only a
        // prompt that exists.
        if (_yieldTimer is null && _yieldSession is null) return;
        _yieldTimer?.Dispose();
        _yieldTimer = null;
        _yieldSession = null;
        _windows.WithdrawYield();
    }

    /// <summary>
    /// Either moves to the session on the other side and keeps the windows, or shows
    /// the ended banner and starts the countdown that tears everything down.
    /// </summary>
    private void HandleEnded(EndReason reason, string text, SessionMove? move)
    {
        // Only the first end while Running acts; ends during a move, during the banner or after
        // close are ignored.
        if (_phase != SessionPhase.Running) return;

        // A move is followed only when a ComeBack callback is set; otherwise it ends like any
        // other end.
        if (move is not null && _options.ComeBack is { } comeBack)
        {
            BeginReturn(move, comeBack);
            return;
        }

        _phase = SessionPhase.Ending;
        _end = new SessionEnd(reason, text, ByUser: false);
        _input.Target = null;
        StopYield();
        _windows.Notify(SessionNotice.Ended,
                        SessionTexts.EndedMessage(reason, text));

        // A one-shot timer calls CloseAsync after EndedBannerTime; the coordinator goes in as
        // state so the lambda can be static, and CloseAsync disposes the timer.
        _endTimer = _clock.CreateTimer(
            static state => _ = ((SessionCoordinator)state!).CloseAsync(),
            this, _options.EndedBannerTime, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Releases the old session and its devices, goes back to connecting, and takes a
    /// new session when that attempt succeeds.
    /// </summary>
    /// <remarks>
    /// A failed return shows the session as ended. A return that completes after the
    /// coordinator was closed is released at once.
    /// </remarks>
    private void BeginReturn(SessionMove move,
                             Func<SessionMove, CancellationToken, Task<ReturnedSession>> comeBack)
    {
        // Returning blocks state changes and further ends; the windows stay open and show the
        // moving notice.
        _phase = SessionPhase.Returning;
        _input.Target = null;
        _paused = false;
        StopListening();
        StopYield();
        _windows.ShowKeyboardNotice(null);
        _windows.Notify(SessionNotice.Moving, SessionTexts.Moving);

        // _lent is cleared so a close during the move does not release the old devices a second
        // time.
        var gone = _session;
        var goneDevices = _lent;
        // Released below with the old session; the return brings its own devices.
        _lent = null;
        var cancel = new CancellationTokenSource();
        _returning = cancel;

        // Runs off the lock. The old session is released before the new one is made, and an
        // exception from either step counts as a failed return.
        _ = Task.Run(async () =>
        {
            ReturnedSession? returned = null;
            Exception? failure = null;
            try
            {
                await gone.DisposeAsync().ConfigureAwait(false);
                goneDevices?.Dispose();
                returned = await comeBack(move, cancel.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            // Runs after both success and failure, so the move always ends in Running, ended or
            // released.
            await FinishReturnAsync(cancel, returned, failure).ConfigureAwait(false);
        });
    }

    private async Task FinishReturnAsync(CancellationTokenSource cancel,
                                         ReturnedSession? returned,
                                         Exception? failure)
    {
        IClientSession? shown = null;
        lock (_gate)
        {
            // The attempt is still current only if nothing closed the coordinator or began another
            // move; CloseAsync sets Closed, so a late result falls through to the release branch.
            bool returning = _phase == SessionPhase.Returning
                          && ReferenceEquals(_returning, cancel);
            // Only this attempt's own source is cleared, and it is disposed below once no one can
            // cancel it.
            if (ReferenceEquals(_returning, cancel)) _returning = null;

            if (returning && returned is null)
            {
                // The connection could not be remade. The old session is gone, so
                // the banner explains why instead of offering a move.
                _phase = SessionPhase.Running;
                HandleEnded(
                    EndReason.Timeout,
                    failure is null ? string.Empty : SessionTexts.ConnectFailure(failure),
                    null);
            }
            else if (returning)
            {
                _session = returned!.Session;
                // The old session's numbers are dropped, so LastStatistics stays null until the
                // new session reports.
                LastStatistics = null;
                _lent = returned.Devices;
                _phase = SessionPhase.Running;
                _windows.Notify(SessionNotice.Returned, string.Empty);
                Listen(_session);
                var state = _session.Current;
                // A session that has already ended gets no input target; its end arrives through
                // the Completion continuation Listen attached.
                if (state.State != RemoteSessionState.Ended)
                {
                    _input.Target = _session;
                    Apply(state);
                    shown = _session;
                }
            }
            else if (returned is not null)
            {
                // The coordinator was closed while this connection was being made.
                // The connection was never shown, but it was connected: release it.
                _ = Task.Run(async () =>
                {
                    await returned.Session.DisposeAsync().ConfigureAwait(false);
                    returned.Devices?.Dispose();
                });
            }
        }
        cancel.Dispose();

        // The Returned callback runs outside the lock and only after a successful return to a
        // session that has not ended; its exceptions, except out of memory, are ignored.
        if (shown is not null && _options.Returned is { } notify)
        {
            try { await notify(shown).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
        }
    }

    /// <summary>Ends the session if it has not ended, and tears everything down.</summary>
    private async Task CloseAsync()
    {
        IClientSession session;
        LentDevices? lent;
        IDisposable? activity;
        SessionEnd end;
        byte[] opened;

        lock (_gate)
        {
            // Setting Closed first under the lock means the banner timer, DisconnectAsync and
            // DisposeAsync together run the teardown only once.
            if (_phase == SessionPhase.Closed) return;
            _phase = SessionPhase.Closed;

            // Cancels a move in progress; its FinishReturnAsync then sees Closed and releases
            // whatever it connected.
            _returning?.Cancel();
            _endTimer?.Dispose();
            _endTimer = null;
            _input.Target = null;
            StopListening();
            StopYield();

            session = _session;
            lent = _lent;
            _lent = null;
            activity = _activity;
            _activity = null;
            // Copied so the windows can be closed outside the lock.
            opened = [.. _opened];
            _opened.Clear();
            end = _end ?? new SessionEnd(EndReason.ClientRequested, string.Empty, ByUser: true);
        }

        foreach (var monitorId in opened)
        {
            // Detach stops a large frame being copied after the window has gone.
            _connected.Frames.Detach(monitorId);
            _windows.Close(monitorId);
        }

        // Disposal failures are ignored so the devices, activity mark, report and Finished are
        // still handled.
        try { await session.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }

        lent?.Dispose();
        activity?.Dispose();
        Report(session, end);
        _finished.TrySetResult(end);
        Ended?.Invoke(end);
    }

    private void Report(IClientSession session, SessionEnd end)
    {
        // Any failure while building or filing the report is swallowed, so CloseAsync still
        // completes Finished.
        try
        {
            var plan = _connected.Plan;
            var now = _clock.GetUtcNow();
            // Clamped so a clock that reads earlier than StartedAt gives 0 seconds, not a negative
            // duration.
            double seconds = Math.Max(0d, (now - StartedAt).TotalSeconds);
            var issues = _connected.Lag.Lines;
            var statistics = LastStatistics;
            try
            {
                // Take a fresh sample so the report has the final timings.
                if (session.SnapshotStatistics() is { } fresh)
                    statistics = statistics is null ? fresh
                               : Galnevia.Client.Core.Diagnostics.SessionReportBuilder.WithFinalTimings(statistics, fresh);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }

            var report = SessionReportBuilder.Build(
                statistics,
                _connected.Device.Name,
                seconds,
                end.Reason,
                end.Text,
                SessionProfile.Work,
                plan.Quality,
                plan.Fps > 0 ? (int)plan.Fps : null,
                issues.Count > 0 ? issues : null,
                _connected.Shared,
                session.DeviceReport);
            (_options.Reports ?? NoSessionReports.Instance).Report(
                report, SessionReportBuilder.Title(report),
                _connected.Device.Id, session.SessionId,
                now);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    /// <summary>The handlers subscribed to one session, so they can be removed again.</summary>
    private sealed record Listening(
        IClientSession Session,
        Action<RemoteSessionStateChange> OnState,
        Action<RemoteSessionStatistics> OnStatistics,
        Action<TimeSpan> OnYield,
        Action<KeyboardLayoutNotice> OnKeyboardNotice);

    /// <summary>
    /// Forwards input to whichever session is current.
    ///
    /// <para>
    /// Windows are created once and outlive sessions, so they cannot be bound to one
    /// connection; moving the connection has to swap what the windows talk to rather
    /// than rebind them. Single field, so reads need no lock against the swap.
    /// </para>
    /// </summary>
    private sealed class InputRelay : IRemoteInput
    {
        /// <summary>
        /// Volatile so a window's thread sees a swapped target; each call reads the field once, and
        /// a null target silently drops the input.
        /// </summary>
        private volatile IRemoteInput? _target;

        public IRemoteInput? Target { get => _target; set => _target = value; }

        public void SendKey(ushort scanCode, bool extended, bool up) => _target?.SendKey(scanCode, extended, up);
        public void SendKeyboardIndicators(LockKeys known, LockKeys on) => _target?.SendKeyboardIndicators(known, on);
        public void SendText(string text) => _target?.SendText(text);
        public void SendPointerAbs(byte monitorId, ushort x, ushort y) => _target?.SendPointerAbs(monitorId, x, y);
        public void SendPointerRel(short dx, short dy) => _target?.SendPointerRel(dx, dy);
        public void SendButton(PointerButton button, bool down) => _target?.SendButton(button, down);
        public void SendButtonAt(byte monitorId, ushort x, ushort y, PointerButton button, bool down)
            => _target?.SendButtonAt(monitorId, x, y, button, down);
        public void SendWheel(short delta, bool horizontal) => _target?.SendWheel(delta, horizontal);
        public void SendSas() => _target?.SendSas();
    }
}
