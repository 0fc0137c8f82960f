/*
 * Keeps one streamer process alive in the active console session. RunAsync loops through back-off,
 * suspend, enrollment and console checks, then RunStreamerAsync opens a control pipe, launches the
 * process and hands both to SuperviseAsync until the run ends. Every callback (pipe events,
 * session changes, process exits, timer ticks, lifecycle and stop requests) only posts a record
 * into one unbounded channel, and only the task running RunAsync reads it through NextAsync, so
 * the task-side fields need no lock. Status fields are written under _statusLock, exit
 * classification and shutdown time share _exitGate, and suspend and resume share _lifecycleLock.
 * Before a streamer is stopped or killed, the session it served is locked, and each lock is handed
 * to LockSettler until a new streamer serves that session again.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Supervisor;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Service.Supervision;

/// <summary>Watches the single streamer of this host and keeps it running.</summary>
/// <remarks>
/// One task drains a channel of ordered messages — control pipe events, session changes, exits,
/// timer ticks and lifecycle signals — so nothing about the streamer is handled on two threads
/// at once and none of the callback threads blocks. Besides starting and stopping the streamer,
/// it restarts it with a back-off, locks a session that may have been left open, raises the
/// secure attention sequence and ends a streamer that has stopped talking.
/// </remarks>
public sealed class StreamerSupervisor
{
    /// <summary>Most messages from the streamer that may wait to be handled.</summary>
    private const int MaxPendingStreamerLines = 1024;

    /// <summary>Most <see cref="ControlPipeEvent.Heartbeat"/> and <see cref="ControlPipeEvent.Pulse"/>
    /// messages, counted with all others from the streamer, that may wait to be handled.</summary>
    private const int MaxPendingPipeMessages = 4096;

    /// <summary>
    /// Reported states are compared by ordinal match: Idle means nothing may be on screen, and
    /// LocalChallenge may be on screen but does not count as a remote session (see
    /// SessionMayBeOnScreen and RemoteSessionWasOn).
    /// </summary>
    private const string IdleState = "Idle";
    private const string LocalChallengeState = "LocalChallenge";

    /// <summary>The exit code a streamer ends with when Windows shuts down.</summary>
    private const int WindowsShutdownExitCode = 0x40010004;

    private readonly SupervisorOptions _options;
    private readonly IStreamerLauncher _launcher;
    private readonly ISessionSource _sessions;
    private readonly ISecureAttention _secureAttention;
    private readonly IEmergencyLock _emergencyLock;
    /// <summary>
    /// Optional: without it, CollectEvidence returns HangProgress.Nothing and hang handling goes on
    /// without evidence.
    /// </summary>
    private readonly IHangEvidence? _hangs;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    private readonly ILogger _streamerLogger;
    /// <summary>
    /// Gives the delay before the next start from how long the last streamer ran; it is told about
    /// runs that ended without a failure, too.
    /// </summary>
    private readonly BackOffPolicy _backOff;
    /// <summary>
    /// Unbounded, so Post never blocks or fails on a callback thread; SingleReader matches the one
    /// task that reads through NextAsync. Pipe traffic is bounded by hand in PostFromPipe instead.
    /// </summary>
    private readonly Channel<Message> _mailbox = Channel.CreateUnbounded<Message>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// _statusLock guards the status fields, including _starts, which SettleLock and ServedAgain
    /// read from other threads.
    /// </summary>
    private readonly object _statusLock = new();
    /// <summary>
    /// _exitGate guards the shutdown time, the termination markers, _pendingExit and each
    /// observation's Expected value.
    /// </summary>
    private readonly object _exitGate = new();
    /// <summary>
    /// One observation per process object, so CaptureExit called first from the exit continuation
    /// and again from the task returns the same receipt; the weak table does not keep the process
    /// alive.
    /// </summary>
    private readonly ConditionalWeakTable<IStreamerProcess, ExitObservation> _exitObservations = new();
    /// <summary>
    /// Makes a suspend or resume atomic against the watchdog's final decision to terminate in
    /// EndFrozenAsync.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Holds at most one pending settle per session id; a newer SettleLock for the same session
    /// cancels the older one.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _settling = new();
    private readonly LockSettler _settler;
    /// <summary>
    /// 0 until RunAsync first runs; Interlocked.Exchange in RunAsync makes a second start throw.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set by RequestStop from any thread and read by the task between messages; volatile so the
    /// task sees it without a lock.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Source of Arm tokens; Arm is only called on the supervisor task, so a plain increment is
    /// enough.
    /// </summary>
    private long _timerToken;
    /// <summary>
    /// Numbers each launch; pipe, exit and dump messages carry it, so leftovers of an older
    /// streamer are told apart and ignored.
    /// </summary>
    private int _run;
    /// <summary>
    /// Reset to zero on a successful launch; FailedStart logs only the first failure in a row as an
    /// error.
    /// </summary>
    private int _consecutiveFailedStarts;
    /// <summary>
    /// PipeMessage records posted but not yet read: PostFromPipe increments it, NextAsync
    /// decrements it, and the drop limits compare against it.
    /// </summary>
    private int _pendingPipeMessages;
    /// <summary>
    /// Reset at the start of each supervised run, so the drop warning is logged at most once per
    /// run.
    /// </summary>
    private long _droppedPipeMessages;
    /// <summary>
    /// Timestamp of the last raised secure attention sequence; requests within
    /// SecureAttentionInterval of it are dropped and counted in _droppedSecureAttentions.
    /// </summary>
    private long? _lastSecureAttentionAt;
    private int _droppedSecureAttentions;

    /// <summary>
    /// Last state a heartbeat reported; null until the first heartbeat of each streamer, and it
    /// decides whether locks are needed.
    /// </summary>
    private string? _lastReportedState;
    /// <summary>
    /// Written by the task with Volatile.Write and read by other threads through LastPresenceId.
    /// </summary>
    private string? _lastPresenceId;
    /// <summary>
    /// 1 between NotifySuspend and an accepted NotifyResume; written under _lifecycleLock and read
    /// without it through Suspended.
    /// </summary>
    private int _suspended;
    private long? _lastResumeAt;
    /// <summary>
    /// Goes up once per accepted resume; SuperviseAsync and EndFrozenAsync compare it with the
    /// value they started from to notice a resume that came meanwhile.
    /// </summary>
    private int _resumeVersion;
    /// <summary>
    /// Set to 1 by NotifyShutdown and never cleared; it tells a shutdown stop from a plain service
    /// stop.
    /// </summary>
    private int _shutdown;
    /// <summary>
    /// The last abnormal exit not yet classified, so a later NotifyShutdown can still resolve it as
    /// expected.
    /// </summary>
    private ExitObservation? _pendingExit;
    private DateTimeOffset? _shutdownAt;
    /// <summary>
    /// The run and time of the last kill this supervisor issued, so CaptureExit can skip the exit
    /// code -1 that kill causes.
    /// </summary>
    private DateTimeOffset? _terminationAt;
    private int _terminatingRun;
    /// <summary>
    /// Timestamp of the last heartbeat of the current streamer, used to measure silence while it is
    /// being stopped.
    /// </summary>
    private long _lastHeartbeatAt;
    /// <summary>
    /// True after a lock succeeded and until the next heartbeat, so one silence or failure locks
    /// the session only once.
    /// </summary>
    private bool _emergencyLocked;
    /// <summary>
    /// Set when the console left a session during a remote session: the session left and its last
    /// reported state; the next pass of RunAsync locks the session the console arrived at.
    /// </summary>
    private (int Session, string State)? _arrivalFrom;

    // What a status query sees; written under _statusLock.
    private SupervisorPhase _phase;
    private int? _processId;
    private int? _sessionId;
    private bool _pipeConnected;
    private string? _reportedState;
    private long? _lastHeartbeat;
    private long _heartbeats;
    /// <summary>
    /// Counts successful launches; SettleLock records it so ServedAgain can tell a streamer started
    /// after a lock.
    /// </summary>
    private int _starts;
    private int _failedStarts;
    private int _watchdogTerminations;
    private int _forcedStops;
    private string? _lastExit;

    /// <summary>
    /// Read without a lock, so the loop and the watchdog see a suspend as soon as it is written.
    /// </summary>
    private bool Suspended => Volatile.Read(ref _suspended) == 1;
    /// <summary>
    /// Raised once per abnormal exit as soon as it is captured, through RawSaved; ExitExpected or
    /// ExitUnexpected follows when ResolveExit classifies it.
    /// </summary>
    public event Action<StreamerExitReceipt>? ExitObserved;
    public event Action<StreamerExitReceipt>? ExitUnexpected;
    public event Action<StreamerExitReceipt>? ExitExpected;
    /// <summary>
    /// Last presence id a streamer sent; readable from any thread.
    /// </summary>
    internal string? LastPresenceId => Volatile.Read(ref _lastPresenceId);

    /// <summary>
    /// Marks the supervisor suspended and then posts a lifecycle message, so a sleep that wakes on
    /// lifecycle ends and the loop re-checks. Writing the flag under _lifecycleLock keeps it from
    /// landing between EndFrozenAsync's last check and its kill.
    /// </summary>
    public void NotifySuspend()
    {
        lock (_lifecycleLock)
        {
            Volatile.Write(ref _suspended, 1);
        }

        Post(new LifecycleMessage());
    }

    public void NotifyResume()
    {
        lock (_lifecycleLock)
        {
            var now = _clock.GetTimestamp();
            // A resume within 2 s of the last accepted one, while not suspended, is ignored, so
            // repeated resume notices do not move the deadline again. Example: resumes at 10 s and
            // 11 s with no suspend between them count once; a resume after a suspend always
            // counts.
            if (_suspended == 0
                && _lastResumeAt is { } last
                && _clock.GetElapsedTime(last, now) < TimeSpan.FromSeconds(2))
            {
                return;
            }

            _lastResumeAt = now;
            // The version bump is what SuperviseAsync sees to restart its deadline with
            // FirstHeartbeatTimeout.
            Interlocked.Increment(ref _resumeVersion);
            Volatile.Write(ref _suspended, 0);
        }

        Post(new LifecycleMessage());
    }

    /// <summary>
    /// Records the shutdown time, resolves a pending abnormal exit as expected when its code and
    /// timing fit the shutdown, then asks the loop to stop.
    /// </summary>
    public void NotifyShutdown()
    {
        ExitObservation? observation;
        lock (_exitGate)
        {
            // ??= keeps the earliest time when a shutdown is reported more than once.
            _shutdownAt ??= _clock.GetUtcNow();
            Interlocked.Exchange(ref _shutdown, 1);
            // Taken under the gate, so an exit captured on another thread is either seen here or
            // sees the shutdown time itself.
            observation = _pendingExit;
        }

        // ResolveExit takes _exitGate itself and raises the exit listeners outside it, so it is
        // called after the gate is left.
        if (observation is not null && CanConfirmShutdown(observation))
        {
            ResolveExit(observation);
        }

        RequestStop();
    }

    /// <summary>Raised when the streamer asks for an update.</summary>
    public event Action? UpdateRequested;

    /// <summary>
    /// A throwing listener is logged, so it does not end the supervisor task that raised the event.
    /// </summary>
    private void RaiseUpdateRequested()
    {
        try
        {
            UpdateRequested?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A listener of update requests failed");
        }
    }

    /// <summary>The state other components of this host may look at.</summary>
    public SupervisorStatus GetStatus()
    {
        // Built under _statusLock, so all fields come from one moment. The heartbeat timestamp
        // becomes an age, and restarts are starts minus one, never below zero: 3 starts give 2
        // restarts, 0 starts give 0.
        lock (_statusLock)
        {
            return new SupervisorStatus(
                _phase, _processId, _sessionId, _pipeConnected, _reportedState,
                _lastHeartbeat is { } ticks ? _clock.GetElapsedTime(ticks) : null,
                _heartbeats, _starts, Math.Max(0, _starts - 1), _failedStarts, _watchdogTerminations,
                _forcedStops, _lastExit);
        }
    }

    /// <summary>Asks <see cref="RunAsync"/> to end; safe to call from any thread.</summary>
    public void RequestStop()
    {
        // The flag is set first so a loop between messages sees it; the StopMessage wakes a task
        // waiting in NextAsync. Calling it again only adds another StopMessage.
        _stopping = true;
        _mailbox.Writer.TryWrite(new StopMessage());
    }

    /// <summary>
    /// Null collaborators throw. A missing clock falls back to the system TimeProvider and a
    /// missing logger to a null logger, and the streamer's own log lines go to the main logger
    /// unless one is given.
    /// </summary>
    public StreamerSupervisor(
        SupervisorOptions options,
        IStreamerLauncher launcher,
        ISessionSource sessions,
        ISecureAttention secureAttention,
        IEmergencyLock emergencyLock,
        TimeProvider? clock = null,
        ILogger? logger = null,
        ILogger? streamerLogger = null,
        IHangEvidence? hangs = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentException.ThrowIfNullOrEmpty(options.StreamerPath);
        ArgumentException.ThrowIfNullOrEmpty(options.DataDirectory);
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _secureAttention = secureAttention ?? throw new ArgumentNullException(nameof(secureAttention));
        _emergencyLock = emergencyLock ?? throw new ArgumentNullException(nameof(emergencyLock));
        _hangs = hangs;
        _clock = clock ?? TimeProvider.System;
        _logger = logger ?? NullLogger.Instance;
        _streamerLogger = streamerLogger ?? _logger;
        _backOff = new BackOffPolicy(options.BackOffDelays);
        _settler = new LockSettler(sessions, emergencyLock, options, _clock, _logger);
    }

    /// <summary>Runs until <see cref="RequestStop"/> or the cancellation token end the loop.</summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // Only one RunAsync per instance; the flag is never cleared, so a finished supervisor
        // cannot be run again.
        if (Interlocked.Exchange(ref _running, 1) != 0)
        {
            throw new InvalidOperationException("The supervisor was already started.");
        }

        // Subscribed for the whole run and removed in finally, so session events after the end are
        // not posted.
        _sessions.Changed += OnSessionChanged;
        // Cancellation becomes RequestStop, so the loop ends the same way whichever path asks.
        using var cancellationRegistration = cancellationToken.Register(RequestStop);
        try
        {
            // Cleanup runs once before the first start and again after every run, including failed
            // starts.
            await RunCleanupAsync().ConfigureAwait(false);

            var backOff = TimeSpan.Zero;
            // Each pass checks, in order: a pending back-off, suspend, enrollment, a console
            // session and a pending arrival lock; a streamer starts only when all pass. Every wait
            // goes through SleepAsync so stop messages are still read.
            while (!_stopping)
            {
                if (backOff > TimeSpan.Zero)
                {
                    SetPhase(SupervisorPhase.BackingOff);
                    // A back-off sleep ends only on its timer or a stop, not on session or
                    // lifecycle messages; afterwards the loop checks everything again.
                    await SleepAsync(backOff, wakeOnSessionEvent: false, wakeOnLifecycle: false).ConfigureAwait(false);
                    backOff = TimeSpan.Zero;

                    continue;
                }

                if (Suspended)
                {
                    SetPhase(SupervisorPhase.Suspended);
                    // Wakes on a session event or a lifecycle message, so a resume is acted on at
                    // once.
                    await SleepAsync(_options.ConsolePollInterval, wakeOnSessionEvent: true).ConfigureAwait(false);

                    continue;
                }

                if (!HostConfig.Exists(_options.DataDirectory))
                {
                    // SetPhase returns true only on a change, so each kind of wait is logged once,
                    // not every poll.
                    if (SetPhase(SupervisorPhase.WaitingForEnrollment))
                    {
                        _logger.LogInformation("The device is not enrolled: waiting for '{Path}'",
                            HostConfig.GetPath(_options.DataDirectory));
                    }

                    // Enrollment is polled; session events do not wake this sleep, but lifecycle
                    // messages do.
                    await SleepAsync(_options.EnrollmentPollInterval, wakeOnSessionEvent: false).ConfigureAwait(false);

                    continue;
                }

                if (_sessions.ActiveConsoleSessionId is not { } session)
                {
                    if (SetPhase(SupervisorPhase.WaitingForConsoleSession))
                    {
                        _logger.LogInformation("There is no console session: waiting for one");
                    }

                    await SleepAsync(_options.ConsolePollInterval, wakeOnSessionEvent: true).ConfigureAwait(false);

                    continue;
                }

                if (_arrivalFrom is { } arrival)
                {
                    // The console moved to another session while a remote session was on: lock
                    // the session it arrived at before a streamer starts there.
                    _arrivalFrom = null;
                    // If the console came back to the session it left, nothing is locked.
                    if (arrival.Session != session)
                    {
                        await LockArrivalAsync(arrival.Session, session, arrival.State).ConfigureAwait(false);
                    }
                }

                // Returns how the run ended and how long the process lived, measured from just
                // before its launch.
                var (runEnd, ranFor) = await RunStreamerAsync(session).ConfigureAwait(false);
                await RunCleanupAsync().ConfigureAwait(false);

                // Exits, failed starts and watchdog kills wait for a back-off; a session change or
                // a stop goes on at once and reports the run as completed to the policy. Example:
                // a streamer that crashed after 3 s waits _backOff.Next(3 s) before the next
                // start.
                if (runEnd != RunEnd.SessionChanged && runEnd != RunEnd.Stopped)
                {
                    backOff = _backOff.Next(ranFor);
                    _logger.LogInformation("The streamer is started again in {Delay} s", backOff.TotalSeconds);
                }
                else
                {
                    _backOff.Completed(ranFor);
                }
            }
        }
        finally
        {
            _sessions.Changed -= OnSessionChanged;
            // Pending settles are cancelled, so their tasks end with the supervisor.
            foreach (var settling in _settling.Values)
            {
                CancelSettling(settling);
            }

            SetPhase(SupervisorPhase.Stopped);
        }
    }

    /// <summary>
    /// One run: a fresh control pipe, a launch into the session, a reset of per-streamer state and
    /// supervision until it ends. The pipe and the process are disposed whatever way it ends.
    /// </summary>
    private async Task<(RunEnd End, TimeSpan RanFor)> RunStreamerAsync(int session)
    {
        // A stop or suspend that came during cleanup or an arrival lock skips the start.
        if (_stopping || Suspended)
        {
            return (RunEnd.Stopped, TimeSpan.Zero);
        }

        // The run number is captured by the pipe sink and the exit continuation, so their messages
        // carry it.
        var run = ++_run;
        SetPhase(SupervisorPhase.Starting);
        var sink = new Action<ControlPipeEvent>(pipeEvent => PostFromPipe(run, pipeEvent));

        // A new pipe name per run; the streamer gets it on its command line and in the start
        // request.
        var pipeName = ControlPipeServer.NewPipeName();
        ControlPipeServer pipe;
        try
        {
            pipe = new ControlPipeServer(
                pipeName, _options.PipeSecurity ?? PipeAccess.CreateSecurity(), sink, _clock, _logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            FailedStart(ex, "The control pipe could not be created");

            return (RunEnd.FailedStart, TimeSpan.Zero);
        }

        await using var __ = pipe.ConfigureAwait(false);
        pipe.Start();

        // Checked again after the pipe is up, so no process is launched for a stop or suspend that
        // came meanwhile.
        if (_stopping || Suspended)
        {
            return (RunEnd.Stopped, TimeSpan.Zero);
        }

        // Base of the first heartbeat deadline and of the run time returned to RunAsync.
        var started = _clock.GetTimestamp();
        IStreamerProcess process;
        try
        {
            process = _launcher.Start(
                new StreamerStartRequest(
                    _options.StreamerPath,
                    ["--pipe", pipeName, "--data", _options.DataDirectory],
                    session: session,
                    pipeName: pipeName));
        }
        catch (Exception ex)
        {
            FailedStart(ex, "The streamer could not be started");

            return (RunEnd.FailedStart, TimeSpan.Zero);
        }

        using var _ = process;
        // Any launch that returned a process resets the run of failed starts.
        _consecutiveFailedStarts = 0;
        // Carried over from the previous streamer would decide the first emergency lock of a new
        // one before the streamer says anything about itself.
        _lastReportedState = null;
        _lastHeartbeatAt = 0;
        _emergencyLocked = false;
        // The continuation runs on whatever thread completes Exited and only captures and posts; a
        // faulted or cancelled Exited task is reported as code -1.
        process.Exited.ContinueWith(
            task => ObserveProcessExit(run, process,
                task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? task.Result : -1),
            CancellationToken.None,
            System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
            System.Threading.Tasks.TaskScheduler.Default);
        // Fresh status for the new process; _starts going up is also what ServedAgain waits for.
        lock (_statusLock)
        {
            _starts++;
            _processId = process.ProcessId;
            _sessionId = process.SessionId;
            _pipeConnected = false;
            _reportedState = null;
            _lastHeartbeat = null;
            _phase = SupervisorPhase.Running;
        }

        _logger.LogInformation(
                "Streamer started: process {ProcessId} in session {SessionId}", process.ProcessId, process.SessionId);
        try
        {
            var end = await SuperviseAsync(run, session, pipe, process, started).ConfigureAwait(false);

            return (end, _clock.GetElapsedTime(started));
        }
        catch (Exception ex)
        {
            // The streamer must not go on running while no one supervises it.
            await EmergencyLockAsync(session, "the supervisor failed").ConfigureAwait(false);
            Terminate(run, process);
            // Rethrows with the original stack trace; the bare throw after it is never reached.
            ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }
        finally
        {
            // Clears what a status query sees about the process whatever way the run ends.
            lock (_statusLock)
            {
                _processId = null;
                _sessionId = null;
                _pipeConnected = false;
                _reportedState = null;
                _lastHeartbeat = null;
            }
        }
    }

    /// <summary>Handles everything the running streamer and the host say until the run ends.</summary>
    private async Task<RunEnd> SuperviseAsync(
        int run,
        int session,
        ControlPipeServer pipe,
        IStreamerProcess process,
        long started)
    {
        // Sends only while the process has not exited, so keyboard answers to a streamer that is
        // gone are dropped.
        var exited = process.Exited;

        void Reply(string line)
        {
            if (!exited.IsCompleted)
            {
                pipe.Send(line);
            }
        }

        // The watchdog deadline is a base timestamp, a timeout and a reason; heartbeats,
        // disconnects, resumes and dump ends move them. It starts as FirstHeartbeatTimeout counted
        // from the launch.
        var deadlineBase = started;
        var deadlineTimeout = _options.FirstHeartbeatTimeout;
        var deadlineReason = "it sent no heartbeat after its start";
        // The watchdog is one-shot and re-armed on each change; pulse checks and console polls
        // repeat at their intervals. Each timer's token tells its ticks apart.
        using var watchdog = Arm(deadlineTimeout, Timeout.InfiniteTimeSpan, out var watchdogToken);
        using var pulseCheck = Arm(_options.PulseCheckInterval, _options.PulseCheckInterval, out var pulseCheckToken);
        using var consolePoll = Arm(_options.ConsolePollInterval, _options.ConsolePollInterval, out var consolePollToken);
        var judge = new PulseJudge(_options, _clock);
        var resumeVersion = Volatile.Read(ref _resumeVersion);
        // Once a resume is seen, heartbeats and pulses stamped before it are ignored, so ones
        // queued before the sleep cannot move the deadline.
        long? resumedAt = null;
        // True while a blind dump runs; pulse checks and watchdog ticks are ignored meanwhile.
        var held = false;
        Interlocked.Exchange(ref _droppedPipeMessages, 0);
        var dropReported = false;
        int? console = null;
        while (true)
        {
            // Checked at the top of every pass: a stop asks the streamer to exit through
            // StopStreamerAsync before the run ends.
            if (_stopping)
            {
                await StopStreamerAsync(run, session, pipe, process, "the service is stopping").ConfigureAwait(false);

                return RunEnd.Stopped;
            }

            if (!dropReported && Interlocked.Read(ref _droppedPipeMessages) > 0)
            {
                dropReported = true;
                _logger.LogWarning(
                    "Lines from the streamer are dropped: it sends them faster than they are handled (more than {Limit} waiting)",
                    MaxPendingStreamerLines);
            }

            var checkConsole = false;
            var message = await NextAsync().ConfigureAwait(false);
            // A stop seen after the read loops back so the top of the loop stops the streamer; the
            // message just read is dropped.
            if (_stopping)
            {
                continue;
            }

            var currentResume = Volatile.Read(ref _resumeVersion);
            if (currentResume != resumeVersion)
            {
                // After a resume the streamer gets the same time as after its start.
                resumeVersion = currentResume;
                deadlineBase = _clock.GetTimestamp();
                // Also becomes the floor below which heartbeat and pulse timestamps are ignored.
                resumedAt = deadlineBase;
                deadlineTimeout = _options.FirstHeartbeatTimeout;
                deadlineReason = "it sent no heartbeat after resume";
                watchdog.Change(deadlineTimeout, Timeout.InfiniteTimeSpan);
                // A new judge forgets pulses from before the resume.
                judge = new PulseJudge(_options, _clock);
            }

            switch (message)
            {
                // An exit of this run ends supervision; exits, pipe messages and dump ends of
                // older runs match no case and are dropped.
                case ExitedMessage exitedMessage when exitedMessage.Run == run:
                    return await HandleExitedAsync(session, process, exitedMessage.ExitCode, exitedMessage.At,
                            exitedMessage.Observation)
                        .ConfigureAwait(false);
                case PipeMessage pipeMessage when pipeMessage.Run == run:
                    switch (pipeMessage.Event)
                    {
                        case ControlPipeEvent.Heartbeat heartbeat:
                            // Example: a resume at timestamp 5000 makes a heartbeat stamped 4990
                            // skipped and one stamped 5010 counted.
                            if (resumedAt is { } heartbeatFloor && heartbeat.Timestamp < heartbeatFloor)
                            {
                                break;
                            }

                            // The base is the streamer's own timestamp, not the arrival time, so a
                            // heartbeat that waited in the queue leaves less time.
                            deadlineBase = heartbeat.Timestamp;
                            deadlineTimeout = _options.HeartbeatTimeout;
                            deadlineReason = "its heartbeats stopped";
                            watchdog.Change(deadlineTimeout, Timeout.InfiniteTimeSpan);
                            NoteHeartbeat(heartbeat);
                            break;
                        case ControlPipeEvent.Pulse pulse:
                            if (resumedAt is { } pulseFloor && pulse.Timestamp < pulseFloor)
                            {
                                break;
                            }

                            judge.Note(pulse.Facts, pulse.Timestamp);
                            break;
                        case ControlPipeEvent.SasRequested:
                            // Rate-limited inside SendSecureAttention.
                            SendSecureAttention();
                            break;
                        case ControlPipeEvent.Presence presence:
                            Volatile.Write(ref _lastPresenceId, presence.Id);
                            break;
                        case ControlPipeEvent.UpdateRequested:
                            RaiseUpdateRequested();
                            break;
                        case ControlPipeEvent.StreamerLog log:
                            _streamerLogger.Log(log.Level, "{Message}", log.Message);
                            break;
                        case ControlPipeEvent.KeyboardInstall install:
                            // With keyboard slots configured the request is handed over with Reply
                            // for the answer; without them an unsupported answer goes back at
                            // once.
                            if (_options.Keyboard is { } installSlots)
                            {
                                installSlots.Submit(install, Reply);
                            }
                            else
                            {
                                _logger.LogInformation("Keyboard: install -> unsupported");
                                Reply(ControlProtocol.FormatKeyboardInstalled(install.Request, null, "unsupported"));
                            }

                            break;
                        case ControlPipeEvent.KeyboardRelease release:
                            if (_options.Keyboard is { } releaseSlots)
                            {
                                releaseSlots.Submit(release, Reply);
                            }
                            else
                            {
                                _logger.LogInformation("Keyboard: release -> unsupported");
                                Reply(ControlProtocol.FormatKeyboardReleased(release.Request, "unsupported"));
                            }

                            break;
                        case ControlPipeEvent.ClientConnected:
                            SetPipeConnected(true);
                            _logger.LogInformation("The streamer connected to the control pipe");
                            break;
                        case ControlPipeEvent.ClientDisconnected:
                            // A disconnect starts a HeartbeatTimeout deadline from now, so a
                            // streamer that closed the pipe but keeps running is killed when it
                            // lapses unless it exits first.
                            deadlineBase = _clock.GetTimestamp();
                            deadlineTimeout = _options.HeartbeatTimeout;
                            deadlineReason = "it closed the control pipe and did not exit";
                            watchdog.Change(deadlineTimeout, Timeout.InfiniteTimeSpan);
                            SetPipeConnected(false);
                            _logger.LogWarning("The streamer closed the control pipe");
                            break;
                    }

                    break;
                case SessionMessage sessionMessage:
                    // Session events go to the streamer as a protocol line and also trigger a
                    // console check; a line that cannot be queued is only logged.
                    if (!pipe.Send(ControlProtocol.FormatSession(sessionMessage.Event)))
                    {
                        _logger.LogWarning("A session notification could not be queued for the streamer: {Event}",
                            sessionMessage.Event);
                    }

                    checkConsole = true;
                    break;
                case TimerMessage fired when fired.Token == consolePollToken:
                    checkConsole = true;
                    break;
                case TimerMessage fired when fired.Token == pulseCheckToken:
                    // Pulse checks pause while a dump holds the watchdog or the host is suspended.
                    if (held || Suspended)
                    {
                        break;
                    }

                    switch (judge.Check())
                    {
                        case PulseVerdict.Hung:
                            // Hung uses the pulse timeout and the desktop evidence budget; a null
                            // result means a stop, suspend or resume took the decision away and
                            // supervision goes on.
                            if (await EndFrozenAsync(run, session, process, judge.Detail, _options.PulseTimeout,
                                    judge.Last, _options.DesktopEvidenceBudget, resumeVersion).ConfigureAwait(false)
                                is { } hungEnd)
                            {
                                return hungEnd;
                            }

                            break;
                        case PulseVerdict.Blind:
                            // Blind does not kill: evidence is collected and, if the dump is still
                            // running, the watchdog holds until it finishes or EvidenceTimeout
                            // passes.
                            _logger.LogWarning("The streamer is blind: {Detail}", judge.Detail);
                            var dump = CollectEvidence("blind", judge.Detail, process, session, judge.Last).Dump;
                            if (dump.IsCompleted)
                            {
                                break;
                            }

                            // The watchdog holds still until the dump is over.
                            held = true;
                            // The continuation reads any fault or timeout so it is observed, then
                            // posts DumpOverMessage for this run, whatever the outcome.
                            dump.WaitAsync(_options.EvidenceTimeout, _clock).ContinueWith(
                                task =>
                                {
                                    _ = task.Exception;
                                    Post(new DumpOverMessage(run));
                                },
                                CancellationToken.None,
                                System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
                                System.Threading.Tasks.TaskScheduler.Default);
                            break;
                    }

                    break;
                case DumpOverMessage dumpOver when dumpOver.Run == run:
                    // The deadline restarts from now with the current timeout, and the judge is
                    // told the hold lasted until now.
                    held = false;
                    deadlineBase = _clock.GetTimestamp();
                    watchdog.Change(deadlineTimeout, Timeout.InfiniteTimeSpan);
                    judge.HeldUntil(deadlineBase);
                    break;
                // A tick during a hold or a suspend matches no case and is dropped;
                // DumpOverMessage or a resume re-arms the watchdog.
                case TimerMessage fired when fired.Token == watchdogToken && !held && !Suspended:
                    // The timer counts from when it was last armed but the deadline counts from
                    // deadlineBase, so what is left is computed again. Example: timeout 30 s and a
                    // base 10 s ago re-arm the timer for 20 s.
                    var remaining = deadlineTimeout - _clock.GetElapsedTime(deadlineBase);
                    if (remaining > TimeSpan.Zero)
                    {
                        watchdog.Change(remaining, Timeout.InfiniteTimeSpan);
                    }
                    else if (await EndFrozenAsync(run, session, process, deadlineReason, deadlineTimeout,
                                 judge.Last, TimeSpan.Zero, resumeVersion).ConfigureAwait(false)
                             is { } frozenEnd)
                    {
                        return frozenEnd;
                    }

                    break;
            }

            if (checkConsole && !_stopping && !Suspended)
            {
                console = _sessions.ActiveConsoleSessionId;
                if (console != session)
                {
                    // This break leaves the while loop, not a switch, and goes on to stop the
                    // streamer for a console change.
                    break;
                }
            }
        }

        // A null console means no session is at the console at all.
        var reason = console is null
            ? $"session {session} is no longer the console session"
            : $"the console session changed from {session} to {console}";
        _logger.LogInformation("Restarting the streamer: {Reason}", reason);
        Dictionary<int, Task>? arrivalLocks = null;
        // If a remote session was on, the session left and its state are kept for the next pass,
        // and a lock is started at each session the console reaches while the old streamer stops.
        if (RemoteSessionWasOn)
        {
            // RemoteSessionWasOn implies a non-null state, so the null-forgiving operator holds.
            _arrivalFrom = (session, _lastReportedState!);
            arrivalLocks = new Dictionary<int, Task>();
            ObserveArrival(arrivalLocks);
        }

        await StopStreamerAsync(run, session, pipe, process, reason, arrivalLocks).ConfigureAwait(false);
        // All arrival locks are awaited; if the console now sits at a session already locked here,
        // the next pass of RunAsync does not lock it again.
        if (arrivalLocks is not null)
        {
            await Task.WhenAll(arrivalLocks.Values).ConfigureAwait(false);
            if (_sessions.ActiveConsoleSessionId is { } now && arrivalLocks.ContainsKey(now))
            {
                _arrivalFrom = null;
            }
        }

        return RunEnd.SessionChanged;
    }

    /// <summary>
    /// Locks the session first, then classifies the exit. A shutdown exit code may wait for Windows
    /// to confirm the shutdown; an exit classified as expected ends the run as Stopped, with no
    /// back-off. Anything else is logged as a self-exit and ends as Exited.
    /// </summary>
    private async Task<RunEnd> HandleExitedAsync(
        int session,
        IStreamerProcess process,
        int exitCode,
        DateTimeOffset at,
        ExitObservation? observation)
    {
        // The streamer is gone, so the session is locked before anything else if it may still show
        // a remote session.
        await EmergencyLockAsync(session, "the streamer exited").ConfigureAwait(false);

        if (exitCode == WindowsShutdownExitCode)
        {
            var confirmed = observation is not null && await DiscoverShutdownIntentAsync(observation).ConfigureAwait(false);
            // Only a confirmed intent with no classification yet, during no stop, waits for
            // NotifyShutdown, for at most what is left of ShutdownConfirmationTimeout since the
            // exit.
            if (confirmed
                && observation?.Expected is null
                && !_stopping)
            {
                _logger.LogInformation(
                    "Streamer process {ProcessId} exited with Windows shutdown code at {At}; waiting at most {Seconds} s for SCM shutdown",
                    process.ProcessId, at, _options.ShutdownConfirmationTimeout.TotalSeconds);
                var remaining = RemainingExitBudget(observation!, _options.ShutdownConfirmationTimeout);
                if (remaining > TimeSpan.Zero)
                {
                    // Session and lifecycle messages do not end this sleep; the StopMessage that
                    // NotifyShutdown posts does.
                    await SleepAsync(remaining, wakeOnSessionEvent: false, wakeOnLifecycle: false)
                        .ConfigureAwait(false);
                }
            }

            ResolveExit(observation);
            // A shutdown code that is not classified as expected falls through to the self-exit
            // warning and a back-off.
            if (observation?.Expected is true)
            {
                SetLastExit("stopped during system shutdown");

                return RunEnd.Stopped;
            }
        }
        else
        {
            ResolveExit(observation);
        }

        _logger.LogWarning("The streamer exited by itself with code {ExitCode}", exitCode);
        SetLastExit($"exited with code {exitCode}");

        return RunEnd.Exited;
    }

    /// <summary>
    /// Time since the exit counts both the delay before it was first seen and the time since then;
    /// what is left never goes below zero. Example: budget 10 s, seen 2 s after the exit, 3 s
    /// since: 5 s left.
    /// </summary>
    private TimeSpan RemainingExitBudget(ExitObservation observation, TimeSpan budget)
    {
        var elapsed =
            observation.ElapsedAtObservation + _clock.GetElapsedTime(observation.ObservedTimestamp);
        var remaining = budget - elapsed;

        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Polls for a reason to call a shutdown exit expected, within the smaller of the discovery and
    /// confirmation timeouts counted from the exit. It returns true when a shutdown notice can
    /// confirm it or the intent probe says yes, and gives up on timeout, marking discovery
    /// complete, or on a stop that is not a shutdown.
    /// </summary>
    private async Task<bool> DiscoverShutdownIntentAsync(ExitObservation observation)
    {
        var window = _options.ShutdownIntentDiscoveryTimeout < _options.ShutdownConfirmationTimeout
            ? _options.ShutdownIntentDiscoveryTimeout
            : _options.ShutdownConfirmationTimeout;
        var started = _clock.GetTimestamp();
        var allowed = RemainingExitBudget(observation, window);
        while (true)
        {
            // A plain service stop ends discovery with what is known so far.
            if (_stopping && Volatile.Read(ref _shutdown) == 0)
            {
                return observation.IntentConfirmed;
            }

            if (Volatile.Read(ref _shutdown) != 0 && CanConfirmShutdown(observation))
            {
                return true;
            }

            if (observation.ProbeIntent())
            {
                return true;
            }

            var remaining = allowed - _clock.GetElapsedTime(started);
            if (remaining <= TimeSpan.Zero)
            {
                observation.DiscoveryComplete = true;
                return observation.IntentConfirmed;
            }

            var interval = remaining < _options.ShutdownIntentProbeInterval
                ? remaining
                : _options.ShutdownIntentProbeInterval;
            // Between probes it waits on its own timer, reading and dropping other messages; a
            // StopMessage during a shutdown only cuts the wait short so the next pass can confirm.
            using var timer = Arm(interval, Timeout.InfiniteTimeSpan, out var token);
            while (true)
            {
                var next = await NextAsync().ConfigureAwait(false);
                if (next is TimerMessage ticked && ticked.Token == token)
                {
                    break;
                }

                if (next is StopMessage)
                {
                    if (Volatile.Read(ref _shutdown) == 0)
                    {
                        return observation.IntentConfirmed;
                    }

                    break;
                }
            }

            if (_clock.GetElapsedTime(started) >= allowed)
            {
                observation.DiscoveryComplete = true;
                return observation.IntentConfirmed;
            }
        }
    }

    /// <summary>
    /// Ends a streamer that has stopped talking.
    /// </summary>
    /// <returns>Nothing when a stop, a suspend or a resume took the decision away.</returns>
    private async Task<RunEnd?> EndFrozenAsync(
        int run,
        int session,
        IStreamerProcess process,
        string reason,
        TimeSpan timeout,
        Galnevia.Host.Runtime.Supervisor.StreamerPulse lastPulse,
        TimeSpan desktopBudget,
        int decisionResume)
    {
        // Checked between the awaits, since a stop, suspend or resume can come from another thread
        // at any time; the resume version is the one the caller's deadline was based on.
        bool Decided() => _stopping || Suspended || Volatile.Read(ref _resumeVersion) != decisionResume;

        if (Decided())
        {
            return null;
        }

        _logger.LogError(
            "Watchdog: terminating streamer process {ProcessId} because {Reason} ({Timeout} s)",
            process.ProcessId, reason, timeout.TotalSeconds);

        // The desktop is looked at before the lock changes it.
        var evidence = CollectEvidence("hung", reason, process, session, lastPulse);
        // Only the hung-pulse path waits for the desktop; the plain watchdog passes a zero budget.
        if (desktopBudget > TimeSpan.Zero)
        {
            await WaitForEvidenceAsync(evidence.Desktop, desktopBudget,
                    "The desktop has not been looked at")
                .ConfigureAwait(false);
        }

        if (Decided())
        {
            return null;
        }

        await EmergencyLockAsync(session, reason).ConfigureAwait(false);

        // The dump is waited for only after the lock.
        if (Decided())
        {
            return null;
        }

        await WaitForEvidenceAsync(evidence.Dump, _options.EvidenceTimeout, "The dump of the streamer is not done")
            .ConfigureAwait(false);

        // A process that exited during the waits is handled as an exit instead of being killed.
        if (process.Exited.IsCompletedSuccessfully)
        {
            var observed = CaptureExit(run, process, process.Exited.Result);
            return await HandleExitedAsync(session, process, process.Exited.Result,
                    process.ExitedAt ?? _clock.GetUtcNow(), observed)
                .ConfigureAwait(false);
        }

        lock (_lifecycleLock)
        {
            // The decision and the termination are one thing here: a resume between them would
            // bring the task back onto a process that is being killed.
            if (Decided())
            {
                return null;
            }

            lock (_statusLock)
            {
                // Counted under the same decision as the kill, so a kill taken back by a resume is
                // not counted.
                _watchdogTerminations++;
            }

            Terminate(run, process);
        }

        // Terminate is repeated until the process is gone, unless the service is stopping.
        await WaitForTerminatedAsync(run, process).ConfigureAwait(false);
        if (process.Exited.IsCompletedSuccessfully)
        {
            var observed = CaptureExit(run, process, process.Exited.Result);
            // A null observation, which a normal code and the kill's own -1 both give, leaves the
            // run as a watchdog termination.
            if (observed is not null)
            {
                return await HandleExitedAsync(session, process, process.Exited.Result, observed.Receipt.At, observed).ConfigureAwait(false);
            }
        }

        SetLastExit("terminated by the watchdog: " + reason);

        return RunEnd.WatchdogTerminated;
    }

    private HangProgress CollectEvidence(
        string reason,
        string detail,
        IStreamerProcess process,
        int session,
        Galnevia.Host.Runtime.Supervisor.StreamerPulse lastPulse)
    {
        // Without hang evidence, or when collecting throws, HangProgress.Nothing is returned, so
        // callers never see null or an exception from here.
        if (_hangs is null)
        {
            return HangProgress.Nothing;
        }

        try
        {
            return _hangs.Collect(new HangCase(reason, detail, process.ProcessId, session, lastPulse));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "What the streamer looks like could not be written down");

            return HangProgress.Nothing;
        }
    }

    /// <summary>
    /// Waits for evidence, but no longer than the given limit.
    /// </summary>
    private async Task WaitForEvidenceAsync(Task evidence, TimeSpan limit, string what)
    {
        try
        {
            // A timeout is logged and the caller goes on; the evidence task itself is not
            // cancelled.
            await evidence.WaitAsync(limit, _clock).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("{What} after {Limit} s: going on without it", what, limit.TotalSeconds);
        }
    }

    /// <summary>
    /// Sends the stop line and waits; it kills only when StopTimeout passes or heartbeats go silent
    /// while a session may be on screen. The session is locked before any kill and after an orderly
    /// stop with a normal code, and an abnormal code goes through HandleExitedAsync, which locks
    /// too.
    /// </summary>
    private async Task StopStreamerAsync(
        int run,
        int session,
        ControlPipeServer pipe,
        IStreamerProcess process,
        string reason,
        Dictionary<int, Task>? arrivalLocks = null)
    {
        SetPhase(SupervisorPhase.Stopping);
        // The stop request is a raw JSON line of the control protocol.
        pipe.Send("{\"t\":\"stop\"}");

        var (exitCode, unresponsive) = await WaitForStopAsync(run, process, arrivalLocks).ConfigureAwait(false);
        if (exitCode is { } code)
        {
            // An abnormal code gets a receipt and is classified like any other exit.
            if (CaptureExit(run, process, code) is { } observed)
            {
                await HandleExitedAsync(session, process, code, observed.Receipt.At, observed).ConfigureAwait(false);

                return;
            }

            await EmergencyLockAsync(session, "the streamer stopped").ConfigureAwait(false);
            _logger.LogInformation("The streamer stopped with code {ExitCode} ({Reason})", code, reason);
            SetLastExit($"stopped with code {code}: {reason}");

            return;
        }

        if (unresponsive)
        {
            _logger.LogWarning(
                "Streamer process {ProcessId} sent no heartbeat for {Timeout} s after the stop message while in state {State}: terminating it",
                process.ProcessId, _options.HeartbeatTimeout.TotalSeconds, _lastReportedState);
        }
        else
        {
            _logger.LogWarning(
                "Streamer process {ProcessId} did not exit within {Timeout} s of the stop message: terminating it",
                process.ProcessId, _options.StopTimeout.TotalSeconds);
        }
        lock (_statusLock)
        {
            _forcedStops++;
        }

        await EmergencyLockAsync(
                session,
                unresponsive
                    ? "its heartbeats stopped after the stop message"
                    : "the streamer ignored the stop message")
            .ConfigureAwait(false);

        // The session is locked before the kill, never after it.
        Terminate(run, process);
        await WaitForTerminatedAsync(run, process).ConfigureAwait(false);

        if (process.Exited.IsCompletedSuccessfully)
        {
            if (CaptureExit(run, process, process.Exited.Result) is { } observed)
            {
                await HandleExitedAsync(session, process, process.Exited.Result, observed.Receipt.At, observed).ConfigureAwait(false);

                return;
            }
        }

        // During a system shutdown a forced stop is reported as a shutdown stop instead.
        SetLastExit(Volatile.Read(ref _shutdown) != 0
            ? "stopped during system shutdown: " + reason
            : "terminated after ignoring the stop message: " + reason);
    }

    /// <summary>Waits until a terminated streamer is gone before anything else happens here.</summary>
    /// <remarks>
    /// A streamer is never left behind while the service goes on: it is terminated again until it
    /// is gone, unless the service is stopping.
    /// </remarks>
    private async Task WaitForTerminatedAsync(int run, IStreamerProcess process)
    {
        // Each round waits TerminateTimeout, and the log reports the total as attempt times
        // timeout. Example: with 5 s, the third round logs 15 s. The first miss is logged as an
        // error, later ones as warnings.
        var attempt = 1;
        while (true)
        {
            var code = await WaitForExitAsync(run, process, _options.TerminateTimeout).ConfigureAwait(false);
            if (code is not null)
            {
                _logger.LogWarning("Streamer process {ProcessId} is gone after being terminated",
                    process.ProcessId);

                return;
            }

            if (_stopping)
            {
                _logger.LogError(
                    "Streamer process {ProcessId} is still there after being terminated; the service is stopping and leaves it",
                    process.ProcessId);

                return;
            }

            _logger.Log(
                attempt == 1 ? LogLevel.Error : LogLevel.Warning,
                "Streamer process {ProcessId} is still there {Seconds} s after being terminated (attempt {Attempt}): no other streamer is started while it lives; terminating it again",
                process.ProcessId, attempt * _options.TerminateTimeout.TotalSeconds, attempt);
            Terminate(run, process);
            attempt++;
        }
    }

    /// <summary>
    /// Returns the exit code; or null and false when StopTimeout passes; or null and true when
    /// heartbeats have been silent for HeartbeatTimeout while a session may be on screen.
    /// </summary>
    private async Task<(int? ExitCode, bool Unresponsive)> WaitForStopAsync(
        int run,
        IStreamerProcess process,
        Dictionary<int, Task>? arrivalLocks = null)
    {
        // An exit that already happened needs no timers.
        if (process.Exited.IsCompletedSuccessfully)
        {
            return (process.Exited.Result, false);
        }

        // One limit for the whole stop.
        using var limit = Arm(_options.StopTimeout, Timeout.InfiniteTimeSpan, out var limitToken);
        // While a session may be on screen, silent heartbeats end the wait too.
        TimeSpan SilenceLeft() => _options.HeartbeatTimeout - _clock.GetElapsedTime(_lastHeartbeatAt);
        System.Threading.ITimer? silence = null;
        long silenceToken = 0;
        // Re-arms the silence timer for what is left since the last heartbeat; with no state or
        // Idle no silence timer runs. Example: timeout 10 s and a heartbeat 4 s ago give 6 s.
        void ArmSilence()
        {
            silence?.Dispose();
            silence = null;
            if (SessionMayBeOnScreen)
            {
                var left = SilenceLeft();
                // Silence already used up arms with zero, which fires at once and lets the silence
                // case decide.
                silence = Arm(left > TimeSpan.Zero ? left : TimeSpan.Zero, Timeout.InfiniteTimeSpan, out silenceToken);
            }
        }

        ArmSilence();
        try
        {
            while (true)
            {
                var next = await NextAsync().ConfigureAwait(false);
                switch (next)
                {
                    case ExitedMessage exited:
                        if (exited.Run != run)
                        {
                            break;
                        }

                        return (exited.ExitCode, false);
                    // Heartbeats of this run push the silence back; other pipe messages are
                    // dropped here.
                    case PipeMessage { Event: ControlPipeEvent.Heartbeat heartbeat } pipeMessage when pipeMessage.Run == run:
                        NoteHeartbeat(heartbeat);
                        ArmSilence();
                        break;
                    case PipeMessage:
                        break;
                    case TimerMessage fired when fired.Token == limitToken:
                        return (null, false);
                    case TimerMessage fired when silence is not null && fired.Token == silenceToken:
                        // Checked again before giving up, since the state may have turned Idle or
                        // a heartbeat may have moved the mark.
                        if (SessionMayBeOnScreen && SilenceLeft() <= TimeSpan.Zero)
                        {
                            return (null, true);
                        }

                        ArmSilence();
                        break;
                    // Other ticks and session events are moments to look for a console arrival
                    // that needs a lock. A StopMessage matches no case here, so a service stop
                    // does not cut this wait short.
                    case TimerMessage:
                    case SessionMessage:
                        ObserveArrival(arrivalLocks);
                        break;
                }
            }
        }
        finally
        {
            silence?.Dispose();
        }
    }

    /// <summary>Waits at most <paramref name="timeout"/> for the streamer to exit.</summary>
    /// <returns>The exit code, or nothing when the time ran out or a stop was requested.</returns>
    private async Task<int?> WaitForExitAsync(int run, IStreamerProcess process, TimeSpan timeout)
    {
        // An exit that already happened is returned without a timer.
        if (process.Exited.IsCompletedSuccessfully)
        {
            return process.Exited.Result;
        }

        using var timer = Arm(timeout, Timeout.InfiniteTimeSpan, out var token);
        while (true)
        {
            var next = await NextAsync().ConfigureAwait(false);
            switch (next)
            {
                case ExitedMessage exited:
                    if (exited.Run != run)
                    {
                        break;
                    }

                    return exited.ExitCode;
                case PipeMessage { Event: ControlPipeEvent.Heartbeat heartbeat } pipeMessage when pipeMessage.Run == run:
                    // Heartbeats still go to the status, so the log of a slow kill shows the last
                    // state.
                    NoteHeartbeat(heartbeat);
                    break;
                case TimerMessage fired when fired.Token == token:
                    return null;
                case StopMessage:
                    return null;
            }
        }
    }

    /// <summary>Sleeps until the delay is over or a stop is requested, waking early on a lifecycle
    /// or session message if asked.</summary>
    private async Task SleepAsync(TimeSpan delay, bool wakeOnSessionEvent, bool wakeOnLifecycle = true)
    {
        // Messages that do not wake it are read and dropped. The loop also ends once _stopping is
        // set, which a StopMessage makes visible by waking the read.
        using var timer = Arm(delay, Timeout.InfiniteTimeSpan, out var token);
        while (!_stopping)
        {
            var next = await NextAsync().ConfigureAwait(false);
            if (next is TimerMessage fired && fired.Token == token
                || (wakeOnLifecycle && next is LifecycleMessage)
                || (wakeOnSessionEvent && next is SessionMessage))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Starts a timer that posts a <see cref="TimerMessage"/>.
    /// </summary>
    /// <remarks>
    /// The token names the timer: a message of a timer that was already disposed may still be in
    /// the channel and must not be taken for a newer one's. The callback only writes into the
    /// channel.
    /// </remarks>
    private System.Threading.ITimer Arm(TimeSpan due, TimeSpan period, out long token)
    {
        // Each call takes a new token, so a tick left in the channel from a disposed timer never
        // matches a newer wait.
        var mine = token = ++_timerToken;

        return _clock.CreateTimer(_ => Post(new TimerMessage(mine)), null, due, period);
    }

    // TryWrite never blocks and never fails on an unbounded channel that is not completed.
    private void Post(Message message) => _mailbox.Writer.TryWrite(message);

    /// <summary>Takes a message of the streamer into the task's queue, unless too many are waiting.</summary>
    /// <remarks>
    /// The callback threads must not block, so the queue is bounded here: what is beyond the
    /// limit is dropped and counted.
    /// </remarks>
    private void PostFromPipe(int run, ControlPipeEvent pipeEvent)
    {
        if (pipeEvent is ControlPipeEvent.ClientConnected or ControlPipeEvent.ClientDisconnected)
        {
            // Connection changes are never dropped.
        }
        else
        {
            // Heartbeats and pulses may fill the queue up to 4096 pending messages and other lines
            // stop at 1024, so chatty lines cannot crowd out liveness signals. Example: with 1500
            // pending, a log line is dropped but a heartbeat is queued.
            var limit = pipeEvent is ControlPipeEvent.Heartbeat or ControlPipeEvent.Pulse
                ? MaxPendingPipeMessages
                : MaxPendingStreamerLines;
            if (Volatile.Read(ref _pendingPipeMessages) >= limit)
            {
                Interlocked.Increment(ref _droppedPipeMessages);

                return;
            }
        }

        // Connection changes are queued and counted like the rest, with no limit.
        Interlocked.Increment(ref _pendingPipeMessages);
        Post(new PipeMessage(run, pipeEvent));
    }

    private async ValueTask<Message> NextAsync()
    {
        // Only the supervisor task reads; the pending count drops as each pipe message is taken.
        var message = await _mailbox.Reader.ReadAsync().ConfigureAwait(false);
        if (message is PipeMessage)
        {
            Interlocked.Decrement(ref _pendingPipeMessages);
        }

        return message;
    }

    /// <summary>
    /// Called on the session source's thread; it only posts.
    /// </summary>
    private void OnSessionChanged(SupervisorSessionEvent sessionEvent) => Post(new SessionMessage(sessionEvent));

    private void NoteHeartbeat(ControlPipeEvent.Heartbeat heartbeat)
    {
        // Task-side bookkeeping only; everything a status query sees is written under the lock.
        _lastReportedState = heartbeat.State;
        _lastHeartbeatAt = heartbeat.Timestamp;
        // A heartbeat means the streamer is talking again, so the next trouble may lock the
        // session once more.
        _emergencyLocked = false;
        lock (_statusLock)
        {
            _reportedState = heartbeat.State;
            _lastHeartbeat = heartbeat.Timestamp;
            _heartbeats++;
        }
    }

    /// <summary>
    /// Skipped when a lock already succeeded since the last heartbeat, or when the last state is
    /// null or Idle.
    /// </summary>
    private async Task EmergencyLockAsync(int session, string reason)
    {
        if (_emergencyLocked || !SessionMayBeOnScreen)
        {
            return;
        }

        // A session that is no longer at the console is not locked from here.
        if (_sessions.ActiveConsoleSessionId != session)
        {
            _logger.LogWarning(
                "Emergency lock skipped: session {SessionId} is no longer the console session (state {State}, {Reason})",
                session, _lastReportedState, reason);

            return;
        }

        var started = _clock.GetTimestamp();
        var locked = false;
        try
        {
            locked = await _emergencyLock.LockAsync(session, _options.EmergencyLockTimeout).ConfigureAwait(false);
            // Only a success sets the flag, so a failed lock is tried again on the next trouble.
            _emergencyLocked = locked;
            if (locked)
            {
                _logger.LogWarning(
                    "Emergency lock: session {SessionId} locked in {Elapsed:0} ms (state {State}, {Reason}); read {Read} after it",
                    session, _clock.GetElapsedTime(started).TotalMilliseconds, _lastReportedState, reason, ReadLock(session));
            }
            else
            {
                _logger.LogError(
                    "Emergency lock: session {SessionId} did not report locked within {Timeout} s (state {State}, {Reason})",
                    session, _options.EmergencyLockTimeout.TotalSeconds, _lastReportedState, reason);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Emergency lock: the lock could not be started in session {SessionId} ({Reason})",
                session, reason);
        }

        // The settle runs whether or not the lock reported success, with that result passed on.
        SettleLock(session, "emergency lock", locked);
    }

    private bool SessionMayBeOnScreen =>
        _lastReportedState is not null
        && !string.Equals(_lastReportedState, IdleState, StringComparison.Ordinal);

    private bool RemoteSessionWasOn =>
        SessionMayBeOnScreen
        && !string.Equals(_lastReportedState, LocalChallengeState, StringComparison.Ordinal);

    /// <summary>Locks the session the console moved to while a remote session was on, and has the
    /// lock settled there.</summary>
    private async Task LockArrivalAsync(int left, int arrived, string state)
    {
        var started = _clock.GetTimestamp();
        var locked = false;
        try
        {
            locked = await _emergencyLock.LockAsync(arrived, _options.EmergencyLockTimeout).ConfigureAwait(false);
            if (locked)
            {
                _logger.LogInformation(
                    "The console went from session {Left} to session {Arrived} during a remote session (state {State}): locked there in {Elapsed:0} ms; read {Read} after it",
                    left, arrived, state, _clock.GetElapsedTime(started).TotalMilliseconds, ReadLock(arrived));
            }
            else
            {
                _logger.LogError(
                    "The console went from session {Left} to session {Arrived} during a remote session (state {State}): it did not report locked within {Timeout} s",
                    left, arrived, state, _options.EmergencyLockTimeout.TotalSeconds);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The console went from session {Left} to session {Arrived} during a remote session: the lock could not be started there", left, arrived);
        }

        SettleLock(arrived, "the console came during a remote session", locked);
    }

    /// <summary>Hands a lock of a session to the settler, which keeps the session locked until a
    /// newly started streamer serves it again. A newer settle of the same session cancels the
    /// older one.</summary>
    private void SettleLock(int session, string why, bool locked)
    {
        // The start count taken now lets ServedAgain tell a streamer started after this lock.
        int startsBefore;
        lock (_statusLock)
        {
            startsBefore = _starts;
        }

        var cancel = new CancellationTokenSource();
        // Cancelling the older settle first leaves one live settle per session in the map.
        if (_settling.TryGetValue(session, out var settling))
        {
            CancelSettling(settling);
        }

        _settling[session] = cancel;

        async Task SettleAsync()
        {
            try
            {
                try
                {
                    await _settler.SettleAsync(session, why, locked, () => ServedAgain(session, startsBefore), cancel.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "The lock of session {SessionId} ({Why}) could not be settled", session, why);
                }
            }
            finally
            {
                // Removes only its own entry, so a newer settle's source stays in the map.
                _settling.TryRemove(new KeyValuePair<int, CancellationTokenSource>(session, cancel));
                cancel.Dispose();
            }
        }

        // Not awaited; failures are logged inside.
        _ = SettleAsync();
    }

    private static void CancelSettling(CancellationTokenSource settling)
    {
        try
        {
            settling.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The settle task removed and disposed it between the lookup and the cancel.
        }
    }

    /// <summary>Whether a streamer started after the settle began serves the session with something
    /// that may be on screen.</summary>
    private bool ServedAgain(int session, int startsBefore)
    {
        // Example: starts was 4 when the settle began; a new streamer raises it to 5, and once
        // that streamer serves this session with a state other than Idle this returns true.
        lock (_statusLock)
        {
            return _starts > startsBefore
                && _sessionId == session
                && _reportedState is not null
                && !string.Equals(_reportedState, IdleState, StringComparison.Ordinal);
        }
    }

    /// <summary>What the session shows now, for the log.</summary>
    private string ReadLock(int session)
    {
        try
        {
            // A null answer reads as unknown; an exception gives its type name instead of failing
            // the log line.
            return _sessions.IsLocked(session) is { } locked
                ? locked ? "locked" : "open"
                : "unknown";
        }
        catch (Exception ex)
        {
            return "unknown (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>Starts a lock at the session the console moved to while a remote session was on,
    /// once per session.</summary>
    private void ObserveArrival(Dictionary<int, Task>? locks)
    {
        // Only while a streamer stops after a console move during a remote session; each arrived
        // session is locked once per move, and the session left is never locked here.
        if (locks is not null && !_stopping)
        {
            if (_arrivalFrom is { } arrival)
            {
                if (_sessions.ActiveConsoleSessionId is { } arrived
                    && arrived != arrival.Session
                    && !locks.ContainsKey(arrived))
                {
                    locks.Add(arrived, LockArrivalAsync(arrival.Session, arrived, arrival.State));
                }
            }
        }
    }

    /// <summary>Raises the secure attention sequence, at most once per configured interval.</summary>
    private void SendSecureAttention()
    {
        // Requests within SecureAttentionInterval of the last raised one are dropped and counted;
        // the first drop logs a warning and the next raised request logs the count. Example:
        // interval 5 s and requests at 0, 1 and 2 s raise once and drop two.
        if (_lastSecureAttentionAt is { } last &&
            _clock.GetElapsedTime(last) < _options.SecureAttentionInterval)
        {
            if (_droppedSecureAttentions++ == 0)
            {
                _logger.LogWarning(
                    "Secure attention requests come faster than one per {Interval} s: the extra ones are dropped",
                    _options.SecureAttentionInterval.TotalSeconds);
            }

            return;
        }

        if (_droppedSecureAttentions > 0)
        {
            _logger.LogInformation("{Count} secure attention requests were dropped", _droppedSecureAttentions);
            _droppedSecureAttentions = 0;
        }

        // Stamped before sending, so a failing send still starts the interval.
        _lastSecureAttentionAt = _clock.GetTimestamp();
        try
        {
            _secureAttention.Send();
            _logger.LogInformation("Secure attention sequence raised for the streamer");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The secure attention sequence could not be raised");
        }
    }

    private void FailedStart(Exception ex, string what)
    {
        // Recorded under _statusLock so a status query sees the count and the message together.
        lock (_statusLock)
        {
            _failedStarts++;
            _lastExit = what + ": " + ex.Message;
        }

        // Start failures after the first in a row are logged one level lower.
        _logger.Log(
            _consecutiveFailedStarts++ == 0 ? LogLevel.Error : LogLevel.Warning,
            ex,
            "{What}", what);
    }

    private async Task RunCleanupAsync()
    {
        // Cleanup is optional; failures are logged and do not end the loop.
        if (_options.Cleanup is not { } cleanup)
        {
            return;
        }

        try
        {
            await cleanup().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The cleanup after the streamer failed");
        }
    }

    /// <summary>
    /// Returns whether the phase changed, which callers use to log a wait only once.
    /// </summary>
    private bool SetPhase(SupervisorPhase phase)
    {
        lock (_statusLock)
        {
            if (_phase == phase)
            {
                return false;
            }

            _phase = phase;
            return true;
        }
    }

    private void SetPipeConnected(bool connected)
    {
        lock (_statusLock)
        {
            _pipeConnected = connected;
        }
    }

    private void SetLastExit(string text)
    {
        lock (_statusLock)
        {
            _lastExit = text;
        }
    }

    /// <summary>
    /// Codes other than 0, 1, 3 and 5 count as abnormal and get an exit receipt; those four get
    /// none.
    /// </summary>
    private static bool IsAbnormalExit(int code) => code is not (0 or 1 or 3 or 5);

    /// <summary>
    /// Builds or reuses the receipt of an abnormal exit and keeps it pending while unclassified.
    /// ExitObserved is raised through RawSaved once per process, even when this runs twice for it.
    /// </summary>
    private ExitObservation? CaptureExit(int run, IStreamerProcess process, int code)
    {
        if (!IsAbnormalExit(code))
        {
            return null;
        }

        var observedAt = _clock.GetUtcNow();
        var at = process.ExitedAt ?? observedAt;
        lock (_exitGate)
        {
            // The exit of a streamer this supervisor terminated itself.
            if (code == -1 && _terminatingRun == run
                && (process.ExitedAt is null || _terminationAt is { } terminationAt && at >= terminationAt))
            {
                return null;
            }
        }

        // GetValue creates the observation only on the first call for this process; the elapsed
        // time is how long after the exit it was first seen, never negative.
        var observation = _exitObservations.GetValue(process, _ => new ExitObservation(
            new StreamerExitReceipt(
                Guid.NewGuid(),
                process.ProcessId,
                process.SessionId,
                code,
                at,
                observedAt),
            _clock.GetTimestamp(),
            observedAt > at ? observedAt - at : TimeSpan.Zero,
            receipt => RaiseExit(ExitObserved, receipt),
            ProbeShutdownIntent));
        // Reading Value runs the save action once, which raises ExitObserved before any
        // classification.
        _ = observation.RawSaved.Value;
        lock (_exitGate)
        {
            if (observation.Expected is null)
            {
                _pendingExit = observation;
            }
        }

        return observation;
    }

    private void ObserveProcessExit(int run, IStreamerProcess process, int code)
    {
        // Runs on the exit continuation's thread, so the receipt is timed near the exit; the
        // captured observation travels to the task in the message.
        var at = process.ExitedAt ?? _clock.GetUtcNow();
        _logger.LogInformation(
            "Streamer raw exit: process {ProcessId}, run {Run}, code {ExitCode}, exited at {At}",
            process.ProcessId, run, code, at);
        Post(new ExitedMessage(run, code, at, CaptureExit(run, process, code)));
    }

    private bool ProbeShutdownIntent(DateTimeOffset at)
    {
        try
        {
            // No delegate, or an exception, counts as no intent.
            return _options.ShutdownIntent?.Invoke(at) == true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The local shutdown intent could not be checked");
            return false;
        }
    }

    /// <summary>
    /// Only a shutdown exit code with a known shutdown time qualifies. An exit at or after the
    /// notice is expected; an earlier one needs to lie within ShutdownConfirmationTimeout of it,
    /// with intent confirmed or still probeable. Example: timeout 30 s and an exit 10 s before the
    /// notice with a true probe is confirmed; 40 s before is not.
    /// </summary>
    private bool CanConfirmShutdown(ExitObservation observation)
    {
        DateTimeOffset? shutdownAt;
        lock (_exitGate)
        {
            shutdownAt = _shutdownAt;
        }

        if (observation.Receipt.ExitCode != WindowsShutdownExitCode || shutdownAt is null)
        {
            return false;
        }

        if (observation.Receipt.At >= shutdownAt.Value)
        {
            return true;
        }

        return shutdownAt.Value - observation.Receipt.At <= _options.ShutdownConfirmationTimeout
            && (observation.IntentConfirmed || (!observation.DiscoveryComplete && observation.ProbeIntent()));
    }

    private void ResolveExit(ExitObservation? observation)
    {
        if (observation is null)
        {
            return;
        }

        // Starts from what is already known: confirmed intent, or a finished discovery that found
        // none, saves a probe.
        bool? probeResult = observation.IntentConfirmed
            ? true
            : observation.DiscoveryComplete ? false : null;
        // Classifies once: a set Expected ends it. The probe runs outside _exitGate and the loop
        // re-enters to decide, so a classification by another thread in between wins.
        while (true)
        {
            var needsProbe = false;
            lock (_exitGate)
            {
                if (observation.Expected is not null)
                {
                    return;
                }

                var at = observation.Receipt.At;
                var expected = false;
                if (observation.Receipt.ExitCode == WindowsShutdownExitCode
                    && _shutdownAt is { } shutdownAt)
                {
                    if (at >= shutdownAt)
                    {
                        expected = true;
                    }
                    else if (shutdownAt - at <= _options.ShutdownConfirmationTimeout)
                    {
                        if (probeResult is null)
                        {
                            needsProbe = true;
                        }
                        else
                        {
                            expected = probeResult.Value || observation.IntentConfirmed;
                        }
                    }
                }

                if (!needsProbe)
                {
                    observation.Expected = expected;
                    if (ReferenceEquals(_pendingExit, observation))
                    {
                        _pendingExit = null;
                    }
                }
            }

            if (!needsProbe)
            {
                break;
            }

            probeResult = observation.ProbeIntent();
        }

        // Raised outside the gate; the listener gets the same receipt ExitObserved got.
        RaiseExit(observation.Expected == true ? ExitExpected : ExitUnexpected, observation.Receipt);
    }

    private void RaiseExit(Action<StreamerExitReceipt>? handler, StreamerExitReceipt receipt)
    {
        if (handler is null)
        {
            return;
        }

        // Each listener is called on its own, so one that throws does not keep the rest from the
        // receipt.
        foreach (Action<StreamerExitReceipt> listener in handler.GetInvocationList())
        {
            try
            {
                listener(receipt);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The streamer exit receipt {ReceiptId} could not be handled", receipt.Id);
            }
        }
    }

    /// <summary>
    /// An already exited process is not killed again; its exit is captured instead. The kill
    /// markers are written before the kill so CaptureExit can match the exit it causes.
    /// </summary>
    private void Terminate(int run, IStreamerProcess process)
    {
        if (process.Exited.IsCompletedSuccessfully)
        {
            CaptureExit(run, process, process.Exited.Result);
            return;
        }

        lock (_exitGate)
        {
            _terminatingRun = run;
            _terminationAt = _clock.GetUtcNow();
        }

        process.Terminate();
    }

    /// <summary>
    /// One exit, shared by the exit continuation, NotifyShutdown and the supervisor task: Expected
    /// is written under _exitGate, intent once confirmed stays confirmed, and DiscoveryComplete is
    /// volatile.
    /// </summary>
    private sealed class ExitObservation(
        StreamerExitReceipt receipt,
        long observedTimestamp,
        TimeSpan elapsedAtObservation,
        Action<StreamerExitReceipt> save,
        Func<DateTimeOffset, bool> intent)
    {
        private int _intentConfirmed;

        public StreamerExitReceipt Receipt { get; } = receipt;
        public long ObservedTimestamp { get; } = observedTimestamp;
        public TimeSpan ElapsedAtObservation { get; } = elapsedAtObservation;
        public bool? Expected { get; set; }
        public Lazy<bool> RawSaved { get; } = new(() =>
        {
            save(receipt);

            return true;
        });

        public bool IntentConfirmed => Volatile.Read(ref _intentConfirmed) != 0;
        public volatile bool DiscoveryComplete;

        public bool ProbeIntent()
        {
            if (IntentConfirmed)
            {
                return true;
            }

            // A false answer still returns IntentConfirmed, since another thread may have
            // confirmed it meanwhile.
            if (!intent(Receipt.At))
            {
                return IntentConfirmed;
            }
            Interlocked.Exchange(ref _intentConfirmed, 1);

            return true;
        }
    }

    /// <summary>
    /// The messages of the one mailbox; Run fields let the task drop leftovers of older streamers.
    /// </summary>
    private abstract record Message;

    private sealed record LifecycleMessage : Message;

    private sealed record StopMessage : Message;

    private sealed record TimerMessage(long Token) : Message;

    private sealed record SessionMessage(SupervisorSessionEvent Event) : Message;

    private sealed record PipeMessage(int Run, ControlPipeEvent Event) : Message;

    private sealed record ExitedMessage(int Run, int ExitCode, DateTimeOffset At, ExitObservation? Observation) : Message;

    private sealed record DumpOverMessage(int Run) : Message;

    /// <summary>
    /// SessionChanged and Stopped start again without back-off; the others wait for one.
    /// </summary>
    private enum RunEnd
    {
        Exited,
        FailedStart,
        WatchdogTerminated,
        SessionChanged,
        Stopped,
    }
}
