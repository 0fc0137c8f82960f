/*
 * Takes devices away: a whole scope when a session stops, one slot when the client closes it or
 * its relay breaks, and every printer when print data is no longer acknowledged. Slots are
 * detached under scope.Sync, and each relay is then disposed on the thread pool. It is tracked as
 * a removal of its kind until it ends, so new devices of that kind wait. Relays being released
 * stay in Retiring, so pause and resume still reach them.
 */
using System.Threading;
using Galnevia.Host.Core;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

public sealed partial class DeviceRedirector
{
    /// <summary>
    /// Codes that mean the host cannot or will not redirect the kind answer Unsupported; every
    /// other code answers Failed.
    /// </summary>
    private static DeviceAnswerStatus StatusOf(DeviceFailureCode code) => code switch
    {
        DeviceFailureCode.DisabledByPolicy or DeviceFailureCode.ComponentMissing or DeviceFailureCode.UnsupportedSystem => DeviceAnswerStatus.Unsupported,
        _ => DeviceAnswerStatus.Failed,
    };

    private ValueTask<StepResult> EndScope(DeviceScope scope)
    {
        var relays = new List<DeviceRelay>();
        PrintService? printing;
        lock (scope.Sync)
        {
            // End runs first under Sync, so every handler that rechecks Ended under the lock from
            // here on backs off.
            scope.End();
            DiagnosticCapture?.Stop(DiagnosticMediaStopReason.DeviceRedirectionStopped, scope.SessionId);
            // Kept after the scope is gone, so the report of a session that just ended can still be asked for.
            Volatile.Write(ref _lastDiagnostics, scope.Diagnostics);
            // Detached here rather than outside the lock, because a creation that is still running
            // finds the slot gone and gives its device back instead of installing it afterwards.
            foreach (var slot in scope.Slots.Values)
                if (DetachLocked(scope, slot) is { } relay) relays.Add(relay);
            scope.Slots.Clear();
            scope.Occupants.Clear();
            Array.Clear(scope.Media);
            printing = scope.Printing;
        }
        // Creations still running for the session are cancelled.
        scope.CancelCreations();
        // Released off this thread, so the stop does not wait for the print jobs.
        if (printing is not null) BeginRemoveService(printing);
        // The returned step waits up to PauseTimeout for the detached relays to reconcile; their
        // disposal is not part of it.
        return ReconcileAsync([.. relays], "stop");
    }

    /// <summary>Takes a slot off for good and gives the device it had back, without waiting for it.</summary>
    /// <remarks>
    /// The device is released on its own thread, so giving a device back never delays the caller.
    /// </remarks>
    private DeviceRelay? DetachLocked(DeviceScope scope, DeviceSlot slot)
    {
        // Whether a creation is running is read before the state is overwritten.
        var creating = slot.State == DeviceState.Creating;
        // The slot is not taken out of Slots here; each caller removes it, overwrites it or clears
        // the table itself.
        slot.Removed = true;
        slot.State = DeviceState.Removed;
        Volatile.Write(ref scope.Media[slot.RedirectId], null);
        var relay = slot.Relay;
        slot.Relay = null;
        if (relay is null)
        {
            // A device that is still being made will be given back by its own creation. The removal
            // is tracked from here, so a caller that opens a device right after releasing one sees
            // it at once instead of racing the creation.
            if (creating)
            {
                slot.CancelCreation();
                TrackRemoval(slot.Kind, slot.CreationDone.Task);
            }
            return null;
        }
        if (relay is SpeakerRelay) DiagnosticCapture?.Stop(DiagnosticMediaStopReason.DeviceRemoved, scope.SessionId);
        // Retired relays join Retiring, so ReadyRelays still includes them in pause and resume
        // until RunRemoval takes them out.
        relay.Retire();
        scope.Retiring.Add(relay);
        BeginRemove(scope, relay);
        // The caller gets the relay back so it can reconcile it outside the lock.
        return relay;
    }

    private void BeginRemove(DeviceScope scope, DeviceRelay relay)
    {
        // Continuations run asynchronously, so whatever waits on the removal does not resume on
        // the releasing thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DeviceCounters.Add(ref Counters.PendingRemovals);
        // Tracked before the disposal starts, so Removing counts it from this moment.
        TrackRemoval(relay.Kind, done.Task);
        _ = Task.Run(() => RunRemoval(scope, relay, done));
    }

    private void RunRemoval(DeviceScope scope, DeviceRelay relay, TaskCompletionSource done)
    {
        // Warns when a removal takes longer than RemoveTimeout. The removal is not cut short, and
        // the kind stays busy until it has ended.
        using var warning = Time.CreateTimer(static state =>
        {
            var (self, relay, movement) = ((DeviceRedirector Owner, DeviceRelay Device, Task Movement))state!;
            if (!movement.IsCompleted)
                self.Logger.LogWarning("Removing device {RedirectId} ({Kind}) takes longer than {Seconds} s and is left to finish; the kind stays busy until it has",
                    relay.RedirectId, relay.Kind, self.Options.RemoveTimeout.TotalSeconds);
        }, (this, relay, done.Task), Options.RemoveTimeout, Timeout.InfiniteTimeSpan);
        // The warning timer fires once after RemoveTimeout and is disposed when the removal ends,
        // so a quick removal does not warn.
        try
        {
            relay.Dispose();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Removing device {RedirectId} ({Kind}) failed", relay.RedirectId, relay.Kind);
        }
        finally
        {
            // The relay leaves Retiring and done is set whether disposal succeeded or threw, so
            // the kind does not stay busy after a failed disposal.
            lock (scope.Sync) scope.Retiring.Remove(relay);
            DeviceCounters.Add(ref Counters.DevicesRemoved);
            Interlocked.Decrement(ref Counters.PendingRemovals);
            done.TrySetResult();
        }
    }

    private void BeginRemoveService(PrintService service)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DeviceCounters.Add(ref Counters.PendingRemovals);
        // The print service counts as a printer removal, so a new printer waits until the old
        // session's print jobs have been released.
        TrackRemoval(DeviceKind.Printer, done.Task);
        _ = Task.Run(() =>
        {
            try { service.Dispose(); }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Releasing the print jobs of a session failed");
            }
            finally { Interlocked.Decrement(ref Counters.PendingRemovals); done.TrySetResult(); }
        });
    }

    /// <summary>Records that a device is being released, until the release has ended.</summary>
    private void TrackRemoval(DeviceKind kind, Task task)
    {
        var index = (int)kind;
        // Kinds outside 1 to 4 have no list and are not tracked.
        if (index is < 1 or > 4) return;
        lock (_removalGate) _removals[index].Add(task);
        // The task is added before the continuation is attached, so even a task that has already
        // finished is removed again at once.
        task.ContinueWith(static (finished, state) =>
        {
            var (self, kind) = ((DeviceRedirector Owner, int Kind))state!;
            lock (self._removalGate) self._removals[kind].Remove(finished);
        }, (this, index), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Takes a device away that broke, when it is still there.</summary>
    internal void OnRelayFailed(DeviceScope scope, DeviceRelay relay, DeviceFailure failure)
    {
        lock (scope.Sync)
        {
            // A relay that is no longer its slot's, or an ended scope, means the device was
            // already taken away, and nothing is sent.
            if (scope.Ended || !scope.Slots.TryGetValue(relay.RedirectId, out var slot) || !ReferenceEquals(slot.Relay, relay)) return;
            if (relay is SpeakerRelay) DiagnosticCapture?.Stop(DiagnosticMediaStopReason.DeviceLost, scope.SessionId);
            scope.Slots.Remove(relay.RedirectId);
            DetachLocked(scope, slot);
        }
        DeviceCounters.Add(ref Counters.DevicesBroken);
        Logger.LogWarning("Device {RedirectId} ({Kind}) broke: {Text} ({Code})", relay.RedirectId, relay.Kind, failure.Text, failure.Code);
        // The client gets a close with UnexpectedBreak and the failure code.
        CloseTowardsClient(scope, relay.RedirectId, failure.Code, failure.Text);
        StartEffects([relay], "failure");
    }

    /// <summary>Takes the printers down because the client no longer acknowledges print data.</summary>
    /// <remarks>
    /// A print stream that nobody empties holds its sender forever. The printers are closed instead;
    /// the other kinds keep running.
    /// </remarks>
    internal void OnPrintingStalled(DeviceScope scope)
    {
        var released = new List<(byte RedirectId, DeviceRelay? Relay)>();
        lock (scope.Sync)
        {
            if (scope.Ended) return;
            // ToArray copies the printer slots first, because the loop removes them from the table
            // it reads.
            foreach (var slot in scope.Slots.Values.Where(s => s.Kind == DeviceKind.Printer).ToArray())
            {
                scope.Slots.Remove(slot.RedirectId);
                released.Add((slot.RedirectId, DetachLocked(scope, slot)));
            }
        }
        // Every printer id is closed towards the client, including those whose slot had no relay
        // yet.
        foreach (var (redirectId, _) in released)
            CloseTowardsClient(scope, redirectId, DeviceFailureCode.ServiceUnavailable, "the client does not acknowledge print data");
        StartEffects(released.Select(c => c.Relay).OfType<DeviceRelay>().ToArray(), "print failure");
    }

    /// <summary>Stops waiting for acknowledgements the bearer lost on their way.</summary>
    internal void OnPrintingAbandoned(DeviceScope scope)
    {
        // The lock only guards the Ended check; the channel call is made after it has been
        // released.
        lock (scope.Sync) if (scope.Ended) return;
        ClientChannel.EndUnacknowledged(scope.SessionId);
    }

    /// <summary>Tells the client that a device is over, and why, so it can stop rather than wait.</summary>
    private void CloseTowardsClient(DeviceScope scope, byte redirectId, DeviceFailureCode code, string text)
    {
        scope.Diagnostics.Close(redirectId, DeviceCloseReason.Error, code, "host");
        Logger.LogInformation("Device session {SessionId}: host closed {RedirectId}, code {Code}, stage {Stage}",
            scope.SessionId, redirectId, code, scope.Diagnostics.Stage(redirectId));
        ClientChannel.SendControl(scope.SessionId,
            new DeviceCloseMessage(redirectId, DeviceCloseReason.Error, code, DeviceText.ForMessage(text)));
    }
}
