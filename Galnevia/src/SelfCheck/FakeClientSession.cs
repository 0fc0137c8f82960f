/*
 * Stands in for a client session so that tests can raise every event the session can raise and
 * check every command the controller gives it. Commands are recorded through the inherited
 * recorder, and every keyboard and pointer send first passes a check that the current state is
 * Active, so nothing is recorded while it is anything else. The device list and the pending
 * occupant requests share one lock. A request made with CloseDeviceOccupant stays open until the
 * test answers it with RaiseOccupantResult, or reports that device again in a state that is not
 * parked. Raise writes the state that Current, Completion and the send check all read.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;
using Galnevia.Transport;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Gives events from the test and records all commands.
/// </summary>
internal sealed partial class FakeClientSession : RecordingRemote, ISessionDevices, IClientSession
{
    /// <summary>
    /// The devices this session knows, in their current state, the same way as <see cref="ClientSession" /> does. None until the tests say there are some.
    /// </summary>
    private volatile DeviceStatus[] _devices = [];

    /// <summary>
    /// Keeps the changes of the session's devices apart, because the tests ask from two threads at once.
    /// </summary>
    private readonly object _devicesGate = new();

    /// <summary>
    /// The requests of a device's occupants that have not yet been answered, and whether each one is an end instead of a close.
    /// </summary>
    private readonly Dictionary<byte, (OccupyingProgram Program, bool End)> _requests = [];

    /// <summary>
    /// Whether the tests made it say that its host offers no devices, so that it is not asked again this way.
    /// </summary>
    private int _hostKnowsNoDevices;

    /// <summary>
    /// Raised when a test says that a device changed.
    /// </summary>
    public event Action<DeviceStatus>? DeviceStatusChanged;

    /// <summary>
    /// Raised when a test answers a request to close one of a device's occupants.
    /// </summary>
    public event Action<DeviceOccupantResult>? DeviceOccupantRequestEnded;

    /// <summary>
    /// Raised when a test says that its host does not offer device redirection.
    /// </summary>
    public event Action<string>? DeviceRedirectionUnsupported;

    /// <summary>
    /// Gives the devices this session knows, in their current state.
    /// </summary>
    public IReadOnlyList<DeviceStatus> Devices
    {
        get
        {
            // The lock only orders this read against the writers; the array itself is never
            // changed in place, only replaced, so a caller keeps a stable snapshot.
            lock (_devicesGate)
            {
                return _devices;
            }
        }
    }

    /// <summary>
    /// Gives the session's devices a new list, without telling anyone that they changed.
    /// </summary>
    public void SetDevices(params DeviceStatus[] statuses)
    {
        lock (_devicesGate)
        {
            // Only the list is replaced: no event is raised and pending occupant requests stay as
            // they are.
            _devices = statuses;
        }
    }

    /// <summary>
    /// Says that a device changed, the way the session's host reports a device it confirmed or whose state changed.
    /// </summary>
    public void RaiseDevice(DeviceStatus status)
    {
        lock (_devicesGate)
        {
            // Builds a new array that drops any entry with the same RedirectId and appends the new
            // status, so a known device moves to the end. For example, ids [1, 2, 3] with a report
            // for 2 become [1, 3, 2].
            _devices =
            [
                ..from known in _devices where known.RedirectId != status.RedirectId select known,
                status
            ];
            // A report that is not parked counts as the answer to any open occupant request on
            // that device, so the request is dropped and a new one may be made. A parked report
            // leaves the request open.
            if (!status.IsParked)
            {
                _requests.Remove(status.RedirectId);
            }
        }
        // Handlers run after the lock is released, so they can call back into the fake and read
        // the updated Devices.
        DeviceStatusChanged?.Invoke(status);
    }

    /// <summary>
    /// Repeats a report which does not say which block of device numbers the host answers to, such as the one an older host gives of its answer to a request about the occupants of a device.
    /// </summary>
    public void RaiseOldReport(DeviceStatus status) => DeviceStatusChanged?.Invoke(status);

    /// <summary>
    /// Whether the tests made it say that its host offers no devices, so that it is not asked again this way.
    /// </summary>
    public bool HostKnowsNoDevices => Volatile.Read(ref _hostKnowsNoDevices) != 0;

    /// <summary>
    /// Says the same as the session would after asking, and the host saying, that this version of a host offers no such device.
    /// </summary>
    public void RaiseDevicesUnsupported(string text)
    {
        // The flag is only ever set here and never cleared, so once it is raised
        // HostKnowsNoDevices stays true.
        Volatile.Write(ref _hostKnowsNoDevices, 1);
        DeviceRedirectionUnsupported?.Invoke(text);
    }

    /// <summary>
    /// Answers a request to disable a device, the way <see cref="ClientSession" /> does, by re-announcing it as disabled.
    /// </summary>
    public bool CloseDevice(byte redirectId)
    {
        // Looks up through the locked Devices getter. The disable below then goes through
        // RaiseDevice, which takes the lock again on its own.
        DeviceStatus? status = Devices.FirstOrDefault(known => known.RedirectId == redirectId);
        // Unknown devices and devices already in a final state are refused without recording
        // anything.
        if (status is null || status.IsFinal)
        {
            return false;
        }
        // The command is recorded before the changed status is announced, so a test sees it in
        // Events by the time DeviceStatusChanged fires.
        Add($"close device {redirectId}");
        // The re-announced copy keeps the device's other fields but is disabled, carries no
        // failure code, and drops its occupant list.
        RaiseDevice(status with
        {
            State = DeviceState.Closed,
            FailureCode = DeviceFailureCode.None,
            Text = "disabled by the user",
            Occupants = null
        });
        return true;
    }

    /// <summary>
    /// Answers a request to close one of a device's occupants, the way <see cref="ClientSession" /> does, and waits for the test to say how it ended.
    /// </summary>
    public bool CloseDeviceOccupant(byte redirectId, uint token, bool force)
    {
        OccupyingProgram program;
        // The lookup, the checks and the storing of the request happen under one lock, so two
        // threads cannot both open a request for the same device.
        lock (_devicesGate)
        {
            DeviceStatus? status = _devices.FirstOrDefault(known => known.RedirectId == redirectId);
            // Refuses when the device is unknown or final, when a request is already open for it,
            // when the token matches no occupant, or when that occupant does not allow the action
            // asked for: a forced request needs CanEnd, and a plain one needs CanClose.
            if (status is null || status.IsFinal || _requests.ContainsKey(redirectId)
                || status.Occupants?.Find(token) is not { } on || (force ? !on.CanEnd : !on.CanClose))
            {
                return false;
            }
            program = on;
            // Keeps the occupant and whether the request was forced. RaiseOccupantResult later
            // hands both back, so the result names the occupant even if the device list has
            // changed since.
            _requests[redirectId] = (program, force);
        }
        // Recorded as "close program <id> <token> end" when forced and "ask" otherwise. No event
        // is raised here: the test must answer.
        Add($"close program {redirectId} {token} {(force ? "end" : "ask")}");
        return true;
    }

    /// <summary>
    /// Says how the asked end ended, the way <see cref="ClientSession" /> does once the host answers or the link is gone.
    /// </summary>
    public void RaiseOccupantResult(byte redirectId, DeviceOccupantCloseStatus? status,
        DeviceFailureCode detail = DeviceFailureCode.None, string text = "")
    {
        (OccupyingProgram program, bool end) asked;
        lock (_devicesGate)
        {
            // Removing the request under the lock makes each request answerable once; a second
            // answer for the same device throws.
            if (!_requests.Remove(redirectId, out asked))
            {
                // Answering a device with no open request is treated as a mistake in the test
                // itself, not as a session result.
                throw new SelfCheckException($"no request waits for device {redirectId}");
            }
        }
        // The result is built from the stored request plus the status, detail and text the test
        // passes. A null status is passed through unchanged.
        DeviceOccupantRequestEnded?.Invoke(new DeviceOccupantResult(redirectId, asked.program, asked.end, status,
            detail, text));
    }

    /// <summary>
    /// Gives back the identifier the test put into the session.
    /// </summary>
    public string SessionId => "fake-session";

    /// <summary>
    /// Raised when the fake changes its general state.
    /// </summary>
    public event Action<RemoteSessionStateChange>? StateChanged;

    /// <summary>
    /// Raised when the fake receives usage statistics.
    /// </summary>
    public event Action<RemoteSessionStatistics>? StatisticsUpdated;

    /// <summary>
    /// Gives back the path that the test says that it has.
    /// </summary>
    public ConnectionPath Path => ConnectionPath.Direct;

    /// <summary>
    /// Gives back the status that the session has currently.
    /// </summary>
    public RemoteSessionStateChange Current => Volatile.Read(ref _current);

    /// <summary>
    /// Raised when the fake changes the position of the pointer.
    /// </summary>
    public event Action<PointerState>? PointerStateChanged;

    /// <summary>
    /// Remembers and announces the position of the pointer that the test gives.
    /// </summary>
    public void RaisePointer(PointerState pointer)
    {
        // The pointer is stored before the event fires, so handlers that read Pointer see the new
        // value.
        Pointer = pointer;
        PointerStateChanged?.Invoke(pointer);
    }

    /// <summary>
    /// Remembers the position of the pointer without announcing it, like <see cref="ClientSession" /> does when a quick option puts it where it chose.
    /// </summary>
    public void SetPointerQuietly(PointerState pointer) => Pointer = pointer;

    /// <summary>
    /// Raised when the fake receives a new shape of the pointer from the host.
    /// </summary>
    public event Action<PointerShapeMessage>? PointerShapeChanged;

    /// <summary>
    /// Raised when the fake sends a message that the remote PC has stalled.
    /// </summary>
    public event Action<StreamStalledMessage>? StreamStalled;

    /// <summary>
    /// Makes the fake announce a message that the remote PC has stalled.
    /// </summary>
    public void RaiseStalled(StreamStalledMessage stall) => StreamStalled?.Invoke(stall);

    /// <summary>
    /// Remembers and announces the shape of the pointer that the test gives.
    /// </summary>
    public void RaisePointerShape(PointerShapeMessage shape)
    {
        // As with the pointer, the shape is stored first so handlers that read PointerShape see
        // it.
        PointerShape = shape;
        PointerShapeChanged?.Invoke(shape);
    }

    /// <summary>
    /// Gives back the task which is complete when the test has stopped the fake.
    /// </summary>
    public Task<RemoteSessionEnd> Completion => _completion.Task;

    /// <summary>
    /// Lets the test select the changed state of the fake.
    /// </summary>
    /// <param name="state">Gives back the new state of the session.</param>
    /// <param name="reason">Gives back the reason that is related to the state.</param>
    /// <param name="text">Gives back the text that is related to the state.</param>
    /// <param name="move">Gives back the data about where the session continues, if it moved.</param>
    public void Raise(RemoteSessionState state, EndReason reason = EndReason.None, string text = "",
        SessionMove? move = null)
    {
        // The move data is carried on the change, and again on the end result when the state is
        // Ended.
        RemoteSessionStateChange change = new(state, reason, text) { Move = move };
        // Current is written before handlers run, so a handler, and the check on sends, already
        // see the new state.
        Volatile.Write(ref _current, change);
        StateChanged?.Invoke(change);
        if (state == RemoteSessionState.Ended)
        {
            // TrySetResult lets only the first end complete the task. A later Ended still updates
            // Current and fires StateChanged, but leaves Completion as it was.
            _completion.TrySetResult(new RemoteSessionEnd(reason, text) { Move = move });
        }
    }

    /// <summary>
    /// Makes the fake report of usage statistics.
    /// </summary>
    public void RaiseStatistics(RemoteSessionStatistics statistics) => StatisticsUpdated?.Invoke(statistics);

    /// <summary>
    /// Raised when the fake behaves as though the host had asked the test to answer whether to yield.
    /// </summary>
    public event Action<TimeSpan>? YieldAsked;

    /// <summary>
    /// Lets the test make the fake behave as though the host had asked whether to yield.
    /// </summary>
    public void RaiseYieldAsked(TimeSpan wait) => YieldAsked?.Invoke(wait);

    /// <summary>
    /// Writes down each answer which the controller gives about yielding.
    /// </summary>
    public Task AnswerYieldAsync(bool yield)
    {
        // Answers can arrive from several threads, so additions to the shared list are serialised
        // on the list itself.
        lock (YieldAnswers)
        {
            YieldAnswers.Add(yield);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes down a sign-in which the controller asks for, and waits for the test to decide how the host answers.
    /// </summary>
    public async Task<WindowsSignInStatus> SignInToWindowsAsync(string user, byte[] passwordUtf8,
        CancellationToken cancellationToken)
    {
        // Records the caller's own array together with a copy made now. A test can then compare
        // the bytes as they were sent with whatever later happens to the caller's array.
        SignIns.Add(new FakeSignIn(user, passwordUtf8, (byte[])passwordUtf8.Clone()));
        // The sign-in stays recorded even if the wait is cancelled. Cancelling surfaces as an
        // exception from WaitAsync rather than as a status.
        return await SignInAnswer.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the command and ends the fake, as on the real session.
    /// </summary>
    public Task DisconnectAsync()
    {
        // Recorded before the state change, because once the state is Ended the send check drops
        // every later keyboard and pointer command.
        Add("disconnect");
        // Completes Completion with LocalDisconnect, unless an earlier end already completed it.
        Raise(RemoteSessionState.Ended, EndReason.LocalDisconnect, "disconnected by the client");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Releases the session.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Only marks the fake. State, events and Completion are left as they were.
        Disposed = true;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Only records typing while the session is still connected, like <see cref="ClientSession" /> refuses to type into an ended one.
    /// </summary>
    public override void SendKey(ushort scanCode, bool extended, bool up) =>
        WhenActive(() => base.SendKey(scanCode, extended, up));

    /// <summary>
    /// Records which latched keys the controller sends, only while the session is still connected.
    /// </summary>
    public void SendKeyboardIndicators(LockKeys known, LockKeys on) =>
        WhenActive(() => Indicators.Add(new KeyboardIndicatorsMessage(known, on)));

    /// <inheritdoc />
    public override void SendPointerAbs(byte monitorId, ushort x, ushort y) =>
        WhenActive(() => base.SendPointerAbs(monitorId, x, y));

    /// <inheritdoc />
    public override void SendPointerRel(short dx, short dy) => WhenActive(() => base.SendPointerRel(dx, dy));

    /// <inheritdoc />
    public override void SendButton(PointerButton button, bool down) =>
        WhenActive(() => base.SendButton(button, down));

    /// <inheritdoc />
    public override void SendWheel(short delta, bool horizontal) =>
        WhenActive(() => base.SendWheel(delta, horizontal));

    /// <inheritdoc />
    public override void SendSas() => WhenActive(base.SendSas);

    /// <summary>
    /// Runs the sending only when the fake session is connected, like the real sessions do.
    /// </summary>
    private void WhenActive(Action action)
    {
        // Any state other than Active drops the command silently, so nothing is recorded and
        // nothing is thrown.
        if (Current.State == RemoteSessionState.Active)
        {
            action();
        }
    }
}
