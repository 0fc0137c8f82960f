/*
 * Runs a bounded, consented recording in two handshake phases with the host. First it sends a
 * prepare request and waits for the host's reply. Then it shows the indicator and sends a commit
 * request. Only after the commit reply does it create a capture and publish the run as active.
 * From then on, frame and audio callbacks are routed to the capture until expiry, a host stop,
 * revoked permission or the capture completing ends the run. `_run` owns the controller from start
 * until `FinishAsync` clears it. `_active` is non-null only between commit and stop and is read
 * without the lock on hot paths.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Diagnostics;

/// <summary>Coordinates a bounded, client-consented diagnostic recording.</summary>
public sealed class ClientDiagnosticRecording
{
    /// <summary>
    /// Bounds each reply wait and the indicator call. It also bounds the whole span from the
    /// prepare timestamp to the commit timestamp; Ticks / 10 gives that span in microseconds,
    /// 5,000,000.
    /// </summary>
    private static readonly TimeSpan HandshakeLimit = TimeSpan.FromSeconds(5);

    private sealed record Reply(
        DiagnosticStateMessage Message,
        long Time);

    /// <summary>
    /// Mutable state of one attempt, guarded by `_gate`. `Id` is the pair id sent to the host.
    /// `Origin` is the clamped clock value that the prepare request carries. `Setup` completes when
    /// `StartAsync` leaves its try block, and `Finished` completes when teardown is done.
    /// </summary>
    private sealed class Run
    {
        public readonly Guid Id;
        public readonly long Origin;
        public readonly byte Seconds;
        public readonly Func<bool, Task<bool>> Indicator;
        public readonly CancellationTokenSource Cancel = new();
        public readonly TaskCompletionSource Setup =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Finished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenRegistration Registration;
        /// <summary>
        /// The reply slot and `Awaiting` are replaced by each `AskAsync` call, so `Receive` only
        /// completes the reply for the phase currently in flight.
        /// </summary>
        public TaskCompletionSource<Reply>? Reply;
        public DiagnosticRecordingState Awaiting;
        public IDiagnosticClientCapture? Capture;
        public long CommitSent;
        /// <summary>
        /// Set just before each start message is sent; `Stop` notifies the host only when it is
        /// true.
        /// </summary>
        public bool Requested;
        /// <summary>
        /// Set before the indicator is asked to show, so teardown hides it even if the show call
        /// timed out or was cancelled.
        /// </summary>
        public bool Showing;
        public bool Stopping;
        public DiagnosticStopReason Reason;

        public Run(long origin, byte seconds, Func<bool, Task<bool>> indicator)
        {
            Id = Guid.NewGuid();
            Origin = origin;
            Seconds = seconds;
            Indicator = indicator;
        }
    }

    readonly object _gate = new();
    readonly Func<SessionMessage, bool> _send;
    readonly Func<bool> _allowed;
    readonly Func<long> _clock;
    readonly Func<DiagnosticClientContext, IDiagnosticClientCapture> _create;
    readonly TimeProvider _time;
    readonly Action<byte>? _requestKeyframe;
    /// <summary>
    /// Non-null from admission in `StartAsync` until `FinishAsync` clears it, so it also covers
    /// handshake and teardown; `_active` is the narrower published run.
    /// </summary>
    Run? _run;
    volatile Run? _active;
    /// <summary>
    /// Assigned on every admitted start, even one that later fails; nothing shown here clears it.
    /// </summary>
    Guid _lastPair;

    internal ClientDiagnosticRecording(
        Func<SessionMessage, bool> send,
        Func<bool> allowed,
        Func<long> clock,
        Func<DiagnosticClientContext, IDiagnosticClientCapture>? create = null,
        TimeProvider? time = null,
        Action<byte>? requestKeyframe = null)
    {
        _send = send;
        _allowed = allowed;
        _clock = clock;
        // Without a factory, each run records through a `PresentedFrameRecorder` built from its
        // context.
        _create = create ?? (context => new PresentedFrameRecorder(context));
        _time = time ?? TimeProvider.System;
        _requestKeyframe = requestKeyframe;
    }

    /// <summary>The currently admitted capture, if measurement has committed.</summary>
    public Guid ActivePair => _active?.Id ?? Guid.Empty;

    /// <summary>Whether decoded presentations are being consumed for a report.</summary>
    public bool IsRecording => _active is not null;

    /// <summary>Whether another start or an unfinished teardown currently owns the controller.</summary>
    public bool IsBusy
    {
        get
        {
            lock (_gate)
                return _run is not null;
        }
    }

    /// <summary>The pair for a capture that has started since the last <see cref="Stop"/>.</summary>
    public Guid PairId
    {
        get
        {
            lock (_gate)
                return _lastPair;
        }
    }

    /// <summary>Validates the host request and measure-after-open phase.</summary>
    public async Task<bool> StartAsync(
        string directory,
        IReadOnlyList<StartedMonitor> monitors,
        Func<bool, Task<bool>> indicator,
        byte seconds,
        CancellationToken cancellationToken = default,
        bool systemAudio = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(indicator);
        ArgumentNullException.ThrowIfNull(monitors);
        // Any invalid argument, duplicate monitor id or already-cancelled token rejects the call
        // before any state changes.
        if (seconds is < 1 or > 30 || monitors.Count is < 1 or > 16
            || monitors.Any(m => m.Width is < 16 or > 16384
                || m.Height is < 16 or > 16384)
            || monitors.Select(m => m.Id).Distinct().Count() != monitors.Count
            || cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        // Keep one atomic snapshot; a later host session must not alter it.
        StartedMonitor[] layout = monitors.ToArray();
        Run run;
        lock (_gate)
        {
            // Only one run may own the controller, and permission is checked under the same lock
            // that admits it.
            if (_run is not null || !_allowed())
                return false;
            run = _run = new Run(
                Math.Max(0, _clock()),
                seconds,
                indicator);
            _lastPair = run.Id;
        }
        try
        {
            // Registered only after `_run` holds the run, so a cancellation always finds it and
            // ends it as a user stop.
            run.Registration = cancellationToken.Register(() => _ = Stop(
                run,
                DiagnosticStopReason.User,
                notifyHost: true));
            var ready = await AskAsync(
                run,
                DiagnosticStartPhase.Prepare,
                DiagnosticRecordingState.Ready).ConfigureAwait(false);
            // Liveness is rechecked after the prepare reply, because a stop message or revoked
            // permission may have arrived while waiting.
            lock (_gate)
            {
                RequireLive(run);
                run.Showing = true;
            }
            // The indicator must report success within the handshake limit; false, a timeout or
            // run cancellation all lead to the failure path.
            if (!await indicator(true).WaitAsync(
                    HandshakeLimit,
                    _time,
                    run.Cancel.Token).ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    "Recording indication unavailable.");
            }
            var recording = await AskAsync(
                run,
                DiagnosticStartPhase.Commit,
                DiagnosticRecordingState.Recording).ConfigureAwait(false);
            var budget = TimeSpan.FromSeconds(seconds);
            // Elapsed time is measured from the commit timestamp, in microseconds. For example,
            // with seconds = 10, an elapsed value of 10,000,000 already exhausts the budget and
            // the start is abandoned.
            long elapsed = _clock() - run.CommitSent;
            if (elapsed is < 0
                || elapsed >= seconds * 1_000_000L)
            {
                throw new OperationCanceledException();
            }
            long capture = run.CommitSent;
            // Backdates the wall time to the commit send. Elapsed is in microseconds and a tick is
            // 100 ns, so multiplying by 10 converts it. For example, 2,000 µs becomes 20,000
            // ticks, which is 2 ms earlier.
            DateTimeOffset wall = _time.GetUtcNow().AddTicks(-elapsed * 10);
            var context = new DiagnosticClientContext(
                run.Id,
                directory,
                capture,
                wall,
                layout,
                budget)
            {
                PrepareSentMicros = run.Origin,
                ReadyReceivedMicros = ready.Time,
                HostReadyMicros = ready.Message.HostOriginMicros,
                HostRecordingMicros = recording.Message.HostOriginMicros,
                RecordingReceivedMicros = recording.Time,
                SystemAudio = systemAudio,
                Clock = _clock
            };
            // The factory runs on the thread pool; the token only prevents it from starting after
            // a stop.
            var created = await Task.Run(
                () => _create(context),
                run.Cancel.Token).ConfigureAwait(false);
            lock (_gate)
            {
                // Capture is stored before the liveness check. A stop that raced creation
                // therefore still finds and stops it once `Setup` completes.
                run.Capture = created;
                RequireLive(run);
                // A capture that has already finished, or a budget that has already run out, is
                // treated as a cancelled start.
                if (created.Completion.IsCompleted || Expired(run, _clock()))
                    throw new OperationCanceledException();
                // Publishing `_active` under the lock, after every check, is what lets
                // `OnSubmitted` and `OnSystemAudio` begin admitting data.
                _active = run;
            }
            _ = WatchCaptureAsync(run, created);
            foreach (var monitor in layout)
            {
                // Keyframe requests stop as soon as the run is no longer active.
                if (!ReferenceEquals(_active, run))
                    break;
                _requestKeyframe?.Invoke(monitor.Id);
            }
            return ReferenceEquals(_active, run);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _ = Stop(run, DiagnosticStopReason.Error, notifyHost: true);
        }
        finally
        {
            // Completing `Setup` lets `FinishAsync` proceed, so the capture is never stopped while
            // it might still be assigned.
            run.Setup.TrySetResult();
        }
        // Reached only on failure. Waiting for `Finished` means `_run` has already been cleared
        // when false is returned.
        await run.Finished.Task.ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Throws `OperationCanceledException` when the run has been replaced, is stopping or has lost
    /// permission.
    /// </summary>
    void RequireLive(Run run)
    {
        if (!ReferenceEquals(_run, run) || run.Stopping || !_allowed())
            throw new OperationCanceledException();
    }

    /// <summary>
    /// Registers the reply slot and expected state under the lock before sending, so a fast reply
    /// cannot arrive before it can be matched. At commit it records `CommitSent` and starts the
    /// expiry timer. It rejects a commit that comes 5,000,000 µs or more after `Origin`; for
    /// example, `Origin` 1,000,000 with `CommitSent` 6,000,000 throws. Prepare sends `Origin` and
    /// commit sends `CommitSent`, and replies must echo that value. The returned wait throws on
    /// timeout or run cancellation, which `StartAsync` handles.
    /// </summary>
    Task<Reply> AskAsync(
        Run run,
        DiagnosticStartPhase phase,
        DiagnosticRecordingState expected)
    {
        lock (_gate)
        {
            RequireLive(run);
            var reply = run.Reply = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            run.Awaiting = expected;
            if (phase == DiagnosticStartPhase.Commit)
            {
                run.CommitSent = _clock();
                // Waiting and ownership consume the same bounded window.
                if (run.CommitSent < run.Origin
                    || run.CommitSent - run.Origin >=
                        HandshakeLimit.Ticks / 10)
                {
                    throw new TimeoutException(
                        "Recording preparation expired.");
                }
                _ = ExpireAsync(run);
            }
            run.Requested = true;
            long sent = phase == DiagnosticStartPhase.Commit
                ? run.CommitSent : run.Origin;
            if (!_send(new DiagnosticStartMessage(
                    run.Id,
                    phase,
                    run.Seconds,
                    sent)))
            {
                throw new IOException("Cannot send a recording request.");
            }
            return reply.Task.WaitAsync(
                HandshakeLimit,
                _time,
                run.Cancel.Token);
        }
    }

    /// <summary>
    /// A state message must carry this run's pair id and echo the timestamp of the phase being
    /// awaited. Failed, Busy and Unsupported are also accepted when they echo the prepare timestamp
    /// during commit. A matching non-failure state completes the pending reply, stamped with the
    /// local receive time, and any other non-failure state is ignored. A failure state ends the run
    /// without notifying the host, and that stop is issued outside the lock.
    /// </summary>
    internal void Receive(DiagnosticStateMessage message)
    {
        Run? run;
        lock (_gate)
        {
            run = _run;
            if (run is null || run.Stopping || message.PairId != run.Id)
                return;
            long expected = run.Awaiting == DiagnosticRecordingState.Recording
                ? run.CommitSent : run.Origin;
            if (message.ClientOriginMicros != expected
                && !((message.State is DiagnosticRecordingState.Failed
                        or DiagnosticRecordingState.Rejected)
                    && message.ClientOriginMicros == run.Origin))
            {
                return;
            }
            if (message.State is not (DiagnosticRecordingState.Failed
                    or DiagnosticRecordingState.Rejected))
            {
                if (message.State == run.Awaiting)
                {
                    var reply = run.Reply;
                    if (reply is null)
                        return;
                    reply.TrySetResult(new(message, _clock()));
                }
                return;
            }
        }
        _ = Stop(run, message.Reason, notifyHost: false);
    }

    /// <summary>
    /// Ends the current run when the host stops the same pair; the host is not notified back.
    /// </summary>
    internal void Receive(DiagnosticStopMessage message)
    {
        Run? run;
        lock (_gate)
            run = _run;
        if (run is not null && run.Id == message.PairId)
            _ = Stop(run, message.Reason, notifyHost: false);
    }

    /// <summary>
    /// A clock reading earlier than the commit timestamp counts as expired, like one at or past the
    /// budget in microseconds.
    /// </summary>
    static bool Expired(Run run, long now) =>
        now < run.CommitSent
        || now - run.CommitSent >=
            run.Seconds * 1_000_000L;

    // Called on receive/audio threads; teardown stays asynchronous.
    bool Admit(Run run, long now)
    {
        // The lock-free fast path returns true while the budget and permission hold. Otherwise a
        // compare-exchange clears `_active`, so only one caller schedules the stop. That stop runs
        // on the thread pool, and its reason is recomputed with the same `now`: LimitReached if
        // the run has expired, otherwise PermissionRevoked.
        if (!ReferenceEquals(_active, run))
            return false;
        if (!Expired(run, now) && _allowed())
            return true;
        if (ReferenceEquals(
            Interlocked.CompareExchange(ref _active, null, run),
            run))
        {
            _ = Task.Run(() => Stop(run, Expired(run, now)
                ? DiagnosticStopReason.Duration
                : DiagnosticStopReason.User));
        }
        return false;
    }

    /// <summary>Captures a live presented frame when the frame callback drains it.</summary>
    public void OnSubmitted(
        Guid pair,
        in RemoteFrame frame,
        Func<DiagnosticDisplayReceipt?> receipt)
    {
        // `_active` is read once; data tagged with another pair is dropped. `Capture` is non-null
        // here because it is assigned before `_active` is published.
        var active = _active;
        if (active is null || active.Id != pair || receipt is null)
            return;
        long monotonic = _clock();
        if (Admit(active, monotonic))
            active.Capture!.OnPresented(in frame, monotonic, receipt);
    }

    /// <summary>Routes a system sample for the active, local-clock-validated run.</summary>
    internal void OnSystemAudio(ReadOnlySpan<short> samples, Guid pair)
    {
        // Audio uses the same single read, pair filter and admission as frames.
        var active = _active;
        if (active is null || active.Id != pair)
            return;
        long monotonic = _clock();
        if (Admit(active, monotonic))
            active.Capture!.OnSystemAudio(samples, monotonic);
    }

    /// <summary>Stops only the capture identified by <paramref name="pair"/>.</summary>
    public bool TryStop(
        Guid pair,
        DiagnosticStopReason reason = DiagnosticStopReason.User)
    {
        // Matches `_run` rather than `_active`, so a start can also be abandoned during the
        // handshake; the host is notified.
        Run? active;
        lock (_gate)
            active = _run;
        if (active is null || active.Id != pair)
            return false;
        _ = Stop(active, reason);
        return true;
    }

    /// <summary>Stops capture without blocking the caller on graph teardown.</summary>
    public Task Stop(
        DiagnosticStopReason reason = DiagnosticStopReason.User,
        bool notifyHost = true)
    {
        Run? run;
        lock (_gate)
            run = _run;
        return run is null ? Task.CompletedTask : Stop(run, reason, notifyHost);
    }

    /// <summary>
    /// Only the first call for a live run records the reason, unpublishes `_active`, cancels the
    /// pending waits and timer, and starts teardown. Later calls just return the shared `Finished`
    /// task. The host is told only if a request was sent, and send failures are ignored.
    /// </summary>
    Task Stop(Run run, DiagnosticStopReason reason, bool notifyHost = true)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_run, run) || run.Stopping)
                return run.Finished.Task;
            run.Stopping = true;
            run.Reason = reason;
            _active = null;
        }
        run.Cancel.Cancel();
        try
        {
            if (notifyHost && run.Requested)
            {
                _send(new DiagnosticStopMessage(
                    run.Id,
                    reason));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        _ = FinishAsync(run);
        return run.Finished.Task;
    }

    /// <summary>
    /// Waits for `StartAsync` to release `Setup` before reading `Capture`, stops the capture, hides
    /// a shown indicator and releases the cancellation resources. It clears `_run` only if it still
    /// refers to this run, and only then completes `Finished`. Errors from the capture or the
    /// indicator never prevent that release.
    /// </summary>
    async Task FinishAsync(Run run)
    {
        try
        {
            try
            {
                await run.Setup.Task.ConfigureAwait(false);
                IDiagnosticClientCapture? capture = run.Capture;
                if (capture is not null)
                {
                    await capture.Stop(run.Reason).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        finally
        {
            if (run.Showing)
            {
                try
                {
                    await run.Indicator(false).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
            // The registration is removed before the source is disposed, so a late cancellation of
            // the caller's token cannot start another stop.
            run.Registration.Unregister();
            run.Cancel.Dispose();
            lock (_gate)
            {
                if (ReferenceEquals(_run, run))
                    _run = null;
                run.Finished.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Started at commit. It stops the run as LimitReached after `Seconds`, unless a stop cancels
    /// the delay first.
    /// </summary>
    async Task ExpireAsync(Run run)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(run.Seconds), _time,
                run.Cancel.Token).ConfigureAwait(false);
            await Stop(
                run,
                DiagnosticStopReason.Duration,
                notifyHost: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// When the capture's completion finishes, the run stops with the capture's own reason; a
    /// faulted completion stops it as Failed.
    /// </summary>
    async Task WatchCaptureAsync(
        Run run,
        IDiagnosticClientCapture capture)
    {
        try
        {
            await capture.Completion.ConfigureAwait(false);
            await Stop(run, capture.StopReason, notifyHost: true)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await Stop(
                run,
                DiagnosticStopReason.Error,
                notifyHost: true).ConfigureAwait(false);
        }
    }
}
