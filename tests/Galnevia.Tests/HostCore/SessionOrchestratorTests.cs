/*
 * Drives the session orchestrator through the Host harness, which connects clients by id and
 * records what the lock, injector, topology, displays, input guard, monitors and client received.
 * Each test connects one or two sessions, then sends input or events through the orchestrator.
 * After a disconnect, an unlock or a monitor switch, it awaits FlushAsync before checking the
 * result. Gates on the lock and the monitors let a test stop that work midway and watch remote
 * input being held, then let it go on.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.HostCore;

/// <summary>
/// The session orchestrator on faked seams: who may inject, what a new client and an end do, and the
/// holds on remote input during an unlock and a monitor switch.
/// </summary>
public class SessionOrchestratorTests
{
    /// <summary>
    /// One key message shared by most tests; only whether it is injected matters, not which key it
    /// is.
    /// </summary>
    static readonly KeyMessage KeyA = new(0x1E, KeyFlags.None);

    [Fact]
    public async Task OnlyTheSenderThatOwnsTheInputSessionInjects()
    {
        await using var host = new Host();
        await host.ConnectAsync(Host.Id(0));

        Assert.Equal(HostSessionState.Active, host.Orchestrator.State);
        Assert.True(host.Lock.Locked); // a hidden session locks the PC first
        Assert.True(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), KeyA));
        Assert.True(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), new PointerAbsMessage(1, 10, 20)));
        // Id 1 never connected, so its key is refused; the count of two that follows shows the
        // refused message never reached the injector.
        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(1), KeyA));
        Assert.Equal(2, host.Injector.Injected.Count);
    }

    [Fact]
    public async Task ANewClientSupersedesTheSessionAndTakesTheInput()
    {
        await using var host = new Host();
        await host.ConnectAsync(Host.Id(0));
        await host.ConnectAsync(Host.Id(1));

        // Connecting id 1 ends id 0's session with Superseded, told to id 0's client, and input
        // ownership moves to id 1.
        Assert.Equal([(Host.Id(0), EndReason.Superseded)], host.Client.Ended);
        Assert.Equal(Host.Id(1), host.Orchestrator.CurrentSessionId);
        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), KeyA));
        Assert.True(host.Orchestrator.TryInjectRemoteInput(Host.Id(1), KeyA));
    }

    [Fact]
    public async Task ADisconnectRestoresThePhysicalTopologyBeforeTheDisplaysGo()
    {
        await using var host = new Host();
        await host.ConnectAsync(Host.Id(0));
        // A disconnect from an id that does not own the session leaves the session Active.
        host.Orchestrator.OnRemoteDisconnect(Host.Id(1)); // not the session: dropped
        await host.Orchestrator.FlushAsync();
        Assert.Equal(HostSessionState.Active, host.Orchestrator.State);

        host.Orchestrator.OnRemoteDisconnect(Host.Id(0));
        await host.Orchestrator.FlushAsync();

        Assert.Equal(HostSessionState.Idle, host.Orchestrator.State);
        // The recorded topology steps end on physical before the single display removal, and the
        // input guard is switched off.
        Assert.Equal(["virtual", "physical"], host.Topology.Steps);
        Assert.Equal(1, host.Displays.RemoveCalls);
        Assert.Equal(InputGuardMode.Off, host.Guard.Mode);
        Assert.Empty(host.Client.Ended); // the client is gone: nobody to tell
        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), KeyA));
    }

    [Fact]
    public async Task AnUnlockHoldsInputAndVideoUntilItIsDecided()
    {
        await using var host = new Host();
        await host.ConnectAsync(Host.Id(0), SessionMode.Open);
        Assert.True(host.Lock.Locked); // no panel at the PC: a shown session locks at its start

        using var gate = new ManualResetEventSlim();
        host.Lock.Gate = gate;
        // With the lock gate not yet set, the lock check blocks, so while the decision is pending
        // remote input is held and video to the owner is switched off.
        host.Orchestrator.OnSessionUnlocked();

        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), KeyA));
        Assert.True(host.Orchestrator.RemoteInputHeld);
        Assert.Equal((Host.Id(0), false), host.Client.Video[^1]);

        // The PC still reads locked: the report was stale, and input and video come back.
        gate.Set();
        // Awaiting the flush ensures the lock check has finished before input is tried again.
        await host.Orchestrator.FlushAsync();
        // Clearing the gate keeps later lock checks in this harness from blocking.
        host.Lock.Gate = null;
        Assert.True(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), KeyA));
        Assert.Equal((Host.Id(0), true), host.Client.Video[^1]);
    }

    [Fact]
    public async Task AMonitorSwitchHoldsInputUntilItIsAnswered()
    {
        await using var host = new Host();
        await host.ConnectAsync(Host.Id(0), SessionMode.Open);
        Assert.True(host.Orchestrator.CanSelectMonitor(Host.Id(0)));

        // A switch request from an id that does not own the session is ignored and does not hold
        // input.
        host.Orchestrator.OnSelectMonitor(Host.Id(1), new SelectMonitorMessage(1, 1, 0)); // not the owner
        Assert.True(host.Orchestrator.AcceptsRemoteInput(Host.Id(0)));

        // A TaskCompletionSource that is not yet completed keeps the monitor switch pending, and
        // that holds the owner's input.
        host.Monitors.Gate = new TaskCompletionSource();
        host.Orchestrator.OnSelectMonitor(Host.Id(0), new SelectMonitorMessage(1, 1, 0));
        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), KeyA));

        host.Monitors.Gate.SetResult();
        await host.Orchestrator.FlushAsync();
        // Exactly one selection answer reaches the client, with status Unchanged.
        Assert.Equal(MonitorSelectionStatus.Unchanged, Assert.Single(host.Client.Selected).Status);
        Assert.True(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), KeyA));
    }

    [Fact]
    public async Task ASessionThatSelectsMonitorsPointsOnlyWithTheCurrentEpoch()
    {
        await using var host = new Host();
        await host.ConnectAsync(Host.Id(0), SessionMode.Open);
        // Open sessions can select monitors, so pointer positions must carry the orchestrator's
        // current input epoch.
        var epoch = host.Orchestrator.InputEpoch;

        // Absolute pointer messages carry no epoch and are refused in this mode, and a position
        // stamped with a later epoch is refused too.
        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), new PointerAbsMessage(1, 10, 20)));
        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), new PointerPositionMessage(1, 1, 10, 20, Epoch: epoch + 1)));
        Assert.True(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), new PointerPositionMessage(2, 1, 10, 20, Epoch: epoch)));
        // Its first value, 2, equals that of the position just accepted, so it is refused as not
        // newer even though the coordinates differ.
        Assert.False(host.Orchestrator.TryInjectRemoteInput(Host.Id(0), new PointerPositionMessage(2, 1, 30, 40, Epoch: epoch))); // not newer
    }
}
