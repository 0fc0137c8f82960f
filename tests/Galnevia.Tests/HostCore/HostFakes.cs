/*
 * The host's seams as the session orchestrator sees them, faked for tests: each records what the
 * orchestrator asked of it and succeeds. The lock and the monitor reader can be held at a gate, so a
 * test can look at the orchestrator while the loop waits inside a step. The virtual displays and the
 * input guard are the host's own simulations.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Simulation;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.HostCore;

/// <summary>
/// Records "virtual" and "physical" in call order, so a test can see which topology steps ran; a
/// query reports no display paths.
/// </summary>
sealed class FakeTopology : IDisplayTopology
{
    public readonly List<string> Steps = [];
    public ValueTask<StepResult<IReadOnlyList<DisplayPath>>> QueryAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.From<IReadOnlyList<DisplayPath>>([]));
    public ValueTask<StepResult> ApplyVirtualOnlyAsync(MonitorLayout layout, IReadOnlyList<VirtualDisplay> displays, CancellationToken cancellationToken)
    { Steps.Add("virtual"); return ValueTask.FromResult(StepResult.Success); }
    public ValueTask<StepResult> ApplyPhysicalAsync(CancellationToken cancellationToken)
    { Steps.Add("physical"); return ValueTask.FromResult(StepResult.Success); }
}

sealed class FakeLock : ISessionLock
{
    /// <summary>
    /// Volatile so a write on one thread is seen by reads on another, as when a test checks the
    /// flag while the loop is held at the gate.
    /// </summary>
    public volatile bool Locked;
    /// <summary>When set, reading the state waits until it is set free.</summary>
    public ManualResetEventSlim? Gate;
    public ValueTask<StepResult> LockAsync(CancellationToken cancellationToken) { Locked = true; return ValueTask.FromResult(StepResult.Success); }
    public SessionLockState GetState()
    {
        // The wait is bounded at ten seconds. After that the read goes on with the gate still
        // closed, and the wait's result is ignored.
        Gate?.Wait(TimeSpan.FromSeconds(10));
        // A locked PC reports the Winlogon input desktop, an unlocked one the default desktop.
        return new(Locked, Locked ? InputDesktop.Winlogon : InputDesktop.Default);
    }
}

sealed class FakeInjector : IInputInjector
{
    /// <summary>
    /// One entry per call, in call order: scan codes, absolute positions as (ushort, ushort),
    /// relative moves as (short, short), buttons and wheel deltas. Key flags, monitor ids, button
    /// state and wheel direction are not kept, so tests can compare only these values.
    /// </summary>
    public readonly List<object> Injected = [];
    /// <summary>
    /// Counts ReleaseAll calls.
    /// </summary>
    public int Releases;
    public ValueTask<StepResult> ConfigureAsync(MonitorLayout layout, IReadOnlyList<VirtualDisplay> displays, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.Success);
    public bool Key(ushort scanCode, KeyFlags flags) { Injected.Add(scanCode); return true; }
    public bool PointerAbsolute(byte monitorId, ushort x, ushort y) { Injected.Add((x, y)); return true; }
    public bool PointerRelative(short dx, short dy) { Injected.Add((dx, dy)); return true; }
    public bool Button(PointerButton button, bool down) { Injected.Add(button); return true; }
    public bool Wheel(short delta, bool horizontal) { Injected.Add(delta); return true; }
    public void ReleaseAll() => Releases++;
}

sealed class FakeStreams : IStreamController
{
    /// <summary>
    /// Echoes each requested monitor with its id, width and height, so a start gives back exactly
    /// the layout asked for.
    /// </summary>
    public ValueTask<StepResult<IReadOnlyList<StartedMonitor>>> StartAsync(StreamStartRequest request, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.From<IReadOnlyList<StartedMonitor>>(
            request.Layout.Monitors.Select(m => new StartedMonitor(m.Id, m.Width, m.Height)).ToArray()));
    public ValueTask<StepResult> PauseAsync(CancellationToken cancellationToken) => ValueTask.FromResult(StepResult.Success);
    public ValueTask<StepResult> ResumeAsync(CancellationToken cancellationToken) => ValueTask.FromResult(StepResult.Success);
    public ValueTask<StepResult> StopAsync(CancellationToken cancellationToken) => ValueTask.FromResult(StepResult.Success);
    public void RequestKeyframe(byte streamId) { }
    public bool CanSwitchSource => true;
}

sealed class FakeClient : IClientNotifier
{
    /// <summary>
    /// Each of these lists is filled under a lock on the list itself.
    /// </summary>
    public readonly List<(SessionId Id, EndReason Reason)> Ended = [];
    public readonly List<MonitorSelectedMessage> Selected = [];
    public readonly List<(SessionId Id, bool Open)> Video = [];
    static ValueTask<StepResult> Done => ValueTask.FromResult(StepResult.Success);
    public ValueTask<StepResult> NotifyStartedAsync(SessionId sessionId, IReadOnlyList<StartedMonitor> monitors, CancellationToken cancellationToken) => Done;
    public ValueTask<StepResult> NotifyPausedAsync(SessionId sessionId, EndReason reason, string text, CancellationToken cancellationToken) => Done;
    public ValueTask<StepResult> NotifyResumedAsync(SessionId sessionId, CancellationToken cancellationToken) => Done;
    public ValueTask<StepResult> NotifyResizedAsync(SessionId sessionId, StartedMonitor monitor, CancellationToken cancellationToken) => Done;
    public ValueTask<StepResult> NotifyPointerAsync(SessionId sessionId, PointerState pointer, CancellationToken cancellationToken) => Done;
    public ValueTask<StepResult> NotifyMovedAsync(SessionId sessionId, ReadOnlyMemory<byte> token, TimeSpan wait, CancellationToken cancellationToken) => Done;
    public ValueTask<StepResult> NotifyEndedAsync(SessionId sessionId, EndReason reason, string text, CancellationToken cancellationToken)
    { lock (Ended) Ended.Add((sessionId, reason)); return Done; }
    public void SetVideo(SessionId sessionId, bool open) { lock (Video) Video.Add((sessionId, open)); }
    public ValueTask<StepResult> NotifyMonitorSelectedAsync(SessionId sessionId, MonitorSelectedMessage selected, CancellationToken cancellationToken)
    { lock (Selected) Selected.Add(selected); return Done; }
}

sealed class FakeMonitors : IPhysicalMonitors
{
    /// <summary>
    /// One primary 1920x1080 monitor at 60 Hz, not rotated.
    /// </summary>
    public IReadOnlyList<PhysicalMonitor> Current { get; } =
        [new PhysicalMonitor(7, 1, @"\\.\DISPLAY1", 0, 0, 1920, 1080, 60, Primary: true, Rotated: false)];
    /// <summary>
    /// Subscriptions are discarded, so Changed never fires.
    /// </summary>
    public event Action<IReadOnlyList<PhysicalMonitor>>? Changed { add { } remove { } }
    /// <summary>When set, a read waits until it is completed.</summary>
    public TaskCompletionSource? Gate;
    public async ValueTask<StepResult<IReadOnlyList<PhysicalMonitor>>> ReadNowAsync(CancellationToken cancellationToken)
    {
        // The gate is awaited with the token, so a cancelled read ends in
        // OperationCanceledException instead of waiting.
        if (Gate is { } gate) await gate.Task.WaitAsync(cancellationToken);
        return StepResult.From(Current);
    }
}

/// <summary>One orchestrator on faked seams.</summary>
sealed class Host : IAsyncDisposable
{
    /// <summary>
    /// Each Host builds its own fakes, so they record only the calls of their own orchestrator.
    /// </summary>
    public readonly SimulatedDisplays Displays = new();
    public readonly FakeTopology Topology = new();
    public readonly FakeLock Lock = new();
    public readonly FakeInjector Injector = new();
    /// <summary>No test simulates physical input, so the guard's sink is left unbound.</summary>
    public readonly SimulatedInputGuard Guard = new(new LateBoundSessionEventSink());
    public readonly FakeStreams Streams = new();
    public readonly FakeClient Client = new();
    public readonly FakeMonitors Monitors = new();
    public readonly SessionOrchestrator Orchestrator;

    /// <summary>
    /// Only Monitors is passed by name; the other services fill HostServices in positional order.
    /// </summary>
    public Host() => Orchestrator = new(
        new HostServices(Displays, Topology, Lock, Injector, Guard, Streams, Client, Monitors: Monitors),
        new HostSessionOptions { OpenLockPoll = TimeSpan.FromHours(1) });

    /// <summary>
    /// Builds a session id that differs in one character chosen by n, so n from 0 to 9 gives ten
    /// distinct ids. A larger n throws, and an id that TryParse refuses fails the test.
    /// </summary>
    public static SessionId Id(int n)
    {
        Assert.True(SessionId.TryParse("AAAAAAAAAAAAAAAAAAAA" + "BCDEFGHIJK"[n] + "A", out var id));
        return id;
    }

    /// <summary>
    /// A single 1920x1080 primary monitor at 60 Hz, with the client declaring monitor selection and
    /// positioned input.
    /// </summary>
    public static RemoteSessionRequest Request(SessionId id, SessionMode mode) => new(
        id, "laptop", SessionProfile.Work, 60, 8000,
        new MonitorLayout([new MonitorDescriptor(1, 1920, 1080, 60, 0, 0, true)]),
        Features: ClientFeatures.MonitorSelection | ClientFeatures.PositionedInput, Mode: mode);

    /// <summary>
    /// OnRemoteConnect is not awaited, so FlushAsync is awaited before the helper returns.
    /// </summary>
    public async Task ConnectAsync(SessionId id, SessionMode mode = SessionMode.Hidden)
    {
        Orchestrator.OnRemoteConnect(Request(id, mode));
        await Orchestrator.FlushAsync();
    }

    /// <summary>
    /// Only the orchestrator is disposed; the fakes hold nothing to release.
    /// </summary>
    public ValueTask DisposeAsync() => Orchestrator.DisposeAsync();
}
