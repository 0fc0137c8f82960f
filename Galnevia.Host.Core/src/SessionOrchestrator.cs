/*
 * Runs one remote session on a single background loop that drains an unbounded single-reader
 * channel. Every public callback from the client, the panel, Windows or the frame source only
 * queues an event, so all state changes happen in one order. Remote input is the exception:
 * TryInjectRemoteInput runs on the caller's thread under _inputGate. It checks that the sender
 * owns the input session and that no unlock, disconnect, panel loss or monitor switch is holding
 * input. Stream, pointer and monitor events carry the epoch or revision current when they were
 * queued, and an exception in a handler starts a rollback that repeats while secure cleanup is
 * required.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Core;

/// <summary>
/// Owns one remote session from the request to its teardown, acting on
/// events from three sources: the remote client, the local operator,
/// and Windows. So the session cannot end in a third state that only
/// some of those callers know about, every event is handled on one
/// single-threaded loop - a request racing a disconnect arrives second
/// and is refused.
///
/// The sequence being what it is, a failure anywhere runs a rollback
/// and nothing more: notify the client on both channels, put the
/// console back, drop the video encoding, remove the traffic filter and
/// only then destroy the virtual display, because a display still driven
/// at removal fails in ways no cleanup code papers over. A step that also
/// failed while undoing an earlier one is named in the rollback, not in
/// the outcome the client is given.
///
/// <para>
/// <c>Completion</c> completes only when the loop has handled every event
/// and finished a session, so awaiting it ends the service with nothing
/// left to cut off.
/// </para>
/// </summary>
public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    private const string PhysicalTopologyStep = "topology physical";
    private const string MonitorsChangedDetail = "the monitors of the PC changed";
    internal const string LocalDisconnectDetail = "the person at the PC ended the connection";
    private const int MaxPanelReshows = 3;
    // The remote connection keeps only the virtual display, so the
    // Windows account and its password go untouched and Windows answers a
    // local unlock with them. Other unlock attempts are cut off here.
    internal const string OpenLocalSignInDetail = "another account of Windows was unlocked at the PC";
    // Something that happens only while the session opens: the session is
    // already there so it can be connected to, and the user is working
    // under Windows when the wait for the logon ends, so the console is
    // locked and the connection cut off then. Closing it now would cost a
    // connection they have just got and tell them this is what a remote
    // session does, which is not true once the session has started.
    internal const string OpenStartUnlockedDetail =
        "it happened while the session was starting; you can connect again; the PC will be locked then";
    /// <summary>
    /// Used as a prefix: it ends in a colon and a space, so the reason the panel failed is appended
    /// after it.
    /// </summary>
    internal const string PanelNotShownAtUnlockDetail = "the panel at the PC could not be shown after an unlock: ";
    private const int LockRereads = 3;
    private const int KeptLoginWaits = 10;

    private readonly IVirtualDisplayController _displays;
    private readonly IDisplayTopology _topology;
    private readonly ISessionLock _lock;
    private readonly IInputInjector _injector;
    private readonly IInputGuard _guard;
    private readonly IStreamController _streams;
    private readonly IClientNotifier _client;
    /// <summary>
    /// The services from here to _panel are optional: they stay null when HostServices leaves them
    /// unset, so every use must handle null.
    /// </summary>
    private readonly IDeviceRedirection? _devices;
    private readonly IPointerWatch? _pointer;
    private readonly IPlacard? _placard;
    private readonly IPhysicalMonitors? _physicalMonitors;
    private readonly ISessionPanel? _panel;
    /// <summary>
    /// Held as delegates, so the account is read each time it is needed rather than once in the
    /// constructor.
    /// </summary>
    private readonly Func<WindowsAccount> _consoleAccount;
    private readonly Func<WindowsAccount> _consoleSid;
    private readonly HostSessionOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly PhysicalInputMonitor _monitor;

    /// <summary>
    /// Writes to an unbounded channel never wait and only fail once the writer is completed, so
    /// callbacks on any thread can queue without blocking. With synchronous continuations off, a
    /// writer's thread never runs the loop's handlers inline.
    /// </summary>
    private readonly Channel<Event> _queue = Channel.CreateUnbounded<Event>(new UnboundedChannelOptions
    {
        SingleReader = true,
        AllowSynchronousContinuations = false,
    });
    /// <summary>
    /// The loop task started at the end of the constructor; Completion exposes it.
    /// </summary>
    private readonly Task _loop;

    /// <summary>
    /// Holds a HostSessionState as an int, so State can read it with Volatile.Read from any thread.
    /// </summary>
    private int _state;
    /// <summary>
    /// Volatile because OnPhysicalInput, OnMonitorsChanged and PointerWindows read it on their own
    /// threads while the loop replaces it.
    /// </summary>
    private volatile SessionContext? _session;

    // Set with the session, cleared when it ends and on rollback.
    private SessionId? _inputSession;

    // Positioned input - done by the operator and, where the monitor
    // lies, the session owner - is for the shown frame of one monitor and falls
    // between monitors or off a movable window; the host names the monitor and
    // the position within it and the OS maps it by that target's own DPI.
    // Off, plain positioned input still goes out for hosts without named
    // targets. Under the mutex; refreshed from the IDD monitor mapping.
    private readonly Lock _inputGate = new();
    /// <summary>
    /// Gates PointerPositionMessage and ButtonAtMessage: while false, both are refused.
    /// </summary>
    private bool _takesPositionedInput;
    private ulong _nextInputEpoch;
    /// <summary>
    /// Epoch-stamped pointer messages are injected only when their Epoch equals this value. For
    /// example, a PointerRelEpochMessage stamped 4 while this is 5 is dropped.
    /// </summary>
    private ulong _inputEpoch;
    private PositionedPointerInput _positionedInput = new();

    private SessionOrchestrator.TopologyState _topologyState;
    /// <summary>
    /// Once set, both loops in RunAsync stop reading, even if events are still queued.
    /// </summary>
    private bool _stopped;
    // The modifiers the client is holding on its keyboard.
    private ClientModifiers _clientModifiers;
    private System.Threading.ITimer? _keepAliveTimer;
    // The local-user challenge has a real age limit; a one-second sweep is
    // the testable proof for cleanup alone, not the substitute for a client's
    // own answer deadline. Older clients may omit Deadline, so that legacy
    // contract also needs a timer instead of waiting forever for a receive
    // timeout that no longer exists.
    private System.Threading.ITimer? _challengeTimer;
    private long _challengeGeneration;
    private long _challengeStartedAt;
    private TimeSpan _challengeDeadline;

    /// <summary>
    /// Read with Volatile.Read when stream, shape and scale events are queued, so each event
    /// carries the epoch it was raised under.
    /// </summary>
    private long _streamEpoch;
    /// <summary>
    /// The latest stream failure, published before its event is queued.
    /// </summary>
    private SessionOrchestrator.StreamFailedEvent? _reported;
    // Bumped for each notification, so a late client answer on a wire that is
    // being discarded cannot continue a stream the host dropped in the
    // meantime.
    private long _monitorRevision;
    private long _pointerEpoch;
    /// <summary>
    /// PointerWindows returns statistics only while this is set.
    /// </summary>
    private bool _pointerWatched;

    /// <summary>
    /// Read when Windows reports an unlock and copied into the UnlockedEvent, so the event records
    /// whether remote input was open at that moment.
    /// </summary>
    private volatile bool _remoteInputOpen;

    private volatile bool _unlockHold;
    private bool _videoShut;                 // the encoder and the displays were taken down
    private volatile bool _disconnectPressed;  // the operator asked to end the remote connection
    /// <summary>
    /// A count rather than a flag. PanelHeld stays true while any loss is unanswered, so a second
    /// loss that arrives while the first is being handled keeps the hold in place.
    /// </summary>
    private long _panelLosses;        // the panel's process was lost
    private long _panelLossesAnswered; // the losses the host has reacted to
    private volatile bool _noRemoteKeysSinceResume;
    private bool _lockWasAlreadySecure;
    private bool _unlockMayBeRemote;
    private System.Threading.ITimer? _lockPoll;

    // Physical inputs queued to the loop.
    private int _queuedInputs;
    // The request the drive monitor switches on, and the last one handled - the
    // same value twice only moves the pointer within it.
    private bool _monitorInputHeld;
    private uint _monitorSwitchRequest;
    private uint _lastMonitorRequest;

    // The check that the client is seeing the monitor it switched to. Re-armed on
    // each switch; kept so a new switch replaces it.
    private System.Threading.ITimer? _monitorReadyTimer;

    // Timestamps; -1 while unset.
    private long _unlockHeldAt = -1;
    private long _lastRemoteKeyAt = -1;
    private long _sessionKeyAt = -1;
    private long _typingAt = -1;
    private long _physicalAt = -1;
    private long _keptLoginSince = -1;
    private long _keptLoginTakenSince = -1;
    private long _keptLoginTakenAt = -1;
    private long _lockedAt = -1;

    /// <param name="timeProvider">Defaults to the real clock.</param>
    public SessionOrchestrator(
        HostServices services,
        HostSessionOptions? options = null,
        TimeProvider? timeProvider = null,
        ILogger<SessionOrchestrator>? logger = null)
    {
        // Required services throw ArgumentException naming services. The optional ones below are
        // copied as they are, null included.
        ArgumentNullException.ThrowIfNull(services);
        _displays = services.Displays ?? throw new ArgumentException("Displays is required.", nameof(services));
        _topology = services.Topology ?? throw new ArgumentException("Topology is required.", nameof(services));
        _lock = services.Lock ?? throw new ArgumentException("Lock is required.", nameof(services));
        _injector = services.Injector ?? throw new ArgumentException("Injector is required.", nameof(services));
        _guard = services.Guard ?? throw new ArgumentException("Guard is required.", nameof(services));
        _streams = services.Streams ?? throw new ArgumentException("Streams is required.", nameof(services));
        _client = services.Client ?? throw new ArgumentException("Client is required.", nameof(services));
        _devices = services.Devices;
        _pointer = services.Pointer;
        _placard = services.Placard;
        _physicalMonitors = services.Monitors;
        _panel = services.Panel;
        _consoleAccount = services.ConsoleAccount;
        _consoleSid = services.ConsoleSid;

        _options = options ?? new HostSessionOptions();
        // Options are validated before PhysicalInputMonitor is built from them, and before any
        // event can reach the loop.
        _options.Validate();
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<SessionOrchestrator>.Instance;

        _monitor = new PhysicalInputMonitor(_options);
        if (_physicalMonitors != null)
        {
            // The matching unsubscribe runs when RunAsync ends.
            _physicalMonitors.Changed += OnMonitorsChanged;
        }

        if (_panel != null)
        {
            // The hold methods run on the panel's own thread before the event is queued, so their
            // effect comes before the loop reaches the event rather than after.
            _panel.DisconnectPressed += id => { HoldForDisconnect(id); Enqueue(new PanelDisconnectEvent(id)); };
            _panel.Lost += (id, why) => { HoldForPanel(id); Enqueue(new PanelLostEvent(id, why)); };
        }

        // Started last, once every field is set. An event raised by a subscription above before
        // this line waits in the channel until the loop starts.
        _loop = Task.Run(RunAsync);
    }

    public event Action<SessionStateChange>? StateChanged;

    /// <summary>
    /// Reads the int field volatilely, so any thread sees the loop's latest write.
    /// </summary>
    public HostSessionState State => (HostSessionState)Volatile.Read(ref _state);

    public SessionId? CurrentSessionId => _session?.Request.SessionId;

    public ulong InputEpoch
    {
        get
        {
            // Taken so the 64-bit read agrees with writers that update the epoch under the same
            // gate.
            lock (_inputGate)
            {
                return _inputEpoch;
            }
        }
    }

    /// <summary>
    /// Completes when RunAsync returns, after the stop or the writer's completion, with any
    /// leftover flushes released.
    /// </summary>
    public Task Completion => _loop;

    /// <summary>
    /// Called when the remote client has paired and asked for a session.
    /// Queued like every other event, so a request made while another
    /// session is being set up or torn down is looked at once it is.
    /// </summary>
    public void OnRemoteConnect(RemoteSessionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only queued; whether the request is accepted is decided on the loop, after every earlier
        // event.
        Enqueue(new ConnectEvent(request));
    }

    /// <summary>
    /// Called when the client ends the session, or its connection breaks.
    /// </summary>
    public void OnRemoteDisconnect(SessionId sessionId, EndReason reason = EndReason.ClientRequested)
        => Enqueue(new DisconnectEvent(sessionId, reason));

    /// <summary>
    /// Called when a physical keyboard or mouse event reaches the console
    /// receive loop. Remote messages already render through
    /// <see cref="TryInjectRemoteInput"/>; these callbacks cover the
    /// windows where that route is closed, where pressing any key or
    /// button wakes the console and puts the sign-in in front of the
    /// viewer.
    /// </summary>
    public void OnPhysicalInput(PhysicalInputObservation observation)
    {
        var session = _session;
        // Only the open case skips the queue. Before a session opens, or after it closes, the
        // observation becomes an InputEvent and is counted in _queuedInputs.
        if (session is { Open: true })
        {
            // While a session is open, a read by the local keyboard or mouse
            // moves nothing (the sign-in cannot wake from it), so it is a sign
            // of idleness only - read on the receive loop, costing no queue
            // slot or wake-up, and the unlock wait not at all. Releases do not
            // count: a press observed just before the switch has its key-up
            // consumed here, but each of the two directions sets the cooldown.
            // A release counting would again keep the wait on the
            // loop after use stopped - in the CPU-board case the input
            // was a release, and it let through a logon overtaking its own
            // lock event. A heartbeat or device-status message is not input;
            // counting it would hold the unlock wait past the end of the
            // connection attempt for as long as the client pings. The instant
            // is the one the receive loop read the event at, so the monitor
            // never revisits it on the loop.
            if (observation.Kind is not (PhysicalInputKind.KeyUp or PhysicalInputKind.ButtonUp))
            {
                // Volatile so readers on other threads see the newest time without a lock.
                Volatile.Write(ref _physicalAt, _time.GetTimestamp());
            }

            return;
        }

        Enqueue(new InputEvent(observation));
    }

    /// <summary>
    /// Called when Windows reports the console session locked.
    /// </summary>
    public void OnSessionLocked()
    {
        // Stamped before queuing, so _lockedAt is the time Windows reported the lock, not the time
        // the loop handled it.
        Volatile.Write(ref _lockedAt, _time.GetTimestamp());
        Enqueue(LockedEvent.Instance);
    }

    /// <summary>
    /// Called when Windows reports the console session unlocked.
    /// </summary>
    public void OnSessionUnlocked()
    {
        // One timestamp is read and passed to the session, the hold and the event, so all three
        // record the same instant.
        var unlocked = _time.GetTimestamp();
        _session?.NoteUnlockReported(unlocked);
        // Called on the reporting thread before queuing, so the hold can take effect on input
        // racing the unlock before the loop sees it.
        HoldForUnlock(unlocked);
        Enqueue(new UnlockedEvent(_remoteInputOpen, unlocked));
    }

    /// <summary>
    /// Called when Windows' current ("active") console session changes - a
    /// user switch. A session whose console stops being the active one must
    /// be cut off; the event arrives from the host once it observes
    /// the session switch away instead of being polled for.
    /// </summary>
    public void OnConsoleSessionChanged() => Enqueue(ConsoleChangedEvent.Instance);

    /// <summary>
    /// Called by the app's frame source when capturing or encoding a frame
    /// fails, so the session ends by the rollback - the viewer is told why on both
    /// channels and the video channel is stopped - instead of silently
    /// stopping the stream while the sign-in stays in front of the operator.
    /// The message is plain text ("Capture failed with code 5"),
    /// naming only the local step that failed.
    /// </summary>
    public void OnStreamFailed(string error)
    {
        // A null message becomes empty. The epoch is read at report time, so the event records
        // which stream the failure belonged to.
        var report = new StreamFailedEvent(error ?? string.Empty, Volatile.Read(ref _streamEpoch));
        // Published before queuing, so the latest report is visible before the loop handles its
        // event.
        Volatile.Write(ref _reported, report);
        Enqueue(report);
    }

    /// A stream resize, signalled by the capture source, as an
    /// orchestrator event - served on the single-threaded loop through the
    /// same handling as every other signal, so there is no second mutation
    /// path and the result is logged. <paramref name="monitor"/>
    /// carries what the driver now reports for the monitor being served.
    public void OnStreamResized(StartedMonitor monitor)
        => Enqueue(new StreamResizedEvent(monitor, Volatile.Read(ref _streamEpoch)));

    /// <summary>
    /// A change of the shown pointer's state, queued to the loop like every
    /// other signal.
    /// </summary>
    public void OnPointerStateChanged(PointerState pointer)
        => Enqueue(new PointerEvent(pointer, Volatile.Read(ref _pointerEpoch)));

    /// A change of the shown cursor's image.
    public void OnPointerShapeChanged(PointerShapeMessage shape)
        => Enqueue(new PointerShapeEvent(shape, Volatile.Read(ref _streamEpoch)));

    /// The picture scale, signalled by whoever minted the capture
    /// texture (the app), as an orchestrator event - served on the
    /// single-threaded loop through the same signal path as the display shape
    /// rather than a direct call across threads; the event is logged.
    public void OnStreamScaled(StartedMonitor picture)
        => Enqueue(new StreamScaledEvent(picture, Volatile.Read(ref _streamEpoch)));

    /// <summary>
    /// Called by the app's frame source when scanout stops arriving while the
    /// capture and the encoder still work - the IDD has stopped presenting
    /// buffers, which is what sends the client to its reconnect loop;
    /// <paramref name="since"/> is the time of the last frame served. A
    /// remounting display brings the panel back; one that does not is the
    /// adapter's state going with the monitor, evidenced in the device error,
    /// and is the only direction the stall suspends toward - and
    /// that only once the Video Out exists again to carry the word
    /// (<see cref="StreamLostRetry"/>). Today a started output's own driver
    /// state may be available before the next production open and is evidence
    /// for a recovery rather than a word on this one's adapter.
    /// </summary>
    public void OnStreamStalled(StreamStalledMessage stall)
        => Enqueue(new StreamStalledEvent(stall, Volatile.Read(ref _streamEpoch)));

    private void OnMonitorsChanged(IReadOnlyList<PhysicalMonitor> monitors)
    {
        var session = _session;
        // Changes seen with no open session are dropped, not queued.
        if (session is { Open: true })
        {
            // The event carries the session seen right now and a fresh revision, so two quick
            // changes queue with revisions such as 7 and 8.
            Enqueue(new MonitorsChangedEvent(session, Interlocked.Increment(ref _monitorRevision), monitors));
        }
    }

    /// <summary>
    /// Whether remote input is currently held back from the session.
    /// </summary>
    public bool RemoteInputHeld
    {
        get
        {
            // Checked first, without taking _inputGate.
            if (_injector.InputHeld)
            {
                return true;
            }

            lock (_inputGate)
            {
                return HeldForUnlock || _monitorInputHeld;
            }
        }
    }

    /// <summary>
    /// Input is held if any of these applies: the unlock flag, an unlock-hold time that is 0 or
    /// more, a disconnect pressed at the panel, or a panel loss the host has not answered. Callers
    /// evaluate it under _inputGate.
    /// </summary>
    private bool HeldForUnlock => _unlockHold || _unlockHeldAt >= 0 || _disconnectPressed || PanelHeld;

    /// <summary>
    /// For example, 2 losses against 1 answered still holds input; it is released only once the
    /// answered count catches up.
    /// </summary>
    private bool PanelHeld => _panelLosses > _panelLossesAnswered;

    /// <summary>
    /// Injects one input message of the remote client, if the session it came
    /// on is the one taking input and nothing holds input back.
    /// </summary>
    public bool TryInjectRemoteInput(SessionId sessionId, SessionMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        lock (_inputGate)
        {
            // All checks run under _inputGate, so a hold or session change made under the same
            // gate cannot interleave with an injection.
            if (_inputSession is not { } current || current != sessionId || HeldForUnlock || _monitorInputHeld)
            {
                return false;
            }

            try
            {
                // Sorts the message by its effect on typing before injecting: key and text
                // messages are judged by RemoteKeys, a button press erases, and a button release
                // or any other message counts as None.
                var effect = message switch
                {
                    KeyMessage key => RemoteKeys.Of(key, _clientModifiers, () => _injector.NumLockOn),
                    TextInputMessage text => RemoteKeys.Of(text.Text),
                    ButtonMessage button => button.Down ? TypingEffect.Erases : TypingEffect.None,
                    ButtonAtMessage button => button.Down ? TypingEffect.Erases : TypingEffect.None,
                    _ => TypingEffect.None,
                };
                // While a session is open, a typing key pressed with a shortcut modifier held
                // counts as erasing, so a shortcut does not stamp a typing time.
                if (effect == TypingEffect.Types && _session is { Open: true } && _injector.ShortcutModifierDown)
                {
                    effect = TypingEffect.Erases;
                }

                // A session that can select a monitor must use epoch-stamped pointer messages:
                // plain absolute, relative and button messages are refused for it, and the
                // epoch-stamped relative form is refused for any other session. Wheel and
                // keyboard-indicator messages are sent without these checks, and text must pass
                // IsValidText.
                var injected = message switch
                {
                    KeyMessage key => NoteModifier(key, _injector.Key(key.ScanCode, key.Flags)),
                    KeyboardIndicatorsMessage indicators => _injector.KeyboardIndicators(sessionId, indicators.Known, indicators.On),
                    TextInputMessage text => TextInputMessage.IsValidText(text.Text) && _injector.Text(text.Text),
                    PointerAbsMessage absolute => !CanSelectMonitor(sessionId) && _injector.PointerAbsolute(absolute.MonitorId, absolute.X, absolute.Y),
                    PointerPositionMessage position => _takesPositionedInput && position.Epoch == _inputEpoch && _positionedInput.Move(position, _injector),
                    PointerRelMessage relative => !CanSelectMonitor(sessionId) && _injector.PointerRelative(relative.Dx, relative.Dy),
                    PointerRelEpochMessage relative => CanSelectMonitor(sessionId) && relative.Epoch == _inputEpoch && _injector.PointerRelative(relative.Dx, relative.Dy),
                    ButtonMessage button => !CanSelectMonitor(sessionId) && _injector.Button(button.Button, button.Down),
                    ButtonAtMessage button => _takesPositionedInput && button.Epoch == _inputEpoch && _positionedInput.Button(button, _injector),
                    WheelMessage wheel => _injector.Wheel(wheel.Delta, wheel.Horizontal),
                    _ => false,
                };
                // A send reported as done while the injector now holds input counts as not
                // injected.
                injected = injected && !_injector.InputHeld;

                // An erasing message clears the typing time even when its injection failed. A
                // typing message stamps the time only if it was injected.
                if (effect == TypingEffect.Erases)
                {
                    Volatile.Write(ref _typingAt, -1);
                }
                else if (injected && effect == TypingEffect.Types)
                {
                    Volatile.Write(ref _typingAt, _time.GetTimestamp());
                }

                // Only key, text and button messages count as remote keys; pointer moves and wheel
                // turns leave the remote-key times as they are.
                if (injected && message is KeyMessage or TextInputMessage or ButtonMessage or ButtonAtMessage)
                {
                    NoteRemoteKey();
                }

                return injected;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Input injection failed");
                return false;
            }
        }
    }

    /// <summary>
    /// Notes a sign-in the remote client made at the Windows sign-in, or its
    /// outcome once known.
    /// </summary>
    public void NoteRemoteSignIn(SessionId sessionId, WindowsSignInOutcome? outcome = null)
    {
        lock (_inputGate)
        {
            // A sign-in reported on a session other than the input session is ignored.
            if (_inputSession is not { } current || current != sessionId)
            {
                return;
            }

            var now = _time.GetTimestamp();
            // A null outcome means the sign-in has just been made: it counts as a remote key and
            // starts the kept-login wait.
            if (outcome is null)
            {
                NoteRemoteKey();
                _keptLoginSince = now;
                return;
            }

            // On SignedIn, the taken span runs from the wait's start, or from now if no wait was
            // running, up to now. The wait is cleared and the typing time set to now. For example,
            // a start at T1 and a result at T2 give a taken span from T1 to T2.
            if (outcome == WindowsSignInOutcome.SignedIn)
            {
                NoteRemoteKey();
                _keptLoginTakenSince = _keptLoginSince >= 0 ? _keptLoginSince : now;
                _keptLoginTakenAt = now;
                _keptLoginSince = -1;
                Volatile.Write(ref _typingAt, now);
                return;
            }

            // Any other outcome only ends the wait, keeping no taken span.
            _keptLoginSince = -1;
        }
    }

    public void NoteRemoteSecureAttention(SessionId sessionId)
    {
        lock (_inputGate)
        {
            if (_inputSession is { } current && current == sessionId)
            {
                // A secure attention sequence from the input session clears the typing time.
                Volatile.Write(ref _typingAt, -1);
            }
        }
    }

    private bool KeptLoginInFlight()
    {
        lock (_inputGate)
        {
            return _keptLoginSince >= 0;
        }
    }

    private long TypingAtFor(long unlockAt)
    {
        lock (_inputGate)
        {
            // Reads the typing time and the taken kept-login span under one lock, so VisibleStart
            // gets a consistent set.
            return VisibleStart.TypingFor(unlockAt, Volatile.Read(ref _typingAt), _keptLoginTakenSince, _keptLoginTakenAt);
        }
    }

    private void ForgetTakenKeptLogin()
    {
        lock (_inputGate)
        {
            // Both times go back to -1 together, so no half-cleared span is seen.
            _keptLoginTakenSince = -1;
            _keptLoginTakenAt = -1;
        }
    }

    private bool NoteModifier(KeyMessage key, bool injected)
    {
        // Only modifier keys change _clientModifiers; every other key passes its result through
        // untouched.
        var modifier = RemoteKeys.ModifierOf(key);
        if (modifier != 0)
        {
            // A press marks the modifier held even if injection failed. A release clears it only
            // when injected, so a failed Shift-up leaves Shift marked as held.
            if (!key.IsUp)
            {
                _clientModifiers |= modifier;
            }
            else if (injected)
            {
                _clientModifiers &= ~modifier;
            }
        }

        return injected;
    }

    /// <summary>
    /// Callers hold _inputGate. Both remote-key times get the same instant, and the flag for no
    /// remote keys since resume is cleared.
    /// </summary>
    private void NoteRemoteKey()
    {
        var now = _time.GetTimestamp();
        Volatile.Write(ref _lastRemoteKeyAt, now);
        Volatile.Write(ref _sessionKeyAt, now);
        _noRemoteKeysSinceResume = false;
    }

    public bool AcceptsRemoteInput(SessionId sessionId)
    {
        lock (_inputGate)
        {
            // The same test TryInjectRemoteInput makes before injecting, without sending anything.
            return _inputSession is { } current && current == sessionId && !HeldForUnlock && !_monitorInputHeld;
        }
    }

    public PointerWindowStatistics? PointerWindows(SessionId sessionId)
    {
        var session = _session;
        // A cheap precheck without the lock: the session must match, have asked for pointer
        // windows, be Active, and the pointer must be watched.
        if (session is null
            || session.Request.SessionId != sessionId
            || (session.Request.Features & ClientFeatures.PointerState) == 0
            || State != HostSessionState.Active
            || !Volatile.Read(ref _pointerWatched))
        {
            return null;
        }

        var statistics = _pointer?.WindowStatistics;
        // Checked again after the read, so statistics read while the session was replaced, or
        // while input became held, are not returned.
        if (!ReferenceEquals(session, _session) || !AcceptsRemoteInput(sessionId))
        {
            return null;
        }

        return statistics;
    }

    /// <summary>
    /// Read volatilely; Enqueue raises it with Interlocked.
    /// </summary>
    internal int QueuedInputs => Volatile.Read(ref _queuedInputs);

    /// <summary>
    /// Completes once every event queued before it has been handled.
    /// </summary>
    public Task FlushAsync()
    {
        // Asynchronous continuations keep a caller awaiting the flush from running on the loop
        // thread inside TrySetResult.
        var flushed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Once the writer is completed no flush can be queued, so the caller gets the loop task,
        // which ends after the remaining events.
        if (!_queue.Writer.TryWrite(new FlushEvent(flushed)))
        {
            return _loop;
        }

        return flushed.Task;
    }

    public Task StopAsync(EndReason reason = EndReason.HostShuttingDown)
    {
        // The stop goes in before the writer is completed, so it is the last event queued. A later
        // call finds the writer completed and just returns the same loop task.
        if (_queue.Writer.TryWrite(new StopEvent(reason)))
        {
            _queue.Writer.TryComplete();
        }

        return _loop;
    }

    public async ValueTask DisposeAsync()
    {
        // Uses the default HostShutdown reason and waits for the loop to finish.
        await StopAsync().ConfigureAwait(false);
    }

    private void Enqueue(Event e)
    {
        // Counted only when the write succeeded and only for InputEvent, so events refused after
        // completion are never counted.
        if (_queue.Writer.TryWrite(e) && e is InputEvent)
        {
            Interlocked.Increment(ref _queuedInputs);
        }
    }

    private async Task RunAsync()
    {
        var reader = _queue.Reader;
        // WaitToReadAsync returns false once the writer is completed and the channel is empty,
        // which ends the loop when no stop event ran.
        while (!_stopped && await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            while (!_stopped && reader.TryRead(out var e))
            {
                try
                {
                    // A handler's exception never ends the loop: it is logged and recovered from,
                    // and the next event is handled.
                    await HandleAsync(e).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unhandled error while handling {Event}", e.GetType().Name);
                    await RecoverAsync(ex).ConfigureAwait(false);
                }
            }
        }

        // Completes the writer in case the loop left through _stopped, so later calls to Enqueue
        // and FlushAsync find it closed.
        _queue.Writer.TryComplete();
        if (_physicalMonitors != null)
        {
            _physicalMonitors.Changed -= OnMonitorsChanged;
        }

        // Events still queued are dropped without being handled, but each pending flush is
        // completed so FlushAsync callers do not wait forever.
        while (reader.TryRead(out var left))
        {
            (left as FlushEvent)?.Completion.TrySetResult();
        }
    }

    private async Task RecoverAsync(Exception error)
    {
        // While RequireSecureCleanup is set, rollback is retried until it succeeds, and the loop
        // handles no other event meanwhile.
        while (true)
        {
            try
            {
                // The failure is reported as an internal step carrying the exception's message.
                await RollbackAsync(new StepFailure("internal", StepStatus.Failed, error.Message, false, null, false)).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Rollback failed");
                if (!_options.RequireSecureCleanup)
                {
                    break;
                }

                // The delay runs on the injected TimeProvider, so the retry interval follows the
                // same clock as the rest of the session.
                await Task.Delay(_options.SecureCleanupRetryInterval, _time).ConfigureAwait(false);
            }
        }

        // Reached only when rollback is given up; a successful rollback returns above. The session
        // is dropped and the state forced to Idle anyway.
        _session = null;
        Volatile.Write(ref _state, (int)HostSessionState.Idle);
    }
}
