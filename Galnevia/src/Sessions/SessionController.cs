/*
 * Runs one remote session on the UI thread, from Start to Close. Start builds the input pipeline
 * and one SessionWindow per host monitor in ascending id order, subscribes to the session through
 * Listen and starts the lent devices. Session events may arrive on any thread; each is Posted to
 * the UI context and dropped unless the session that raised it is still _session. _phase goes from
 * New to Running, and then to Ending or to Returning when the host moves the session and ComeBack
 * is set; every path ends in Closed. Close tears everything down once and raises Finished. A
 * return swaps _session in FinishReturn while the windows, views and FrameRouter stay.
 */
using System.Drawing;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Input;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;
using Galnevia.Client.Redirection;
using Galnevia.Client.Rendering;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// One open remote session: a window per monitor, end to end.
///
///     user ─────► format the input ─► send it
///     user ◄───── presented frame ◄── decode ◄── receive
///
/// Each monitor has its own mailbox in the <see cref="FrameRouter"/>. When the host ends the session with a
/// move, the windows stay and the controller asks for the way back to the new host.
/// </summary>
internal sealed partial class SessionController : IDisposable
{
    /// <summary>
    /// Keeps the exact delegate instances subscribed to one session so StopListening can remove
    /// those same objects; newly built lambdas would not match and would stay attached.
    /// </summary>
    private sealed record Listening(
        IClientSession Session,
        Action<RemoteSessionStateChange> OnState,
        Action<RemoteSessionStatistics> OnStatistics,
        Action<PointerState> OnPointer,
        Action<PointerShapeMessage> OnShape,
        Action<TimeSpan> OnYield,
        Action<StreamStalledMessage> OnStalled,
        Action OnMonitors,
        Action<KeyboardLayoutNotice> OnKeyboardNotice);

    /// <summary>
    /// <see cref="Returning"/> is the gap between the old connection leaving the windows and the new one
    /// arriving.
    /// </summary>
    private enum Phase
    {
        /// <summary>
        /// Start throws unless the controller is still in this phase, so it runs only once.
        /// </summary>
        New,
        Running,
        Returning,
        /// <summary>
        /// Covers both the disconnect handshake and the ended banner's countdown; input is already
        /// disabled here.
        /// </summary>
        Ending,
        /// <summary>
        /// Terminal: Close, Dispose and Shutdown return at once when they see it.
        /// </summary>
        Closed
    }

    /// <summary>
    /// The lock keys last sent; it is null before the first send, so the first comparison always
    /// counts as a change.
    /// </summary>
    private LockKeys? _lastLockKeys;
    private IClientSession _session;
    /// <summary>
    /// SessionInput sends through this relay. Its Target follows the current session and is null
    /// during a return, so input captured between hosts reaches no session.
    /// </summary>
    private readonly InputRelay _relay = new();
    private readonly FrameRouter _frames;
    private readonly ConnectPlan _plan;
    private readonly string _deviceName;
    private readonly SessionControllerOptions _options;
    private readonly List<SessionWindow> _windows = [];
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// With RunContinuationsAsynchronously, awaiters of DisconnectAsync do not resume inline inside
    /// Close's TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SessionInput? _input;
    private WindowsKeyInput? _keyboard;
    private readonly WindowsKeyboardLayoutSource? _keyboardLayouts;
    private PointerCapture? _capture;

    /// <summary>The host cursor, as a handle <b>this process</b> created.</summary>
    private nint _remoteCursor;

    /// <summary>
    /// The session window last reported as focused; it is null once focus has gone outside all of
    /// them.
    /// </summary>
    private SessionWindow? _front;
    private readonly LiveSessionNetwork _liveNetwork = new(WindowsLiveNetwork.Read);
    /// <summary>
    /// Bumped on every focus entry; OnWindowFocusLeft compares it to tell whether another window
    /// took focus before its deferred check ran.
    /// </summary>
    private int _cameToFront;
    private Listening? _listening;
    private KeyboardHook? _hook;
    private System.Windows.Forms.Timer? _endTimer;
    private SessionOutcome? _outcome;
    /// <summary>
    /// A snapshot of the live window handles read by the keyboard hook callbacks; it is always
    /// replaced as a whole array, never changed in place.
    /// </summary>
    private nint[] _handles = Array.Empty<nint>();
    private Phase _phase = Phase.New;
    private Galnevia.Client.Core.VideoUpscaler _upscaler;
    private readonly VideoProcessingLog _videoProcessingLog;
    private readonly FrameRateLog _frameRateLog;
    private YieldForm? _yield;
    /// <summary>
    /// Cancels the in-flight return; FinishReturn compares it by reference to see whether its
    /// answer is still wanted.
    /// </summary>
    private CancellationTokenSource? _returning;
    private DeviceBoard? _devices;
    /// <summary>
    /// The devices lent to the host; a return replaces them with the ones the new connection
    /// brings.
    /// </summary>
    private LentDevices _lent;

    public SessionController(IClientSession session, FrameRouter frames, ConnectPlan plan, string deviceName,
        SessionControllerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(plan);
        _session = session;
        _frames = frames;
        _plan = plan;
        _deviceName = deviceName;
        _options = options ?? new SessionControllerOptions();
        _keyboardLayouts = _options.KeyboardLayouts;
        _upscaler = _options.Upscaler;
        _videoProcessingLog = new VideoProcessingLog(_options.VideoLog);
        _frameRateLog = new FrameRateLog(_options.VideoLog);
        _lent = _options.Devices;
        // Captured once so every Post, including those from pool threads, lands on this one
        // context.
        _ui = UiThread.Ensure();
    }

    /// <summary>Raised once, after the windows are gone and the session is disconnected.</summary>
    public event Action<SessionOutcome>? Finished;

    /// <summary>The client's own picture of the session, for <see cref="ClientDiagnostics"/>; null until the first sample.</summary>
    internal RemoteSessionStatistics? LastStatistics { get; private set; }

    /// <summary>When the windows were shown; <see cref="SessionReportLog"/> uses it to name the session's file.</summary>
    internal DateTimeOffset StartedAt { get; private set; }

    /// <summary>The current session's id, for diagnostics.</summary>
    internal string SessionId => _session.SessionId;

    internal SessionOutcome? Outcome => _outcome;

    internal IReadOnlyList<SessionWindow> Windows => _windows;

    /// <summary>For tests: the captured input, exactly as it would be transmitted.</summary>
    internal SessionInput Input => _input ?? throw new InvalidOperationException("Not started.");

    /// <summary>For tests: pointer handling without the window manager.</summary>
    internal PointerCapture Capture => _capture ?? throw new InvalidOperationException("Not started.");

    /// <summary>For tests: has the session closed?</summary>
    internal bool IsFinished => _closed.Task.IsCompleted;

    internal bool IsHookInstalled => _hook?.IsInstalled == true;

    /// <summary>Applies a renderer choice picked while this session is open.</summary>
    internal void SetUpscaler(VideoUpscaler choice)
    {
        // Also stored, so that windows created later in Start pick up the choice.
        _upscaler = choice;
        foreach (var window in _windows)
            window.View.Upscaler = choice;
    }

    public void Start()
    {
        // Only a fresh controller may start; a second call throws rather than building a second
        // set of windows.
        if (_phase != Phase.New)
            throw new InvalidOperationException("The session controller was started already.");
        _phase = Phase.Running;
        StartedAt = DateTimeOffset.UtcNow;
        _relay.Target = _session;
        // After a lock key goes up, the indicators are re-read and sent once the keyboard message
        // has been handled.
        _relay.LockKeyReleased = QueueKeyboardIndicators;

        var input = new SessionInput(_relay) { PointerCadence = _options.PointerCadence };
        _input = input;
        // The active layout result is read through _session at call time, so after a return it
        // comes from the new session.
        var keyboard = new WindowsKeyInput(input, SelectActiveKeyboardLayout, () => _session.KeyboardLayouts?.ActiveResult);
        _keyboard = keyboard;
        input.DisconnectRequested += () => _ = DisconnectAsync();
        var capture = new PointerCapture(
            input,
            _options.LocalPointer ?? (_options.ShowWindows
                ? new Win32LocalPointer()
                : new NoLocalPointer()),
            () => _windows,
            NativeMethods.ScreenAreas,
            _options.Timestamp);
        _capture = capture;
        input.CaptureToggleRequested += capture.Toggle;
        input.LiveAdviceRequested += () =>
        {
            // Live advice toggles only while the session is running and active and the pointer is
            // not held by capture.
            if (_phase == Phase.Running && !capture.IsHeld
                && _session.Current.State == RemoteSessionState.Active)
                _front?.ToggleLiveAdvice();
        };

        // Windowed placements use the given work area, else the primary screen's, else a fixed
        // 1920 by 1080 area.
        var area = _options.WorkArea ?? System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea
                   ?? new Rectangle(0, 0, 1920, 1080);
        var offset = 0;
        // offset counts the windows, so each windowed window gets its own placement index, and
        // only the first (offset 0) appears in the taskbar.
        foreach (var monitor in _session.Monitors.OrderBy(monitor => monitor.Id))
        {
            var window = new SessionWindow(_options.Target ?? _deviceName, monitor.Id,
                new Size(monitor.Width, monitor.Height), _frames.MailboxOf(monitor.Id), input, true, keyboard);
            window.View.Upscaler = _upscaler;
            // A monitor the plan maps to a local screen fills that screen; any other is laid out
            // in the work area.
            if (_plan.ScreenOf(monitor.Id) is { } screen)
                window.PrepareFullScreen(screen.Bounds);
            else
                window.PrepareWindowed(area, offset);
            // Only the window with offset 0 appears in the taskbar, so a multi-monitor session
            // shows as a single taskbar entry.
            window.ShowInTaskbar = offset == 0;
            Wire(window);
            _windows.Add(window);
            offset++;
        }

        // Every window needs the others' views.
        var views = _windows.Select(window => window.View).ToArray();
        foreach (var view in views)
            view.SessionViews = views;

        // Listen runs only after every window exists, because it immediately pushes the monitor
        // list and the keyboard notice to each of them.
        Listen(_session);
        foreach (var window in _windows)
        {
            // Without shown windows, handles are still created so BeginInvoke works and
            // HandleCreated refreshes _handles.
            if (_options.ShowWindows)
                window.Show();
            else
                window.CreateHandles();
        }
        // Focus goes to the window of the layout's primary monitor, or to the first one if none
        // matches.
        if (_options.ShowWindows)
            (_windows.FirstOrDefault(window => window.MonitorId == _plan.Layout.Primary.Id) ?? _windows.FirstOrDefault())?.Activate();
        if (_options.InstallKeyboardHook)
        {
            var hook = new KeyboardHook(input, SessionWindowHasFocus, keyboard.Latch,
                RequestKeyboardLayoutSwitch);
            // If the hook cannot be installed it is disposed and the session runs without it;
            // IsHookInstalled then reports false.
            if (hook.TryInstall())
                _hook = hook;
            else
                hook.Dispose();
        }
        // Devices start before Apply, so a session that is already paused pauses the board and its
        // banner names the lent devices.
        StartDevices();

        // Events raised before Listen subscribed are not replayed, so the current state, pointer
        // and shape are applied by hand.
        Apply(_session.Current);
        capture.HostSaid(_session.Pointer);
        ApplyPointerShape(_session.PointerShape);
    }

    /// <summary>User-initiated disconnect; ends the controller and reports back.</summary>
    public Task DisconnectAsync()
    {
        // During a return there is no live session to disconnect: the way back is cancelled and
        // the windows close, and FinishReturn later disposes any connection that still arrives.
        if (_phase == Phase.Returning)
        {
            _phase = Phase.Ending;
            _outcome = new SessionOutcome(EndReason.ClientRequested, string.Empty, true);
            _returning?.Cancel();
            Post(Close);
            return _closed.Task;
        }
        // In every other phase but Running, repeat calls only share the completion task.
        if (_phase != Phase.Running)
            return _closed.Task;
        _phase = Phase.Ending;
        _liveNetwork.Dispose();
        _outcome = new SessionOutcome(EndReason.ClientRequested, string.Empty, true);
        _capture?.SetActive(false);
        // Held keys are released before input is disabled, and the hook is stopped only after
        // that.
        ReleaseInput();
        if (_input is not null)
            _input.Enabled = false;
        StopHook();
        foreach (var window in _windows)
            window.ShowBanner(BannerKind.Info, Tr.T("Disconnecting..."));
        // Close is Posted by EndSessionAsync once the handshake ends, so the returned task
        // completes only after Close.
        _ = EndSessionAsync();
        return _closed.Task;
    }

    /// <summary>Best effort direct disconnect for controller exit paths without a Windows message loop.</summary>
    public void Shutdown(TimeSpan wait)
    {
        // With no message loop to run Posts, this blocks for at most wait on the disconnect and
        // then calls Close directly; a timeout simply moves on.
        if (_phase == Phase.Closed)
            return;
        _capture?.SetActive(false);
        ReleaseInput();
        if (_input is not null)
            _input.Enabled = false;
        StopHook();
        try { _session.DisconnectAsync().Wait(wait); }
        catch (AggregateException) { }
        _outcome ??= new SessionOutcome(EndReason.ClientRequested, string.Empty, true);
        Close();
    }

    private async Task EndSessionAsync()
    {
        // The await resumes on a pool thread because of ConfigureAwait(false), so Close is Posted
        // back to the UI context.
        try { await _session.DisconnectAsync().ConfigureAwait(false); }
        // Already gone, or already disposed: either way the session has ended.
        catch (Exception ex)
            when (ex is ObjectDisposedException or InvalidOperationException) { }
        finally { Post(Close); }
    }

    /// <summary>Closes the windows and the session without a disconnect handshake.</summary>
    public void Dispose()
    {
        if (_phase == Phase.Closed)
            return;
        // An outcome already set by an earlier end is kept; only a missing one becomes a client
        // disconnect.
        _outcome ??= new SessionOutcome(EndReason.ClientRequested, string.Empty, true);
        Close();
    }

    private void Wire(SessionWindow window)
    {
        window.SendSasRequested += (_, _) => _input?.SendSas();
        window.DisconnectRequested += (_, _) => _ = DisconnectAsync();
        // The session and input are read when the event fires, so after a return the choice goes
        // to the new session.
        window.MonitorSelected += (id, revision) =>
            SessionMonitorChoice.Begin(_session, _input, ReleaseInput, id, revision);
        window.UserClosing += (_, _) => OnUserClosing();
        // Only the window that actually lost the focus, and only if nothing says a window came back first:
        // a switch between two session windows reports the outgoing one late.
        window.FocusLeft += (_, _) => OnWindowFocusLeft(window);
        window.FocusEntered += (_, _) => OnWindowFocusEntered(window);
        window.InputLanguageChanged += (_, _) => RefreshKeyboardLayouts();
        window.View.InputLanguageChanged += RefreshKeyboardLayouts;
        window.CaptureMouseRequested += (_, _) => _capture?.Toggle();
        window.PictureCoverChanged += (_, _) => _capture?.Refresh();
        window.View.RawMouseMoved += (_, flags, x, y, moreWaiting) =>
            _capture?.Motion(window, flags, x, y, moreWaiting);
        // Creating or destroying a handle rebuilds the handle snapshot that the keyboard hook uses
        // for its focus test.
        window.HandleCreated += (_, _) => RefreshHandles();
        window.HandleDestroyed += (_, _) => RefreshHandles();
    }

    private void OnUserClosing()
    {
        // During Ending with the timer running, closing a window closes everything at once. During
        // the disconnect handshake (no timer) DisconnectAsync is a no-op, so the close waits.
        if (_phase == Phase.Ending && _endTimer is not null)
            // The ended banner is still showing; close now.
            Post(Close);
        else
            _ = DisconnectAsync();
    }

    private void OnWindowFocusLeft(SessionWindow window)
    {
        // BeginInvoke needs a handle; a window without one has nothing to release.
        if (!window.IsHandleCreated)
            return;
        // For example, when focus moves from window A to window B, A's deferred check holds count
        // 5. B's FocusEntered raises it to 6 first, so A's check returns and input is not
        // released.
        var cameToFront = _cameToFront;
        window.BeginInvoke(() =>
        {
            if (_cameToFront != cameToFront || _front is not null && _front != window)
                return;
            _front = null;
            _capture?.Front(null);
            // Held keys are released on the host only while running; in other phases ReleaseInput
            // has already run or will run.
            if (_phase == Phase.Running)
                ReleaseInput();
        });
    }

    private void OnWindowFocusEntered(SessionWindow window)
    {
        _cameToFront++;
        _front = window;
        _capture?.Front(window);
        RefreshKeyboardLayouts();
        // The lock keys may have changed in another application, so they are sent even if equal to
        // the last value.
        SendKeyboardIndicators(always: true);
    }

    /// <summary>
    /// Local lock keys change on the UI thread; the state is read again after that keyboard message.
    /// </summary>
    private void QueueKeyboardIndicators()
    {
        // The session is captured so that a send queued before a return is dropped if the session
        // has changed by then.
        var session = _session;
        // Any live window serves as the way onto the UI thread; with none, nothing is queued.
        var window = _windows.FirstOrDefault(window => window.IsHandleCreated && !window.IsDisposed);
        window?.BeginInvoke(() =>
        {
            if (ReferenceEquals(session, _session))
                SendKeyboardIndicators(always: false);
        });
    }

    /// <summary>
    /// Sends the local lock keys to the host while the session is active; unless <paramref name="always"/>,
    /// only when they changed.
    /// </summary>
    private void SendKeyboardIndicators(bool always)
    {
        if (_phase != Phase.Running || _session.Current.State != RemoteSessionState.Active)
            return;
        var now = _options.ReadLockKeys?.Invoke() ?? ReadLockKeys();
        if (always || _lastLockKeys != now)
        {
            // All three keys are in the mask, so the host sets each one to now's value; for
            // example, now equal to Caps turns Num and Scroll off.
            _session.SendKeyboardIndicators(LockKeys.NumLock | LockKeys.CapsLock | LockKeys.ScrollLock, now);
            _lastLockKeys = now;
        }
    }

    /// <summary>
    /// The low bit of GetKeyState is the key's toggle state; with only Caps Lock on the result is
    /// LockKeys.CapsLock.
    /// </summary>
    private static LockKeys ReadLockKeys()
        => ((NativeMethods.GetKeyState(NativeMethods.VK_NUMLOCK) & 1) != 0 ? LockKeys.NumLock : LockKeys.None)
           | ((NativeMethods.GetKeyState(NativeMethods.VK_CAPITAL) & 1) != 0 ? LockKeys.CapsLock : LockKeys.None)
           | ((NativeMethods.GetKeyState(NativeMethods.VK_SCROLL) & 1) != 0 ? LockKeys.ScrollLock : LockKeys.None);

    private void ReleaseInput()
    {
        // The hook is told first, then held input is released, then the keyboard drops its pending
        // state.
        _hook?.BeforeReleaseAll();
        _input?.ReleaseAll();
        _keyboard?.Forget();
    }

    private void RequestKeyboardLayoutSwitch(bool backwards)
    {
        // A layout switch is posted only when the foreground window is one of the session windows.
        var foreground = NativeMethods.GetForegroundWindow();
        if (Array.IndexOf(_handles, foreground) >= 0)
            SessionWindow.PostLayoutSwitch(foreground, backwards);
    }

    private void RefreshKeyboardLayouts()
    {
        _keyboard?.ResetComposition();
        _keyboardLayouts?.Refresh();
    }

    private ClientKeyboardLayout? SelectActiveKeyboardLayout()
    {
        // Returns null when there is no local layout source or the session carries no layout
        // state.
        if (_keyboardLayouts is null || _session.KeyboardLayouts is not { } state)
            return null;
        var previous = _keyboardLayouts.Snapshot.Active;
        var active = _keyboardLayouts.CheckActive();
        // A half typed accent should not outlive the switch that makes it unusable.
        if (!ReferenceEquals(previous, active))
            _keyboard?.ResetComposition();
        // The session's layout state is told about the local choice on every check, not only on a
        // change.
        if (active is not null)
            state.Select(active);
        return active;
    }

    /// <summary>Called after a window is created or destroyed, so focus recognises every live one.</summary>
    private void RefreshHandles()
        => _handles = _windows.Where(window => window.IsHandleCreated).Select(window => window.Handle).ToArray();

    /// <remarks>
    /// The foreground window is what counts, not which control has the logical focus.
    /// </remarks>
    private bool SessionWindowHasFocus()
    {
        // A plain scan of the handle snapshot, which is cheap enough for the keyboard hook's
        // callback.
        var foreground = NativeMethods.GetForegroundWindow();
        foreach (var handle in _handles)
            if (handle == foreground)
                return true;
        return false;
    }

    private void Listen(IClientSession session)
    {
        // Every handler captures its own session and Posts; the ReferenceEquals checks drop events
        // from a session that a return has replaced.
        var listening = new Listening(
            session,
            OnState: change => Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    Apply(change);
            }),
            OnStatistics: statistics => Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    OnStatistics(statistics);
            }),
            OnPointer: pointer => Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    OnPointer(pointer);
            }),
            OnShape: shape => Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    OnPointerShape(shape);
            }),
            OnYield: wait => Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    OnYieldAsked(wait);
            }),
            OnStalled: stall => Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    OnStreamStalled(stall);
            }),
            // The queued action does not run once this session is no longer the current one, so a newer
            // session is not reported with the old one's state.
            OnMonitors: () => Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    ShowPhysicalMonitors();
            }),
            OnKeyboardNotice: notice => Post(() =>
            {
                // Keyboard notices also need a running phase, so the notice cleared at the end or
                // during a return is not overwritten.
                if (ReferenceEquals(session, _session) && _phase == Phase.Running)
                    ShowKeyboardNotice(notice);
            }));
        _listening = listening;
        session.PhysicalMonitorsChanged += listening.OnMonitors;
        // Pushed right after subscribing, so the windows start with the current list rather than
        // waiting for a change.
        ShowPhysicalMonitors();
        session.StateChanged += listening.OnState;
        session.StatisticsUpdated += listening.OnStatistics;
        session.PointerStateChanged += listening.OnPointer;
        session.PointerShapeChanged += listening.OnShape;
        session.YieldAsked += listening.OnYield;
        session.StreamStalled += listening.OnStalled;
        if (session.KeyboardLayouts is { } keyboardLayouts)
        {
            keyboardLayouts.NoticeChanged += listening.OnKeyboardNotice;
            // The current notice is delivered through the same Posted handler as later changes.
            listening.OnKeyboardNotice(keyboardLayouts.CurrentNotice);
        }
        // The completion continuation cannot be removed by StopListening; its session check is
        // what makes it ignore a replaced session. Faulted or cancelled completions are ignored.
        session.Completion.ContinueWith(completed =>
        {
            if (!completed.IsCompletedSuccessfully)
                return;
            var end = completed.Result;
            Post(() =>
            {
                if (ReferenceEquals(session, _session))
                    HandleEnded(end.Reason, end.Text, byUser: false, end.Move);
            });
        }, TaskScheduler.Default);
    }

    private void StopListening()
    {
        // Live network following ends whenever listening stops, both at Close and when a return
        // begins.
        _liveNetwork.Dispose();
        if (_listening is { } listening)
        {
            listening.Session.PhysicalMonitorsChanged -= listening.OnMonitors;
            listening.Session.StateChanged -= listening.OnState;
            listening.Session.StatisticsUpdated -= listening.OnStatistics;
            listening.Session.PointerStateChanged -= listening.OnPointer;
            listening.Session.PointerShapeChanged -= listening.OnShape;
            listening.Session.StreamStalled -= listening.OnStalled;
            listening.Session.YieldAsked -= listening.OnYield;
            if (listening.Session.KeyboardLayouts is { } keyboardLayouts)
                keyboardLayouts.NoticeChanged -= listening.OnKeyboardNotice;
            _listening = null;
        }
    }

    /// <summary>Gives the windows the host's monitors and the current choice.</summary>
    private void ShowPhysicalMonitors()
    {
        var state = _session.PhysicalMonitors;
        // While the host is switching monitors, input is told so through ChangingMonitor.
        if (_input is not null)
            _input.ChangingMonitor = state.Switching;
        foreach (var window in _windows)
            window.SetMonitors(state);
    }

    private void ShowKeyboardNotice(KeyboardLayoutNotice? notice)
    {
        // MatchingInputMethod and SwitchFailed each get a message naming both layouts; any other
        // result clears the notice. A missing result with an empty layout name gives the generic
        // message, a missing result with a name names it, and a null notice clears it.
        var text = KeyboardNoticeText(notice);
        foreach (var window in _windows)
            window.SetKeyboardNotice(text);
    }

    /// <summary>
    /// Exposed for tests because copy belongs beside the code that distinguishes the outcomes.
    /// </summary>
    internal static string KeyboardNoticeText(KeyboardLayoutNotice? notice)
        => notice?.Result switch
        {
            KeyboardLayoutResult.Similar =>
                Tr.F("The remote PC has no exact copy of \"{0}\": \"{1}\" is on, and some characters may differ.",
                    notice.LayoutName, notice.HostLayout),
            KeyboardLayoutResult.Failed =>
                Tr.F("The layout \"{0}\" could not be switched on at the remote PC: it types with \"{1}\".",
                    notice.LayoutName, notice.HostLayout),
            not null => string.Empty,
            null when notice?.LayoutName?.Length == 0 =>
                Tr.T("The remote PC did not confirm the keyboard layout."),
            null when notice is not null =>
                Tr.F("The remote PC did not confirm the layout \"{0}\".", notice.LayoutName),
            _ => string.Empty
        };

    /// <summary>
    /// The yield prompt while it is asking; one at a time, a second ask withdraws the first.
    /// </summary>
    internal YieldForm? YieldQuestion => _yield;

    private void OnYieldAsked(TimeSpan wait)
    {
        // Outside a running session there is nobody to ask: answer at once.
        if (_phase != Phase.Running)
        {
            // Outside Running the yield is accepted at once, without showing a prompt.
            _ = _session.AnswerYieldAsync(@yield: true);
            return;
        }
        // A new ask withdraws any prompt still open, so at most one is showing.
        WithdrawYield();
        // The answer goes to the session that asked, even if a return has replaced _session by the
        // time the user answers.
        var session = _session;
        var form = new YieldForm(wait);
        _yield = form;
        form.Answered += (_, answer) =>
        {
            _ = session.AnswerYieldAsync(@yield: answer == YieldAnswer.GiveUp);
            // The form is disposed in a later Post, not inside its own Answered handler, and only
            // if it is still the current prompt.
            Post(() =>
            {
                if (_yield == form)
                {
                    _yield = null;
                    form.Dispose();
                }
            });
        };
        form.FormClosed += (_, _) =>
        {
            if (_yield == form)
                _yield = null;
        };
        // The prompt sits over the focused window, else the primary monitor's window, else the
        // first one.
        var target = _front ?? _windows.FirstOrDefault(window => window.MonitorId == _plan.Layout.Primary.Id)
                     ?? _windows.FirstOrDefault();
        if (!_options.ShowWindows || target is null)
        {
            // Without shown windows the handle is created but the form is never shown.
            _ = form.Handle;
            return;
        }
        form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        // The form is centred and never placed left of or above the window; a 400-wide form over a
        // 1000-wide window sits 300 in, and a wider form starts at the window's left edge.
        form.Location = new Point(
            target.Left + Math.Max(0, (target.Width - form.Width) / 2),
            target.Top + Math.Max(0, (target.Height - form.Height) / 2));
        form.Show(target);
        form.Activate();
    }

    /// <summary>
    /// Closes the prompt without answering it.
    /// </summary>
    private void WithdrawYield()
    {
        if (_yield is { } form)
        {
            // The field is cleared first, so the FormClosed handler sees that this form is no
            // longer current.
            _yield = null;
            form.Withdraw();
            form.Dispose();
        }
    }

    private void OnPointer(PointerState? pointer)
    {
        if (_phase == Phase.Running)
            _capture?.HostSaid(pointer);
    }

    private void OnPointerShape(PointerShapeMessage? shape)
    {
        if (_phase != Phase.Running)
            return;
        ApplyPointerShape(shape);
    }

    private void ApplyPointerShape(PointerShapeMessage? shape)
    {
        // The shape is drawn locally only when the host reports the LocalPointer capability;
        // otherwise the views get zero.
        var draw = (_session.Host & HostFeatures.LocalPointer) != 0;
        var native = draw ? RemoteCursor.TryCreate(shape) : nint.Zero;
        foreach (var window in _windows)
            window.View.SetRemotePointer(draw, native);
        // The views switch to the new handle before the old one is destroyed, so no view holds a
        // destroyed cursor.
        var replaced = _remoteCursor;
        _remoteCursor = native;
        RemoteCursor.Destroy(replaced);
    }

    private void OnStreamStalled(StreamStalledMessage? stall)
    {
        if (_phase != Phase.Running)
            return;
        // A stream id is matched against monitor ids; a stall for an unknown stream is ignored.
        var window = _windows.FirstOrDefault(w => w.MonitorId == stall.StreamId);
        if (window is null)
            return;
        // A stall may replace only its own banner or an empty one, so paused, ended or info
        // banners stay. A cause of None hides only a stall banner.
        var showing = window.Banner.IsActive && window.Banner.Kind == BannerKind.Stalled;
        if (stall.Cause == StreamStallCause.Over)
        {
            if (showing)
                window.HideBanner();
        }
        else if (showing || !window.Banner.IsActive)
        {
            window.ShowBanner(BannerKind.Stalled, SessionTexts.Stalled(stall.Cause));
        }
    }

    private void OnStatistics(RemoteSessionStatistics statistics)
    {
        // Statistics are stored and logged in every phase; the windows' bars are updated only
        // while running.
        LastStatistics = statistics;
        _videoProcessingLog.Observe(_session.SessionId, statistics);
        _frameRateLog.Observe(_session.SessionId, statistics);
        if (_phase != Phase.Running)
            return;
        foreach (var window in _windows)
        {
            var bar = SessionTexts.Bar(statistics, window.MonitorId, _deviceName);
            // Each bar is passed through the live network source before being shown, and Close
            // ends that source through StopListening.
            window.SetStatistics(_liveNetwork.Bind(bar));
        }
    }

    private void Apply(RemoteSessionStateChange change)
    {
        // Once the controller leaves Running, state changes are dropped; HandleEnded would also
        // ignore them.
        if (_phase != Phase.Running)
            return;
        switch (change.State)
        {
            case RemoteSessionState.Active:
                // The live network follows the session's peer only while active; Paused stops
                // following it.
                _liveNetwork.Follow(_session.LivePeer);
                // Lock keys are re-sent on every return to Active, since they may have changed
                // during a pause.
                SendKeyboardIndicators(always: true);
                SetDevicesPaused(false);
                foreach (var window in _windows)
                    window.HideBanner();
                _capture?.SetActive(true);
                break;
            case RemoteSessionState.Paused:
                _liveNetwork.Follow(null);
                _capture?.SetActive(false);
                // Keys held when the pause began are released on the host.
                ReleaseInput();
                SetDevicesPaused(true);
                foreach (var window in _windows)
                {
                    ShowBlack(window);
                    window.ShowBanner(BannerKind.Paused, PausedBannerText());
                }
                break;
            case RemoteSessionState.Ended:
                HandleEnded(change.Reason, change.Text, byUser: false, move: change.Move);
                break;
        }
    }

    /// <summary>
    /// Paused is a black screen with a small banner; the last frame would suggest the host is fine.
    /// </summary>
    private void ShowBlack(SessionWindow window)
    {
        var size = window.RemoteSize;
        // The frame is an eighth of the remote size on each side, at least 1 by 1. For 1920 by
        // 1080 that is 240 by 135, a 129600-byte buffer with a 960-byte stride; the full remote
        // size is passed with it to Publish.
        var w = Math.Max(1, size.Width / 8);
        var h = Math.Max(1, size.Height / 8);
        var black = new byte[w * h * 4];
        for (var i = 3; i < black.Length; i += 4)
            black[i] = 255; // BGRA: alpha present and opaque.
        try
        {
            // Publishing through the mailbox shows black in the same way a decoded frame would be
            // shown.
            _frames.MailboxOf(window.MonitorId).Publish(black, w, h, w * 4, 0, size.Width, size.Height);
        }
        catch (ObjectDisposedException) { } // Mailbox gone; streaming has already ended.
    }

    private void HandleEnded(EndReason reason, string? text, bool byUser, SessionMove? move = null)
    {
        // The user asked first: the server's teardown does not end it a second time.
        if (_phase != Phase.Running)
            return;
        // A host move becomes a return only when it did not come from the user and a ComeBack
        // callback was given; otherwise it ends like any other end.
        if (move is not null && !byUser && _options.ComeBack is { } comeBack)
        {
            BeginReturn(move, comeBack);
            return;
        }
        _phase = Phase.Ending;
        _liveNetwork.Dispose();
        _outcome = new SessionOutcome(reason, text, byUser);
        // The yield question is about a device, and the session is over.
        WithdrawYield();
        _capture?.SetActive(false);
        ReleaseInput();
        ShowKeyboardNotice(null);
        if (_input is not null)
            _input.Enabled = false; // else keys held during the grace kept flowing to a dead socket
        StopHook();
        var message = SessionTexts.EndedMessage(reason, text);
        foreach (var window in _windows)
            window.ShowBanner(BannerKind.Ended, message);
        // Windows Forms timers need an interval of at least 1 ms, so a zero EndedBannerTime closes
        // on the first tick.
        _endTimer = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)_options.EndedBannerTime.TotalMilliseconds) };
        _endTimer.Tick += (_, _) => Close();
        _endTimer.Start();
    }

    private void Close()
    {
        // Close runs once; the timer, Posts and Dispose may all reach it.
        if (_phase == Phase.Closed)
            return;
        _phase = Phase.Closed;
        // A pending return is cancelled, and FinishReturn later disposes whatever connection it
        // still brings.
        _returning?.Cancel();
        StopListening();
        WithdrawYield();
        _capture?.Dispose();
        ReleaseInput();
        StopHook();
        // The views let go of the host cursor before it is destroyed.
        foreach (var window in _windows)
            window.View.SetRemotePointer(leftOut: false, nint.Zero);
        // Destroying a zero handle here covers the case where no shape was ever drawn.
        RemoteCursor.Destroy(_remoteCursor);
        _remoteCursor = nint.Zero;
        StopDevices();
        _endTimer?.Stop();
        _endTimer?.Dispose();
        _endTimer = null;
        if (_input is not null)
            _input.Enabled = false;
        foreach (var window in _windows)
        {
            window.CloseNow();
            window.Dispose();
        }
        _windows.Clear();
        _handles = Array.Empty<nint>();
        // The final snapshot is merged with the last sample when both exist; otherwise whichever
        // one exists is used, and LastStatistics stays null if neither does.
        try
        {
            var final = _session.SnapshotStatistics();
            var last = LastStatistics;
            var withFinal = last is null || final is null
                ? last ?? final
                : SessionReportBuilder.WithFinalTimings(last, final);
            if (withFinal is not null)
                LastStatistics = _frames.WithPresentation(withFinal);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (LastStatistics is not null)
                LastStatistics = _frames.WithPresentation(LastStatistics);
        }
        // The router is disposed only after WithPresentation has read it.
        _frames.Dispose();
        var session = _session;
        // The session is disposed on a pool thread so the UI thread does not wait on it.
        _ = Task.Run(async () =>
        {
            try { await session.DisposeAsync().ConfigureAwait(false); }
            catch (Exception) { } // The binding may already be closed under the callbacks; nothing left to close.
        });
        // If Finished throws, the finally still completes _closed, so DisconnectAsync callers are
        // released.
        try { Finished?.Invoke(_outcome ?? new SessionOutcome(default(EndReason), string.Empty, true)); }
        finally { _closed.TrySetResult(); }
    }

    private void StopHook()
    {
        // The field is cleared before Dispose, so a nested call finds no hook to dispose twice.
        var hook = _hook;
        _hook = null;
        if (hook is null)
            return;
        hook.Dispose();
    }

    /// <summary>
    /// ObjectDisposedException from a queued action is swallowed; any other exception surfaces on
    /// the UI context.
    /// </summary>
    private void Post(Action action) => _ui.Post(_ =>
    {
        try { action(); }
        catch (ObjectDisposedException) { } // Queued after cleanup; harmless.
    }, null);

    /// <summary>
    /// Keeps the windows while the old session is disposed and the way back is asked for; the answer is
    /// handed to <see cref="FinishReturn"/> on the UI thread.
    /// </summary>
    private void BeginReturn(SessionMove move, Func<SessionMove, CancellationToken, Task<SessionReturned?>> comeBack)
    {
        // Entering Returning makes DisconnectAsync cancel the return and close, and makes
        // HandleEnded ignore the old session's teardown.
        _phase = Phase.Returning;
        _capture?.SetActive(false);
        ReleaseInput();
        if (_input is not null)
            _input.Enabled = false;
        // With the relay target cleared, input captured before the new session arrives reaches no
        // session.
        _relay.Target = null;
        StopListening();
        StopDevices();
        ShowKeyboardNotice(null);
        foreach (var window in _windows)
        {
            window.Devices = null; // no listener reads its prompts anymore
            window.ShowBanner(BannerKind.Info, SessionTexts.Moving);
        }
        var gone = _session;
        var cancel = new CancellationTokenSource();
        _returning = cancel;
        _ = Task.Run(async () =>
        {
            // Runs on a thread nothing waits on, so it must not throw: there would be no one to receive it.
            SessionReturned? returned = null;
            Exception? failure = null;
            Dictionary<byte, FrameMailbox.PresentationTotals>? previousPresentation = null;
            try
            {
                // The old session is disposed before the way back is asked for, and the router
                // starts a fresh session but keeps the previous presentation totals.
                await gone.DisposeAsync().ConfigureAwait(false);
                previousPresentation = _frames.StartSession();
                returned = await comeBack(move, cancel.Token).ConfigureAwait(false);
            }
            catch (Exception repositioning)
            {
                // The old session's presentation totals come back.
                if (previousPresentation is not null)
                    _frames.RestoreSession(previousPresentation);
                failure = repositioning;
            }
            // FinishReturn is always Posted, with a result, a failure, or neither when both came
            // back empty.
            Post(() => FinishReturn(cancel, returned, failure));
        });
    }

    private void FinishReturn(CancellationTokenSource cancel, SessionReturned? returned, Exception? failure)
    {
        // The answer counts only if the controller is still returning with this same token source;
        // a cancelled or superseded return is stale.
        var current = _phase == Phase.Returning && ReferenceEquals(_returning, cancel);
        if (ReferenceEquals(_returning, cancel))
            _returning = null;
        // The token source is disposed in every case, and _returning is cleared only if it still
        // points to it.
        cancel.Dispose();
        if (!current)
        {
            // The user ended this session while the new one came up; the connection belongs to nobody now.
            if (returned is not null)
                _ = Task.Run(async () => await returned.Session.DisposeAsync().ConfigureAwait(false));
            return;
        }
        if (returned is null)
        {
            // The phase is set back to Running because HandleEnded acts only on a running session;
            // a failed return then ends with Timeout, the end of a lost connection.
            _phase = Phase.Running;
            HandleEnded(EndReason.Timeout, failure is null ? string.Empty : SessionTexts.ConnectFailure(failure), byUser: false);
            return;
        }
        // A new session: the same windows, a new socket, and none of the old one's bookkeeping.
        _session = returned.Session;
        LastStatistics = null;
        _lent = returned.Devices;
        _phase = Phase.Running;
        _relay.Target = _session;
        if (_input is not null)
            _input.Enabled = true;
        Listen(_session);
        StartDevices();
        var change = _session.Current;
        // When the new session has already ended, applying its state, pointer and shape and the
        // Returned callback are skipped.
        if (change.State != RemoteSessionState.Ended)
        {
            Apply(change);
            _capture?.HostSaid(_session.Pointer);
            ApplyPointerShape(_session.PointerShape);
            _options.Returned?.Invoke(_session);
        }
    }

    internal DeviceBoard? Devices => _devices;

    private void StartDevices()
    {
        // Post is the board's way onto the UI thread.
        var board = new DeviceBoard(_session, _lent, Post);
        _devices = board;
        board.Noticed += OnDeviceNotice;
        board.ProgramStillRunning += OnProgramStillRunning;
        // The paused banner names the lent devices, so it follows every change.
        board.Changed += RefreshPausedBanner;
        // Subscribed directly, not through Listening, so StopDevices has to remove it from the
        // same session before _session changes.
        _session.StateChanged += OnSessionStateForDevices;
        // A session that ended before the board started marks the board ended right away.
        if (_session.Current.State == RemoteSessionState.Ended)
            board.SetEnded();
        foreach (var window in _windows)
            window.Devices = board;
        board.Start();
    }

    private void StopDevices()
    {
        // Unsubscribes from the current _session, which is still the session that StartDevices
        // used when BeginReturn or Close calls this.
        _session.StateChanged -= OnSessionStateForDevices;
        _devices?.Dispose();
        _devices = null;
    }

    private void OnSessionStateForDevices(RemoteSessionStateChange change)
    {
        // Only Ended matters to the board; pause and resume reach it through Apply.
        if (change.State == RemoteSessionState.Ended)
            // Session state may arrive off the UI thread.
            Post(() => _devices?.SetEnded());
    }

    /// <summary>Lets the user end a program that still holds a lent device.</summary>
    private void OnProgramStillRunning(byte redirectId, uint token, string said)
    {
        // Outside Running no window offers to end a program.
        if (_phase != Phase.Running)
            return;
        // The active window if that is one of ours, and then any of them.
        var window = (System.Windows.Forms.Form.ActiveForm as SessionWindow)
                     ?? _windows.FirstOrDefault();
        if (window is not null)
            window.OfferToEnd(redirectId, token, said);
    }

    private void SetDevicesPaused(bool paused) => _devices?.SetPaused(paused);

    private string PausedBannerText()
        => SessionDeviceTexts.PausedBanner(_devices?.LendsMicrophone == true, _devices?.LendsCamera == true);

    private void RefreshPausedBanner()
    {
        // The paused banner is rewritten only while running and paused, so device changes at other
        // times leave the banners alone.
        if (_phase != Phase.Running || _devices is not { IsPaused: true })
            return;
        var text = PausedBannerText();
        foreach (var window in _windows)
            window.ShowBanner(BannerKind.Paused, text);
    }

    private void OnDeviceNotice(NoticeKind kind, string text)
    {
        // Device notices are shown only while running, on the active session window or the first
        // one.
        if (_phase != Phase.Running)
            return;
        var window = (System.Windows.Forms.Form.ActiveForm as SessionWindow)
                     ?? _windows.FirstOrDefault();
        if (window is null)
            return;
        // One for the user, so it stays a little longer.
        window.ShowNotice(kind, text, kind == NoticeKind.UserBlocked
            ? _options.NoticeTime * 2
            : _options.NoticeTime);
    }
}
