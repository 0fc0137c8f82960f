/*
 * Runs at most one diagnostic recording attempt at a time and carries it through a request, a
 * commit and recording, and then reports how it ended. Start creates an Attempt for a Request
 * message and runs RunAsync on the thread pool. The worker checks the session and desktop, takes a
 * snapshot of the tracks and speaker, shows the indicator, replies Preparing, and waits for a
 * matching Commit before it builds the recorder and replies Recording. Video and audio callbacks
 * write to the recorder only while the attempt is admitting. A 100 ms timer and every external
 * stop call go through Attempt.Stop, where the first reason wins and the worker's finally block
 * reports it.
 */
using Galnevia.Audio;
using Galnevia.Host.Core;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime;

/// <summary>
/// When create is null, DiagnosticMediaRecorder.Create builds the recorder.
/// </summary>
internal sealed class HostDiagnosticCapture(string directory, ISessionLock desktop, IDiagnosticRecordingIndicator indicator, TimeProvider clock, ILogger logger, Func<DiagnosticRecordingOptions, DiagnosticMediaRecorder>? create = null) : IAsyncDisposable {
    /// <summary>
    /// Measured from the attempt's RequestedAt timestamp, this bounds both the wait for Commit and
    /// the start of the recorder.
    /// </summary>
    internal static readonly TimeSpan PrepareTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Holds the state of one attempt, which Start, the worker, the check timer and the media
    /// callbacks all share.
    /// </summary>
    private sealed class Attempt(DiagnosticSession session, DiagnosticStartMessage request, long requestedAt) {
        public DiagnosticSession Session { get; } = session;
        public DiagnosticStartMessage Request { get; } = request;
        public long RequestedAt { get; } = requestedAt;
        /// <summary>
        /// Host time in microseconds, set when the attempt becomes Ready and set again at commit.
        /// ClientOrigin is likewise replaced by the commit message's value.
        /// </summary>
        public long Origin;
        public long ClientOrigin = request.ClientOriginMicros;
        /// <summary>
        /// Start completes this inside the _gate lock, so continuations run asynchronously and the
        /// worker never resumes inside that lock.
        /// </summary>
        public TaskCompletionSource<DiagnosticStartMessage> Commit { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<DiagnosticMediaStopReason> Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DiagnosticTrack[] Tracks = Array.Empty<DiagnosticTrack>();
        public object? Speaker;
        /// <summary>
        /// Set to 1 by Interlocked.Exchange, so overlapping timer ticks skip rather than run Check
        /// at the same time.
        /// </summary>
        public int Checking;
        public volatile bool Ready, Started;
        public volatile DiagnosticMediaRecorder? Recorder;

        /// <summary>
        /// Media is accepted only after the Recording reply has been sent, while Closed is still
        /// open and the recorder is recording.
        /// </summary>
        public bool Admitting => Started && !Closed.Task.IsCompleted && Recorder is { IsRecording: true };

        public bool Matches(SessionId id, Guid pair) => Session.Id == id && Request.PairId == pair;

        /// <summary>
        /// Compares the snapshot with the session's current tracks element by element and the
        /// speaker by reference. Null current tracks count as a mismatch.
        /// </summary>
        public bool MatchesSources() {
            var current = Session.Tracks();
            return current is not null
                && Tracks.AsSpan().SequenceEqual(current)
                && Speaker == Session.Speaker();
        }

        public bool Reply(DiagnosticRecordingState state, DiagnosticStopReason reason = DiagnosticStopReason.NoSources)
            => Session.Send(new DiagnosticStateMessage(Request.PairId, state, ClientOrigin, Origin, reason));

        /// <summary>
        /// Only the first call stores a reason and forwards it. When no recorder exists yet, only
        /// Closed is set, and the worker later stops the recorder with that stored reason.
        /// </summary>
        public void Stop(DiagnosticMediaStopReason reason) {
            if (Closed.TrySetResult(reason)) Recorder?.Stop(reason);
        }
    }

    private string directory = directory;
    private ISessionLock desktop = desktop;
    private IDiagnosticRecordingIndicator indicator = indicator;
    private TimeProvider clock = clock;
    private ILogger logger = logger;
    private Func<DiagnosticRecordingOptions, DiagnosticMediaRecorder>? create = create;
    private readonly Lock _gate = new();
    private volatile Attempt? _current;
    private bool _disposed;
    private Task _worker = Task.CompletedTask;

    /// <summary>
    /// Read under the lock because Start replaces _worker under the same lock.
    /// </summary>
    internal Task Completion { get { lock (_gate) return _worker; } }
    internal bool Recording { get { var current = _current; return current is not null && current.Admitting; } }

    /// <summary>
    /// The duration must be 1 to 30 seconds. A Request opens an attempt only when none is running.
    /// For the current session and pair, a Commit is taken only once, after Ready, with the same
    /// duration and within the timeout. For example, a request for 10 seconds followed by a commit
    /// for 20 stops the attempt with SessionChanged. Any other message for that pair aborts it too.
    /// Messages that fail validation or match nothing get Failed with NewRequest and a host origin
    /// of 0.
    /// </summary>
    public void Start(DiagnosticSession session, DiagnosticStartMessage message) {
        bool valid = session.Active() && message.PairId != Guid.Empty && message.ClientOriginMicros >= 0 &&
            message.DurationSeconds is > 0 and <= 30;
        if (valid) lock (_gate) {
            if (!_disposed && _current is null && message.Phase == DiagnosticStartPhase.Prepare) {
                var fresh = new Attempt(session, message, clock.GetTimestamp());
                _current = fresh; _worker = Task.Run(() => RunAsync(fresh));
                return;
            }
            if (_current is { } existing && existing.Matches(session.Id, message.PairId)) {
                if (message.Phase == DiagnosticStartPhase.Commit && existing.Ready &&
                    existing.Request.DurationSeconds == message.DurationSeconds &&
                    clock.GetElapsedTime(existing.RequestedAt) < PrepareTimeout &&
                    existing.Commit.TrySetResult(message)) return;
                existing.Stop(DiagnosticMediaStopReason.SessionChanged);
                return;
            }
        }
        _ = session.Send(new DiagnosticStateMessage(
            message.PairId, DiagnosticRecordingState.Failed,
            message.ClientOriginMicros, 0, DiagnosticStopReason.NewRequest));
    }

    /// <summary>
    /// A null filter matches any session or pair.
    /// </summary>
    public void Stop(DiagnosticMediaStopReason reason, SessionId? session = null, Guid? pair = null) {
        var current = _current;
        if (current is not null && (session is null || current.Session.Id == session.Value) &&
            (pair is null || current.Request.PairId == pair.Value)) current.Stop(reason);
    }

    public void PhysicalButton() {
        var current = _current;
        // Only a Dedicated session can be stopped by the physical button.
        if (current?.Session is { Mode: SessionMode.Hidden }) current.Stop(DiagnosticMediaStopReason.PhysicalUserStop);
    }

    /// <summary>
    /// Setting _disposed under the lock blocks new attempts. The returned task lets callers wait
    /// for the worker's cleanup.
    /// </summary>
    public ValueTask DisposeAsync() { lock (_gate) { _disposed = true; Stop(DiagnosticMediaStopReason.Shutdown); return new(_worker); } }

    public void Video(SessionId session, DiagnosticTrack track, uint frameId, long captureMicros, bool keyframe, ReadOnlySpan<byte> avc) {
        var current = _current;
        if (current is null || !current.Admitting || current.Session.Id != session) return;
        if (!current.Session.Active()) { current.Stop(DiagnosticMediaStopReason.ViewerEnded); return; }
        // A frame from a track outside the snapshot ends the recording, because the recorder's
        // streams were built from that snapshot.
        if (!current.Tracks.AsSpan().Contains(track)) { current.Stop(DiagnosticMediaStopReason.StreamFailure); return; }
        // Admitting guarantees Recorder is set. Host receive time is written beside the capture
        // time.
        current.Recorder!.TryWriteVideo(track.Id, frameId, captureMicros, HostClock.NowMicros, keyframe, track.Width, track.Height, avc);
    }

    /// <summary>
    /// Returns Guid.Empty unless this speaker's audio is being recorded. SentAudio then requires
    /// the returned pair.
    /// </summary>
    public Guid AudioPair(SessionId session, object speaker) {
        var current = _current;
        return current is not null && current.Admitting && current.Session.Id == session && current.Speaker == speaker ? current.Request.PairId : Guid.Empty;
    }

    public void SentAudio(SessionId session, object speaker, Guid pair, uint sequence, ReadOnlySpan<short> pcm) {
        var current = _current;
        if (current is null || !current.Admitting || !current.Matches(session, pair) || current.Speaker != speaker) return;
        if (!current.Session.Active()) { current.Stop(DiagnosticMediaStopReason.ViewerEnded); return; }
        current.Recorder!.TryWriteSystemAudio(sequence, HostClock.NowMicros, pcm);
    }

    /// <summary>
    /// All three conditions must hold. The recorder also receives this method as CanPersistMedia.
    /// </summary>
    private bool Unlocked() => desktop.HasConsole() && desktop.IsKnownUnlocked() && desktop.GetState() is { IsLocked: false, InputDesktop: InputDesktop.Default };

    private void Check(Attempt attempt) {
        // Before a recorder exists the checks still run. Once a recorder has stopped recording,
        // they are skipped.
        if (attempt.Closed.Task.IsCompleted || attempt.Recorder is { IsRecording: false } || Interlocked.Exchange(ref attempt.Checking, 1) != 0) return;
        try {
            // The order of these tests decides which reason is reported. The prepare timeout
            // applies only before Started.
            if (!attempt.Session.Active() || !Unlocked()) attempt.Stop(DiagnosticMediaStopReason.ViewerEnded);
            else if (!indicator.Available(attempt.Session.Mode)) attempt.Stop(DiagnosticMediaStopReason.SessionChanged);
            else if (!attempt.MatchesSources()) attempt.Stop(DiagnosticMediaStopReason.StreamFailure);
            else if (!attempt.Started && clock.GetElapsedTime(attempt.RequestedAt) >= PrepareTimeout) attempt.Stop(DiagnosticMediaStopReason.SessionChanged);
        } catch { attempt.Stop(DiagnosticMediaStopReason.SessionChanged); } finally { Volatile.Write(ref attempt.Checking, 0); }
    }

    private async Task RunAsync(Attempt attempt) {
        DiagnosticSession session = attempt.Session;
        IDisposable? window = null;
        bool wasReady = false;
        try {
            try {
                // Requires 1 to 16 tracks. Otherwise the attempt ends before Ready, and the final
                // reply is Failed.
                if (!session.Active() || !Unlocked() || !indicator.Available(session.Mode) || session.Tracks() is not { Length: > 0 and <= 16 } tracks) {
                    attempt.Stop(DiagnosticMediaStopReason.ViewerEnded); return;
                }
                attempt.Tracks = tracks; attempt.Speaker = session.Speaker();
                // Starts after the snapshot, so MatchesSources has something to compare. The using
                // disposes it before the finally block runs.
                using var checks = clock.CreateTimer(_ => Check(attempt), null, CheckInterval, CheckInterval);
                if (attempt.Closed.Task.IsCompleted) return;
                window = indicator.Show(session.Mode, attempt.Request.DurationSeconds, () => attempt.Stop(DiagnosticMediaStopReason.PhysicalUserStop),
                    () => attempt.Stop(DiagnosticMediaStopReason.SessionChanged));
                if (window is null || !CanStart(attempt)) return;
                // Start refuses commits until the indicator is shown and the origin is set.
                attempt.Origin = HostClock.NowMicros; attempt.Ready = true;
                if (!attempt.Reply(DiagnosticRecordingState.Ready)) return;
                await Task.WhenAny(attempt.Commit.Task, attempt.Closed.Task).ConfigureAwait(false);
                // CanStart rechecks Closed and the timeout, so if it passes, Commit must have
                // completed and the await below returns at once.
                if (!CanStart(attempt)) return;
                var ready = await attempt.Commit.Task.ConfigureAwait(false);
                // Both origins are reset to commit time, giving host and viewer the same reference
                // point.
                attempt.ClientOrigin = ready.ClientOriginMicros; attempt.Origin = HostClock.NowMicros;
                DiagnosticRecordingOptions options = new() {
                    Directory = directory, PairId = ready.PairId, Side = DiagnosticRecordingSide.Host,
                    Duration = TimeSpan.FromSeconds(ready.DurationSeconds), StartTimestamp = clock.GetTimestamp(), StartedUtc = clock.GetUtcNow(),
                    CanPersistMedia = Unlocked, ClockOriginMicros = attempt.Origin, TimeProvider = clock,
                    Streams = tracks.Select(t => new DiagnosticVideoStream(t.Id, t.Width, t.Height)).ToArray(), SystemAudio = attempt.Speaker is not null,
                };
                var recorder = (create ?? new Func<DiagnosticRecordingOptions, DiagnosticMediaRecorder>(DiagnosticMediaRecorder.Create))(options);
                attempt.Recorder = recorder;
                // If the recorder refused to start and already knows why, that reason is stored.
                // Otherwise the finally block falls back to SessionChanged.
                if (!CanStart(attempt) || !recorder.IsRecording) {
                    if (recorder.Stopped.IsCompletedSuccessfully) attempt.Stop(await recorder.Stopped.ConfigureAwait(false));
                    return;
                }
                // Started is set only after the viewer has been told, so no media is written
                // before the Recording reply.
                if (!attempt.Reply(DiagnosticRecordingState.Recording)) return;
                wasReady = true; attempt.Started = true;
                if (!attempt.Closed.Task.IsCompleted) {
                    // Asks the session for keyframes so the recorder gets one soon after it
                    // starts.
                    session.RequestKeyframes();
                    // Ends when the recorder stops on its own or when any external stop arrives.
                    await Task.WhenAny(recorder.Stopped, attempt.Closed.Task).ConfigureAwait(false);
                    if (recorder.Stopped.IsCompletedSuccessfully) attempt.Stop(await recorder.Stopped.ConfigureAwait(false));
                }
            } catch (Exception) { attempt.Stop(DiagnosticMediaStopReason.SessionChanged); }
        } finally {
            // Makes sure Closed is complete on every path. An earlier reason is kept.
            attempt.Stop(DiagnosticMediaStopReason.SessionChanged);
            DiagnosticMediaStopReason reasonCode = await attempt.Closed.Task.ConfigureAwait(false);
            attempt.Recorder?.Stop(reasonCode);
            // Never Ready means Failed. Duration or SessionChanged means Completed, and any other
            // reason means Stopped. The reason is converted through its byte value, and a failed
            // send does not stop the cleanup.
            try { attempt.Reply(!attempt.Ready ? DiagnosticRecordingState.Failed : reasonCode is DiagnosticMediaStopReason.Duration or DiagnosticMediaStopReason.SessionChanged ? DiagnosticRecordingState.Completed : DiagnosticRecordingState.Stopped, (DiagnosticStopReason)(byte)reasonCode); }
            catch (Exception) { }
            try { window?.Dispose(); }
            catch (Exception) { logger.LogWarning("Closing the recording indicator failed"); }
            if (attempt.Recorder is { } recording) {
                // Waits until the recorder has finished writing before the result is checked.
                var result = await recording.Completion.ConfigureAwait(false);
                if (!result.Succeeded) {
                    logger.LogWarning("Local diagnostic recording failed ({Failure})", result.Failure);
                    // After a Recording reply, a failed local file sends an extra Completed with
                    // NewRequest. This is skipped for a missing keyframe after a viewer end,
                    // shutdown or stream failure, and for Duration or SessionChanged.
                    bool missing = result.Failure == "missing-keyframe" && reasonCode is DiagnosticMediaStopReason.ViewerEnded or DiagnosticMediaStopReason.Shutdown or DiagnosticMediaStopReason.StreamFailure;
                    if (wasReady && !missing && reasonCode is not DiagnosticMediaStopReason.Duration and not DiagnosticMediaStopReason.SessionChanged) try { attempt.Reply(DiagnosticRecordingState.Completed, DiagnosticStopReason.NewRequest); } catch { }
                }
            }
            // Cleared last, so a new Request is accepted only after cleanup has finished.
            lock (_gate) _current = null;
        }
    }

    /// <summary>
    /// Closed is tested first and again last, so a stop that lands while the slower checks run
    /// still blocks the start.
    /// </summary>
    private bool CanStart(Attempt attempt) => !attempt.Closed.Task.IsCompleted && clock.GetElapsedTime(attempt.RequestedAt) < PrepareTimeout &&
        attempt.Session.Active() && Unlocked() && indicator.Available(attempt.Session.Mode) && attempt.MatchesSources() && !attempt.Closed.Task.IsCompleted;
}
