/*
 * Runs device creation: accepted slots go into a bounded channel read by one loop, so devices are
 * created one at a time in the order they were queued. Each creation waits until no earlier device
 * of its kind is still being released, builds the relay and opens it within CreateTimeout. It
 * installs and announces the device under scope.Sync only if its slot is still the current one for
 * its id, and otherwise gives the device back. Releases still running are tracked per kind in
 * _removals, which both creations and offers consult.
 */
using System.Threading.Channels;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

public sealed partial class DeviceRedirector
{
    /// <summary>
    /// TryWrite on a full bounded channel returns false even in Wait mode, so a creation beyond the
    /// 64 waiting fails its slot instead of blocking the caller.
    /// </summary>
    private readonly Channel<CreationWork> _creations = Channel.CreateBounded<CreationWork>(
        new BoundedChannelOptions(QueueCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// _removalGate guards only _removals; each list holds the unfinished release tasks of one
    /// kind, indexed by the kind's value, with index 0 unused.
    /// </summary>
    private readonly object _removalGate = new();
    private readonly List<Task>[] _removals =
    [
        new List<Task>(), new List<Task>(), new List<Task>(), new List<Task>(), new List<Task>(),
    ];

    private void QueueCreation(DeviceScope scope, DeviceSlot slot)
    {
        if (_creations.Writer.TryWrite(new CreationWork(scope, slot))) return;
        FailSlot(scope, slot, new DeviceFailure(DeviceFailureCode.LimitReached, "too many devices are waiting to be created", null));
    }

    private async Task CreationLoopAsync()
    {
        // ReadAllAsync ends once the writer is completed and the queue is drained; an exception
        // from one creation is logged and the loop goes on.
        await foreach (var work in _creations.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try { await CreateAsync(work.Scope, work.Slot).ConfigureAwait(false); }
            catch (Exception ex) { Logger.LogError(ex, "Creating device {RedirectId} failed unexpectedly", work.Slot.RedirectId); }
        }
    }

    private async Task CreateAsync(DeviceScope scope, DeviceSlot slot)
    {
        CancellationToken token;
        lock (scope.Sync)
        {
            // A slot removed, or a scope ended, while the work waited is dropped here without an
            // answer.
            if (scope.Ended || slot.Removed) return;
            // A pause between queueing and now puts the slot back to Recorded, and ResumeAsync
            // queues it again.
            if (!scope.GateOpen)
            {
                slot.State = DeviceState.Recorded;
                return;
            }
            slot.State = DeviceState.Creating;
            // BeginCreation is handed the scope's cancellation token and returns the token that
            // the waits and the open below use.
            token = slot.BeginCreation(scope.Cancellation.Token);
        }
        // Logged at information only when the diagnostics record returns true for the creation.
        Logger.Log(scope.Diagnostics.Creating(slot.RedirectId) ? LogLevel.Information : LogLevel.Debug,
            "Device session {SessionId}: creating {RedirectId} ({Kind})", scope.SessionId, slot.RedirectId, slot.Kind);

        try
        {
            DeviceRelay? relay = null;
            DeviceFailure? failure = null;
            try
            {
                await WaitForRemovalsAsync(slot.Kind, token).ConfigureAwait(false);
                relay = CreateRelay(scope, slot);
                await OpenAsync(slot, relay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (scope.Ended || slot.Removed) { /* session or slot gone */ }
            catch (Exception ex)
            {
                // A backend exception keeps its code and the programs in the way; a cancellation
                // not caused by the session or slot going away, such as an open timing out,
                // becomes TimedOut; anything else becomes Internal and is logged.
                failure = ex switch
                {
                    DeviceBackendException backend => new DeviceFailure(backend.Code, backend.Message, backend.Occupancy),
                    OperationCanceledException => new DeviceFailure(DeviceFailureCode.ServiceUnavailable, "the device was not created in time", null),
                    _ => new DeviceFailure(DeviceFailureCode.InternalError, "the device could not be created", null),
                };
                if (ex is not DeviceBackendException) Logger.LogWarning(ex, "Creating device {RedirectId} failed", slot.RedirectId);
            }

            // Installation and the answer are decided under the lock, together with the check that the
            // slot is still the current one for its id.
            var announce = false;
            var abandon = false;
            lock (scope.Sync)
            {
                // alive holds only if this exact slot object is still registered, so a replacement
                // under the same id fails the ReferenceEquals check.
                var alive = !scope.Ended && !slot.Removed && scope.Slots.TryGetValue(slot.RedirectId, out var current) && ReferenceEquals(current, slot);
                if (failure is null && relay is not null && alive)
                {
                    slot.Relay = relay;
                    slot.State = DeviceState.Ready;
                    announce = true;
                    // Programs remembered for the id are dropped once its device is open, so their
                    // tokens no longer name anything.
                    scope.Occupants.Remove(slot.RedirectId);
                }
                else if (failure is not null && alive)
                {
                    // A failed slot leaves the table, so the client may offer the id again.
                    scope.Slots.Remove(slot.RedirectId);
                    slot.Removed = true;
                    slot.State = DeviceState.Removed;
                    abandon = true;
                }
            }
            if (announce)
            {
                await AnnounceAsync(scope, slot, relay!).ConfigureAwait(false);
                return;
            }
            // A device that is not installed is given back.
            if (relay is not null) BeginRemove(scope, relay);
            // A slot that is no longer current gets no failure answer, because it was replaced or
            // its session ended.
            if (abandon)
            {
                DeviceCounters.Add(ref Counters.CreationsFailed);
                ReplyFailed(scope, slot.RedirectId, slot.Kind, failure!.Value);
            }
        }
        finally
        {
            // A removal that waits for this creation is released here.
            slot.EndCreation();
            // CreationDone is the task DetachLocked tracked as a removal of the kind, so a new
            // device of the kind waits until this creation has finished.
            slot.CreationDone.TrySetResult();
        }
    }

    private async Task AnnounceAsync(DeviceScope scope, DeviceSlot slot, DeviceRelay relay)
    {
        DeviceCounters.Add(ref Counters.DevicesCreated);
        // The new device takes the state of the gate before it is made live.
        try { await Task.Run(relay.Reconcile).WaitAsync(Options.PauseTimeout).ConfigureAwait(false); }
        catch (TimeoutException) { Logger.LogWarning("The new device {RedirectId} did not take the state of the gate in time", slot.RedirectId); }

        // The slot may have been closed or replaced during the reconcile; only a relay that is
        // still the slot's own is made live and published in Media.
        var live = false;
        lock (scope.Sync)
        {
            if (!scope.Ended && !slot.Removed && ReferenceEquals(slot.Relay, relay))
            {
                relay.MarkLive();
                Volatile.Write(ref scope.Media[slot.RedirectId], relay);
                live = true;
            }
        }
        if (!live) return;

        SendAnswer(scope.SessionId, slot.RedirectId, DeviceAnswerStatus.Ready, string.Empty, slot.AnswerParameters);
        relay.OnReady();
        Logger.LogInformation("Device {RedirectId} ({Kind}) is ready as '{Name}'", slot.RedirectId, slot.Kind, slot.DisplayName);
        // Attached after the announcement, so a failure the creation already caused does not answer
        // with a device the client has not been told is there.
        if (relay.MarkInstalled() is { } failure) OnRelayFailed(scope, relay, failure);
    }

    /// <summary>Makes the relay that owns a device of the slot's kind while it exists.</summary>
    private DeviceRelay CreateRelay(DeviceScope scope, DeviceSlot slot)
    {
        switch (slot.Kind)
        {
            case DeviceKind.Microphone:
                return new MicrophoneRelay(scope, slot, _backends.Microphone!);
            case DeviceKind.Speaker:
                return new SpeakerRelay(scope, slot, _backends.Speaker!);
            case DeviceKind.Camera:
                return new CameraRelay(scope, slot, _backends.Camera!);
            case DeviceKind.Printer:
                // The first printer of a session brings the print jobs of the session up.
                PrintService printing;
                // The print service is made once per scope under Sync and refused once the scope
                // has ended, so EndScope always sees the service it has to release.
                lock (scope.Sync)
                {
                    if (scope.Ended) throw new OperationCanceledException("The session ended.");
                    printing = scope.Printing ??= new PrintService(scope);
                }
                return new PrinterRelay(scope, slot, _backends.Printers!, printing);
            default:
                throw new InvalidOperationException("Unknown kind of device.");
        }
    }

    /// <summary>Waits for the removals of the kind that were still running when the creation began.</summary>
    /// <remarks>
    /// The wait is bounded by the creation time limit, so a device that cannot be given back stops a
    /// new one of its kind from appearing instead of adding one more being removed.
    /// </remarks>
    private async Task WaitForRemovalsAsync(DeviceKind kind, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(Options.CreateTimeout);
        try
        {
            // The list is copied again after each wait, because a removal can start while waiting;
            // the loop ends when none is left.
            while (true)
            {
                Task[] movements;
                lock (_removalGate) movements = [.. _removals[(int)kind]];
                if (movements.Length == 0) return;
                await Task.WhenAll(movements).WaitAsync(limit.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the CreateTimeout limit turns into Unavailable; a cancelled creation token
            // passes its OperationCanceledException on.
            throw new DeviceBackendException(DeviceFailureCode.ServiceUnavailable,
                "the " + DeviceText.Label(kind).ToLowerInvariant() + " that was there before is still being removed", null, null);
        }
    }

    /// <summary>Opens the relay's device within the creation time limit.</summary>
    private async Task OpenAsync(DeviceSlot slot, DeviceRelay relay, CancellationToken token)
    {
        // The linked source is disposed when the open finishes rather than here, because the relay
        // can still hold its token after this method has given up.
        var timed = CancellationTokenSource.CreateLinkedTokenSource(token);
        timed.CancelAfter(Options.CreateTimeout);
        var opening = relay.OpenAsync(timed.Token).AsTask();
        _ = opening.ContinueWith(static (task, cts) => ((CancellationTokenSource)cts!).Dispose(),
            timed, TaskContinuationOptions.ExecuteSynchronously);
        // The outer wait allows 250 ms beyond CreateTimeout, so an open that follows its own token
        // has time to end first: with a 10 s limit the outer wait times out at 10.25 s.
        try { await opening.WaitAsync(Options.CreateTimeout + TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            GiveUp(slot, relay, opening);
            throw new OperationCanceledException("The device was not created in time.");
        }
        catch (OperationCanceledException) when (!opening.IsCompleted)
        {
            // Only a creation cancelled while the open still runs gives the relay up here; an open
            // that ended with its own cancellation has it rethrown untouched.
            GiveUp(slot, relay, opening);
            throw;
        }
    }

    /// <remarks>
    /// An open that has not finished is tracked as a removal, so a new device of the kind waits for it.
    /// </remarks>
    private void GiveUp(DeviceSlot slot, DeviceRelay relay, Task opening)
    {
        // The relay is disposed at once; the open still running is tracked as a removal of its
        // kind, with its exception read.
        relay.Dispose();
        if (!opening.IsCompleted) TrackRemoval(slot.Kind, opening.ContinueWith(static task => task.Exception, TaskContinuationOptions.ExecuteSynchronously));
    }

    private void FailSlot(DeviceScope scope, DeviceSlot slot, DeviceFailure failure)
    {
        lock (scope.Sync)
        {
            // As after a failed creation, only the current slot is failed and answered; otherwise
            // nothing is sent.
            if (scope.Ended || slot.Removed || !scope.Slots.TryGetValue(slot.RedirectId, out var current) || !ReferenceEquals(current, slot)) return;
            scope.Slots.Remove(slot.RedirectId);
            slot.Removed = true;
            slot.State = DeviceState.Removed;
        }
        DeviceCounters.Add(ref Counters.CreationsFailed);
        ReplyFailed(scope, slot.RedirectId, slot.Kind, failure);
    }
}
