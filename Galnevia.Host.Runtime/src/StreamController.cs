/*
 * Runs one Pipeline per monitor in the layout. Each Pipeline has its own thread that captures a
 * picture, encodes it to H.264 and hands the chunks to the video sink, while the controller
 * starts, pauses, resumes, stops and switches the whole set. The set lives in _pipelines, which is
 * replaced whole under _gate and read as a snapshot everywhere else; every pipeline also reads the
 * shared link judge fed by ReportLink. A background patrol thread, started only after every
 * pipeline reports Started and stopped before the pipelines are taken, samples each stream for
 * stalls and reports them to the log, the stall record and the client. In a Game session with two
 * or more software-encoded streams, the streams report their periods to ObserveSoftwareWorkers,
 * which may start a WorkerReconfiguration; every participant then meets at its barrier, reopens
 * its OpenH264 encoder with the new worker count and meets again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Frames;
using Galnevia.Media;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Video;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VideoFrame = Galnevia.Media.VideoFrame;

namespace Galnevia.Host.Runtime;

/// <summary>
/// The host's streams: one per monitor, against the physical monitors or one desktop the program
/// creates itself.
/// </summary>
public sealed partial class StreamController : IStreamController, IAsyncDisposable
{
    /// <summary>How many stalls are kept and told, the newest of them.</summary>
    private const int MostStalls = 64;

    /// <summary>
    /// How many chunks go out between two short pauses while a frame is sent, when the pacing does not
    /// work out a number of its own.
    /// </summary>
    private const int ChunksPerBurst = 64;

    /// <summary>How many intervals a game stream may fall behind its schedule before the schedule starts again.</summary>
    private const int MaxCatchUpFrames = 4;

    /// <summary>Bits per pixel the rate control buffer holds for a new picture.</summary>
    private const double BitsPerPixelOfANewPicture = 1.4;

    /// <summary>The rate control buffer, in seconds of the ceiling.</summary>
    private const double LongestBufferSeconds = 0.3;

    /// <summary>The largest rate control buffer, in kilobits.</summary>
    private const int LargestBufferKbits = 3200;

    /// <summary>The rate control buffer of a steady stream, in pictures.</summary>
    private const int SteadyBufferPictures = 3;

    /// <summary>The rate control buffer of the low-latency quality strategy, in seconds of the ceiling.</summary>
    private const double LowBufferSeconds = 0.15;

    /// <summary>
    /// The frame source factory used by each pipeline's Run to create its capture; the sink that
    /// carries every chunk and alive message; and the event sink through which the client hears of
    /// stalls, failures, resizes and pointer shapes.
    /// </summary>
    private readonly IFrameSourceFactory _sources;
    private readonly IVideoChunkSink _sink;
    private readonly ISessionEventSink _events;
    /// <summary>
    /// Optional; every call to it goes through SetAwake or TellEncoders, which catch and log what
    /// it throws, so a failing awake request never stops a stream from starting or stopping.
    /// </summary>
    private readonly ISystemAwakeRequest? _awake;
    private readonly StreamControllerOptions _options;
    private readonly ILogger<StreamController> _logger;

    /// <summary>
    /// Guards replacing _pipelines, the stall bookkeeping, the patrol signal, the failed switch
    /// boundary, the last pointer shape and the statistics epoch; readers that only need a snapshot
    /// of _pipelines read the volatile field without it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Fed by NoteInput and by Look's Tick under _gate, and closed by StopPatrol, whose final
    /// changes are told like any other change.
    /// </summary>
    private readonly Galnevia.Host.Runtime.StallWatch _watch = new();
    private readonly IStallScene? _scene;
    private readonly ILogger _stallLog;
    /// <summary>
    /// When each stream began standing: set on a Began change, back-dated by its seconds, and
    /// removed on Ended, so that the record covers the whole spell.
    /// </summary>
    private readonly Dictionary<byte, DateTimeOffset> _standingSince = [];
    /// <summary>
    /// Stream ids the client said are standing since the last look; a HashSet, so repeated reports
    /// of one stream collapse into one entry before Look drains it.
    /// </summary>
    private readonly HashSet<byte> _clientStalls = [];
    /// <summary>
    /// The stop signal of the patrol thread now running, null while none runs; each thread keeps
    /// its own instance, so setting an old one cannot stop a newer thread.
    /// </summary>
    private ManualResetEventSlim? _patrolStop;
    /// <summary>
    /// Watch-clock milliseconds of the last warning about a client-reported stall, which Look uses
    /// to write such warnings at most once every five seconds.
    /// </summary>
    private long _clientStallSaidAt;
    /// <summary>
    /// Always replaced by a new array and never changed in place, so a caller that copies the
    /// reference to a local can iterate it safely while a start, stop or switch publishes another
    /// set.
    /// </summary>
    private volatile Pipeline[] _pipelines = [];

    /// <summary>Called before the paused physical source of a source switch is stopped.</summary>
    internal Action? BeforeSourceSwitch { get; set; }
    /// <summary>
    /// Ended stalls as Tell records them, added only while fewer than MostStalls are held; cleared
    /// when a patrol starts, and copied out under _gate by Stalls.
    /// </summary>
    private List<StallReport> _stalls = [];
    /// <summary>
    /// The epoch given to every pipeline built here; SaveStoppedStatistics keeps a set's statistics
    /// only while that set's epoch matches _lastStatisticsEpoch.
    /// </summary>
    private long _statisticsEpoch;
    /// <summary>
    /// The statistics of the last set that was taken or stopped, published with Volatile so
    /// LastStatistics can be read without the lock.
    /// </summary>
    private IReadOnlyList<StreamStatistics> _lastStatistics = [];
    private long _lastStatisticsEpoch;
    /// <summary>
    /// The frame number and epoch of a replacement that could not start, so that a later
    /// SwitchSourceAsync for the same session and stream can retry while no pipelines run;
    /// TakePipelines and a successful switch clear it.
    /// </summary>
    private SourceBoundary? _failedSwitch;
    /// <summary>
    /// 0 or 1; SwitchSourceAsync takes it with CompareExchange and releases it in finally, so only
    /// one source switch runs at a time.
    /// </summary>
    private int _switching;
    public bool CanSwitchSource => true;
    /// <summary>
    /// Judges the link from client reports; its view decides parity, recovery protection, the lossy
    /// encoder mode and the software worker trial for every pipeline.
    /// </summary>
    private readonly LinkJudge _judge;
    /// <summary>
    /// The last shape told to the client; ReportPointerShape compares against it, and a source
    /// switch clears it so the new source's first shape is always told.
    /// </summary>
    private PointerShapeMessage? _lastShape;
    /// <summary>
    /// The lossy state ReportLink last logged, so that only a change between lossy and clean
    /// produces a log line.
    /// </summary>
    private bool _lastLossy;

    /// <summary>
    /// Called by StartAsync after the new pipelines are built and before they start, so that no
    /// trial state from an earlier session carries over.
    /// </summary>
    private void ResetSoftwareWorkers(StreamStartRequest request)
    {
        lock (_workerGate)
        {
            // A change still running is cancelled without retry, and the cancelled change's later
            // completion is ignored by FinishedSoftwareWorkers because _workerReconfiguration no
            // longer refers to it.
            _workerReconfiguration?.Cancel("the session ended", retry: false);
            _workerReconfiguration = null;
            _workerPeriods.Clear();
            _workerControl = new(_options.OpenH264Workers);
            // The trial applies only to a Game session with two or more monitors, a quality
            // strategy, a client that cuts at NAL units and four slices. When the worker model is
            // off, a fixed setting of 3 or 4 becomes the target at once; otherwise the target
            // starts at 0 and is learned from the pipelines in ObserveSoftwareWorkers.
            _workerSessionEligible = request.Profile == SessionProfile.Game &&
                request.Layout.Count >= 2 && request.Quality is not null &&
                (request.Features & ClientFeatures.SliceLoss) != 0 &&
                _options.Slices == 4;
            // Without the worker model, a fixed three- or four-worker setting is taken as the session's
            // configured count.
            _softwareThreadTarget = _workerSessionEligible &&
                !_options.OpenH264Workers.Enabled &&
                _options.OpenH264Workers.FixedWorkers is 3 or 4
                    ? _options.OpenH264Workers.FixedWorkers : 0;
            _protectSoftwareSpatialStep = false;
            _forceSoftwareRollback = false;
            _softwareWorkerDisabledReason = null;
            // The judgement clock restarts here, so only periods reported after this moment can
            // take part in the first judgement.
            _workerJudgedAt = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// True only for a corrective keyframe on a fresh link. For example, with LossyAbove 0.02, a
    /// loss of 0.03 qualifies, and so does a loss of 0 with a queue of 60 ms against the default
    /// mark of 50 ms; a mark of 0 or less is raised to 1 ms.
    /// </summary>
    internal static bool ProtectRecovery(
        bool correctiveKeyframe,
        LinkView link,
        LinkJudgeOptions options,
        int queueTroubleMs = 50)
    {
        // A stale link view never protects, however bad its last numbers were.
        if (!correctiveKeyframe || !link.Fresh)
            return false;
        // Recovery protection is for a congested or degraded link: loss above the lossy mark, damage, or
        // a socket queue past its trouble mark.
        return (link.Loss > 0d && link.Loss >= options.LossyAbove) ||
            link.Damaged > 0 ||
            (link.QueueMs > 0 && link.QueueMs >= Math.Max(1, queueTroubleMs));
    }

    /// <summary>
    /// The parity share a frame is sent with. For example, with a link share of 0.1 and a
    /// MostParityShare of 0.3, a protected recovery frame gets max(0.1, min(0.5, 0.3)) = 0.3 while
    /// any other frame keeps 0.1.
    /// </summary>
    internal static double ParityForFrame(bool acceptsParity, bool protectedRecovery, LinkView link,
        LinkJudgeOptions options)
    {
        // A client that does not accept parity, or a ceiling of zero or less, gives no parity at
        // all, whatever the link view asks for.
        if (!acceptsParity || options.MostParityShare <= 0d)
            return 0d;
        return protectedRecovery
            ? Math.Max(link.ParityShare, Math.Min(0.5, options.MostParityShare))
            : link.ParityShare;
    }

    // software-only trial state follows
    private readonly object _workerGate = new();
    /// <summary>
    /// Used for the trial's CPU sample unless StreamControllerOptions.CpuSample supplies its own
    /// reader.
    /// </summary>
    private readonly HostCpuSampler _cpuSampler = new();
    /// <summary>
    /// The latest period of each participating stream and the timestamp it arrived at; a judgement
    /// needs one newer than _workerJudgedAt from every participant.
    /// </summary>
    private readonly Dictionary<byte, (OpenH264WorkerPeriod Period, long ReceivedAt)> _workerPeriods = [];
    private OpenH264WorkerControl? _workerControl;
    /// <summary>
    /// The change now running; non-null blocks new judgements, and its End clears it through
    /// FinishedSoftwareWorkers.
    /// </summary>
    private WorkerReconfiguration? _workerReconfiguration;
    private bool _workerSessionEligible;
    private bool _protectSoftwareSpatialStep;
    /// <summary>
    /// The worker count the session counts as configured; 0 means not yet known. The barrier action
    /// of a change writes the target at its second meeting and the former count at its fourth.
    /// </summary>
    private int _softwareThreadTarget;
    /// <summary>
    /// The Stopwatch timestamp of the last judgement or finished change; periods at or before it
    /// are not judged again.
    /// </summary>
    private long _workerJudgedAt;
    private HostCpuSample _lastCpuSample;
    /// <summary>
    /// Set when a four-worker pool must be taken back to three; the next judgement then targets 3
    /// without asking the worker control.
    /// </summary>
    private bool _forceSoftwareRollback;
    /// <summary>
    /// Once set, ObserveSoftwareWorkers ignores every period until ResetSoftwareWorkers clears it
    /// for a new session.
    /// </summary>
    private string? _softwareWorkerDisabledReason;
    /// <summary>Snapshot of the software worker trial shared by both Game pipelines; only this per-session state is
    /// guarded by the worker lock, while reporters use ordinary refresh intervals to observe it.</summary>
    public OpenH264WorkerStatistics OpenH264Workers
    {
        get
        {
            // Reads the participants under the worker lock, so the count and the trial flags come
            // from the same moment.
            lock (_workerGate)
            {
                int[] participant = _pipelines.Where(static p => p.IsSoftwareWorkerParticipant)
                    .Select(static p => p.ConfiguredSoftwareWorkers).Distinct().ToArray();
                // A configured count is reported only when every participant agrees on one value;
                // no participants or mixed counts report 0.
                int configured = participant.Length == 1 ? participant[0] : 0;
                return new(configured, _workerControl?.Trying ?? false, _workerReconfiguration is not null,
                    _softwareWorkerDisabledReason ?? _workerControl?.LastReason ?? "", _lastCpuSample);
            }
        }
    }

    /// <summary>
    /// Called by each participant's Loop at the end of every automatic period, on that pipeline's
    /// thread. Only when every participant has reported a fresh period does it sample the CPU, ask
    /// the worker control for a target and, if there is one, publish a WorkerReconfiguration and
    /// wake the participants.
    /// </summary>
    private void ObserveSoftwareWorkers(Pipeline reporter, OpenH264WorkerPeriod period, long now)
    {
        // Checked outside the lock: a session that is not eligible, or has the worker model off,
        // never records periods.
        if (!_workerSessionEligible || !_options.OpenH264Workers.Enabled)
            return;
        Pipeline[] participants;
        double seconds;
        OpenH264WorkerPeriod[] periods;
        HostCpuSample sample;
        LinkView link;
        bool wasTrying;
        string oldReason;
        int? target;
        lock (_workerGate)
        {
            // A session disabled after a failed return to three workers ignores everything from
            // here on.
            if (_softwareWorkerDisabledReason is not null)
                return;
            // The period is stored even while a change runs, though the judgement below waits
            // until no change is pending.
            _workerPeriods[reporter.StreamId] = (period, now);
            if (_workerReconfiguration is not null)
                return;
            participants = _pipelines.Where(static p => p.IsSoftwareWorkerParticipant).ToArray();
            // A paused or reopening participant would not meet at the barrier, so no judgement is
            // made and the spatial step loses its protection.
            if (participants.Length == 0 || participants.Any(static p => p.IsPaused || p.IsOpeningEncoder))
            {
                _protectSoftwareSpatialStep = false;
                return;
            }
            // Learning the target from the encoders that are already open. For example, two
            // participants that both report 4 while the default is 3 set the target to 4 and force
            // a rollback to 3; two that report 3 just set 3; one participant or mixed counts leave
            // it unknown.
            if (_softwareThreadTarget == 0)
            {
                // An inherited four-worker pool is taken back to the automatic three-worker budget once;
                // an inherited three-worker pool is taken as it is.
                int[] inherited = [.. participants.Select(static p => p.ConfiguredSoftwareWorkers).Distinct()];
                if (participants.Length >= 2 && inherited.Length == 1 && inherited[0] == 4 &&
                    Media.FfmpegH264Encoder.DefaultSoftwareThreads == 3)
                {
                    _softwareThreadTarget = 4;
                    _forceSoftwareRollback = true;
                    _workerControl.Applied(4, false,
                        "an unqualified four-worker pool was inherited; restoring the automatic three-worker budget");
                }
                else if (participants.Length >= 2 && inherited.Length == 1 && inherited[0] == 3)
                {
                    _softwareThreadTarget = 3;
                }
                else
                {
                    _protectSoftwareSpatialStep = false;
                    return;
                }
            }
            // Waits until every participant has a period newer than the last judgement and no
            // older than twice the automatic period (at least 2 s): with an AutoPeriod of 2 s, a
            // period received more than 4 s ago holds the judgement back.
            if (participants.Any(p => !_workerPeriods.TryGetValue(p.StreamId, out var period) ||
                period.ReceivedAt <= _workerJudgedAt ||
                Stopwatch.GetElapsedTime(period.ReceivedAt, now).TotalSeconds >
                    2 * Math.Max(1, _options.AutoPeriod.TotalSeconds)))
            {
                return;
            }
            // The judged interval runs from the last judgement to now; the clock moves forward
            // here, so these periods are used only once.
            var interval = Stopwatch.GetElapsedTime(_workerJudgedAt, now);
            seconds = interval.TotalSeconds;
            _workerJudgedAt = now;
            periods = [.. participants.Select(p => _workerPeriods[p.StreamId].Period)];
            try
            {
                // A CPU sampler that throws yields an empty sample instead of ending the pipeline
                // thread; Validated then makes the sample usable either way.
                sample = (_options.CpuSample ?? _cpuSampler.Read)();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                _logger.LogDebug(error, "Session {SessionId}: the CPU sample for the software worker trial is unavailable",
                    reporter.SessionId);
                sample = default;
            }
            sample = sample.Validated();
            _lastCpuSample = sample;
            link = _judge.View;
            // True only on a fresh link view with video samples, loss below the lossy mark, a
            // queue under 25 ms, no damage and no parity share; it is the last argument handed to
            // control.Next.
            bool damaged = link.Fresh && link.HasVideoSamples && link.Loss < _options.Link.LossyAbove &&
                link.QueueMs < 25 && link.Damaged == 0 && link.ParityShare == 0d;
            var control = _workerControl!;
            wasTrying = control.Trying;
            oldReason = control.LastReason;
            // A pending rollback targets 3 without consulting the control; otherwise the control
            // returns null to keep the current count or the count to change to.
            target = _forceSoftwareRollback
                ? 3 : control.Next(seconds, periods, sample, damaged);
            // The ladder reads this to defer shrinking the picture while the control protects the
            // spatial step, and never during a forced rollback.
            _protectSoftwareSpatialStep = !_forceSoftwareRollback && control.ProtectSpatialStep;
            _logger.LogDebug("Session {SessionId}: shared OpenH264 configured workers {Workers}, trial {Trial}, CPU known {Known}, system {System:P0}, process {Process:P0}, outside Galnevia {External:F2} logical processors, idle {Idle:F2}; fresh {Fresh}, compositor presentation proxy {Presentations}, encoder-call wall time {Encode}",
                reporter.SessionId, _softwareThreadTarget, control.Trying, sample.Available,
                sample.SystemBusyShare, sample.ProcessBusyShare, sample.ExternalBusyProcessors, sample.IdleProcessors,
                string.Join(",", periods.Select(static p => $"{p.StreamId}:{p.FreshRate:F1}")),
                string.Join(",", periods.Select(static p => $"{p.StreamId}:{p.PresentationRate:F1}")),
                string.Join(",", periods.Select(static p => $"{p.StreamId}:{p.EncodeSeconds / Math.Max(0.001, p.Seconds):P0}")));
            // Logs only the moment a four-worker trial ends without a change, and a new reason to
            // keep three workers, so that unchanged judgements do not repeat a line every period.
            if (wasTrying && !control.Trying && target is null)
            {
                _logger.LogInformation("Session {SessionId}: retaining four configured shared OpenH264 workers: {Reason}; CPU system {System:P0}, process {Process:P0}, outside Galnevia {External:F2} logical processors, idle {Idle:F2}; {Measurements}",
                    reporter.SessionId, control.LastReason, sample.SystemBusyShare, sample.ProcessBusyShare,
                    sample.ExternalBusyProcessors, sample.IdleProcessors, SoftwareWorkerMeasurements(periods));
            }
            else if (_softwareThreadTarget == 3 && target is null && oldReason != control.LastReason &&
                control.LastReason.Length > 0)
            {
                _logger.LogInformation("Session {SessionId}: keeping three configured shared OpenH264 workers: {Reason}; CPU known {Known}, outside Galnevia {External:F2} logical processors, idle {Idle:F2}",
                    reporter.SessionId, control.LastReason, sample.Available,
                    sample.ExternalBusyProcessors, sample.IdleProcessors);
            }
            if (target is null)
                return;
            // The process-wide software encoder pool is reserved for this many encoders; while
            // another encoder holds it, the change is deferred, the control is told the current
            // count was not applied, and the next judgement tries again.
            if (!Media.FfmpegH264Encoder.TryReserveSoftwareEncoderReconfiguration(participants.Length,
                out var claimed))
            {
                control.Applied(_softwareThreadTarget, false);
                _protectSoftwareSpatialStep = false;
                _logger.LogInformation("Session {SessionId}: shared OpenH264 worker change deferred because another encoder owns the pool",
                    reporter.SessionId);
                return;
            }
            // Published under the worker lock, so BeginEncoderOpen and CancelSoftwareWorkerChange
            // see either no change or this complete one.
            var change = new WorkerReconfiguration(this, participants, _softwareThreadTarget, target.Value, claimed);
            _workerReconfiguration = change;
            _logger.LogInformation("Session {SessionId}: changing the shared OpenH264 pool from {Before} to {Workers} configured workers: {Reason}; CPU known {Known}, system {System:P0}, process {Process:P0}, outside Galnevia {External:F2} logical processors, idle {Idle:F2}; {Measurements}",
                reporter.SessionId, _softwareThreadTarget, target.Value, control.LastReason,
                sample.Available, sample.SystemBusyShare, sample.ProcessBusyShare,
                sample.ExternalBusyProcessors, sample.IdleProcessors, SoftwareWorkerMeasurements(periods));
        }
        // Woken outside the lock; each participant then finds the change at the top of its Loop
        // and joins it through ReconfigureSoftwareWorkers.
        foreach (var participant in participants)
            participant.WakeForSoftwareWorkers();
    }

    /// <summary>
    /// One clause per stream for the log: fresh frames a second, milliseconds per encoder call and
    /// the compositor's presentation rate.
    /// </summary>
    private static string SoftwareWorkerMeasurements(IEnumerable<OpenH264WorkerPeriod> observations) =>
        string.Join("; ", observations.Select(static p => $"stream {p.StreamId}: fresh {p.FreshRate:F1} fps, " +
            $"encoder call {p.EncodeMilliseconds:F2} ms, compositor proxy {p.PresentationRate:F1} fps"));

    /// <summary>
    /// Reached once per change, from WorkerReconfiguration.End on whichever thread finishes or
    /// cancels it last; it reads the count actually open in the pipelines instead of trusting the
    /// target.
    /// </summary>
    private void FinishedSoftwareWorkers(WorkerReconfiguration change, bool succeeded)
    {
        lock (_workerGate)
        {
            // A change that is no longer the current one, such as one cancelled by
            // ResetSoftwareWorkers, changes nothing here.
            if (!ReferenceEquals(_workerReconfiguration, change))
                return;
            _workerReconfiguration = null;
            // Periods measured across the change describe the old encoders, so they are dropped
            // and the judgement clock restarts.
            _workerPeriods.Clear();
            _workerJudgedAt = Stopwatch.GetTimestamp();
            int[] participant = _pipelines.Where(static p => p.IsSoftwareWorkerParticipant)
                .Select(static p => p.ConfiguredSoftwareWorkers).Distinct().ToArray();
            int after = participant.Length == 1 ? participant[0] : 0;
            if (after != 0)
                _softwareThreadTarget = after;
            // A failed change that left four workers open forces the next judgement to return to
            // three.
            _forceSoftwareRollback = !succeeded && after == 4;
            // A return to three that failed, left four open, and was not a cancellation that may
            // retry, stops the trial for the session: keeping the working four-worker pool takes
            // priority over further reopenings.
            if (!succeeded && change.Target == 3 && after == 4 && !change.RetryAfterCancellation)
            {
                _softwareWorkerDisabledReason =
                    "restoring three shared workers failed; retained the working pool and disabled further worker reopens for this session";
                _forceSoftwareRollback = false;
                _logger.LogWarning("Session {SessionId}: {Reason}", change.SessionId, _softwareWorkerDisabledReason);
            }
            // The control counts a change as applied only when it succeeded and the count now open
            // equals the target; an unknown count is reported as 3.
            _workerControl?.Applied(after == 0 ? 3 : after,
                succeeded && after == change.Target);
            _protectSoftwareSpatialStep = false;
            _logger.LogInformation("Session {SessionId}: shared OpenH264 reconfiguration finished in {OutageMs:F1} ms, configured workers {Workers}, success {Succeeded}; {Reason}",
                change.SessionId, Stopwatch.GetElapsedTime(change.StartedAt).TotalMilliseconds,
                _softwareThreadTarget, succeeded, change.FailureReason);
        }
    }

    /// <param name="stallLog">Where the notes about the watch of the streams go: a category of its own,
    /// distinct from the one the controller writes to.</param>
    /// <param name="scene">What the watch of the streams describes each time it changes its mind, so
    /// that someone who did not stay can find out what the PC looked like then.</param>
    public StreamController(IFrameSourceFactory sources, IVideoChunkSink sink, ISessionEventSink events,
        StreamControllerOptions? options = null, ISystemAwakeRequest? awake = null,
        ILogger<StreamController>? logger = null, ILogger? stallLog = null, IStallScene? scene = null)
    {
        // The three sinks and the factory are required; options, logger and stall log fall back to
        // defaults, and stall notes go to the controller's own logger when no separate category is
        // given.
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _options = options ?? new();
        _awake = awake;
        _logger = logger ?? NullLogger<StreamController>.Instance;
        _stallLog = stallLog ?? _logger;
        _scene = scene;
        // The link judge takes the link options from the same options object the pipelines read,
        // so its lossy mark and the worker trial's lossy mark agree.
        _judge = new(_options.Link);
    }

    /// <summary>Diagnostic collection attached to the host projection; null in tests and builds that do not
    /// expose the owner-only capture.</summary>
    internal HostDiagnosticCapture? DiagnosticCapture { get; set; }

    /// <summary>
    /// All or nothing: if any pipeline cannot give a track for the session (paused, stopping,
    /// another session, or a source without diagnostics), the whole result is null.
    /// </summary>
    internal DiagnosticTrack[]? DiagnosticTracks(SessionId session)
    {
        var pipelines = _pipelines;
        var tracks = new DiagnosticTrack[pipelines.Length];
        for (int i = 0; i < pipelines.Length; i++)
        {
            if (pipelines[i].DiagnosticTrackFor(session) is not { } track)
                return null;
            tracks[i] = track;
        }
        return tracks;
    }

    /// <summary>
    /// Each pipeline of the session turns its next encoded frame into a keyframe, so a diagnostic
    /// clip starts from a clean picture.
    /// </summary>
    internal void RequestDiagnosticKeyframes(SessionId session)
    {
        foreach (var pipeline in _pipelines)
            pipeline.RequestDiagnosticKeyframe(session);
    }

    /// <summary>What the host permits, put in front of the client.</summary>
    public HostFeatures Features { get; private set; }

    /// <summary>
    /// True from the moment StartAsync publishes the first pipeline, which is before every stream
    /// has actually started.
    /// </summary>
    public bool IsRunning => _pipelines.Length > 0;

    /// <summary>What is seen of the line, most recently.</summary>
    public LinkView Link => _judge.View;

    /// <summary>
    /// Stops any earlier streams first, then builds one pipeline per monitor, starts them, waits
    /// until every one has opened its source and encoder, and only then starts the stall patrol.
    /// </summary>
    public async ValueTask<StepResult<IReadOnlyList<StartedMonitor>>> StartAsync(
        StreamStartRequest request, CancellationToken cancellationToken)
    {
        await StopAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        Features = HostFeatures.Repair | HostFeatures.LinkReports | HostFeatures.LocalPointer;
        _judge.Reset();
        _pipelines = [];
        _stalls = [];
        // A request for 0 takes the default, and the result is held between 1 and MaxFps (at least
        // 1): with DefaultFps 60 and MaxFps 144, a request of 0 gives 60 and a request of 240
        // gives 144.
        int fps = Math.Clamp(request.Fps == 0 ? _options.DefaultFps : request.Fps, 1,
            Math.Max(1, _options.MaxFps));
        // The bitrate is held between 100 and 1,000,000 kbit/s before it is narrowed to int, so
        // the cast can never overflow.
        int bitrate = (int)Math.Clamp(request.BitrateKbps, 100u, 1000000u);
        // Every set of pipelines gets an epoch of its own.
        _statisticsEpoch++;
        foreach (var monitor in request.Layout.Monitors)
        {
            // The displays at hand now, so that a monitor that has just disappeared is shut down instead
            // of being created again.
            var display = request.Displays?.FirstOrDefault(d => d.MonitorId == monitor.Id) ??
                new(monitor.Id, 0, 0, string.Empty, Physical: true);
            // Appending builds a new array each time, so _pipelines keeps the layout's order and
            // the first monitor stays at index 0.
            _pipelines = _pipelines.Append(new(this, request.SessionId, request.Profile, fps, bitrate, request.Quality,
                request.Resizable, request.Features, request.Scalable, monitor, display, request.Fps, _statisticsEpoch)).ToArray();
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The worker trial is reset only after the pipelines exist, but before any of them runs,
        // so their first periods belong to the new session.
        ResetSoftwareWorkers(request);
        if (_pipelines[0].SoftwareCapped)
            _logger.LogInformation("The encoder works on the processor; the first monitor is sent at {After} frames a second instead of the {Before} frames a second asked for", _options.SoftwareMaxFps, request.Fps);
        // The system is kept awake before the threads start, since their capture begins as soon as
        // they run.
        SetAwake(true);
        foreach (var pipeline in _pipelines)
            pipeline.Start();
        // Told right after Start, while encoders may not be open yet; empty names are filtered
        // out, and every reopening tells the awake request again.
        TellEncoders(_pipelines);
        try
        {
            // Resolves only when every pipeline has started; a pipeline that failed to start makes
            // this throw its error, and only cancellation is handled below.
            var started = await AllStartedAsync(_pipelines, cancellationToken);
            // A stream must not survive the cancellation of its own start.
            cancellationToken.ThrowIfCancellationRequested();
            StartPatrol();
            return StepResult.From<IReadOnlyList<StartedMonitor>>(started);
        }
        catch (OperationCanceledException)
        {
            // The same ordered stop a client stop performs, with the cancellation kept as the reason.
            StepResult teardown = await StopAsync(CancellationToken.None);
            return teardown.Succeeded
                ? StepResult<IReadOnlyList<StartedMonitor>>.Timeout("the stream start was aborted")
                : StepResult<IReadOnlyList<StartedMonitor>>.Failure(teardown.Error ?? "the stream start was aborted");
        }
    }

    /// <summary>
    /// Stops the diagnostic capture, pauses every pipeline and waits until each has reached its
    /// pause or exited.
    /// </summary>
    public async ValueTask<StepResult> PauseAsync(CancellationToken cancellationToken)
    {
        // A pause ends the diagnostic capture of the streams.
        DiagnosticCapture?.Stop(DiagnosticMediaStopReason.CaptureStopped);
        var pipelines = _pipelines;
        try
        {
            // Each pipeline's PauseAsync completes on its own thread's pause or exit; the token
            // bounds only this wait, and the pipelines stay paused even when it runs out.
            await Task.WhenAll(pipelines.Select(p => p.PauseAsync())).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return StepResult.Timeout("the streams did not pause in time");
        }
        // The awake request is released only after every stream has paused.
        SetAwake(false);
        return StepResult.Success;
    }

    /// <summary>
    /// Synchronous: it only clears each pause flag and wakes the threads, which pick up timing,
    /// counters and the encoder state again on their next turn.
    /// </summary>
    public ValueTask<StepResult> ResumeAsync(CancellationToken cancellationToken)
    {
        var pipelines = _pipelines;
        if (pipelines.Length == 0)
            return ValueTask.FromResult(StepResult.Failure("no streams to resume"));
        // One exited stream refuses the whole resume, so the session never runs with part of its
        // monitors.
        var dead = pipelines.FirstOrDefault(p => p.HasExited);
        if (dead is not null)
            return ValueTask.FromResult(StepResult.Failure($"stream {dead.StreamId} has ended"));
        foreach (var pipeline in pipelines)
            pipeline.Resume();
        SetAwake(true);
        return ValueTask.FromResult(StepResult.Success);
    }

    /// <summary>
    /// Same order as DisposeAsync, with a timeout on the wait for the threads.
    /// </summary>
    public async ValueTask<StepResult> StopAsync(CancellationToken cancellationToken)
    {
        // The owner stops the diagnostic capture before the streams go.
        DiagnosticCapture?.Stop(DiagnosticMediaStopReason.OwnerStopped);
        // The patrol stops before the pipelines are taken, so its final changes are still told
        // with their capture conditions.
        StopPatrol();
        // From here on the controller holds no pipelines, even if the wait below runs out.
        var pipelines = TakePipelines();
        SetAwake(false);
        try
        {
            await StopPipelinesAsync(pipelines, cancellationToken).ConfigureAwait(false);
            return StepResult.Success;
        }
        catch (OperationCanceledException)
        {
            return StepResult.Timeout("the streams did not stop in time");
        }
    }

    /// <summary>
    /// A keyframe asked for without a cause counts as a recovery request.
    /// </summary>
    public void RequestKeyframe(byte streamId)
    {
        foreach (var pipeline in _pipelines.Where(p => p.StreamId == streamId))
            pipeline.RequestKeyframe(KeyframeCause.Unknown);
    }

    public void RequestKeyframe(byte streamId, KeyframeCause cause)
    {
        foreach (var pipeline in _pipelines.Where(p => p.StreamId == streamId))
            pipeline.RequestKeyframe(cause);
    }

    /// <summary>
    /// Every repair reaches the pipeline's counters; whether it also asks for a keyframe depends on
    /// its flags and the pipeline's refresh state.
    /// </summary>
    public void RequestRepair(byte streamId, RepairFlags flags, uint frameId)
    {
        foreach (var pipeline in _pipelines.Where(p => p.StreamId == streamId))
            pipeline.RequestRepair(flags);
    }

    /// <summary>
    /// Passed on to the stall watch with the watch clock, so input and stall samples share one time
    /// base.
    /// </summary>
    public void NoteInput(SessionMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        _watch.NoteInput(WatchClock, message);
    }

    /// <summary>
    /// Only collected here; the next Look reports the streams together with the PC's condition.
    /// </summary>
    public void NoteClientStall(byte streamId)
    {
        lock (_gate)
            _clientStalls.Add(streamId);
    }

    /// <summary>
    /// A copy is returned, so callers never see the list Tell is adding to.
    /// </summary>
    public IReadOnlyList<StallReport> Stalls { get { lock (_gate) return [.. _stalls]; } }

    /// <summary>The clock of the watch of the streams, in milliseconds; every report is taken from it, so
    /// that a stream giving more than one report is seen to stand throughout.</summary>
    private static long WatchClock => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

    /// <summary>
    /// Clears the stall state of the previous patrol and starts a new background thread, which does
    /// not keep the process alive.
    /// </summary>
    private void StartPatrol()
    {
        lock (_gate)
        {
            _stalls = [];
            _standingSince.Clear();
            _clientStalls.Clear();
            // The event is captured by this thread's closure, so a later StartPatrol cannot
            // redirect an older thread to a new event.
            var stop = _patrolStop = new ManualResetEventSlim();
            var thread = new Thread(() => Patrol(stop)) { IsBackground = true, Name = "Galnevia stall watch" };
            thread.Start();
        }
    }

    /// <summary>
    /// Signals the thread without joining it; Look checks the signal under _gate before each Tick,
    /// and Tell sends no client message once it is set.
    /// </summary>
    private void StopPatrol()
    {
        lock (_gate)
        {
            // A second stop, or a stop without a patrol, returns at once and does not close the
            // watch again.
            if (_patrolStop is null)
                return;
            _patrolStop.Set();
            _patrolStop = null;
        }
        try
        {
            // Runs outside _gate; the changes Close returns, such as the end of a stall still
            // standing, are told with no stop signal, so the client message goes out too.
            foreach (var change in _watch.Close(WatchClock))
                Tell(change, _pipelines);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _stallLog.LogWarning(error, "The last word of the watch of the streams failed");
        }
    }

    /// <summary>
    /// Runs one look every StallCheckInterval until the event is set; a look that throws is logged,
    /// and only an out-of-memory error ends the thread.
    /// </summary>
    private void Patrol(ManualResetEventSlim stop)
    {
        // Wait returns true once the event is set, which ends the loop without one more look.
        while (!stop.Wait(_options.StallCheckInterval))
        {
            try
            {
                Look(stop);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                _stallLog.LogWarning(error, "The look at the streams failed");
            }
        }
    }

    /// <summary>One look at every stream: how many pictures each has made, and whether it is frozen,
    /// together with what the client said about its streams since the last look.</summary>
    private void Look(ManualResetEventSlim stop)
    {
        // One snapshot of the pipelines serves the whole look, so the samples and the messages
        // refer to the same streams.
        var pipelines = _pipelines;
        var health = _scene?.Guard ?? default;
        byte[] asked;
        lock (_gate)
        {
            asked = [.. _clientStalls];
            _clientStalls.Clear();
        }
        // Client-reported stalls are logged at most once every 5000 ms of the watch clock; ids
        // that arrive within that time are drained and not logged.
        if (asked.Length > 0 && WatchClock - _clientStallSaidAt >= 5000)
        {
            // At most one such line every five seconds.
            _clientStallSaidAt = WatchClock;
            var description = Scene();
            foreach (var id in asked)
                _stallLog.LogWarning(
                    "The client says that stream {Stream} stands; hooks: {Guard}; {Scene}; capture: {Capture}",
                    id, health, description, pipelines.FirstOrDefault(p => p.StreamId == id)?.CaptureCondition ?? "");
        }
        // True once the session host's hooks have been failing for at least three seconds; it is
        // handed to the watch's Tick together with the samples.
        bool working = health.FailingFor is { } failing && failing.TotalMilliseconds >= 3000;
        var samples = pipelines.Select(p => p.StallSample()).ToArray();
        IReadOnlyList<StallChange> changes;
        lock (_gate)
        {
            // Checked under the lock StopPatrol sets the event under, so a Tick can never follow
            // the watch's Close.
            if (stop.IsSet)
                return;
            changes = _watch.Tick(WatchClock, samples, working);
        }
        foreach (var change in changes)
            Tell(change, pipelines, stop);
    }

    /// <summary>Begins, or repeats, or ends when that is what the change says: a line of the log with
    /// what else is known beside it, a line in the record of the host--the last one taken from the
    /// moment the stream started standing, so that it spans the whole spell--and the message to the
    /// client.</summary>
    private void Tell(StallChange change, Pipeline[] set, ManualResetEventSlim? stop = null)
    {
        // Writes the log line, updates the record and tells the client, in that order; an ended
        // change carries no description of the PC.
        bool ended = change.Step == StallStep.Ended;
        var health = _scene?.Guard.ToString() ?? "";
        string line = StallText.Line(change, health, ended ? "" : Scene(),
            set.FirstOrDefault(p => p.StreamId == change.StreamId)?.CaptureCondition ?? "");
        _stallLog.Log(ended ? LogLevel.Information : LogLevel.Warning, "{Line}", line);
        lock (_gate)
        {
            // A stall that began Seconds ago is dated back: a Began with 2.5 seconds reported at
            // 12:00:10 is recorded as standing since 12:00:07.5.
            if (change.Step == StallStep.Began)
                _standingSince[change.StreamId] = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(change.Seconds);
            else if (ended && _stalls.Count < MostStalls)
            {
                // The begin time saved at Began is taken, so the record spans the whole spell;
                // without one, the end is dated back by its own length.
                var since = _standingSince.Remove(change.StreamId, out var begun)
                    ? begun : DateTimeOffset.UtcNow - TimeSpan.FromSeconds(change.Seconds);
                _stalls.Add(new(since, change.StreamId, Math.Round(change.Seconds, 1),
                    "host", StallText.Name(change.Cause)));
            }
        }
        // After the patrol is stopped, the log and the record still get the change but the client
        // does not.
        if (stop is not null && stop.IsSet)
            return;
        // The seconds are clamped to what a ushort holds, and an ended stall is sent with an
        // unspecified cause.
        _events.OnStreamStalled(new(change.StreamId, (ushort)Math.Clamp(change.Seconds, 0, 65535),
            ended ? StreamStallCause.Over : change.Cause, Limit(StallText.ForClient(change, health))));
    }

    /// <summary>What the watch of the streams described the PC as, evaluated at the moment of the
    /// change--asking the session host must not be able to break the patrol or the stop.</summary>
    private string Scene()
    {
        // A description that throws becomes text, so neither the patrol nor a stop can fail
        // because the session host could not be asked.
        try
        {
            return _scene?.Describe() ?? "";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return "the PC could not be read: " + error.Message;
        }
    }

    /// <summary>Keeps a short text within the 256 bytes a stall message allows for its note.</summary>
    private static string Limit(string text)
    {
        // Drops one character at a time from the end until the UTF-8 form fits: 300 ASCII
        // characters become 256.
        while (System.Text.Encoding.UTF8.GetByteCount(text) > 256)
            text = text[..^1];
        return text;
    }

    /// <summary>
    /// Each report updates the judge at once; the pipelines read its view on their own turns, and
    /// only a change between lossy and clean is logged.
    /// </summary>
    public void ReportLink(LinkReportMessage report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var now = _judge.Take(report);
        if (now.Lossy != _lastLossy)
        {
            _lastLossy = now.Lossy;
            _logger.LogInformation("The link is {State} now ({Link}); the streams update their recovery settings", now.Lossy ? "lossy" : "clean", _judge.Describe());
        }
    }

    /// <summary>Tells the client the pointer shape, and only when it has changed.</summary>
    private void ReportPointerShape(PointerShapeMessage shape)
    {
        // Compared and stored under _gate, and the event raised outside it, so pipelines reporting
        // the same shape tell the client only once.
        lock (_gate)
        {
            if (shape.Equals(_lastShape))
                return;
            _lastShape = shape;
        }
        _events.OnPointerShapeChanged(shape);
    }

    /// <summary>
    /// Live snapshots for running pipelines, and the final ones for pipelines whose threads have
    /// ended.
    /// </summary>
    public IReadOnlyList<StreamStatistics> GetStatistics()
    {
        var snapshots = new List<StreamStatistics>();
        snapshots.AddRange(_pipelines.Select(p => p.GetStatistics()));
        return snapshots;
    }

    /// <summary>
    /// True if any pipeline with this id was capped to the software rate by CapSoftwareRate.
    /// </summary>
    internal bool IsSoftwareCapped(byte streamId) =>
        _pipelines.Any(p => p.StreamId == streamId && p.SoftwareCapped);

    internal RateTarget? TargetOf(byte streamId) =>
        _pipelines.FirstOrDefault(p => p.StreamId == streamId)?.Target;

    /// <summary>The last known data, available the same way while the session is being shut down.</summary>
    public IReadOnlyList<StreamStatistics> LastStatistics => Volatile.Read(ref _lastStatistics);

    /// <summary>
    /// Reports whether the software encoder's background detection is verified off: "legacy" after an
    /// error or a legacy policy, "unknown" without both answers, otherwise from the configured and the
    /// native answer.
    /// </summary>
    internal static string ChromaPolicyStatus(bool? configured, bool? native, string? policy, string? error)
    {
        // An error or a "legacy:" policy always reads "legacy". Otherwise a missing answer gives
        // "unknown", and "native-verified-off" needs both answers to be false: (false, false) is
        // verified off, (false, true) is "not-verified".
        if (!string.IsNullOrWhiteSpace(error) || (policy?.StartsWith(
            "legacy:", StringComparison.OrdinalIgnoreCase) ?? false))
            return "legacy";
        if (configured is null || native is null)
            return "unknown";
        return configured is true || native is true ? "not-verified" : "native-verified-off";
    }

    /// <summary>
    /// Stops without a token, so it waits for every pipeline thread to end.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StopPatrol();
        SetAwake(false);
        await StopPipelinesAsync(TakePipelines(), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Swaps the set out under _gate, so concurrent stops never stop the same set twice; the second
    /// caller gets an empty array.
    /// </summary>
    private Pipeline[] TakePipelines()
    {
        Pipeline[] pipelines;
        lock (_gate)
        {
            pipelines = _pipelines;
            _pipelines = [];
            // A stop also ends any chance of retrying a failed source switch.
            _failedSwitch = null;
            // The epoch of the pipelines taken is the one whose statistics are kept as the last ones.
            if (pipelines.Length > 0)
                _lastStatisticsEpoch = pipelines[0].StatisticsEpoch;
        }
        // Saved once here, while the threads may still run, and again by StopPipelinesAsync once
        // every one has exited.
        if (pipelines.Length > 0)
            SaveStoppedStatistics(pipelines);
        return pipelines;
    }

    /// <summary>Forgets a start that could not finish, so that the next session gets a clean start.</summary>
    private async Task AbandonAsync(Pipeline[] set)
    {
        // Clears _pipelines only if it still holds this set, so a newer start is left alone, then
        // waits at most two seconds for the threads to exit.
        lock (_gate)
        {
            if (ReferenceEquals(_pipelines, set))
                _pipelines = [];
        }
        foreach (var pipeline in set)
            pipeline.RequestStop();
        await Task.WhenAny(Task.WhenAll(set.Select(p => p.Exited)), Task.Delay(TimeSpan.FromSeconds(2)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Snapshots are taken outside the lock and published only while the set's epoch is still the
    /// one TakePipelines recorded.
    /// </summary>
    private void SaveStoppedStatistics(Pipeline[] set)
    {
        var statistics = set.Select(p => p.GetStatistics()).ToArray();
        lock (_gate)
        {
            if (_lastStatisticsEpoch == set[0].StatisticsEpoch)
                Volatile.Write(ref _lastStatistics, statistics);
        }
    }

    /// <summary>
    /// Every stop is requested before any wait, so the threads wind down in parallel rather than
    /// one after another.
    /// </summary>
    private async Task StopPipelinesAsync(Pipeline[] set, CancellationToken cancellationToken)
    {
        if (set.Length == 0)
            return;
        foreach (var pipeline in set)
            pipeline.RequestStop();
        try
        {
            // A cancelled wait throws out of here after the finally below has run.
            await Task.WhenAll(set.Select(p => p.Exited)).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Only a completed teardown gives the final statistics.
            if (set.All(p => p.HasExited))
                SaveStoppedStatistics(set);
        }
    }

    /// <summary>
    /// Awaits the tasks in the order they finish, so the first failure is thrown as soon as it
    /// happens; the results come back in the set's order.
    /// </summary>
    private static async Task<StartedMonitor[]> AllStartedAsync(Pipeline[] set, CancellationToken cancellationToken)
    {
        var pending = set.Select(p => p.Started).ToList();
        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
            // Awaiting the finished task rethrows its exception, or a cancellation if it was
            // cancelled.
            await done.ConfigureAwait(false);
            pending.Remove(done);
        }
        return set.Select(p => p.Started.Result).ToArray();
    }

    /// <summary>Tells the awake request which encoders the streams use.</summary>
    private void TellEncoders(IReadOnlyList<Pipeline> set)
    {
        // Names are taken from live statistics, empty ones are dropped, and case-insensitive
        // duplicates collapse; anything the awake request throws is only logged.
        try
        {
            _awake?.EncodersInUse([.. set.Select(p => p.GetStatistics().EncoderName).
                Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)]);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "The awake request could not be told the encoders");
        }
    }

    /// <summary>
    /// Any exception from the awake request is logged, so a start, pause or stop never fails over
    /// it.
    /// </summary>
    private void SetAwake(bool required)
    {
        try
        {
            _awake?.SetRequired(required);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "The awake request could not be changed");
        }
    }

    /// <summary>
    /// An EncoderFactory in the options takes precedence; otherwise exactSoftware asks FFmpeg for
    /// libopenh264 by name.
    /// </summary>
    private IVideoEncoder CreateEncoder(VideoEncoderOptions options, bool exactSoftware = false) =>
        _options.EncoderFactory?.Invoke(options) ?? (exactSoftware
            ? new FfmpegH264Encoder(options, "libopenh264") : new FfmpegH264Encoder(options));

    /// <summary>
    /// At least 1 level, whether the options' function or the FFmpeg encoder answers.
    /// </summary>
    private int SpeedLevelsOf(string encoderName) =>
        Math.Max(1, _options.SpeedLevels?.Invoke(encoderName) ?? FfmpegH264Encoder.SpeedLevels(encoderName));

    /// <summary>
    /// How many chunks go out at one time: <see cref="ChunksPerBurst"/> when the pacing is off,
    /// otherwise so that the frame lasts no more than the pacing asks for, taken from the ceiling in
    /// use.
    /// </summary>
    internal static int PacedBurst(PacingOptions pacing, int total, bool keyframe, double intervalMs,
        int ceilingKbps)
    {
        // Send pauses about a millisecond after every burst, so the number of bursts approximates
        // how many milliseconds the frame is spread over.
        ArgumentNullException.ThrowIfNull(pacing);
        // With pacing off, or a frame of one chunk, the fixed burst applies.
        if (!pacing.Enabled || total <= 1)
            return ChunksPerBurst;
        // A keyframe may take the longer of Longest and KeyframeIntervals frame intervals; any
        // other frame takes the shorter of IntervalShare of an interval and Longest.
        var longest = keyframe
            ? Math.Max(pacing.Longest.TotalMilliseconds, pacing.KeyframeIntervals * intervalMs)
            : Math.Min(pacing.IntervalShare * intervalMs, pacing.Longest.TotalMilliseconds);
        // A ceiling below 100 kbit/s, including 0 for none, is taken as 100, so the division never
        // uses zero.
        var rate = Math.Max(100, ceilingKbps);
        var milliseconds = Math.Min(total * 1147d * 8d / (rate * pacing.RateFactor), longest);
        // A frame that would take under a millisecond goes out in one burst. For example, 200
        // chunks spread over 40 ms give bursts of 5, so Send pauses after chunks 5, 10 and so on
        // to 195.
        return milliseconds < 1 ? total : Math.Max(1, (int)Math.Ceiling(total / milliseconds));
    }

    /// <summary>
    /// The same buffer without the lossy-link sizing.
    /// </summary>
    internal static int BufferKbits(QualityStrategy quality, bool steady, int width, int height, int fps,
        int ceilingKbps) =>
        BufferKbits(quality, steady, width, height, fps, ceilingKbps, 0d);

    /// <summary>The rate control buffer: a number of pictures on a lossy link or a steady stream,
    /// otherwise the room of a new picture, capped by the ceiling and by <see cref="LargestBufferKbits"/>.</summary>
    internal static int BufferKbits(QualityStrategy quality, bool steady, int width, int height, int fps,
        int ceilingKbps, double lossyPictures)
    {
        // Rounds away from zero and never returns less than 1 kbit.
        static int Whole(double kbits) => Math.Max(1, (int)Math.Round(kbits, MidpointRounding.AwayFromZero));
        // On a lossy link the buffer is that many pictures at the ceiling: 8000 kbit/s, 2 pictures
        // and 60 fps give 8000 × 2 / 60 = 266.7, so 267.
        if (lossyPictures > 0d)
            return Whole(ceilingKbps * lossyPictures / Math.Max(fps, 1));
        // A steady stream holds three pictures at the ceiling: 8000 kbit/s at 60 fps gives 400
        // kbit.
        if (steady)
            return Whole(ceilingKbps * (double)SteadyBufferPictures / Math.Max(fps, 1));
        double picture = BitsPerPixelOfANewPicture * width * height / 1000d;
        double seconds = quality == QualityStrategy.Low ? LowBufferSeconds : LongestBufferSeconds;
        // Otherwise the smallest of one new picture, seconds of the ceiling and 3200. For
        // 1920×1080 at 8000 kbit/s, the picture is 2903 kbit and 0.3 s is 2400, so 2400; with low
        // latency, 0.15 s gives 1200.
        return Whole(Math.Min(Math.Min(picture, ceilingKbps * seconds), LargestBufferKbits));
    }

    /// <summary>The pictures due in a period while the screen moves: no more than the rate allows, and
    /// no more than the compositor presented.</summary>
    internal static int DueInMotion(double seconds, int rate, double presentationRate)
    {
        // A presentation rate of zero, below zero or NaN gives no due pictures, so the ceiling
        // does not count a stream as behind when nothing was presented.
        if (!(presentationRate > 0d))
            return 0;
        // Over 2 s at a rate of 60 with 45 presentations a second, this is min(120, 90) = 90
        // pictures.
        return Math.Min((int)(rate * seconds), (int)Math.Round(presentationRate * seconds));
    }

    /// <summary>
    /// A game always keeps the few-pictures buffer; a desktop stream does only while it moves and
    /// its encoder takes a new bitrate while it runs.
    /// </summary>
    internal static bool SteadyBuffer(SessionProfile profile, bool moving, bool bitrateLive) =>
        profile == SessionProfile.Game || (moving && bitrateLive);

    /// <summary>
    /// Replaces the capture of a single paused physical stream: the old pipeline is stopped and a
    /// new one starts paused, carrying on its frame numbers and statistics epoch.
    /// </summary>
    public async ValueTask<StepResult<SwitchedStream>> SwitchSourceAsync(StreamStartRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only a request for exactly one monitor, with exactly one physical display matching it,
        // can switch.
        if (request.Layout.Count != 1 || request.Displays is not { Count: 1 } displays ||
            displays[0] is not { Physical: true } display || display.MonitorId != request.Layout.Primary.Id)
            return StepResult<SwitchedStream>.Failure("one matching physical stream is required");
        // A second switch running at the same time is refused rather than queued.
        if (Interlocked.CompareExchange(ref _switching, 1, 0) != 0)
            return StepResult<SwitchedStream>.Failure("another capture change is in progress");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Pipeline[] current;
            SourceBoundary? boundary;
            lock (_gate)
            {
                // Read together under _gate, so the running set and the failed boundary belong to
                // the same moment.
                current = _pipelines;
                boundary = _failedSwitch;
            }
            // First case: the only pipeline belongs to this session and monitor and is paused on a
            // physical display; it is stopped here and its next frame number becomes the boundary.
            if (current is { Length: 1 } && current[0].SessionId == request.SessionId &&
                current[0].StreamId == display.MonitorId && current[0].PausedPhysicalSource)
            {
                // The paused physical source of this session is stopped, and its frame numbers carry on
                // in the replacement.
                var old = current[0];
                // The hook runs before the old source is stopped, while that pipeline still holds
                // it.
                BeforeSourceSwitch?.Invoke();
                // The patrol is stopped so the stopping stream is not reported as standing; it
                // starts again only after a successful switch.
                StopPatrol();
                await StopPipelinesAsync(current, cancellationToken).ConfigureAwait(false);
                // _pipelines still refers to the stopped set, which lets the check under the lock
                // below notice a stop or start that happened meanwhile.
                boundary = new(old.SessionId, old.StreamId, old.NextFrameId, old.StatisticsEpoch);
            }
            else if (current.Length != 0 || boundary is null || boundary.Session != request.SessionId ||
                boundary.StreamId != display.MonitorId)
            {
                // Second case: nothing runs and a failed replacement of this session and monitor
                // is remembered, so the switch is retried from its boundary; anything else is
                // refused.
                return StepResult<SwitchedStream>.Failure("this session has no paused physical stream to replace");
            }
            // The same clamps as StartAsync, so a switched stream gets the rate a fresh start
            // would.
            int fps = Math.Clamp(request.Fps == 0 ? _options.DefaultFps : request.Fps, 1,
                Math.Max(1, _options.MaxFps));
            int bitrate = (int)Math.Clamp(request.BitrateKbps, 100u, 1000000u);
            // Starts paused, numbered from the boundary frame, so the client sees one unbroken
            // sequence of frame numbers.
            var replacement = new Pipeline(this, request.SessionId, request.Profile, fps, bitrate,
                request.Quality, request.Resizable, request.Features, request.Scalable,
                request.Layout.Primary, display, request.Fps,
                boundary.StatisticsEpoch, boundary.NextFrame, startPaused: true);
            Pipeline[] next = [replacement];
            lock (_gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Refused if another start or stop replaced the set meanwhile, or, in the retry
                // case, if the remembered boundary changed.
                if (!ReferenceEquals(_pipelines, current) || (current.Length == 0 &&
                    !ReferenceEquals(_failedSwitch, boundary)))
                {
                    return StepResult<SwitchedStream>.Failure("the stream was stopped");
                }
                _failedSwitch = null;
                _pipelines = next;
                _lastShape = null;
                // Started inside the lock, so no stop can take the new set before its thread
                // exists.
                replacement.Start();
            }
            SetAwake(true);
            try
            {
                // Waits for the replacement to open its source and encoder; a failed start throws
                // here and goes to the catch below.
                var started = await replacement.Started.WaitAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A stop that ran during the wait already owns this pipeline, so the switch
                // reports failure and does not touch it.
                if (!ReferenceEquals(_pipelines, next))
                    return StepResult<SwitchedStream>.Failure("the replacement was stopped");
                TellEncoders(next);
                StartPatrol();
                return StepResult.From(new SwitchedStream(started, boundary.NextFrame));
            }
            catch (Exception error)
            {
                // The replacement is stopped and awaited before the boundary is remembered; that
                // wait takes no token, since a cancelled start comes here with it already run out.
                if (!replacement.HasExited)
                    replacement.RequestStop();
                await replacement.Exited.ConfigureAwait(false);
                lock (_gate)
                {
                    // The boundary is kept for a retry only while this replacement is still the
                    // published set.
                    if (ReferenceEquals(_pipelines, next))
                    {
                        _pipelines = [];
                        _failedSwitch = boundary;
                    }
                }
                SetAwake(false);
                // Cancellation reads as a timeout; any other failure reports its message.
                return error is OperationCanceledException
                    ? StepResult<SwitchedStream>.Timeout("the replacement capture did not start")
                    : StepResult<SwitchedStream>.Failure(error.Message);
            }
        }
        catch (OperationCanceledException)
        {
            return StepResult<SwitchedStream>.Timeout("the monitor capture change timed out");
        }
        finally
        {
            // Released on every path, including the early refusals inside the try.
            Volatile.Write(ref _switching, 0);
        }
    }

    /// <summary>
    /// What a later switch needs to carry on: the session and stream, the next frame number and the
    /// statistics epoch.
    /// </summary>
    private sealed record SourceBoundary(SessionId Session, byte StreamId, uint NextFrame, long StatisticsEpoch);

    /// <summary>Held by every pipeline that participates in one shared worker-count change.</summary>
    private sealed class WorkerReconfiguration
    {
        /// <summary>
        /// The owner receives the result exactly once, through FinishedSoftwareWorkers, from End.
        /// </summary>
        private readonly StreamController _owner;
        private readonly Pipeline[] _participants;
        /// <summary>
        /// Phase 0 completes when every participant is at its encoder boundary, phase 1 once all
        /// released their encoders, phase 2 once all tried to reopen; after a failure, phase 3
        /// precedes the recovery opening and phase 4 follows it.
        /// </summary>
        private readonly Barrier _barrier;
        private readonly Media.SoftwareEncoderReconfiguration _reservation;
        /// <summary>
        /// Incremented by every participant whose reopening failed; any failure makes the change
        /// unsuccessful.
        /// </summary>
        private int _failures;
        private int _finished;
        /// <summary>
        /// 0 until End runs; End exchanges it to 1 so its cleanup runs once even when Finish and
        /// Cancel race.
        /// </summary>
        private int _ended;
        private bool _cancelled;
        /// <summary>
        /// Streams that actually joined; after a cancellation only they need to finish before End
        /// runs.
        /// </summary>
        private readonly HashSet<byte> _joined = [];
        private readonly object _gate = new();
        /// <summary>
        /// Cancelled by Cancel, which releases every participant waiting in SignalAndWait.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new();
        public long StartedAt { get; } = Stopwatch.GetTimestamp();
        public string FailureReason { get; private set; } = "";

        public WorkerReconfiguration(StreamController owner, Pipeline[] participants, int before, int target,
            Media.SoftwareEncoderReconfiguration reservation)
        {
            _owner = owner;
            _participants = participants;
            Before = before;
            Target = target;
            _reservation = reservation;
            // The post-phase action runs once per phase on the last thread to arrive, with
            // CurrentPhaseNumber still that of the phase just finished.
            _barrier = new(participants.Length, barrier =>
            {
                // Cancellation and disposal serialise with phase publication, so a cancelled change cannot
                // apply a stale count.
                lock (_gate)
                {
                    if (_cancelled || Volatile.Read(ref _ended) != 0)
                        return;
                    // The moment every participant was quiescent, from which the first keyframe
                    // after the change is timed.
                    if (barrier.CurrentPhaseNumber == 0)
                        QuiescedAt = Stopwatch.GetTimestamp();
                    // The target is published only after every participant has released its old
                    // encoder, and before any opens a new one.
                    if (barrier.CurrentPhaseNumber == 1)
                        Volatile.Write(ref owner._softwareThreadTarget, target);
                    // After a failed round the former count is published before the recovery
                    // opening.
                    if (barrier.CurrentPhaseNumber == 3)
                        Volatile.Write(ref owner._softwareThreadTarget, before);
                }
            });
        }

        public int Before { get; }
        public int Target { get; }
        /// <summary>The timestamp taken while all barrier participants were quiescent.</summary>
        public long QuiescedAt { get; private set; }
        /// <summary>
        /// Taken from the first participant; every participant comes from the same session's
        /// pipelines.
        /// </summary>
        public SessionId SessionId => _participants[0].SessionId;
        public bool Failed => Volatile.Read(ref _failures) != 0;
        /// <summary>
        /// True when a pause or a mandatory reopening cancelled the change, which keeps
        /// FinishedSoftwareWorkers from disabling the trial.
        /// </summary>
        public bool RetryAfterCancellation { get; private set; }
        public bool IsCancelled { get { lock (_gate) return _cancelled; } }
        public Media.SoftwareEncoderReconfiguration Reservation => _reservation;

        public bool TryJoin(Pipeline pipeline)
        {
            // A pipeline joins only once, only if it was a participant when the change was made,
            // and never after a cancellation.
            lock (_gate)
                return !_cancelled && _participants.Contains(pipeline) && _joined.Add(pipeline.StreamId);
        }

        /// <summary>
        /// Returns false on a timeout, which cancels the change for all, and on a cancellation by
        /// anyone.
        /// </summary>
        public bool Meet()
        {
            try
            {
                // The first meeting waits 750 ms; the later ones cover the encoder reopenings and wait 3 s.
                var wait = _barrier.CurrentPhaseNumber == 0 ? TimeSpan.FromMilliseconds(750) : TimeSpan.FromSeconds(3);
                // The first meeting waits 750 ms and every later one 3 s, since later meetings
                // include encoder openings.
                if (_barrier.SignalAndWait(wait, _cancel.Token))
                    return true;
                Cancel("a pipeline did not reach the encoder boundary in time");
            }
            catch (OperationCanceledException)
            {
            }
            return false;
        }

        public void Failure(Exception error)
        {
            Interlocked.Increment(ref _failures);
            FailureReason = error.Message;
        }

        /// <summary>
        /// Without a cancellation every participant must finish; with one, only those that joined.
        /// For example, two participants with one joined before a cancel end on that one's Finish.
        /// </summary>
        public void Finish()
        {
            bool end;
            lock (_gate)
            {
                _finished++;
                // Counted under the lock Cancel uses, so exactly one of them sees the count
                // complete.
                end = _finished == (_cancelled ? _joined.Count : _participants.Length);
            }
            if (end)
                End(!Failed && !IsCancelled);
        }

        /// <summary>
        /// Only the first call counts: it records the reason, releases the waiting participants and
        /// gives the pool reservation back at once.
        /// </summary>
        public void Cancel(string reason, bool paused = false, bool retry = false)
        {
            bool end;
            lock (_gate)
            {
                if (_cancelled || Volatile.Read(ref _ended) != 0)
                    return;
                FailureReason = reason;
                // A pause or a mandatory reopening marks the change as one that may be tried
                // again.
                RetryAfterCancellation = paused || retry;
                _cancelled = true;
                // Cancelling the token inside the lock serialises with the barrier action, which
                // checks _cancelled under the same lock before publishing a count.
                _cancel.Cancel();
                // Ends here only when every participant that joined has finished; otherwise the last
                // finisher ends it.
                end = _finished == _joined.Count;
            }
            // Ends the change here when every joined participant has already finished, including
            // when none joined; otherwise the last Finish ends it.
            _reservation.Dispose();
            if (end)
                End(false);
        }

        private void End(bool success)
        {
            // Only the first caller continues, so the reservation, the barrier and the token are
            // disposed once and the owner is told once.
            if (Interlocked.Exchange(ref _ended, 1) != 0)
                return;
            _reservation.Dispose();
            _barrier.Dispose();
            _cancel.Dispose();
            _owner.FinishedSoftwareWorkers(this, success);
        }
    }

    /// <summary>One monitor's stream: its own thread, its own encoder and its own sink.</summary>
    private sealed partial class Pipeline
    {
        // An explicit cause is one request; a request because the client is behind is counted in the
        // upper half as well.
        private const long PlainRequest = 1;
        /// <summary>
        /// Adds 1 to both 32-bit halves of _requests. Two plain requests and one behind request
        /// give 3 in the low half and 1 in the high half, which Loop reads as due 3 and dueBehind
        /// 1.
        /// </summary>
        private const long BehindRequest = 4_294_967_297;
        /// <summary>
        /// A graphics device that vanished is awaited for up to two seconds, checked every 20 ms,
        /// before the encoder is opened again without one.
        /// </summary>
        private static readonly TimeSpan DeviceWait = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan DevicePoll = TimeSpan.FromMilliseconds(20);
        /// <summary>
        /// Relaxed escaping keeps non-ASCII text readable in the configuration line;
        /// DiagnosticValue still replaces control characters before serialising.
        /// </summary>
        private static readonly JsonSerializerOptions DiagnosticJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly StreamController _owner;
        private readonly SessionId _sessionId;
        private readonly SessionProfile _profile;
        /// <summary>
        /// The rate the stream is held at; CapSoftwareRate may lower it to SoftwareMaxFps and
        /// restores it if the lower rate cannot be opened.
        /// </summary>
        private int _fps;
        /// <summary>
        /// The rate after the monitor's refresh cap, kept as it was even when the software cap
        /// lowers _fps.
        /// </summary>
        private readonly int _askedFps;
        // The frame rate the client asked for.
        private readonly int _requestedFps;
        /// <summary>
        /// The one wait of the stream thread: requests, pauses, stops and worker changes wake it;
        /// Run disposes it on the way out.
        /// </summary>
        private readonly PreciseWaiter _waiter = new();
        /// <summary>
        /// Guards _paused together with _pauseReached, so a pause and a resume cannot interleave
        /// their two writes.
        /// </summary>
        private readonly object _pauseGate = new();
        private readonly int _bitrateKbps;
        private readonly QualityStrategy? _quality;
        private readonly bool _resizable;
        private readonly bool _cutAtNal;
        private readonly bool _parity;
        private readonly bool _progressiveRecovery;
        private readonly bool _localPointer;
        private readonly bool _scalable;
        private readonly MonitorDescriptor _monitor;
        private readonly VirtualDisplay _display;
        /// <summary>
        /// Continuations run asynchronously, so a caller's await never resumes on the stream thread
        /// itself.
        /// </summary>
        private readonly TaskCompletionSource<StartedMonitor> _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Thread _thread;
        private readonly VideoPacketizer _packetizer;
        /// <summary>
        /// Counts the screen changes against the stream's rate, and gives the client the rate and
        /// current value in every frame and alive message.
        /// </summary>
        private readonly ChangeSequencer _changes;
        /// <summary>
        /// The identity of the source's change counter and its last count, so TakeChange can take
        /// the difference, or count 1 when the counter was replaced.
        /// </summary>
        private object? _changeCounter;
        private long _changeCount;
        /// <summary>
        /// When the last frame or alive message went out; an alive message is due once AlivePeriod
        /// passes without either.
        /// </summary>
        private long _lastSent;
        private string _encoderName = "";
        private string? _encoderConfiguration;
        private int _encoderInputPath;
        /// <summary>
        /// Incremented for every configuration line, so lines of successive encoder openings can be
        /// told apart.
        /// </summary>
        private long _encoderGeneration;
        /// <summary>
        /// Created by the first PauseAsync of a pause, completed by the thread on reaching the
        /// pause or by Run on exit, and cleared by Resume.
        /// </summary>
        private TaskCompletionSource? _pauseReached;
        private volatile bool _stop;
        private volatile bool _paused;
        /// <summary>
        /// Each is set to 1 by a request and exchanged back to 0 by Loop, so many requests between
        /// two frames cost one keyframe.
        /// </summary>
        private int _keyframeRequested;
        private int _diagnosticKeyframe;
        private LoadLadder? _ladder;
        private LoadStep _step;
        private int _burst = ChunksPerBurst;
        /// <summary>
        /// Recovery requests counted; _recoveryAnswered holds the count the last answering keyframe
        /// covered, so a difference means an unanswered request, and _recoverySending is 1 while a
        /// protected frame goes out.
        /// </summary>
        private int _recoveryRequested;
        private int _recoveryAnswered;
        private int _recoverySending;
        private RecoveryPacketPacer? _recoveryPacer;
        private long _recoveryWaitTicks;
        /// <summary>
        /// Per-frame counters, reset by BeginFrame: chunks handed over, refused, out, out as data,
        /// and whether the sink refused because the video was closed.
        /// </summary>
        private int _chunksInFrame;
        private int _chunksRefused;
        private int _chunksOut;
        private int _dataOut;
        private bool _gateRefused;
        private int _frameTotal;
        // Where gating dropped the last frame; null once a frame has gone out.
        private uint? _unsentFrom;
        // The size of the monitor the encoder is opened for, and the size of the picture it sends.
        private int _nativeWidth;
        private int _nativeHeight;
        private int _width;
        private int _height;
        private int _pictureWidth;
        private int _pictureHeight;
        private int _speed;
        private int _rate;
        // What the stream is held at, and why.
        private RateTarget _target;
        private RateCause _rateCause;
        private BusyStage _rateStage;
        private StageWorker _rateWorker;
        private long _framesCaptured;
        private long _framesSent;
        private long _keyframes;
        private long _framesSkipped;
        private long _bytesSent;
        private long _chunksSent;
        private long _encodeTicks;
        private readonly LatencyHistogram _captureAge = new();
        private readonly LatencyHistogram _encodeDuration = new();
        private readonly LatencyHistogram _sendDuration = new();
        private readonly LatencyHistogram _pacingDelay = new();
        // What a cut-off may take, changed while the stream runs, and the strategy itself.
        private int _ceilingKbps;
        private long _ceilingPixels;
        private AutoCeiling? _auto;
        private SoftwareBitrateControl? _softwareRate;
        private long _softwareRatePixels;
        private bool _softwareRateOff;
        private int _repairRequests;
        private long _repairsTotal;
        private long _parityChunks;
        /// <summary>
        /// Nonzero while the stream answers losses by refresh; a non-corrupt repair then asks no
        /// keyframe.
        /// </summary>
        private int _refreshing;
        // The cause a raise of the ladder takes over once the encoder has been opened again.
        private (RateCause Cause, BusyStage Stage, StageWorker Worker)? _pendingCause;
        /// <summary>
        /// A nonzero vendor id marks capture as graphics card work in HostRateCause.
        /// </summary>
        private uint _captureCardVendorId;
        /// <summary>
        /// The size announced to the client, updated by Reopen along with the resize event.
        /// </summary>
        private PictureSize? _announced;
        /// <summary>
        /// The presentation snapshot of the previous period; cleared with every new meter, so the
        /// first period after a reset reports no compositor rate.
        /// </summary>
        private PresentationSourceSnapshot? _lastPresentation;
        private double _freshFramesPerSecond;
        private double _compositorPresentationRate;
        /// <summary>
        /// The pool reservation of the change that is reopening this encoder, set only between the
        /// second meeting and the end of ReconfigureSoftwareWorkers.
        /// </summary>
        private Media.SoftwareEncoderReconfiguration? _softwareReconfiguration;
        private bool _softwareWorkerRecovery;
        /// <summary>
        /// Encoder openings under way; ObserveSoftwareWorkers makes no judgement while any
        /// participant is opening one.
        /// </summary>
        private int _openingEncoders;
        private int _configuredSoftwareWorkers;
        /// <summary>
        /// Set after a worker change, so the first keyframe that goes out whole is logged with the
        /// time since the participants quiesced.
        /// </summary>
        private bool _softwareFirstIdrPending;
        private long _softwareChangeStartedAt;
        private bool _onCard;
        private bool _prepareI420;
        private bool _softwareAccounting;
        private int _i420Active;
        private long _i420Frames;
        private bool _cardCannotScale;
        private bool _ladderOff;
        private double _frameCaptureAgeMs;
        private double _frameSendMs;
        private long _framePacingTicks;

        /// <summary>
        /// An FFmpeg encoder takes a live bitrate only when it says so; any other encoder does if
        /// it is adjustable.
        /// </summary>
        private static bool TakesBitrateLive(IVideoEncoder encoder) =>
            encoder is FfmpegH264Encoder ffmpeg ? ffmpeg.CanSetBitrate :
                encoder is IAdjustableVideoEncoder;
        // Whether the link is lossy as the encoder was last opened, and whether this encoder refused to
        // follow that.
        private bool _lossy;
        private bool _lossyRefused;
        private volatile bool _leavesPointerOut;
        // The source of the picture while the stream is running.
        private volatile IFrameSource? _watched;
        /// <summary>
        /// Low 32 bits count every keyframe request and high 32 bits the ones made because the
        /// client is behind; Loop exchanges it to 0 each period.
        /// </summary>
        private long _requests;
        /// <summary>
        /// Whether the desktop counts as moving; written by the stream thread and read by
        /// statistics from other threads.
        /// </summary>
        private volatile bool _moving;
        private bool _bitrateLive;
        private long _motionChanges;
        private long _motionCaptured;
        private PresentationSourceSnapshot? _motionPresentation;
        private long _motionTickMs;
        private MotionGauge? _motion;
        private readonly MotionCompensation _compensation;
        // What the encoder is asked for while the motion compensation holds a higher rate than the cut-off;
        // the cut-off itself stays in _ceilingKbps.
        private int _encoderKbps;
        /// <summary>
        /// The few-pictures buffer, chosen by SteadyBuffer from the profile, the motion state and
        /// the live-bitrate capability.
        /// </summary>
        private bool Steady => StreamController.SteadyBuffer(_profile, _moving, _bitrateLive);

        /// <summary>
        /// Only prepares the stream; nothing is captured or opened until Start runs its thread.
        /// </summary>
        public Pipeline(StreamController owner, SessionId sessionId, SessionProfile profile, int fps, int bitrateKbps, QualityStrategy? quality, bool resizable,
            ClientFeatures features, bool scalable, MonitorDescriptor monitor, VirtualDisplay display, int requestedFps, long statisticsEpoch,
            uint firstFrameId = 0, bool startPaused = false)
        {
            _requestedFps = requestedFps;
            StatisticsEpoch = statisticsEpoch;
            _quality = quality;
            _resizable = resizable;
            _cutAtNal = (features & ClientFeatures.SliceLoss) != 0;
            _parity = (features & ClientFeatures.VideoParity) != 0;
            _progressiveRecovery = (features & ClientFeatures.ProgressiveRecovery) != 0;
            _localPointer = (features & ClientFeatures.LocalPointer) != 0;
            _scalable = scalable;
            _owner = owner;
            _compensation = new(owner._options.MotionCompensation);
            _sessionId = sessionId;
            _profile = profile;
            // The rate never exceeds the monitor's refresh: 144 asked for on a 60 Hz monitor gives
            // 60, and a monitor reporting 0 Hz keeps the asked rate.
            _fps = monitor.RefreshHz > 0 ? Math.Min(fps, monitor.RefreshHz) : fps;
            _askedFps = _fps;
            _rate = _fps;
            // The change sequencer starts at the stream's rate and counts in Stopwatch ticks.
            _changes = new(_rate, Stopwatch.Frequency);
            // The stream starts held at its own rate with the application as the reason, until the
            // ladder or the software cap changes it.
            _target = new(_fps, _fps, RateCause.None, BusyStage.None, StageWorker.Processor);
            _bitrateKbps = bitrateKbps;
            _monitor = monitor;
            _display = display;
            // A background thread, so an unstopped pipeline does not keep the process alive; on
            // Windows it runs in the multithreaded apartment.
            _thread = new(Run) { IsBackground = true, Name = $"Galnevia stream {monitor.Id}" };
            if (OperatingSystem.IsWindows())
                _thread.SetApartmentState(ApartmentState.MTA);
            // A replacement starts numbering at the switched stream's next frame; a fresh stream
            // starts at 0.
            _packetizer = new(monitor.Id, firstFrameId) { CutAtNalUnits = _cutAtNal };
            // A replacement starts paused so it stays silent until the client resumes it.
            _paused = startPaused;
        }

        public long StatisticsEpoch { get; }

        /// <summary>The sequence number the next media frame of this stream will carry.</summary>
        public uint NextFrameId => _packetizer.NextFrameId;

        /// <summary>Whether this paused pipeline owns one of the host's real physical monitors.</summary>
        public bool PausedPhysicalSource => _paused && _display.Physical;

        public DiagnosticTrack? DiagnosticTrackFor(SessionId session)
        {
            // Tracks exist only for the owning session, while the stream runs, and only when its
            // source offers a diagnostic source.
            if (session != _sessionId || _paused || _stop || HasExited ||
                _watched is not IDiagnosticFrameSource frameSource || frameSource.DiagnosticSource is not { } source)
                return null;
            return new(StreamId, Volatile.Read(ref _pictureWidth), Volatile.Read(ref _pictureHeight), source);
        }

        public void RequestDiagnosticKeyframe(SessionId session)
        {
            // Ignored for another session and for a paused, stopping or ended stream.
            if (session != _sessionId || _paused || _stop || HasExited)
                return;
            // The next encoded frame becomes a keyframe, a clean start for the diagnostic clip.
            Interlocked.Exchange(ref _diagnosticKeyframe, 1);
            _waiter.Wake();
        }

        /// <summary>Completes after the pipeline is running.</summary>
        public Task<StartedMonitor> Started => _started.Task;

        /// <summary>Completes after the pipeline has stopped.</summary>
        public Task Exited => _exited.Task;

        public bool HasExited => _exited.Task.IsCompleted;

        public void Start() => _thread.Start();

        /// <summary>
        /// The flag is set before the change is cancelled and the thread woken, so the woken thread
        /// sees it at once.
        /// </summary>
        public void RequestStop()
        {
            _stop = true;
            CancelSoftwareWorkerChange();
            _waiter.Wake();
        }

        public void RequestKeyframe(KeyframeCause cause)
        {
            // Every request is counted for the ladder, even one answered below by a frame already
            // on its way.
            Interlocked.Add(ref _requests, cause == KeyframeCause.DecoderBehind ? BehindRequest : PlainRequest);
            // While a protected recovery frame is being sent, that frame answers the request.
            if (Volatile.Read(ref _recoverySending) != 0)
                return;
            // A request because the client is behind, or one made while paused, asks a keyframe
            // but does not count as recovery, so it cannot make a keyframe a protected one.
            if (!_paused && cause != KeyframeCause.DecoderBehind)
                Interlocked.Increment(ref _recoveryRequested);
            Interlocked.Exchange(ref _keyframeRequested, 1);
            _waiter.Wake();
        }

        public void RequestRepair(RepairFlags flags)
        {
            Interlocked.Increment(ref _repairRequests);
            Interlocked.Increment(ref _repairsTotal);
            // A corrupt picture always asks for a keyframe; otherwise one is asked only while the
            // stream is not in refresh mode, though the repair is counted either way.
            if ((flags & RepairFlags.Undecodable) != 0 || Volatile.Read(ref _refreshing) == 0)
            {
                if (Volatile.Read(ref _recoverySending) != 0)
                    return;
                if (!_paused)
                    Interlocked.Increment(ref _recoveryRequested);
                Interlocked.Exchange(ref _keyframeRequested, 1);
                _waiter.Wake();
            }
        }

        /// <summary>Whether the picture is sent without the pointer, which the client draws itself.</summary>
        public bool LeavesPointerOut => _leavesPointerOut;

        /// <returns>Completes when the stream is quiescent; never waits forever, as the thread may be busy.</returns>
        public Task PauseAsync()
        {
            TaskCompletionSource pauseReached;
            lock (_pauseGate)
            {
                _paused = true;
                // Repeated pauses share one completion source until Resume clears it.
                pauseReached = _pauseReached ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            // A paused participant cannot reach the barrier, so a pending worker change is
            // cancelled with the paused flag and may be tried again.
            CancelSoftwareWorkerChange(paused: true);
            _waiter.Wake();
            // Completes when the thread reports the pause or when the stream exits, whichever
            // comes first.
            return HasExited ? Task.CompletedTask : Task.WhenAny(pauseReached.Task, _exited.Task);
        }

        /// <summary>
        /// The flag and the completion source are cleared together, so the next PauseAsync waits
        /// for a new pause.
        /// </summary>
        public void Resume()
        {
            lock (_pauseGate)
            {
                _paused = false;
                _pauseReached = null;
            }
            _waiter.Wake();
        }

        public int Fps => Volatile.Read(ref _fps);

        /// <summary>What the watch of the streams holds this stream at, most recently.</summary>
        public RateTarget Target => Volatile.Read(ref _target);

        /// <summary>Whether the encoder works on the processor and therefore could not hold the requested rate.</summary>
        internal bool SoftwareCapped { get; private set; }

        /// <summary>The stream's count for the watch of the streams.</summary>
        public StallSample StallSample()
        {
            var facts = (_watched as ICaptureWitness)?.Facts ?? default;
            // A stream counts as expected to move only while it runs and is not paused; its
            // captured count includes the updates the capture witness saw.
            return new(StreamId, !_paused && !HasExited,
                Interlocked.Read(ref _framesCaptured) + facts.Updates, facts.Rebuilds, facts.Losses,
                Interlocked.Read(ref _framesSent), !_leavesPointerOut || facts.Updates > 0);
        }

        /// <summary>What the capture watches, for the line that goes to the client with a note the watch
        /// of the streams makes.</summary>
        public string CaptureCondition => (_watched as ICaptureWitness)?.Condition ?? "";

        /// <summary>The statistics taken as the stream ended.</summary>
        private StreamStatistics? _finalStatistics;

        /// <summary>
        /// Once the thread has ended, the statistics taken in Run's finally are returned, so every
        /// later read gives the same final numbers.
        /// </summary>
        public StreamStatistics GetStatistics() => Volatile.Read(ref _finalStatistics) ?? SnapshotStatistics();

        private StreamStatistics SnapshotStatistics()
        {
            var targeted = Target;
            // Counters are read with Interlocked and sizes with Volatile, since the stream thread
            // writes them; input paths 1, 2 and 3 read as bgra, prepared I420 and a D3D11 texture.
            var stats = new StreamStatistics(StreamId, Volatile.Read(ref _width), Volatile.Read(ref _height),
                Volatile.Read(ref _encoderName), Interlocked.Read(ref _framesCaptured),
                Interlocked.Read(ref _framesSent), Interlocked.Read(ref _keyframes),
                Interlocked.Read(ref _framesSkipped), Interlocked.Read(ref _bytesSent),
                Interlocked.Read(ref _chunksSent), Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _encodeTicks)))
            {
                SessionId = _sessionId,
                CeilingKbps = Volatile.Read(ref _ceilingKbps),
                EncoderKbps = Volatile.Read(ref _encoderKbps),
                InMotion = _moving, MotionChanges = Interlocked.Read(ref _motionChanges),
                ParityChunksSent = Interlocked.Read(ref _parityChunks),
                RepairRequests = Interlocked.Read(ref _repairsTotal),
                Lossy = Volatile.Read(ref _refreshing) != 0,
                PointerLeftOut = _leavesPointerOut,
                PictureWidth = Volatile.Read(ref _pictureWidth),
                PictureHeight = Volatile.Read(ref _pictureHeight),
                Speed = Volatile.Read(ref _speed), PreparedI420Frames = Interlocked.Read(ref _i420Frames),
                PreparedI420Active = Volatile.Read(ref _i420Active) != 0,
                ConfiguredSoftwareWorkers = Volatile.Read(ref _configuredSoftwareWorkers),
                EncoderConfiguration = Volatile.Read(ref _encoderConfiguration),
                EncoderInputPath = Volatile.Read(ref _encoderInputPath) switch
                {
                    1 => "bgra", 2 => "prepared-i420", 3 => "d3d11-texture", _ => "unobserved"
                },
                FreshFramesPerSecond = Volatile.Read(ref _freshFramesPerSecond),
                CompositorPresentationRate = Volatile.Read(ref _compositorPresentationRate),
                Rate = targeted.Fps, ChangesSkipped = _changes.Skipped, Reason = targeted.Reason,
                HostCaptureAge = _captureAge.Snapshot(),
                HostEncodeDuration = _encodeDuration.Snapshot(),
                HostSendDuration = _sendDuration.Snapshot(),
                HostPacingDelay = _pacingDelay.Snapshot()
            };
            return stats;
        }

        /// <summary>
        /// Opens the source and the encoder, reports Started, runs Loop, and on every exit releases
        /// the encoder and the source, and completes Exited last.
        /// </summary>
        private void Run()
        {
            IFrameSource? source = null;
            IVideoEncoder? encoder = null;
            IPointerAwareFrameSource? pointerAware;
            try
            {
                // Everything up to Started is one step: any failure faults Started instead of
                // raising a stream failure.
                try
                {
                    source = _owner._sources.Create(_monitor, _display);
                    _watched = source;
                    pointerAware = source as IPointerAwareFrameSource;
                    if (pointerAware is not null)
                    {
                        // A client that draws the pointer itself gets pictures without it.
                        pointerAware.DrawPointer = !_localPointer;
                        _leavesPointerOut = _localPointer;
                    }
                    int width = source.Width, height = source.Height;
                    // Sizes outside 1 to 65535 are refused, since the client is told them as
                    // ushort.
                    if (width is < 1 or > ushort.MaxValue || height is < 1 or > ushort.MaxValue)
                        throw new FrameSourceException($"The frame source of monitor {StreamId} reports an unusable size {width}x{height}.");
                    _nativeWidth = width;
                    _nativeHeight = height;
                    _announced = new(width, height);
                    encoder = OpenEncoder(source, width, height);
                    // Opens at the asked rate first and may then reopen at the software cap.
                    encoder = CapSoftwareRate(source, encoder, width, height);
                    Volatile.Write(ref _width, width);
                    Volatile.Write(ref _height, height);
                    // Published only after the encoder is open, so StartAsync returns streams that
                    // are ready to send.
                    _started.TrySetResult(new(StreamId, (ushort)width, (ushort)height));
                }
                catch (Exception error)
                {
                    _owner._logger.LogError(error, "Stream {StreamId} could not be started", StreamId);
                    // A failed start returns from the try, so the finally still releases whatever
                    // was opened.
                    _started.TrySetException(error);
                    return;
                }
                try
                {
                    Loop(source, ref encoder);
                }
                catch (Exception error)
                {
                    // An error during a stop is expected as resources go away, so only an error
                    // while running is told to the client.
                    if (!_stop)
                    {
                        _owner._logger.LogError(error, "Stream {StreamId} failed", StreamId);
                        _owner._events.OnStreamFailed($"stream {StreamId}: {error.Message}");
                    }
                }
            }
            finally
            {
                // The statistics are taken before the source and the encoder are released.
                Volatile.Write(ref _finalStatistics, SnapshotStatistics());
                // The source is dropped from _watched before release, so StallSample and
                // CaptureCondition stop reading it.
                _watched = null;
                DisposeQuietly(encoder);
                // An ended stream no longer takes part in the shared worker pool.
                Volatile.Write(ref _configuredSoftwareWorkers, 0);
                // A change still pending is cancelled, since this stream can no longer meet the
                // others.
                CancelSoftwareWorkerChange();
                DisposeQuietly(source);
                // Completed before the pause source, so a pause waiting on either finishes with
                // the stream marked as exited.
                _exited.TrySetResult();
                lock (_pauseGate)
                    _pauseReached?.TrySetResult();
                // Disposed last, after nothing in the thread waits on it any more.
                _waiter.Dispose();
            }
        }

        /// <summary>When the encoder works on the processor everything more is only more load on it, right
        /// when a picture can least be spared: its rate is held at what such an encoder can do.</summary>
        private IVideoEncoder CapSoftwareRate(IFrameSource source, IVideoEncoder encoder, int width, int height)
        {
            // Only libopenh264 asked for more than SoftwareMaxFps is capped; a limit of 0 or less
            // turns the cap off.
            int most = _owner._options.SoftwareMaxFps;
            if (most <= 0 || _fps <= most || !string.Equals(encoder.EncoderName, "libopenh264", StringComparison.OrdinalIgnoreCase))
                return encoder;
            // For example, 120 fps asked with a cap of 60 reopens at 60, and a failed reopening
            // restores 120.
            int before = _fps;
            _owner._logger.LogInformation("Stream {StreamId}: the encoder {Encoder} works on the processor; the stream sends at most {Most} of {Fps} frames a second",
                StreamId, encoder.EncoderName, most, before);
            Volatile.Write(ref _fps, most);
            SoftwareCapped = true;
            // The ceiling, the automatic ceiling, the software rate control and the ladder are
            // cleared before the reopening, so nothing from the first opening carries over.
            Volatile.Write(ref _ceilingKbps, 0);
            _ceilingPixels = 0;
            _auto = null;
            _softwareRate = null;
            _ladder = null;
            _step = default;
            // The first encoder is released before the new one opens, so both are never open at
            // once.
            encoder.Dispose();
            try
            {
                var opened = OpenEncoder(source, width, height, "libopenh264");
                _softwareRate?.Settle(restarted: true);
                return opened;
            }
            catch (VideoCodecException error)
            {
                // A device that refused the lower rate gets the requested one back rather than none.
                _owner._logger.LogWarning(error, "Stream {StreamId}: the encoder could not be opened at the software rate; keeping the requested rate", StreamId);
                // Only a codec failure falls back; the same state is cleared again, and any error
                // from this last opening propagates to Run.
                Volatile.Write(ref _fps, before);
                SoftwareCapped = false;
                Volatile.Write(ref _ceilingKbps, 0);
                _ceilingPixels = 0;
                _auto = null;
                _softwareRate = null;
                _ladder = null;
                _step = default;
                return OpenEncoder(source, width, height);
            }
        }

        private static bool IsSoftwareH264(FfmpegH264Encoder encoder) =>
            string.Equals(encoder.EncoderName, "libopenh264", StringComparison.OrdinalIgnoreCase);

        private static string DiagnosticEnabled(bool? value) =>
            value.HasValue ? value.GetValueOrDefault() ? "true" : "false" : "unknown";

        /// <summary>
        /// Only libopenh264 gets a background detection status; other FFmpeg encoders are not
        /// applicable and any other encoder is unknown.
        /// </summary>
        private static string PolicyStatus(FfmpegH264Encoder? encoder) =>
            encoder is null ? "unknown" : IsSoftwareH264(encoder) ?
                StreamController.ChromaPolicyStatus(encoder.BackgroundDetectionConfiguredEnabled,
                    encoder.BackgroundDetectionNativeEnabled, encoder.SoftwareChromaPolicy,
                    encoder.SoftwareChromaPolicyError) : "not-applicable";

        // Operating-system and FFmpeg values are used as data, never as executable characters or a line break.
        private static string DiagnosticValue(string? value, int maximum = 96)
        {
            // A blank value becomes "unreported"; at most maximum characters are kept and control
            // characters become spaces, so a value cannot break the log line.
            var sanitized = new string((string.IsNullOrWhiteSpace(value) ? "unreported" : value).Take(maximum)
                .Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            string json = JsonSerializer.Serialize(sanitized, DiagnosticJson);
            // The JSON form may be longer than the text because of escapes; maximum + 2 allows for
            // the two quotes.
            if (json.Length <= maximum + 2)
                return json;
            // Binary search for the longest prefix whose JSON fits. With maximum 16 and 16 quote
            // characters, each escaped to two, the JSON is 34 long; 8 characters give 16 + 2 = 18,
            // which fits.
            int low = 0, high = sanitized.Length;
            while (low < high)
            {
                int candidate = (low + high + 1) / 2;
                if (JsonSerializer.Serialize(sanitized[..candidate], DiagnosticJson).Length <= maximum + 2)
                    low = candidate;
                else
                    high = candidate - 1;
            }
            return JsonSerializer.Serialize(sanitized[..low], DiagnosticJson);
        }

        private string EncoderConfiguration(
            IVideoEncoder encoder,
            VideoEncoderOptions options,
            int sourceWidth,
            int sourceHeight)
        {
            // Only an FFmpeg encoder reports its software details; background detection is asked
            // off only for libopenh264.
            var software = encoder as FfmpegH264Encoder;
            var invariant = CultureInfo.InvariantCulture;
            bool? requestedBackgroundDetection = software is not null && IsSoftwareH264(software) ? false : null;
            // The generation is incremented inside the string itself, so every built line takes a
            // new number.
            string status = $"encoder-config sid={_sessionId} stream={StreamId} generation=" +
                $"{(_encoderGeneration = _encoderGeneration + 1)} encoder={DiagnosticValue(encoder.EncoderName, 64)}" +
                string.Create(invariant, $" source={sourceWidth}x{sourceHeight} configured-bgra-input={encoder.FrameWidth}x{encoder.FrameHeight}" +
                $" picture={encoder.Width}x{encoder.Height} coded={encoder.CodedWidth}x{encoder.CodedHeight}") +
                string.Create(invariant, $" requested-profile={_profile} requested-quality={_quality?.ToString() ?? "explicit-bitrate"}" +
                $" requested-fps={_requestedFps} target-fps={_fps} configured-encoder-fps={_rate}") +
                FormattableString.Invariant($" configured-software-workers={software?.ConfiguredSoftwareThreads ?? 0} ffmpeg-version={DiagnosticValue(software is null ? null : Galnevia.Media.FfmpegLoader.Version)}") +
                FormattableString.Invariant($" encoder-implementation-version={DiagnosticValue(software?.EncoderImplementationVersion)} software-chroma-policy={DiagnosticValue(software?.SoftwareChromaPolicy)}") +
                FormattableString.Invariant($" background-detection-requested={DiagnosticEnabled(requestedBackgroundDetection)} background-detection-configured={DiagnosticEnabled(software?.BackgroundDetectionConfiguredEnabled)} background-detection-native={DiagnosticEnabled(software?.BackgroundDetectionNativeEnabled)} background-detection-status={PolicyStatus(software)} software-chroma-policy-error={DiagnosticValue(software?.SoftwareChromaPolicyError ?? "unknown", 128)}") +
                FormattableString.Invariant($" requested-rate-control={options.RateControl} rate-control={DiagnosticValue(software?.RateControl.ToString(), 32)} requested-bitrate-kbps={options.BitrateKbps} opened-bitrate-kbps={DiagnosticValue(software?.BitrateKbps.ToString(invariant), 16)} requested-min-quantizer={options.MinQuantizer} requested-buffer-kbits={options.BufferKbits} requested-slices={options.Slices} requested-speed={options.Speed} encoder-speed={DiagnosticValue(software?.Speed.ToString(invariant), 16)}") +
                FormattableString.Invariant($" intra-refresh-period={encoder.IntraRefreshPeriod} ffmpeg-options-context-tuning={DiagnosticValue(software?.AppliedEncoderTuning, 384)}");
            // Keep the line bounded; a truncated line is incomplete.
            return status.Length <= 2048 ? status : status[..2048];
        }

        /// <summary>Opens the encoder again, for a new size of the monitor or a new step of the ladder;
        /// a step that cannot be opened is given up and the ladder stops.</summary>
        private Media.IVideoEncoder Reopen(IFrameSource source, IVideoEncoder current,
            ref IVideoEncoder? holder, LoadStep? step)
        {
            // Reopens for a new monitor size, a ladder step or both; the current encoder is always
            // released before the new one opens.
            int width = source.Width, height = source.Height;
            bool resized = width != _nativeWidth || height != _nativeHeight;
            if (resized)
            {
                _owner.DiagnosticCapture?.Stop(DiagnosticMediaStopReason.LocalCaptureChanged, _sessionId);
                // A client that cannot follow a new size gets an exception, which ends the stream
                // through Loop's failure path.
                if (!_resizable)
                    // A client that cannot follow a new size is stopped.
                    throw new FrameSourceException($"A program changed the resolution of monitor {StreamId} from {_nativeWidth}x{_nativeHeight} to {width}x{height}, and this client cannot follow that: it needs a newer version of Galnevia.");
                if (width is < 1 or > ushort.MaxValue || height is < 1 or > ushort.MaxValue)
                    throw new FrameSourceException($"The frame source of monitor {StreamId} reports an unusable size {width}x{height}.");
                _owner._logger.LogInformation("Stream {StreamId}: the resolution of the monitor changed from {OldWidth}x{OldHeight} to {Width}x{Height}; opening the encoder again", StreamId, _nativeWidth, _nativeHeight, width, height);
            }
            // The step and the rate cause before the change, put back if the new step cannot be opened.
            var before = _step;
            // Kept so that a step which cannot be opened puts back both the step and its cause.
            var standing = (_rateCause, _rateStage, _rateWorker);
            if (step is { } next)
            {
                _owner._logger.LogInformation("Stream {StreamId}: {Step} now, {Before} before: {Reason}", StreamId, next, before, _ladder?.LastReason ?? "");
                _step = next;
                // A raise takes over the cause that was pending for it.
                if (_pendingCause is { } reopening && next.Rate > before.Rate)
                    (_rateCause, _rateStage, _rateWorker) = reopening;
            }
            // The caller's holder is cleared before the release, so Run never disposes the same
            // encoder twice if the opening below throws.
            holder = null;
            current.Dispose();
            if (resized)
            {
                _nativeWidth = width;
                _nativeHeight = height;
                Volatile.Write(ref _width, width);
                Volatile.Write(ref _height, height);
                _announced = new(width, height);
                // The client hears of the new size before the encoder is opened for it.
                _owner._events.OnStreamResized(new(StreamId, (ushort)width, (ushort)height));
            }
            Media.IVideoEncoder opened;
            // Only a failure of a ladder step without a resize is caught; a failure at a new size
            // propagates and ends the stream.
            try
            {
                opened = OpenEncoder(source, width, height);
            }
            catch (VideoCodecException error) when (step is not null && !resized)
            {
                // A codec that could not be opened at the new step keeps the step it had, and the ladder
                // stops for the rest of the stream.
                _owner._logger.LogWarning("Stream {StreamId}: no encoder could be opened for {Step} ({Error}); the stream stays at {Before}", StreamId, _step, error.Message, before);
                // The stream goes back to the previous step and cause, and the ladder is turned
                // off for the rest of the stream so the failed step is not tried again.
                _step = before;
                (_rateCause, _rateStage, _rateWorker) = standing;
                _ladder = null;
                _ladderOff = true;
                opened = OpenEncoder(source, width, height);
            }
            holder = opened;
            // Every reopening tells the awake request the encoders of all pipelines.
            _owner.TellEncoders(_owner._pipelines);
            return opened;
        }

        private int TakeChange(IFrameSource source, bool waited)
        {
            // The changes counted are those since the counter was last read; a new counter counts one.
            long? taken = null;
            // A capture that came from waiting counts one change unless the source keeps a
            // counter.
            if (waited)
                taken = 1;
            if (source is IScreenChangeSource counter && counter.ScreenChanges is { } registered)
            {
                // The same counter that has not gone back gives the difference, so 10 last time
                // and 13 now give 3; a new or reset counter counts 1.
                taken = registered.Counter == _changeCounter && registered.Count >= _changeCount
                    ? registered.Count - _changeCount : 1;
                _changeCounter = registered.Counter;
                _changeCount = registered.Count;
            }
            // The sequencer returns the changes that were not taken in a slot, which the period
            // report adds up.
            return _changes.Take(Stopwatch.GetTimestamp(), taken);
        }

        private void NothingNew(IFrameSource source)
        {
            // While the source reports failing capture, neither the quiet time nor the alive
            // messages move on.
            if (source is IScreenChangeSource { CaptureFailing: true })
                return;
            long now = Stopwatch.GetTimestamp();
            _changes.Quiet(now);
            if (Stopwatch.GetElapsedTime(_lastSent, now) >= _owner._options.AlivePeriod)
                SendAlive();
        }

        /// <summary>One idle picture: heartbeat, position and changes only.</summary>
        private void SendAlive()
        {
            if (_paused || _stop)
                return;
            // The alive message carries the same change rate, reason and current value a frame
            // would.
            StreamAliveHeader header = new(StreamId, (byte)_changes.Rate, Target.Reason, _changes.Current);
            // Six bytes on the stack, written by the header and sent at once, with no allocation.
            Span<byte> chunk = stackalloc byte[6];
            header.Write(chunk);
            _owner._sink.SendVideoChunk(_sessionId, chunk);
            _lastSent = Stopwatch.GetTimestamp();
        }

        /// <summary>How long to hold the next capture: no longer than it takes for a picture to be sent
        /// for the sake of whoever receives the picture, should nothing change before then.</summary>
        private TimeSpan CaptureUntilAlive(TimeSpan timeout) =>
            TimeSpan.FromMilliseconds(Math.Max(1.0, Math.Min(timeout.TotalMilliseconds,
                (_owner._options.AlivePeriod - Stopwatch.GetElapsedTime(_lastSent)).TotalMilliseconds)));

        /// <summary>The stream's own thread: take the current picture when the clock says so, encode it,
        /// and send what comes out, while the periodic measurements adjust the encoder.</summary>
        private void Loop(IFrameSource source, ref IVideoEncoder? holder)
        {
            // The local copy is the encoder in use; holder is kept equal to it whenever one is
            // open, so Run releases the right one.
            var encoder = holder ?? throw new ArgumentNullException(nameof(holder));
            bool game = _profile == SessionProfile.Game;
            // A desktop stream watches how much the screen moves.
            if (_profile == SessionProfile.Work)
            {
                // Only a desktop stream watches motion, starting from the current capture count
                // and presentation snapshot.
                _motion = new(Math.Max(1, _rate), _owner._options.Motion);
                _motionCaptured = Interlocked.Read(ref _framesCaptured);
                _motionPresentation = (source as IPresentationFrameSource)?.Presentation;
                _motionTickMs = (long)Stopwatch.GetElapsedTime(0).TotalMilliseconds;
            }
            // The slot length in Stopwatch ticks: 10,000,000 ticks a second at 60 fps gives
            // 166,666.7 ticks.
            double interval = (double)Stopwatch.Frequency / _rate;
            // A game never waits for a change; a desktop waits up to IdlePollInterval in each
            // capture.
            TimeSpan idlePoll = game ? TimeSpan.Zero : _owner._options.IdlePollInterval;
            var textureSource = source as ITextureFrameSource;
            VideoFrame? arrived = null;
            bool textureSeen = false;
            bool preparedSeen = false;
            long deviceChangeSince = 0;
            // The first picture after the start is forced through the encoder.
            bool forceSend = true;
            bool wasPaused = false;
            _lastSent = Stopwatch.GetTimestamp();
            double next = Stopwatch.GetTimestamp();
            var measured = new PeriodReport(Stopwatch.GetTimestamp());
            var period = NewStreamMeter(Stopwatch.GetTimestamp());
            var autoPeriod = (long)(_owner._options.AutoPeriod.TotalSeconds * Stopwatch.Frequency);
            var idleAfter = (long)(_owner._options.IdleAfter.TotalSeconds * Stopwatch.Frequency);
            var idleRepeat = (long)(_owner._options.IdleRepeatInterval.TotalSeconds * Stopwatch.Frequency);
            long idleSince = Stopwatch.GetTimestamp();
            long lastFrameSent = idleSince;
            LoadStep? step = null;
            try
            {
                while (!_stop)
                {
                    // A pending ladder step or size change cancels a worker change as mandatory;
                    // otherwise a finished worker change restarts the timing from now, with a
                    // forced picture.
                    if (step is not null || source.Width != _nativeWidth || source.Height != _nativeHeight)
                        CancelSoftwareWorkerChange(mandatory: true);
                    else if (ReconfigureSoftwareWorkers(source, ref encoder, ref holder))
                    {
                        forceSend = true;
                        period = NewStreamMeter(Stopwatch.GetTimestamp());
                        next = Stopwatch.GetTimestamp();
                        continue;
                    }
                    StreamPeriod? softwarePeriod = null;
                    // The five-second log report, with the ceiling shown only when a quality
                    // strategy sets one.
                    if (measured.Due(Stopwatch.GetTimestamp()))
                        measured.Write(_owner._logger, _sessionId, StreamId, Stopwatch.GetTimestamp(),
                            _quality is null ? 0 : Volatile.Read(ref _ceilingKbps), _rate);
                    // While paused the thread reports the pause on every turn and checks again
                    // every 200 ms or on a wake.
                    if (_paused)
                    {
                        ReportPauseReached();
                        wasPaused = true;
                        _waiter.Wait(TimeSpan.FromMilliseconds(200));
                        continue;
                    }
                    long now = Stopwatch.GetTimestamp();
                    long nowMs = (long)Stopwatch.GetElapsedTime(0, now).TotalMilliseconds;
                    // The first turn after a pause starts afresh: the schedule, the meter, the
                    // change base, the requests and every rate control settle, and nothing
                    // measured before the pause counts.
                    if (wasPaused)
                    {
                        wasPaused = false;
                        forceSend = true;
                        next = now;
                        period = NewStreamMeter(now);
                        _changes.Rebase();
                        Interlocked.Exchange(ref _requests, 0);
                        // Requests made before or during the pause count as answered, so the first
                        // keyframe after a resume is not taken for a recovery frame.
                        _recoveryAnswered = Volatile.Read(ref _recoveryRequested);
                        _auto?.Settle();
                        _softwareRate?.Settle();
                        _ladder?.Settle();
                        idleSince = now;
                        _compensation.Reset();
                        if (_motion is not null)
                        {
                            _motion.Reset();
                            _motionCaptured = Interlocked.Read(ref _framesCaptured);
                            _motionPresentation = (source as IPresentationFrameSource)?.Presentation;
                            _motionTickMs = nowMs;
                            if (_moving)
                                ApplyMotion(encoder, nowMs);
                        }
                    }
                    // Each period: the pictures asked for and sent, for the ladder, the ceiling and the
                    // shared worker trial.
                    if (now - period.Start >= autoPeriod)
                    {
                        // Taken and cleared at once, so requests arriving meanwhile count in the
                        // next period.
                        var request = Interlocked.Exchange(ref _requests, 0);
                        int due = (int)(request & 0xffffffff), dueBehind = (int)(request >> 32);
                        // The meter gives the period's measures and starts a new period at now.
                        var window = period.Take(now, _rate);
                        var compositor = PresentationRate(source, window.Seconds);
                        Volatile.Write(ref _freshFramesPerSecond, window.FreshFrames / Math.Max(0.001, window.Seconds));
                        Volatile.Write(ref _compositorPresentationRate, compositor);
                        // While the desktop moves, the compensation is given the higher of the
                        // fresh frame rate and the presentation rate, capped at the stream's rate,
                        // and may lower its multiplier.
                        if (_moving && Compensable(encoder))
                        {
                            double changes = Math.Min(_rate, Math.Max(window.FreshFrames / window.Seconds, compositor));
                            if (_compensation.Period(nowMs, _rate, changes) is not null)
                                Recompensate(encoder, "the screen changes less often");
                        }
                        // Only participants report, and the last flag tells whether any keyframe
                        // request came in, behind or not.
                        if (IsSoftwareWorkerParticipant)
                        {
                            _owner.ObserveSoftwareWorkers(this, new(StreamId, window.Seconds, window.Due, window.Sent,
                                window.FreshFrames, window.BusySeconds, window.EncodeSeconds, window.SendSeconds,
                                compositor, _pictureWidth, _pictureHeight, _rate,
                                dueBehind > 0 || due > dueBehind)
                            {
                                PresentationIdentity = _lastPresentation?.Identity,
                                PresentationGeneration = _lastPresentation?.Generation ?? 0
                            }, now);
                        }
                        bool hostBusy = false;
                        if (_ladder is { } ladder)
                        {
                            // When the ladder can ease the decoder, requests because the client is
                            // behind are taken out of the due count.
                            if (ladder.CanEaseDecoder)
                                due -= dueBehind;
                            // The ladder defers shrinking the picture while the shared worker
                            // trial protects the spatial step.
                            var load = new LoadPeriod(window.Seconds, window.Due, window.Sent, window.BusySeconds, dueBehind)
                            {
                                DeferHostShrink = IsSoftwareWorkerParticipant &&
                                    Volatile.Read(ref _owner._protectSoftwareSpatialStep)
                            };
                            var verdict = ladder.Next(in load);
                            hostBusy = verdict.HostBusy;
                            // A moved step is held until the next due slot reopens the encoder; a
                            // raise remembers whose load caused it, a lowering remembers none.
                            if (verdict.Step is { } moved)
                            {
                                step = moved;
                                if (moved.Rate > _step.Rate)
                                    _pendingCause = verdict.ForDecoder
                                        ? (RateCause.ClientDecoder, BusyStage.None, StageWorker.Processor)
                                        : HostRateCause(window, encoder.EncoderName);
                                else
                                    _pendingCause = null;
                            }
                        }
                        // The period for the rate controls: a busy host counts nothing as met, a
                        // game counts every due picture, a moving desktop what DueInMotion allows,
                        // and a still desktop nothing.
                        if (_auto is not null || _softwareRate is not null)
                        {
                            int met = hostBusy ? 0 : game ? window.Due :
                                _moving ? StreamController.DueInMotion(window.Seconds, _rate, compositor) : 0;
                            var link = _owner._judge.View;
                            var judged = new StreamPeriod(window.Seconds, met, window.Sent, due, window.Kbps,
                                link.Fresh ? link.Loss : 0, link.Fresh ? link.QueueMs : 0,
                                Interlocked.Exchange(ref _repairRequests, 0), link.Fresh);
                            // The software rate control gets its period after the lossy check
                            // below, since reopening for both in one turn would clash; the
                            // automatic ceiling moves the live bitrate at once.
                            if (_softwareRate is not null)
                                softwarePeriod = judged with { LinkReported = link.Fresh && link.HasVideoSamples };
                            else if (_auto!.Next(judged) is { } ceiling && MoveCeiling(encoder, ceiling, _auto.LastReason))
                                forceSend = true;
                        }
                    }
                    if (_motion is not null && nowMs - _motionTickMs >= 100)
                    {
                        // Every 100 ms the motion gauge takes the larger of the captured changes
                        // and the compositor's presentations.
                        long captured = Interlocked.Read(ref _framesCaptured);
                        long changes = captured - _motionCaptured;
                        _motionCaptured = captured;
                        // Presentations count only against the same source and generation.
                        var current = (source as IPresentationFrameSource)?.Presentation;
                        // Presentations count only when source identity and generation are the
                        // same and the count has not gone back; otherwise they count 0.
                        long presented = current is { } latest && _motionPresentation is { } previous &&
                            latest.Identity == previous.Identity && latest.Generation == previous.Generation &&
                            latest.PresentedFrames >= previous.PresentedFrames
                                ? latest.PresentedFrames - previous.PresentedFrames : 0;
                        _motionPresentation = current;
                        _motionTickMs = nowMs;
                        int count = (int)Math.Min(int.MaxValue, Math.Max(changes, presented));
                        _motion.Count(count);
                        _motion.Rate = Math.Max(1, _rate);
                        // A change of the motion state applies the new buffer; otherwise, while
                        // moving, the compensation may raise its multiplier.
                        if (_motion.Tick(nowMs, false))
                        {
                            if (ApplyMotion(encoder, nowMs))
                                forceSend = true;
                        }
                        else if (_moving && Compensable(encoder) && _compensation.Tick(nowMs, _rate, count) is not null)
                            Recompensate(encoder, "the screen changes more often");
                    }
                    // The lossy state of the link decides whether the encoder runs in its lossy
                    // mode.
                    bool lossy = _owner._judge.Lossy;
                    bool lossyChanged = false;
                    // An OpenH264 stream under the software rate control declines the lossy mode
                    // once, and _lossyRefused keeps it from trying again for the rest of the
                    // stream.
                    if (lossy != _lossy && !_lossyRefused && !_paused &&
                        _softwareRate is not null && string.Equals(encoder.EncoderName, "libopenh264", StringComparison.OrdinalIgnoreCase))
                    {
                        // OpenH264 keeps its encoder and slices on a lossy link.
                        _lossy = lossy;
                        _lossyRefused = true;
                        _owner._logger.LogInformation("Stream {StreamId}: OpenH264 keeps its encoder and slices on the lossy link; intra refresh is unavailable", StreamId);
                    }
                    // Any other encoder is opened again for the new link state, the rate controls
                    // settle, and the next picture is forced.
                    if (lossy != _lossy && !_lossyRefused && !_paused)
                    {
                        _lossy = lossy;
                        // An alive message goes out before the reopening, so the client hears from
                        // the stream while the encoder is closed.
                        SendAlive();
                        holder = null;
                        encoder.Dispose();
                        encoder = OpenEncoder(source, source.Width, source.Height);
                        holder = encoder;
                        _owner.TellEncoders(_owner._pipelines);
                        forceSend = true;
                        period = NewStreamMeter(Stopwatch.GetTimestamp());
                        Interlocked.Exchange(ref _requests, 0);
                        Interlocked.Exchange(ref _repairRequests, 0);
                        _auto?.Settle();
                        _softwareRate?.Settle();
                        _ladder?.Settle();
                        lossyChanged = true;
                    }
                    // Skipped in the turn of a lossy reopening; a software rate target reopens the
                    // encoder, and restarts the timing only if a new encoder was actually opened.
                    if (!lossyChanged && softwarePeriod is { } softwareStep &&
                        _softwareRate is { } softwareRate && softwareRate.Next(softwareStep) is { } softwareTarget)
                    {
                        SendAlive();
                        var reopened = ReopenSoftwareRate(source, encoder, softwareTarget, softwareRate.LastReason);
                        if (!ReferenceEquals(reopened, encoder))
                        {
                            encoder = reopened;
                            holder = encoder;
                            forceSend = true;
                            period = NewStreamMeter(Stopwatch.GetTimestamp());
                            next = Stopwatch.GetTimestamp();
                        }
                    }
                    // Not yet due: sleep until the slot, or until a request wakes the thread.
                    if (next > now)
                    {
                        _waiter.Wait(TimeSpan.FromSeconds((next - now) / Stopwatch.Frequency));
                        continue;
                    }
                    // A keyframe asked for is produced now rather than at the next tick.
                    if ((Interlocked.Exchange(ref _keyframeRequested, 0) | Interlocked.Exchange(ref _diagnosticKeyframe, 0)) != 0)
                        forceSend = true;
                    // A new step or a new size of the screen opens the encoder again before the next picture.
                    if (step is not null || source.Width != _nativeWidth || source.Height != _nativeHeight)
                    {
                        // A ladder move settles the other controls but not the ladder, which
                        // already accounts for its own move.
                        bool ladderMove = step is not null;
                        SendAlive();
                        encoder = Reopen(source, encoder, ref holder, step);
                        step = null;
                        _pendingCause = null;
                        // The interval is recomputed because a new step may carry a new rate.
                        interval = (double)Stopwatch.Frequency / _rate;
                        // A picture taken at the old size can never be handed over after that.
                        if (arrived is not null && (arrived.Width != _nativeWidth || arrived.Height != _nativeHeight))
                        {
                            arrived.Dispose();
                            arrived = null;
                        }
                        // A fresh encoder needs one texture before a repeat may be asked for
                        // again.
                        textureSeen = textureSource is not null;
                        forceSend = true;
                        period = NewStreamMeter(Stopwatch.GetTimestamp());
                        Interlocked.Exchange(ref _requests, 0);
                        _auto?.Settle();
                        _softwareRate?.Settle();
                        // The ladder is not settled when the move is the ladder's own.
                        if (!ladderMove)
                            _ladder?.Settle();
                    }
                    // The device the pictures are on now; 0 when there are none, or no texture
                    // source.
                    nint device = textureSource?.TextureDevice ?? 0;
                    // An encoder bound to a graphics device the pictures are no longer on is opened again.
                    if (encoder is ITextureVideoEncoder onDevice && onDevice.TextureDevice != 0 && onDevice.TextureDevice != device)
                    {
                        // A device that disappears is given up to DeviceWait to come back, polling
                        // every DevicePoll, before the encoder is reopened without it; a move to
                        // another device reopens at once.
                        if (device == 0 && deviceChangeSince == 0)
                            deviceChangeSince = Stopwatch.GetTimestamp();
                        if (device != 0 || Stopwatch.GetElapsedTime(deviceChangeSince) > DeviceWait)
                        {
                            _owner._logger.LogWarning("Stream {StreamId}: the pictures {Moved}; opening the encoder again", StreamId,
                                device == 0 ? "are no longer on a graphics device" : "moved to another graphics device");
                            SendAlive();
                            holder = null;
                            encoder.Dispose();
                            encoder = OpenEncoder(source, source.Width, source.Height);
                            holder = encoder;
                            _owner.TellEncoders(_owner._pipelines);
                            deviceChangeSince = 0;
                            forceSend = true;
                        }
                        else
                            _waiter.Wait(DevicePoll);
                    }
                    else
                        deviceChangeSince = 0;
                    // The recovery wait and the pacing wait are measured per frame, so they start
                    // at zero.
                    _recoveryWaitTicks = 0;
                    _framePacingTicks = 0;
                    long started = Stopwatch.GetTimestamp();
                    // A game is idle after IdleAfter with no fresh picture; while idle it repeats
                    // a picture only once IdleRepeatInterval has passed since the last frame it
                    // sent.
                    bool idle = game && started - idleSince >= idleAfter;
                    // A running game repeats every slot; an idle one only when the repeat time has
                    // come.
                    bool repeat = game && (!idle || started - lastFrameSent >= idleRepeat);
                    long waited = 0;
                    bool edgeWaited = false;
                    EncodedAccessUnit? unit;
                    long convertStart;
                    var textureEncoder = encoder as ITextureVideoEncoder;
                    // Texture path: the picture goes straight to an encoder on the same device,
                    // asking the source for a repeat only once a texture has been seen.
                    if (textureEncoder is not null && textureEncoder.TextureDevice != 0 && textureSource is not null)
                    {
                        var (seat, outputWidth) = textureEncoder.NextTexture();
                        // An unchanged texture counts as nothing new for the quiet time, even when
                        // it comes back to be sent again.
                        var frame = textureSource.WaitForTexture(TimeSpan.Zero, seat, outputWidth, (repeat || forceSend) && textureSeen);
                        if (frame is not { Changed: true })
                            NothingNew(source);
                        if (frame is not null)
                            waited = Stopwatch.GetTimestamp() - started;
                        else if (idlePoll > TimeSpan.Zero)
                        {
                            edgeWaited = true;
                            frame = textureSource.WaitForTexture(CaptureUntilAlive(idlePoll), seat, outputWidth, false);
                            if (frame is not { Changed: true })
                                NothingNew(source);
                        }
                        // A desktop without a picture just checks again; a game moves its schedule
                        // on, and an idle slot that is not a repeat is not counted as due.
                        if (frame is not { } texture)
                        {
                            if (!game)
                                continue;
                            if (idle && !repeat)
                                period.NotDue();
                            next = Advance(next, interval, game);
                            continue;
                        }
                        textureSeen = true;
                        // Only a changed picture counts as fresh, as captured, and as a reason to
                        // read the pointer shape.
                        if (texture.Changed)
                        {
                            period.Fresh();
                            measured.Skipped(TakeChange(source, edgeWaited));
                            idleSince = Stopwatch.GetTimestamp();
                            measured.Captured(idleSince - started);
                            Interlocked.Increment(ref _framesCaptured);
                            TakePointerShape(source);
                        }
                        // A pause or a stop that came during the capture drops the picture before
                        // encoding.
                        if (_paused || _stop)
                            continue;
                        period.Captured(waited);
                        convertStart = Stopwatch.GetTimestamp();
                        ObserveCaptureAge(texture.CaptureTimestampMicros);
                        Volatile.Write(ref _encoderInputPath, 3);
                        unit = textureEncoder.EncodeTexture(texture.CaptureTimestampMicros, forceSend);
                    }
                    else
                    {
                        // The capture's own wait clock is read only while software accounting is
                        // on, so the time spent waiting can be taken out of the work.
                        var waitClock = _softwareAccounting ? source as ICaptureWaitClock : null;
                        var waitedBefore = waitClock?.Waited ?? TimeSpan.Zero;
                        VideoFrame? outgoing = null;
                        CapturedFrame? captured;
                        I420VideoFrame? i420 = null;
                        bool i420Changed = false;
                        // Prepared path: a source that prepares I420 may give a BGRA picture, an
                        // I420 one or both; a repeat is asked for only when no BGRA picture is
                        // held.
                        if (_prepareI420 && source is IPreparedI420FrameSource prepared)
                        {
                            var candidate = prepared.WaitForPreparedFrame(TimeSpan.Zero, (repeat || forceSend) && arrived is null);
                            if (candidate is not { Changed: true })
                                NothingNew(source);
                            if (candidate is not null)
                                waited = Stopwatch.GetTimestamp() - started;
                            else if (idlePoll > TimeSpan.Zero && (!forceSend || arrived is null))
                            {
                                edgeWaited = true;
                                candidate = prepared.WaitForPreparedFrame(CaptureUntilAlive(idlePoll), false);
                                if (candidate is not { Changed: true })
                                    NothingNew(source);
                            }
                            // The BGRA half of a prepared frame is handled like an ordinary
                            // capture.
                            var bgra = candidate?.Bgra;
                            if (bgra is null)
                                captured = null;
                            else
                                captured = new CapturedFrame(bgra, candidate!.Value.Changed);
                            i420 = candidate?.I420;
                            i420Changed = candidate?.Changed ?? false;
                        }
                        else
                        {
                            captured = source.WaitForFrame(TimeSpan.Zero);
                            if (captured is not { Changed: true })
                                NothingNew(source);
                            if (captured is not null)
                                waited = Stopwatch.GetTimestamp() - started;
                            else if (idlePoll > TimeSpan.Zero && (!forceSend || arrived is null))
                            {
                                edgeWaited = true;
                                captured = source.WaitForFrame(CaptureUntilAlive(idlePoll));
                                if (captured is not { Changed: true })
                                    NothingNew(source);
                            }
                        }
                        // Time spent waiting inside the capture is taken out of the capture time,
                        // so it is not counted as work.
                        if (waitClock is not null && (captured is not null || i420 is not null))
                        {
                            long captureWait = Math.Max(0, (long)((waitClock.Waited - waitedBefore).TotalSeconds *
                                Stopwatch.Frequency));
                            waited = Math.Max(0, Stopwatch.GetTimestamp() - started - captureWait);
                            measured.CaptureWaited(captureWait);
                        }
                        // An I420 picture replaces any held BGRA picture, which could not be
                        // repeated at the right size once the I420 one went out.
                        if (i420 is { } picture)
                        {
                            arrived?.Dispose();
                            arrived = null;
                            // The source already reports another size; the next turn reopens the
                            // encoder before anything is encoded.
                            if (source.Width != _nativeWidth || source.Height != _nativeHeight)
                                continue;
                            preparedSeen = true;
                            if (i420Changed)
                            {
                                period.Fresh();
                                measured.Skipped(TakeChange(source, edgeWaited));
                                idleSince = Stopwatch.GetTimestamp();
                                measured.Captured(idleSince - started);
                                Interlocked.Increment(ref _framesCaptured);
                                TakePointerShape(source);
                            }
                            // A desktop leaves an unchanged I420 picture out unless a picture is
                            // forced, and moves its schedule on.
                            if (_paused || _stop || (!game && !i420Changed && !forceSend))
                            {
                                next = Advance(next, interval, game);
                                continue;
                            }
                            period.Captured(waited);
                            convertStart = Stopwatch.GetTimestamp();
                            ObserveCaptureAge(picture.CaptureTimestampMicros);
                            ObserveI420Input(encoder, true);
                            Volatile.Write(ref _encoderInputPath, 2);
                            Interlocked.Increment(ref _i420Frames);
                            // The prepared-I420 path is only taken when the encoder takes I420; a
                            // cast failure here would surface as a stream failure.
                            unit = ((II420VideoEncoder)encoder).EncodeI420(picture, forceSend);
                            measured.PreparedI420(encoder is FfmpegH264Encoder native ? native.LastI420CopyTicks : 0);
                        }
                        else
                        {
                            if (captured is { } frame)
                            {
                                if (frame.Changed)
                                {
                                    period.Fresh();
                                    measured.Skipped(TakeChange(source, edgeWaited));
                                    idleSince = Stopwatch.GetTimestamp();
                                    measured.Captured(idleSince - started);
                                    Interlocked.Increment(ref _framesCaptured);
                                    TakePointerShape(source);
                                }
                                // The newest picture is kept as the one to repeat; the one it
                                // replaces is released.
                                arrived?.Dispose();
                                arrived = frame.Frame;
                                // A picture at a new size the source also reports waits for the
                                // reopening; one that matches neither the stream nor the source is
                                // a broken source and ends the stream.
                                if (arrived.Width != _nativeWidth || arrived.Height != _nativeHeight)
                                {
                                    if (arrived.Width == source.Width && arrived.Height == source.Height)
                                        // The new size is taken up at the next turn.
                                        continue;
                                    throw new FrameSourceException($"The frame source of monitor {StreamId} handed out a picture of {arrived.Width}x{arrived.Height} while it reports {source.Width}x{source.Height}.");
                                }
                                // A desktop sends only changed or forced pictures; an unchanged
                                // one counts as skipped.
                                if (game || frame.Changed || forceSend)
                                    outgoing = arrived;
                                else
                                    Interlocked.Increment(ref _framesSkipped);
                            }
                            else if ((repeat || forceSend) && arrived is not null)
                            {
                                // The last picture again, with a new timestamp.
                                arrived.CaptureTimestampMicros = HostClock.NowMicros;
                                // The last picture goes out again with the current timestamp, as a
                                // repeat or a forced frame.
                                outgoing = arrived;
                            }
                            // No picture to encode: a desktop without a capture checks again, and
                            // an idle game slot without a repeat is not counted as due.
                            if (outgoing is null)
                            {
                                if (captured is null && !game)
                                    continue;
                                if (captured is null && idle && !repeat && (arrived is not null || preparedSeen))
                                    period.NotDue();
                                next = Advance(next, interval, game);
                                continue;
                            }
                            if (_paused || _stop)
                                continue;
                            period.Captured(waited);
                            convertStart = Stopwatch.GetTimestamp();
                            ObserveCaptureAge(outgoing.CaptureTimestampMicros);
                            ObserveI420Input(encoder, false);
                            Volatile.Write(ref _encoderInputPath, 1);
                            unit = encoder.Encode(outgoing, forceSend);
                        }
                    }
                    // The encoded unit is released at the end of this block, after it has been
                    // sent.
                    using (unit)
                    {
                        long afterEncode = Stopwatch.GetTimestamp();
                        period.Encoded(afterEncode - convertStart);
                        // Preparation is taken from the FFmpeg encoder's last colour conversion
                        // and I420 copy; other encoders report none.
                        period.Prepared(encoder is FfmpegH264Encoder adapted
                            ? adapted.LastConversionTicks + adapted.LastI420CopyTicks : 0);
                        _encodeDuration.Observe((afterEncode - convertStart) * 1000.0 / Stopwatch.Frequency);
                        Interlocked.Add(ref _encodeTicks, afterEncode - convertStart);
                        measured.Encoded(afterEncode - convertStart,
                            encoder is FfmpegH264Encoder converting ? converting.LastConversionTicks : 0);
                        // An encoder that gives nothing for a picture counts a skipped frame.
                        if (unit is null)
                            Interlocked.Increment(ref _framesSkipped);
                        else if (!_paused && !_stop)
                        {
                            // While moving, the frame is paced over the interval stretched by the
                            // compensation's multiplier.
                            SendFrame(unit, _moving ? interval * _compensation.Multiplier : interval);
                            period.Sending(Math.Max(0, Stopwatch.GetTimestamp() - afterEncode - _framePacingTicks));
                            SaySlowFrame(unit, (afterEncode - convertStart) * 1000.0 / Stopwatch.Frequency);
                            // A frame that was not sent whole is counted as skipped, and the next
                            // picture is forced so the client gets a clean start.
                            if (_chunksRefused > 0)
                            {
                                // A frame that did not go out whole is followed by a keyframe.
                                forceSend = true;
                                Interlocked.Increment(ref _framesSkipped);
                            }
                            else
                            {
                                // Only a keyframe that went out whole ends the forcing of
                                // pictures.
                                if (unit.IsKeyframe)
                                {
                                    forceSend = false;
                                    Interlocked.Increment(ref _keyframes);
                                }
                                Interlocked.Increment(ref _framesSent);
                                Interlocked.Add(ref _bytesSent, unit.Length);
                                lastFrameSent = Stopwatch.GetTimestamp();
                                measured.Sent(lastFrameSent - afterEncode, unit.Length);
                                period.Sent(unit.Length);
                            }
                        }
                        // Pacing waits are not work; they are taken out so that a rate cap is not taken for
                        // a busy processor.
                        waited += Stopwatch.GetTimestamp() - convertStart;
                        long work = Math.Max(0, waited - _framePacingTicks);
                        period.Worked(work);
                        measured.Worked(work);
                    }
                    // Schedules the next slot in the same way whatever happened to this picture.
                    next = Advance(next, interval, game);
                }
            }
            finally
            {
                arrived?.Dispose();
            }
        }

        /// <summary>Notes in the log when the encoder's input switches between prepared I420 pictures and BGRA.</summary>
        private void ObserveI420Input(IVideoEncoder encoder, bool active)
        {
            // Logs only when the input switches between prepared I420 and BGRA, not on every
            // frame.
            if (Interlocked.Exchange(ref _i420Active, active ? 1 : 0) == (active ? 1 : 0))
                return;
            if (active)
                _owner._logger.LogInformation("Session {SessionId} stream {StreamId}: GPU-prepared I420 input is active for {Encoder}, {Width}x{Height}",
                    _sessionId, StreamId, encoder.EncoderName, encoder.Width, encoder.Height);
            else
                _owner._logger.LogInformation("Session {SessionId} stream {StreamId}: GPU-prepared I420 input fell back to BGRA for {Encoder}",
                    _sessionId, StreamId, encoder.EncoderName);
        }

        /// <summary>
        /// The host stage that took the most of a period--encoding, capture or preparation--and whether
        /// the graphics card or the processor did that work.
        /// </summary>
        private (RateCause Cause, BusyStage Stage, StageWorker Worker) HostRateCause(
            Measured period, string encoderName)
        {
            // Encoding time is counted without the preparation inside it, then the largest of
            // encoding, capture and preparation names the stage. For example, encode 0.5 s with
            // prepare 0.1 s and capture 0.2 s gives encoding 0.4 s, the largest.
            double encode = Math.Max(0, period.EncodeSeconds - period.PrepareSeconds);
            BusyStage stage = encode >= period.CaptureSeconds && encode >= period.PrepareSeconds
                ? BusyStage.Encoding
                : period.CaptureSeconds >= period.PrepareSeconds ? BusyStage.Capture : BusyStage.Preparation;
            // Encoding is on the graphics card unless the encoder is libopenh264; capture is on
            // the card only when a vendor id is known; preparation always counts as the
            // processor's.
            var worker = stage switch
            {
                BusyStage.Capture when _captureCardVendorId != 0 => StageWorker.GraphicsCard,
                BusyStage.Encoding when !string.Equals(encoderName, "libopenh264", StringComparison.OrdinalIgnoreCase)
                    => StageWorker.GraphicsCard,
                _ => StageWorker.Processor,
            };
            return (RateCause.HostBusy, stage, worker);
        }

        /// <summary>Opens the software encoder again at a new bitrate; the working encoder stays when
        /// that fails, and the software bitrate control stops.</summary>
        private Media.IVideoEncoder ReopenSoftwareRate(IFrameSource source, Media.IVideoEncoder encoder,
            int target, string reason)
        {
            // The ceiling is written before the opening and put back if the opening fails.
            int before = Volatile.Read(ref _ceilingKbps);
            long started = Stopwatch.GetTimestamp();
            Volatile.Write(ref _ceilingKbps, target);
            try
            {
                // The new encoder is opened before the old one is released, so a failure leaves
                // the working encoder in place.
                var opened = OpenEncoder(source, source.Width, source.Height, encoder.EncoderName);
                encoder.Dispose();
                _owner.TellEncoders(_owner._pipelines);
                _owner._logger.LogInformation("Stream {StreamId}: software bitrate reopened from {Before} to {After} kbit/s in {Milliseconds:F1} ms; {Reason}; size and frame rate unchanged",
                    StreamId, before, target, Stopwatch.GetElapsedTime(started).TotalMilliseconds, reason);
                return opened;
            }
            catch (VideoCodecException error)
            {
                // A failed restart ends the software rate control and the automatic ceiling for
                // the rest of the stream.
                Volatile.Write(ref _ceilingKbps, before);
                _softwareRate = null;
                _softwareRateOff = true;
                _auto = null;
                _owner._logger.LogWarning(error, "Stream {StreamId}: software bitrate restart failed; keeping {Before} kbit/s and the working encoder", StreamId, before);
                return encoder;
            }
        }

        /// <summary>Whether the motion compensation may change this encoder's bitrate while it runs.</summary>
        private bool Compensable(IVideoEncoder encoder) =>
            _quality is not null && (!_lossy || _lossyRefused) && TakesBitrateLive(encoder) &&
            encoder is IAdjustableVideoEncoder;

        /// <summary>The rate the encoder is given for a ceiling, with the motion compensation's multiplier,
        /// between 100 and 1,000,000 kbit/s.</summary>
        private int EncoderKbps(int ceilingKbps) =>
            (int)Math.Clamp(Math.Round(ceilingKbps * _compensation.Multiplier), 100, 1_000_000);

        /// <summary>Gives the compensated rate to the encoder again, without an alive message or an IDR frame.</summary>
        private bool Recompensate(IVideoEncoder encoder, string reason)
        {
            // Called when the compensation's multiplier changes while moving; the bitrate is given
            // live, so no alive message and no keyframe are needed.
            int ceilingKbps = Volatile.Read(ref _ceilingKbps);
            int toEncoder = EncoderKbps(ceilingKbps);
            int buffer = StreamController.BufferKbits(_quality!.Value, Steady, encoder.Width, encoder.Height, _rate, toEncoder);
            // The buffer is sized for the compensated rate, not the ceiling.
            if (((IAdjustableVideoEncoder)encoder).TrySetBitrate(toEncoder, buffer))
            {
                Volatile.Write(ref _encoderKbps, toEncoder);
                _owner._logger.LogInformation("Stream {StreamId}: in motion at {Rate:F0} pictures a second, the encoder is given {Kbps} kbit/s for a ceiling of {Ceiling} kbit/s ({Reason})",
                    StreamId, _compensation.RateUsed, toEncoder, ceilingKbps, reason);
                return true;
            }
            // An encoder that refuses the new rate drops the compensation, so its multiplier no
            // longer stretches the pacing.
            _compensation.Reset();
            return false;
        }

        /// <summary>Opens the motion compensation while the picture moves, and lets go once it is still.
        /// Does nothing while the state stands.</summary>
        private bool ApplyMotion(IVideoEncoder encoder, long nowMs)
        {
            // Nothing changes while the motion state stands.
            bool moving = _motion!.Moving;
            if (moving == _moving)
                return false;
            _moving = moving;
            Interlocked.Increment(ref _motionChanges);
            if (moving)
                _owner._logger.LogInformation("Stream {StreamId}: in motion, {Changes:F0} changes of the screen a second (enters at {Bar:F0}, rate {Rate})",
                    StreamId, _motion.PerSecond, _motion.Bar(false), _rate);
            else
                _owner._logger.LogInformation("Stream {StreamId}: still, {Changes:F0} changes of the screen a second (leaves below {Leave:F0})",
                    StreamId, _motion.PerSecond, _motion.Bar(false) / 2d);
            // Entering motion starts the compensation only for an encoder that takes it; leaving
            // motion, or an encoder that cannot, resets it.
            if (moving && Compensable(encoder))
                _compensation.Enter(nowMs, _rate, _motion.PerSecond);
            else
                _compensation.Reset();
            // The encoder gets the new bitrate and buffer; on success the automatic ceiling
            // settles, since its measures belong to the other state.
            if (Compensable(encoder) && encoder is IAdjustableVideoEncoder adjustable)
            {
                int ceilingKbps = Volatile.Read(ref _ceilingKbps);
                int toEncoder = EncoderKbps(ceilingKbps);
                int buffer = StreamController.BufferKbits(_quality!.Value, Steady, encoder.Width, encoder.Height, _rate, toEncoder);
                if (adjustable.TrySetBitrate(toEncoder, buffer))
                {
                    Volatile.Write(ref _encoderKbps, toEncoder);
                    _auto?.Settle();
                    _owner._logger.LogInformation("Stream {StreamId}: rate control buffer {Buffer} kbit for a picture that {Motion}", StreamId, buffer, moving ? "moves" : "stands still");
                    // True only when the picture has just stood still, so Loop forces one picture
                    // at the still buffer.
                    return !moving;
                }
                _compensation.Reset();
            }
            return false;
        }

        /// <summary>Gives the cut-off the watch of the streams works out to the encoder.</summary>
        private bool MoveCeiling(IVideoEncoder encoder, int kbps, string reason)
        {
            // Gives the encoder a new ceiling, compensated while moving, with the buffer for the
            // link.
            int previous = Volatile.Read(ref _ceilingKbps);
            // On a lossy link the buffer is a number of pictures.
            bool lossyLink = _lossy && !_lossyRefused;
            // With a multiplier of 1.25, a ceiling of 8000 kbit/s asks the encoder for 10,000; the
            // result is kept between 100 and 1,000,000.
            int toEncoder = EncoderKbps(kbps);
            // On a lossy link the buffer is LossyBufferPictures pictures at the compensated rate.
            if (encoder is IAdjustableVideoEncoder adjustable &&
                adjustable.TrySetBitrate(toEncoder,
                    StreamController.BufferKbits(_quality.GetValueOrDefault(), Steady, encoder.Width, encoder.Height, _rate, toEncoder,
                        lossyLink ? _owner._options.LossyBufferPictures : 0)))
            {
                Volatile.Write(ref _ceilingKbps, kbps);
                Volatile.Write(ref _encoderKbps, toEncoder);
                if (_compensation.Multiplier > 1)
                    _owner._logger.LogInformation("Stream {StreamId}: at most {After} kbit/s now, {Before} before: {Reason}, the encoder is given {Kbps} kbit/s",
                        StreamId, kbps, previous, reason, toEncoder);
                else
                    _owner._logger.LogInformation("Stream {StreamId}: at most {After} kbit/s now, {Before} before: {Reason}",
                        StreamId, kbps, previous, reason);
                return true;
            }
            // An encoder that cannot take a new bitrate stops the automatic ceiling.
            _auto = null;
            // The stream stays at the previous ceiling, and the automatic ceiling stays off from
            // here on.
            _owner._logger.LogInformation("Stream {StreamId}: the encoder {Encoder} cannot change its bitrate while it runs; the stream stays at {Ceiling} kbit/s, requested {Requested}: {Reason}",
                StreamId, encoder.EncoderName, previous, kbps, reason);
            return false;
        }

        /// <summary>The frame rate of a step of the ladder.</summary>
        private int RateOf(LoadStep step)
        {
            // Step 0 or below keeps the stream's own rate.
            if (step.Rate <= 0)
                return _fps;
            var rates = LoadLadder.RatesFor(_fps);
            // A step beyond the list takes the last rate, so the ladder can never index past it.
            return rates[Math.Min(step.Rate, rates.Count - 1)];
        }

        /// <summary>
        /// The next due moment: on a game it runs at most four intervals behind the due moment, so a
        /// picture that came late does not pile new ones on top of it.
        /// </summary>
        private static double Advance(double next, double interval, bool game)
        {
            // Gives the time of the next slot, in Stopwatch ticks.
            long now = Stopwatch.GetTimestamp();
            // A desktop never catches up: a slot far behind becomes now, so the next is one
            // interval from now.
            if (!game)
                return Math.Max(next, now - interval) + interval;
            next += interval;
            // A game catches up on missed slots, but no more than MaxCatchUpFrames: at 60 fps, a
            // slot more than about 66.7 ms behind restarts the schedule from now.
            return next < now - MaxCatchUpFrames * interval ? now : next;
        }

        /// <summary>Picks up the pointer shape the source reports and gives it to the controller.</summary>
        private void TakePointerShape(IFrameSource source)
        {
            // Only a client that draws the pointer itself is told the shape, and
            // ReportPointerShape drops shapes that did not change.
            if (_localPointer && source is IPointerAwareFrameSource aware && aware.TryTakePointerShape(out var shape))
                _owner.ReportPointerShape(shape);
        }

        /// <summary>Sends one encoded frame, with parity and recovery pacing as the link and the frame
        /// call for.</summary>
        private void SendFrame(EncodedAccessUnit unit, double intervalTicks)
        {
            // Packs the frame into chunks, decides parity and recovery pacing, and sends it; the
            // finally records the send and pacing times even when a chunk fails.
            long paced = Stopwatch.GetTimestamp();
            _framePacingTicks = 0;
            // The request count at the start; requests arriving while the frame goes out are
            // answered by it only if it is protected.
            int answered = Volatile.Read(ref _recoveryRequested);
            var judgment = _owner._judge.View;
            // Protection needs the client's progressive recovery, a keyframe with a request not
            // yet answered, and a congested or damaged link.
            bool protectedRecovery = _progressiveRecovery && StreamController.ProtectRecovery(
                unit.IsKeyframe && answered != _recoveryAnswered, judgment, _owner._options.Link,
                _owner._options.AutoCeiling.QueueTroubleMs);
            // The parity share is set before planning, since the plan includes the parity chunks.
            _packetizer.ParityShare = StreamController.ParityForFrame(_parity, protectedRecovery, judgment, _owner._options.Link);
            var plan = _packetizer.Plan(unit.Span);
            // A protected frame that would take more than three seconds at the ceiling is planned
            // again without protection.
            if (protectedRecovery && RecoveryPacketPacer.FrameMilliseconds(unit.Length, plan,
                Volatile.Read(ref _ceilingKbps)) > 3000)
            {
                // A frame that would take longer than three seconds is sent without recovery protection.
                protectedRecovery = false;
                _packetizer.ParityShare = StreamController.ParityForFrame(_parity, false, judgment,
                    _owner._options.Link);
                plan = _packetizer.Plan(unit.Span);
            }
            // Only a protected frame is paced by the recovery pacer, at the current ceiling; the
            // ordinary bursts do not apply to it.
            _recoveryPacer = protectedRecovery ? new(Volatile.Read(ref _ceilingKbps), Stopwatch.Frequency) : null;
            _recoveryWaitTicks = 0;
            // While set, new keyframe and repair requests are taken as answered by this frame.
            Interlocked.Exchange(ref _recoverySending, protectedRecovery ? 1 : 0);
            try
            {
                _frameTotal = plan.Total;
                // The burst is worked out from the plan and the interval this frame is spread
                // over.
                _burst = Burst(plan, unit.IsKeyframe, intervalTicks);
                BeginFrame();
                // A keyframe after a dropped frame is numbered from the dropped frame's position.
                if (_unsentFrom is { } recoveryFrom)
                {
                    // A keyframe after frames the gate dropped takes the number of the first
                    // dropped frame, so the client sees no gap.
                    if (unit.IsKeyframe)
                        _packetizer.Rewind(recoveryFrom);
                }
                var diagnosticCapture = _owner.DiagnosticCapture;
                // The diagnostic capture stops when the video channel is closed or the stream has
                // no track; otherwise it records the frame with the number it is about to get.
                if (diagnosticCapture?.Recording == true)
                {
                    if (!_owner._sink.IsVideoOpen(_sessionId))
                        diagnosticCapture.Stop(DiagnosticMediaStopReason.CaptureStopped, _sessionId);
                    else if (DiagnosticTrackFor(_sessionId) is { } track)
                        diagnosticCapture.Video(_sessionId, track, _packetizer.NextFrameId, unit.CaptureTimestampMicros,
                            unit.IsKeyframe, unit.Span);
                    else
                        diagnosticCapture.Stop(DiagnosticMediaStopReason.LocalCaptureChanged, _sessionId);
                }
                // Each chunk goes through Send in order; the pipeline is passed as state, so the
                // delegate needs no closure.
                _sentFrameId = _packetizer.Emit(unit.Span, unit.IsKeyframe, (ulong)Math.Max(0, unit.CaptureTimestampMicros),
                    (byte)_changes.Rate, Target.Reason, _changes.Current, this,
                    new VideoChunkSink<Pipeline>((pipeline, chunk) => pipeline.Send(chunk)));
                // Looked at only after the whole frame, so the counters describe all of it.
                NoteGate(plan);
                // The idle picture is timed from the last picture of any kind.
                _lastSent = Stopwatch.GetTimestamp();
                // A protected frame waits until its bytes fit the budget, so the next frame does
                // not crowd the link.
                if (_recoveryPacer is not null && _chunksRefused == 0)
                    WaitForRecoveryBudget();
                // A keyframe answers the recovery requests only once every chunk of it went out.
                if (unit.IsKeyframe && _chunksRefused == 0)
                {
                    // Only the first whole keyframe after a worker change is logged.
                    if (_softwareFirstIdrPending)
                    {
                        _softwareFirstIdrPending = false;
                        _owner._logger.LogInformation("Session {SessionId} stream {StreamId}: first IDR after shared OpenH264 worker reconfiguration, encoder {Encoder}, configured workers {Workers}, {Bytes} bytes, {OutageMs:F1} ms since all participating pipelines quiesced",
                            _sessionId, StreamId, _encoderName, _configuredSoftwareWorkers, unit.Length,
                            Stopwatch.GetElapsedTime(_softwareChangeStartedAt).TotalMilliseconds);
                    }
                    // A protected frame answers every request so far, including those made while
                    // it went out, and clears a keyframe request made meanwhile; any other
                    // keyframe answers the requests seen at its start.
                    _recoveryAnswered = protectedRecovery ? Volatile.Read(ref _recoveryRequested) : answered;
                    if (protectedRecovery)
                        Interlocked.Exchange(ref _keyframeRequested, 0);
                }
            }
            finally
            {
                // Runs even when a chunk or the capture throws, so the pacing and send times
                // always count and the sending flag is always cleared.
                _framePacingTicks += _recoveryWaitTicks;
                _frameSendMs = Stopwatch.GetElapsedTime(paced).TotalMilliseconds;
                _sendDuration.Observe(_frameSendMs);
                _pacingDelay.Observe(_framePacingTicks * 1000d / Stopwatch.Frequency);
                _recoveryPacer = null;
                Volatile.Write(ref _recoverySending, 0);
            }
        }

        /// <summary>The frame number of the last frame handed to the packetizer.</summary>
        private uint _sentFrameId;
        /// <summary>
        /// When the last slow frame was logged, used to limit those lines to one every five
        /// seconds.
        /// </summary>
        private long _slowFrameLoggedAt;

        /// <summary>Starts the counters of a frame.</summary>
        private void BeginFrame()
        {
            // Called at the start of every frame; Send and NoteGate read these counters for this
            // frame alone.
            _chunksInFrame = 0;
            _chunksRefused = 0;
            _chunksOut = 0;
            _dataOut = 0;
            _gateRefused = false;
        }

        /// <summary>
        /// Left at the end of every frame: where the gate dropped a whole frame, that frame is kept as the
        /// place to recover from; a frame that went out in part tells the link judge what was held back.
        /// </summary>
        private void NoteGate(FramePlan plan)
        {
            // A frame the gate dropped whole is kept as the place to recover from; the ??= keeps
            // the first of several dropped frames.
            if (_gateRefused && _chunksOut == 0)
            {
                _unsentFrom ??= _sentFrameId;
                return;
            }
            // Any chunk out ends the recovery position, since the client now has a newer frame.
            _unsentFrom = null;
            // A frame the gate cut short tells the judge how many data chunks stayed behind: 10
            // planned and 6 out give HeldBack(1, 4).
            if (_gateRefused && _dataOut < plan.ChunkCount)
                _owner._judge.HeldBack(1, plan.ChunkCount - _dataOut);
        }

        /// <summary>Waits until the recovery frame's bytes fit the bandwidth budget; returns false if a
        /// stop or a pause intervenes.</summary>
        private bool WaitForRecoveryBudget()
        {
            // Loops until the pacer allows the next bytes or the pacer is gone.
            while (_recoveryPacer is { } pacer)
            {
                long delay = pacer.DelayTicks(Stopwatch.GetTimestamp());
                if (delay <= 0)
                    break;
                // A stop or a pause breaks the wait and marks the rest of the frame as refused.
                if (_stop || _paused)
                    return false;
                long started = Stopwatch.GetTimestamp();
                // At most 20 ms at a time, so that a stop or a pause is seen soon.
                _waiter.Wait(TimeSpan.FromSeconds(Math.Min((double)delay / Stopwatch.Frequency, 0.02)));
                // The time waited counts as pacing, which Loop takes out of the work.
                _recoveryWaitTicks += Stopwatch.GetTimestamp() - started;
            }
            return !_stop && !_paused;
        }

        private void ObserveCaptureAge(long capturedMicros)
        {
            // A timestamp in the future counts as age 0.
            _frameCaptureAgeMs = Math.Max(0, (HostClock.NowMicros - capturedMicros) / 1000.0);
            _captureAge.Observe(_frameCaptureAgeMs);
        }

        private void SaySlowFrame(EncodedAccessUnit unit, double encodeMs)
        {
            // Logs when capture age, encode and send add up to 100 ms or more: 30 + 50 + 25 ms =
            // 105 ms is logged, unless a slow frame was logged in the last five seconds.
            long now = Stopwatch.GetTimestamp();
            // A frame that took 100 ms or more on the host, at most once every five seconds.
            if (_frameCaptureAgeMs + encodeMs + _frameSendMs < 100 ||
                Stopwatch.GetElapsedTime(_slowFrameLoggedAt, now) < TimeSpan.FromSeconds(5))
                return;
            _slowFrameLoggedAt = now;
            _owner._logger.LogInformation("Session {SessionId} stream {StreamId} frame {FrameId}: slow host frame, capture age {CaptureAgeMs:F1} ms, encode {EncodeMs:F1} ms, send {SendMs:F1} ms (pacing {PacingMs:F1} ms), {Bytes} bytes, keyframe {Keyframe}",
                _sessionId, StreamId, _sentFrameId, _frameCaptureAgeMs, encodeMs, _frameSendMs,
                _framePacingTicks * 1000.0 / Stopwatch.Frequency, unit.Length, unit.IsKeyframe);
        }

        /// <summary>
        /// The interval is turned from Stopwatch ticks into milliseconds before PacedBurst uses it.
        /// </summary>
        private int Burst(FramePlan plan, bool keyframe, double intervalTicks) =>
            StreamController.PacedBurst(_owner._options.Pacing, plan.Total, keyframe,
                intervalTicks * 1000 / Stopwatch.Frequency, Volatile.Read(ref _ceilingKbps));

        /// <summary>Each chunk goes out through here in order; every <see cref="_burst"/>-th chunk gives
        /// up its place for a moment, so that the frame arrives over about the whole of its interval.
        /// Once a chunk has been refused the rest of the frame is left out.</summary>
        private void Send(ReadOnlySpan<byte> chunk)
        {
            // Once a chunk is refused the rest of the frame is only counted, so the client never
            // gets a frame with holes in the middle.
            if (_chunksRefused > 0)
            {
                _chunksRefused++;
                return;
            }
            // A protected frame waits for its budget before each chunk.
            if (_recoveryPacer is not null && !WaitForRecoveryBudget())
            {
                _chunksRefused++;
                return;
            }
            // A chunk whose first byte is 50 counts as a parity chunk; every other sent chunk
            // counts as data.
            if (_owner._sink.SendVideoChunk(_sessionId, chunk))
            {
                Interlocked.Increment(ref _chunksSent);
                _chunksOut++;
                if (chunk[0] == 50)
                    Interlocked.Increment(ref _parityChunks);
                else
                    _dataOut++;
                // The pacer learns of each chunk as it goes out, so its budget follows the bytes
                // actually sent.
                _recoveryPacer?.Sent(chunk.Length, Stopwatch.GetTimestamp());
            }
            else
            {
                // The gate counts as refusing only when the video channel is closed; any other
                // refusal is not marked as gated.
                _gateRefused = !_owner._sink.IsVideoOpen(_sessionId);
                _chunksRefused++;
                return;
            }
            // Ordinary frames pause about a millisecond after every burst-th chunk but never after
            // the last: with a burst of 5 and 20 chunks, after chunks 5, 10 and 15.
            if (_recoveryPacer is null && ++_chunksInFrame % _burst == 0 && _chunksInFrame < _frameTotal)
            {
                long wait = Stopwatch.GetTimestamp();
                _waiter.Wait(TimeSpan.FromMilliseconds(1));
                _framePacingTicks += Stopwatch.GetTimestamp() - wait;
            }
        }

        /// <summary>
        /// The completion source is read under _pauseGate but completed outside it.
        /// </summary>
        private void ReportPauseReached()
        {
            TaskCompletionSource? reached;
            lock (_pauseGate)
                reached = _pauseReached;
            reached?.TrySetResult();
        }

        // The stream's report to the log, every five seconds.
        private struct PeriodReport(long start)
        {
            /// <summary>
            /// Five seconds in Stopwatch ticks.
            /// </summary>
            private static readonly long Period = 5L * Stopwatch.Frequency;
            private long _start = start;
            private long _captureTicks;
            private long _captureWaitTicks;
            private int _captureWaitPictures;
            private long _encodeTicks;
            private long _conversionTicks;
            private long _i420CopyTicks;
            private long _sendTicks;
            private long _workTicks;
            private long _bytes;
            private int _captured;
            private int _encoded;
            private int _sent;
            private int _i420;
            private long _changesSkipped;

            public readonly bool Due(long now) => now - _start >= Period;

            public void Captured(long ticks) { _captured++; _captureTicks += ticks; }
            public void CaptureWaited(long ticks) { _captureWaitTicks += ticks; _captureWaitPictures++; }
            public void Encoded(long ticks, long conversionTicks) { _encoded++; _encodeTicks += ticks; _conversionTicks += conversionTicks; }
            public void PreparedI420(long copyTicks) { _i420++; _i420CopyTicks += copyTicks; }
            public void Sent(long ticks, int bytes) { _sent++; _sendTicks += ticks; _bytes += bytes; }
            public void Worked(long ticks) => _workTicks += ticks;
            public void Skipped(int changes) => _changesSkipped += changes;

            /// <summary>
            /// Writes only when something was captured or sent; the counters start again at now
            /// either way.
            /// </summary>
            public void Write(ILogger logger, SessionId sessionId, byte streamId, long now, int ceilingKbps, int streamRate)
            {
                if (_captured > 0 || _sent > 0)
                {
                    double seconds = (double)(now - _start) / Stopwatch.Frequency;
                    logger.LogInformation("Session {SessionId} stream {StreamId} in {Seconds:F1} s: {Captured} captured ({CaptureMs:F1} ms each), {Sent} sent = {Fps:F1} fps, encode {EncodeMs:F1} ms (colour conversion {ConversionMs:F1} ms), send {SendMs:F1} ms, {Kbps:F0} kbit/s{Ceiling}, at work {Work:F0} % of the time, {ChangesSkipped} changes of the screen not taken in slots of {StreamRate} fps{Prepared}{CaptureWait}",
                        sessionId, streamId, seconds, _captured, Milliseconds(_captureTicks, _captured), _sent, _sent / seconds,
                        Milliseconds(_encodeTicks, _encoded), Milliseconds(_conversionTicks, _encoded),
                        Milliseconds(_sendTicks, _sent), _bytes * 8 / 1000.0 / seconds,
                        ceilingKbps > 0 ? FormattableString.Invariant($" of at most {ceilingKbps}") : "",
                        _workTicks * 100.0 / Stopwatch.Frequency / seconds, _changesSkipped, streamRate,
                        _i420 > 0 ? FormattableString.Invariant($", {_i420} GPU-prepared I420 pictures (input copy {Milliseconds(_i420CopyTicks, _i420):F2} ms)") : "",
                        _captureWaitTicks > 0 ? FormattableString.Invariant($", waited {Milliseconds(_captureWaitTicks, _captureWaitPictures):F1} ms a picture in the capture") : "");
                }
                // Replaces the whole struct, so every counter starts from zero at now.
                this = new(now);
            }

            /// <summary>
            /// An average over zero counts is 0, not a division by zero.
            /// </summary>
            private static double Milliseconds(long ticks, int count) =>
                count == 0 ? 0 : ticks * 1000.0 / Stopwatch.Frequency / count;
        }

        /// <summary>
        /// One stream's measurements between two takes: the pictures it sent against the rate they were
        /// asked at, the bit rate, and how long capture, preparation, encoding and sending took.
        /// </summary>
        private readonly record struct Measured(double Seconds, int Due, int Sent, int Kbps, double BusySeconds, int FreshFrames, double EncodeSeconds, double SendSeconds, double CaptureSeconds, double PrepareSeconds);

        // What a stream did in one period of the watch of the streams.
        private struct StreamMeter(long start)
        {
            /// <summary>
            /// The period starts here; Take replaces the whole meter with a new one at the moment
            /// of the take.
            /// </summary>
            public readonly long Start { get; } = start;
            private int _sent;
            private int _notDue;
            private long _bytes;
            private long _busyTicks;
            private int _fresh;
            private long _captureTicks;
            private long _prepareTicks;
            private long _encodeTicks;
            private long _sendTicks;

            public void Sent(int bytes) { _sent++; _bytes += bytes; }
            public void Worked(long ticks) => _busyTicks += ticks;
            public void Fresh() => _fresh++;
            public void Captured(long ticks) => _captureTicks += ticks;
            public void Prepared(long ticks) => _prepareTicks += ticks;
            public void Encoded(long ticks) => _encodeTicks += ticks;
            public void Sending(long ticks) => _sendTicks += ticks;

            /// <summary>A slot that came with nothing of the desktop changed and nothing otherwise to send.</summary>
            public void NotDue() => _notDue++;

            /// <summary>The tally so far, as one period, and a clean start on the next one.</summary>
            public Measured Take(long now, int fps)
            {
                // At least one millisecond, so the rates below never divide by zero.
                double seconds = Math.Max((double)(now - Start) / Stopwatch.Frequency, 0.001);
                // Due is the rate over the period minus the slots not due: 60 fps over 2 s with 10
                // such slots gives 110.
                var measured = new Measured(seconds, Math.Max(0, (int)(fps * seconds) - _notDue), _sent,
                    (int)Math.Min(int.MaxValue, _bytes * 8 / 1000.0 / seconds), (double)_busyTicks / Stopwatch.Frequency,
                    _fresh, (double)_encodeTicks / Stopwatch.Frequency, (double)_sendTicks / Stopwatch.Frequency,
                    (double)_captureTicks / Stopwatch.Frequency, (double)_prepareTicks / Stopwatch.Frequency);
                this = new(now);
                return measured;
            }
        }

        /// <summary>
        /// A resource that throws while being released is only logged, so Run can still release the
        /// rest and report the exit.
        /// </summary>
        private void DisposeQuietly(IDisposable? resource)
        {
            try
            {
                resource?.Dispose();
            }
            catch (Exception error)
            {
                _owner._logger.LogWarning(error, "Releasing a resource of stream {StreamId} failed", StreamId);
            }
        }

        /// <summary>
        /// A running pipeline that has an OpenH264 worker count open; Run sets the count back to 0
        /// on exit.
        /// </summary>
        public bool IsSoftwareWorkerParticipant =>
            !_stop && !HasExited && Volatile.Read(ref _configuredSoftwareWorkers) > 0;
        public bool IsPaused => _paused;
        public SessionId SessionId => _sessionId;
        public int ConfiguredSoftwareWorkers => Volatile.Read(ref _configuredSoftwareWorkers);
        public bool IsOpeningEncoder => Volatile.Read(ref _openingEncoders) != 0;

        /// <summary>Counts an encoder opening; an opening outside a worker change cancels the pending
        /// worker change, which may be tried again.</summary>
        private EncoderOpenScope BeginEncoderOpen()
        {
            // An opening outside a worker change cancels the pending change, as one that may be
            // retried, under the same lock the change is published under.
            lock (_owner._workerGate)
            {
                if (_softwareReconfiguration is null)
                    _owner._workerReconfiguration?.Cancel("a mandatory encoder reopen takes priority", retry: true);
                // The count is raised under the worker lock, so ObserveSoftwareWorkers sees it
                // before judging.
                _openingEncoders++;
            }
            return new(this);
        }

        private readonly struct EncoderOpenScope(Pipeline pipeline) : IDisposable
        {
            /// <summary>
            /// Lowered under the same lock it was raised under.
            /// </summary>
            public void Dispose()
            {
                lock (pipeline._owner._workerGate)
                    pipeline._openingEncoders--;
            }
        }

        /// <summary>
        /// Called by ObserveSoftwareWorkers after publishing a change, so a waiting participant
        /// joins it without waiting out its slot.
        /// </summary>
        public void WakeForSoftwareWorkers() => _waiter.Wake();

        /// <summary>Cancels the pending shared worker change, if there is one, giving the reason.</summary>
        private void CancelSoftwareWorkerChange(bool paused = false, bool mandatory = false)
        {
            WorkerReconfiguration? change;
            lock (_owner._workerGate)
                change = _owner._workerReconfiguration;
            // The reason tells a pause, a mandatory reopening or a stop apart; the first two may
            // be tried again.
            change?.Cancel(paused ? "a participating stream paused"
                : mandatory ? "a mandatory ladder or native-size change takes priority"
                : "a participating stream stopped", paused, mandatory);
        }

        /// <summary>
        /// Presentations a second since the previous period: 120 more over 2 s give 60. A new
        /// source, a new generation or a lower count gives 0.
        /// </summary>
        private double PresentationRate(IFrameSource source, double seconds)
        {
            var current = (source as IPresentationFrameSource)?.Presentation;
            var previous = _lastPresentation;
            _lastPresentation = current;
            if (current is not { } now || previous is not { } before ||
                now.Identity != before.Identity || now.Generation != before.Generation ||
                now.PresentedFrames < before.PresentedFrames)
                return 0;
            return (now.PresentedFrames - before.PresentedFrames) / Math.Max(0.001, seconds);
        }

        private StreamMeter NewStreamMeter(long now)
        {
            // Starting a new meter also forgets the presentation snapshot, so the first period
            // after it reports no compositor rate.
            _lastPresentation = null;
            return new StreamMeter(now);
        }

        /// <summary>Called before every encode. A participant of the shared worker change meets the
        /// others, releases its encoder, opens it again with the new worker count and meets them once
        /// more; a failed opening is rolled back to the pool count in place.</summary>
        private bool ReconfigureSoftwareWorkers(IFrameSource source, ref IVideoEncoder encoder,
            ref IVideoEncoder? holder)
        {
            WorkerReconfiguration? change;
            lock (_owner._workerGate)
                change = _owner._workerReconfiguration;
            // A paused pipeline cancels any change, since it would never reach the barrier.
            if (_paused)
            {
                // A paused participant cannot meet the others, so the change is cancelled.
                change?.Cancel("a participating stream paused", paused: true);
                return false;
            }
            // Nothing to do without a change, or when this pipeline is not one of its
            // participants, has joined already or came after a cancellation.
            if (change is null || !change.TryJoin(this))
                return false;
            bool reopened = false;
            try
            {
                // The first meeting: all participants at their encoder boundary. A failed meeting
                // leaves the old encoder running, and the finally still counts this pipeline's
                // finish.
                if (!change.Meet())
                    return false;
                if (_paused || _stop || change.IsCancelled)
                    return false;
                // The old encoder is released only after every participant is ready, so the pool
                // change happens with no encoder open.
                holder = null;
                encoder.Dispose();
                Volatile.Write(ref _configuredSoftwareWorkers, 0);
                reopened = true;
                // The second meeting publishes the target; a cancellation after the release opens
                // the encoder again at the pool count.
                if (!change.Meet())
                    return RestoreAfterCancelledWorkerChange(source, ref encoder, ref holder);
                // The reservation is held while this encoder opens.
                _softwareReconfiguration = change.Reservation;
                Media.IVideoEncoder? reopenedEncoder = null;
                try
                {
                    reopenedEncoder = OpenEncoder(source, _nativeWidth, _nativeHeight, "libopenh264");
                    // The new encoder must be libopenh264 with exactly the target worker count;
                    // any other result counts as a failure of the change.
                    if (reopenedEncoder is not FfmpegH264Encoder software ||
                        software.ConfiguredSoftwareThreads != change.Target ||
                        !string.Equals(software.EncoderName, "libopenh264",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // An encoder opened with another budget is released and the change fails.
                        reopenedEncoder.Dispose();
                        reopenedEncoder = null;
                        Volatile.Write(ref _configuredSoftwareWorkers, 0);
                        throw new VideoCodecException("The optional shared worker change did not open the requested software encoder budget.");
                    }
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // A failure is recorded but not thrown, so this pipeline still reaches the
                    // third meeting with the others.
                    change.Failure(error);
                }
                holder = reopenedEncoder;
                // A cancellation at the third meeting keeps an encoder that opened, or else opens
                // one again at the pool count.
                if (!change.Meet())
                {
                    if (reopenedEncoder is not null)
                    {
                        encoder = reopenedEncoder;
                        return true;
                    }
                    return RestoreAfterCancelledWorkerChange(source, ref encoder, ref holder);
                }
                // When any participant failed, every participant releases its new encoder,
                // publishes the former count at the fourth meeting and reopens at it.
                if (change.Failed)
                {
                    holder = null;
                    if (reopenedEncoder is not null)
                        reopenedEncoder.Dispose();
                    Volatile.Write(ref _configuredSoftwareWorkers, 0);
                    if (!change.Meet())
                        return RestoreAfterCancelledWorkerChange(source, ref encoder, ref holder);
                    // Recovery: open at the pool count already restored.
                    _softwareWorkerRecovery = true;
                    // A recovery opening that fails still meets the others before the error ends
                    // this stream.
                    try
                    {
                        reopenedEncoder = OpenEncoder(source, _nativeWidth, _nativeHeight, "libopenh264");
                    }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        change.Failure(error);
                        change.Meet();
                        throw;
                    }
                    holder = reopenedEncoder;
                    change.Meet();
                }
                // Either the encoder opened at the target, or the recovery encoder at the former
                // count.
                encoder = reopenedEncoder!;
            }
            finally
            {
                // Cleared on every path, so a later opening outside the change does not take the
                // reservation.
                _softwareReconfiguration = null;
                _softwareWorkerRecovery = false;
                // After any release of the old encoder, the first keyframe is logged, and the rate
                // controls, requests and presentation snapshot start again.
                if (reopened)
                {
                    // The reopened encoder starts with an IDR; the rate state of the old encoder is settled.
                    _softwareFirstIdrPending = true;
                    // Timed from the moment everyone quiesced, or from the change's start if that
                    // moment was never reached.
                    _softwareChangeStartedAt = change.QuiescedAt == 0
                        ? change.StartedAt : change.QuiescedAt;
                    _auto?.Settle();
                    _softwareRate?.Settle(restarted: true);
                    _ladder?.Settle();
                    Interlocked.Exchange(ref _requests, 0);
                    Interlocked.Exchange(ref _repairRequests, 0);
                    _lastPresentation = null;
                }
                // Every joined participant finishes exactly once, which lets the last one end the
                // change.
                change.Finish();
            }
            return true;
        }

        /// <summary>Opens the encoder again after a cancelled worker change, unless the stream is stopping.</summary>
        private bool RestoreAfterCancelledWorkerChange(IFrameSource source, ref IVideoEncoder encoder,
            ref IVideoEncoder? holder)
        {
            _softwareReconfiguration = null;
            // A stopping stream opens nothing; Run's finally releases whatever is left.
            if (_stop)
                return true;
            // The encoder is opened at the count left published by the barrier and becomes the one
            // in use.
            encoder = OpenEncoder(source, _nativeWidth, _nativeHeight, "libopenh264");
            holder = encoder;
            return true;
        }
    }
}
