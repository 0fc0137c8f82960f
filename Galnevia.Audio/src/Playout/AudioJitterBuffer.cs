/*
 * Reorders received voice packets into a fixed ring indexed by sequence number and produces
 * exactly one decoded, recovered, concealed or silent frame per call to Pull, all under one lock
 * so a Push cannot interleave with a Pull halfway through. Push classifies each packet against the
 * window starting at _base as queued, duplicate, late, outlier, barrier or new run, and feeds
 * arrival times to the jitter estimator. Pull primes until the queued span reaches the target,
 * then walks the cursor _next forward, which always equals _base while playing and shifts the
 * received history as it goes. Every played frame passes through Observe, which adapts the target
 * and schedules single-frame slips that PlayPresent and TryRemove later carry out. All decoder
 * calls go through wrappers that turn exceptions into counted faults and a pending decoder reset.
 */
using Galnevia.Audio.Codec;

namespace Galnevia.Audio.Playout;

/// <summary>
/// Holds received audio frames and hands them out in order.
/// </summary>
/// <remarks>
/// <para>
/// Every frame that comes out of this class covers exactly one frame of the
/// stream. An empty buffer produces silence, a missing frame is recovered
/// from the next packet's redundancy or concealed, and a late frame is
/// discarded, so the sound device is always fed one frame at a time.
/// </para>
/// <para>
/// The window is <see cref="WindowFrames"/> sequence numbers long. A packet
/// behind it is late, and a packet beyond it is an outlier that is ignored
/// until the same run has been seen <see cref="OutlierConfirmations"/> times
/// in a row; only then does the buffer start following the new numbers.
/// A packet flagged as a discontinuity becomes a barrier inside the window,
/// and outside it starts a new run unless it is a copy of a packet already
/// stored.
/// </para>
/// <para>
/// The target depth is re-read from the arrival gaps every
/// <see cref="AdaptEveryFrames"/> played frames. It deepens at once and is
/// lowered by one frame only after a shallower estimate has lasted
/// <see cref="ShrinkCalmFrames"/> frames. The smoothed depth is held near the
/// target by removing a frame when it runs too deep and inserting a concealed
/// frame when it runs too shallow, preferably where the audio is quiet.
/// </para>
/// </remarks>
public sealed class AudioJitterBuffer
{
    /// <summary>
    /// How many sequence numbers, and therefore packets, the buffer will
    /// hold at once.
    /// </summary>
    public const int WindowFrames = 32;

    /// <summary>
    /// The slot a sequence number lives in. The window holds exactly enough
    /// slots to cover itself, so a number inside the window always has a
    /// slot of its own.
    /// </summary>
    private const int Mask = WindowFrames - 1;

    /// <summary>
    /// How far behind the window the record of received numbers reaches.
    /// </summary>
    private const int HistoryFrames = 64;

    /// <summary>
    /// How many recently stored packets, across restarts, are remembered.
    /// It is there to turn a wire retransmission into a duplicate rather
    /// than a second restart.
    /// </summary>
    private const int RememberedPackets = 256;

    /// <summary>
    /// How many packets in a row, each following the last, have to arrive
    /// beyond the window before the buffer will start following them instead
    /// of ignoring them, so a single corrupted sequence number cannot throw
    /// away everything that is already queued.
    /// </summary>
    private const int OutlierConfirmations = 3;

    /// <summary>
    /// How long since the last packet before a packet stored into an empty
    /// buffer restarts the jitter estimate.
    /// </summary>
    private const long IdleResetMicros = 5_000_000;

    /// <summary>
    /// Every frame spent playing has the buffer's depth folded into a moving
    /// average with this as its weight.
    /// </summary>
    private const int SmoothingFrames = 50;

    /// <summary>
    /// How often, in played frames, the target is re-read from the arrival
    /// estimate.
    /// </summary>
    private const int AdaptEveryFrames = 50;

    /// <summary>
    /// How many measured frames a shallower estimate has to persist before
    /// the target follows it down by one frame.
    /// </summary>
    private const int ShrinkCalmFrames = 500;

    /// <summary>
    /// How many frames a pending slip waits for a quiet frame before it is
    /// carried out anyway.
    /// </summary>
    private const int SlipPatienceFrames = 25;

    /// <summary>
    /// How many frames have to pass after a slip before another one may
    /// start, except while trimming.
    /// </summary>
    private const int SlipCooldownFrames = 50;

    /// <summary>
    /// The length of the splice and bridge cross-fades, in tenths of a
    /// millisecond.
    /// </summary>
    private const int SpliceTenthsOfMillisecond = 25;

    /// <summary>
    /// The quantile of the arrival gaps the target is set from.
    /// </summary>
    private const double TargetQuantile = 0.95;

    private readonly AudioStreamProfile _profile;
    /// <summary>
    /// Decoder whose state carries across frames; it is reset only through PrepareDecoder, whenever
    /// _decoderDirty is set.
    /// </summary>
    private readonly IAudioDecoder _decoder;
    private readonly AudioJitterBufferOptions _options;

    /// <summary>
    /// The window. Slot <c>s &amp; 31</c> holds sequence number <c>s</c>,
    /// because the window is 32 long and a number only belongs in the
    /// window, so the two cannot collide.
    /// </summary>
    private readonly Slot[] _ring = new Slot[WindowFrames];

    /// <summary>
    /// A reusable frame-sized buffer for the frame decoded and spliced in
    /// when a frame is removed.
    /// </summary>
    private readonly short[] _scratch;

    /// <summary>
    /// Parallel arrays forming a ring of recently stored packets: entry i holds a sequence number
    /// and the checksum of its payload, written together by Remember.
    /// </summary>
    private readonly uint[] _rememberedSequence = new uint[RememberedPackets];
    private readonly uint[] _rememberedChecksum = new uint[RememberedPackets];
    /// <summary>
    /// Guards every field; each public member takes it, so Push and Pull can be called from
    /// different threads without splitting each other's updates.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Receives the arrival time of every stored packet and of late ones within 64 numbers; its
    /// baseline is reset at every run start, barrier, Reset and idle gap.
    /// </summary>
    private readonly ArrivalJitterEstimator _jitter;
    /// <summary>
    /// Samples per frame across all channels, interleaved; every buffer handed to Pull must be
    /// exactly this long.
    /// </summary>
    private readonly int _frameSamples;
    /// <summary>
    /// Number of interleaved channels; frame lengths divided by it give the samples per channel
    /// used by the fades.
    /// </summary>
    private readonly int _channels;

    /// <summary>
    /// The sum of squares below which a whole frame counts as quiet.
    /// </summary>
    private readonly long _quietSumSquares;

    /// <summary>
    /// The sample magnitude above which the end of a frame counts as loud.
    /// </summary>
    private readonly int _loudPeak;

    /// <summary>
    /// The length of the splice and bridge cross-fades, per channel.
    /// </summary>
    private readonly int _spliceSamplesPerChannel;

    /// <summary>
    /// Priming until the queued span reaches the target or the prime timeout runs out; Playing from
    /// then until a barrier, a new run, a Reset, or exhausted concealment with an empty queue puts
    /// it back.
    /// </summary>
    private State _state = State.Priming;

    /// <summary>
    /// The sequence number at offset zero of the window.
    /// Valid from the first packet rather than from the first frame played,
    /// so a late packet during priming can still be told apart from one the
    /// buffer has never heard of.
    /// </summary>
    private uint _base;

    /// <summary>
    /// Whether _base has been set.
    /// </summary>
    private bool _hasBase;

    /// <summary>
    /// Whether the window is still allowed to move back. Cleared once the
    /// cursor has started moving.
    /// </summary>
    private bool _softBase;

    /// <summary>
    /// The lowest sequence number the window may move back to.
    /// </summary>
    private uint _floor;

    /// <summary>
    /// How many outliers in a row have been counted.
    /// </summary>
    private int _outlierRun;

    /// <summary>
    /// The sequence number that would continue the current outlier run; only meaningful while
    /// _outlierRun is above zero.
    /// </summary>
    private uint _outlierNext;

    /// <summary>
    /// The sequence number the next frame will be taken from.
    /// </summary>
    private uint _next;

    /// <summary>
    /// The highest sequence number buffered.
    /// </summary>
    private uint _newest;

    /// <summary>
    /// The first sequence number of the current run.
    /// </summary>
    private uint _runStart;

    /// <summary>
    /// Where Remember writes next; it wraps at RememberedPackets, overwriting the oldest entry.
    /// </summary>
    private int _rememberedNext;

    /// <summary>
    /// How many remembered entries hold data, capped at RememberedPackets; Reset sets it back to
    /// zero.
    /// </summary>
    private int _rememberedCount;

    /// <summary>
    /// Bit <c>i</c> records whether the number <c>_base - 1 - i</c> was
    /// received.
    /// </summary>
    private ulong _history;

    /// <summary>
    /// How many packets have been stored and not yet taken out.
    /// </summary>
    private int _count;

    /// <summary>
    /// Pulls spent priming with something queued; compared with the prime timeout so a span that
    /// never reaches the target still starts playing.
    /// </summary>
    private int _primeFrames;
    /// <summary>
    /// Consecutive concealed frames; any decoded or recovered frame resets it, and it caps
    /// concealment at MaxConcealedFrames before silence or a skip.
    /// </summary>
    private int _concealRun;
    /// <summary>
    /// Set whenever the decoder's state no longer matches the next packet, after a new run,
    /// barrier, skip or fault; PrepareDecoder resets the decoder and clears it before the next
    /// decoder call.
    /// </summary>
    private bool _decoderDirty;
    /// <summary>
    /// Keeps one empty-queue episode counted once in _underruns, however many frames it lasts.
    /// </summary>
    private bool _inUnderrun;

    /// <summary>
    /// Whether a concealed frame is to be faded into the next frame played,
    /// because the audio before a break ended loud.
    /// </summary>
    private bool _bridge;

    /// <summary>
    /// TakeBridge conceals into this, and CrossFade then fades out of it at the start of the next
    /// played frame.
    /// </summary>
    private readonly short[] _bridgeFrame;
    /// <summary>
    /// Set at the end of each Pull from the frame just output; a pending insert waits for it, and
    /// it starts true so the first insert need not wait.
    /// </summary>
    private bool _lastQuiet = true;
    /// <summary>
    /// Whether the last output frame ended loud; it is ORed into _bridge at every break so loud
    /// audio fades instead of cutting off.
    /// </summary>
    private bool _lastLoud;
    /// <summary>
    /// Compared in Store with the next arrival to detect an idle gap of IdleResetMicros or more.
    /// </summary>
    private long _lastArrivalMicros;
    private string? _firstFault;

    /// <summary>
    /// How deep the buffer aims to run, in frames.
    /// </summary>
    private int _target;
    /// <summary>
    /// How long a shallower estimate has lasted, in steps of AdaptEveryFrames; cleared whenever the
    /// estimate is not shallower.
    /// </summary>
    private int _calmFrames;
    /// <summary>
    /// Played frames since the last AdaptTarget call.
    /// </summary>
    private int _framesSinceAdapt;

    /// <summary>
    /// The depth the queue runs at, folded in once per played frame.
    /// </summary>
    private double _smoothed;
    /// <summary>
    /// Consecutive played frames with the smoothed depth at least SlipSurplusFrames above the
    /// target; _deficitRun counts the same at least SlipDeficitFrames below it.
    /// </summary>
    private int _surplusRun;
    private int _deficitRun;
    /// <summary>
    /// Frames left before a new slip may be scheduled; EndSlip sets it, and leaves it at zero while
    /// trimming.
    /// </summary>
    private int _slipCooldown;
    /// <summary>
    /// Frames the pending slip has waited; at SlipPatienceFrames it is carried out whether or not
    /// the audio is quiet.
    /// </summary>
    private int _slipAge;
    private Slip _slip = Slip.None;

    /// <summary>
    /// Whether frames are being removed continuously because the depth went
    /// past the hard limit.
    /// </summary>
    private bool _trimming;

    /// <summary>
    /// Counts what went in, what was decoded and what came out.
    /// </summary>
    private long _received;
    /// <summary>
    /// Payloads refused for their length; they are not counted in _received.
    /// </summary>
    private long _rejected;
    private long _pulls;
    private long _played;
    private long _concealed;
    private long _recovered;
    private long _inserted;
    private long _removed;
    private long _silent;
    /// <summary>
    /// Late packets, including outliers that have not yet been confirmed.
    /// </summary>
    private long _late;
    private long _duplicate;
    /// <summary>
    /// Packets dropped without being played: evicted slots, packets outside a new run's window, and
    /// whatever Reset discards.
    /// </summary>
    private long _flushed;
    private long _undecodable;
    /// <summary>
    /// Sequence numbers the cursor jumped over without concealing them, at barriers and in
    /// SkipHole.
    /// </summary>
    private long _skipped;
    private long _resyncs;
    private long _underruns;
    private long _faults;

    /// <summary>
    /// Validates the profile and options and checks the decoder's format before any buffer is
    /// allocated, so a mismatch fails here rather than at the first decode.
    /// </summary>
    public AudioJitterBuffer(
        AudioStreamProfile profile,
        IAudioDecoder decoder,
        AudioJitterBufferOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(decoder);
        profile.Validate();

        if (decoder.Profile.Format != profile.Format)
        {
            throw new ArgumentException(
                $"The decoder is for {decoder.Profile.Format}, the stream is {profile.Format}.",
                nameof(decoder));
        }

        options ??= new AudioJitterBufferOptions();
        options.Validate();

        _profile = profile;
        _decoder = decoder;
        _options = options;
        _frameSamples = profile.FrameSamples;
        _channels = profile.Format.Channels;
        _scratch = new short[_frameSamples];
        _bridgeFrame = new short[_frameSamples];
        // If SamplesPerChannel(1) returns 48, for example, the fade is 48 * 25 / 10 = 120 samples
        // per channel; integer division truncates.
        _spliceSamplesPerChannel = profile.Format.SamplesPerChannel(1) * SpliceTenthsOfMillisecond / 10;

        // The quiet level as a sample value, and squared over a whole frame
        // for comparison with a frame's sum of squares.
        double peak = 32768.0 * Math.Pow(10.0, options.QuietLevelDbfs / 20.0);
        // Example: QuietLevelDbfs of -40 gives a peak of 32768 * 0.01 = 327.68, so _loudPeak is
        // 327 and a 960-sample frame counts as quiet below about 327.68² * 960, roughly 103
        // million.
        _quietSumSquares = (long)(peak * peak * _frameSamples);
        _loudPeak = (int)peak;

        _jitter = new ArrivalJitterEstimator(profile.FrameMicros);
        _target = options.InitialTargetFrames;
        // Slots are allocated once here and reused; Store copies into their fixed buffers.
        for (int i = 0; i < _ring.Length; i++)
        {
            _ring[i] = new Slot();
        }
    }

    /// <summary>
    /// The profile this buffer was created for.
    /// </summary>
    public AudioStreamProfile Profile => _profile;

    /// <summary>
    /// How many frames are buffered right now.
    /// </summary>
    public int DepthFrames
    {
        // Counts the holes between the cursor and the newest packet while playing, but only stored
        // packets while priming.
        get { lock (_gate) return CurrentDepth(); }
    }

    /// <summary>
    /// How deep the buffer is currently aiming to run.
    /// </summary>
    public int TargetDepthFrames
    {
        get { lock (_gate) return _target; }
    }

    /// <summary>
    /// Whether <see cref="Pull"/> will produce audio the next time it is
    /// asked, or silence while the buffer fills up first.
    /// </summary>
    public bool IsPrimed
    {
        get
        {
            lock (_gate)
            {
                // Mirrors the span test in TryStartPlaying without its prime timeout, so a buffer
                // that would start on timeout still reads as not primed.
                return _state == State.Playing || (_count > 0 && SpanFromLowest() >= _target);
            }
        }
    }

    /// <summary>
    /// The first exception thrown out of the decoder, if there has been one.
    /// Its counter carries on afterwards and this does not, because the
    /// first report is the one that identifies the cause.
    /// </summary>
    public string? FirstDecoderFault
    {
        get { lock (_gate) return _firstFault; }
    }

    /// <summary>
    /// What the buffer has done so far, as one consistent reading.
    /// </summary>
    public AudioJitterBufferStatistics Statistics
    {
        get
        {
            lock (_gate)
            {
                // Built inside the lock so every counter, the depth and the target come from the
                // same instant.
                return new AudioJitterBufferStatistics(
                    PacketsReceived: _received,
                    PacketsRejected: _rejected,
                    Pulls: _pulls,
                    FramesPlayed: _played,
                    FramesConcealed: _concealed,
                    FramesRecovered: _recovered,
                    FramesInserted: _inserted,
                    FramesRemoved: _removed,
                    FramesSilent: _silent,
                    DroppedLate: _late,
                    DroppedDuplicate: _duplicate,
                    PacketsFlushed: _flushed,
                    PacketsUndecodable: _undecodable,
                    FramesSkipped: _skipped,
                    PacketsQueued: _count,
                    Resyncs: _resyncs,
                    Underruns: _underruns,
                    DecoderFaults: _faults,
                    DepthFrames: CurrentDepth(),
                    TargetDepthFrames: _target,
                    SmoothedDepthFrames: _smoothed,
                    IsPlaying: _state == State.Playing);
            }
        }
    }

    /// <summary>
    /// Files one received packet in its place.
    /// </summary>
    /// <param name="sequence">The 32-bit sequence number.</param>
    /// <param name="discontinuity">
    /// Whether the sender marked this packet as starting a new run.
    /// </param>
    /// <param name="payload">
    /// The packet, which is copied. Empty and oversized payloads are rejected
    /// rather than stored.
    /// </param>
    /// <param name="arrivalMicros">The monotonic time it arrived at.</param>
    /// <returns>
    /// What was done with it. None of these are errors; a duplicate, a late
    /// packet and an outlier all leave the queue intact.
    /// </returns>
    public PushResult Push(uint sequence, bool discontinuity, ReadOnlySpan<byte> payload, long arrivalMicros)
    {
        // One lock covers classification and storage, so the window cannot move between the checks
        // and the store.
        lock (_gate)
        {
            // The length check comes first, so a refused payload changes nothing but _rejected;
            // even an outlier run survives it.
            if (payload.Length < 1 || payload.Length > 1100)
            {
                _rejected++;
                return PushResult.Rejected;
            }

            _received++;

            // The very first packet, or the first after Reset, opens a run wherever it lands,
            // flagged or not, and is not counted as a resync.
            if (!_hasBase)
            {
                StartRun(sequence, discontinuity, countAsResync: false);
                Store(sequence, payload, arrivalMicros, discontinuity);
                return PushResult.Queued;
            }

            // Read and cleared before dispatch, so only Outlier can carry the run forward; any
            // other packet in between breaks an outlier run and its count starts again.
            int outlierRun = _outlierRun;
            _outlierRun = 0;

            return discontinuity
                ? PushFlagged(sequence, payload, arrivalMicros)
                : PushPlain(sequence, payload, arrivalMicros, outlierRun);
        }
    }

    /// <summary>
    /// Ordered checks: the current run's own opener again, behind the window, inside the window, a
    /// remembered copy, and otherwise a new run.
    /// </summary>
    private PushResult PushFlagged(uint sequence, ReadOnlySpan<byte> payload, long arrivalMicros)
    {
        // A packet that already opened the current run does not open a
        // second one.
        if (sequence == _runStart && (Present(sequence) || WasReceived(sequence)))
        {
            // Redundant repeats the same test, so from here it reports a duplicate.
            return Redundant(sequence);
        }

        // Distance from the window start with wraparound; negative means behind. Example: _base
        // 1000 and sequence 995 give -5.
        int distance = (int)(sequence - _base);

        // Just behind the window is not necessarily too far behind it: while
        // the window may still move back, a flagged straggler moves it back
        // and becomes a barrier there.
        if (distance < 0 && _newest - sequence <= HistoryFrames)
        {
            if (WasReceived(sequence))
            {
                _duplicate++;
                return PushResult.Duplicate;
            }

            // Example: _base 200, _floor 169, _newest 210 and sequence 195 move the window back;
            // _floor is then raised to 195 so nothing older can pull the window behind the
            // barrier.
            if (_count > 0 && CanMoveBack(sequence))
            {
                MoveBack(sequence);
                _floor = sequence;
                return AddBarrier(sequence, payload, arrivalMicros);
            }

            // Behind the window and unable to move it: the window is empty or already fixed, or
            // the number is below _floor or too far from _newest.
            _late++;
            return PushResult.Late;
        }

        // Inside the window a flagged packet becomes a barrier and everything
        // already queued keeps its place.
        if (_count > 0 && (uint)distance < WindowFrames)
        {
            return AddBarrier(sequence, payload, arrivalMicros);
        }

        // A retransmitted copy of a packet already stored must not start a
        // second run.
        if (IsCopyOfRemembered(sequence, payload))
        {
            _duplicate++;
            return PushResult.Duplicate;
        }

        // Reached for a flagged packet beyond the window, into an empty window, or more than 64
        // behind _newest; unlike an unflagged outlier it needs no confirmation.
        StartRun(sequence, flagged: true, countAsResync: true);
        Store(sequence, payload, arrivalMicros, discontinuity: true);
        return PushResult.Resynchronized;
    }

    /// <summary>
    /// Handles an unflagged packet: in the window it is stored or a duplicate, beyond it an
    /// outlier, and behind it a duplicate, a move back, a re-anchor, an outlier or late, tried in
    /// that order.
    /// </summary>
    private PushResult PushPlain(
        uint sequence,
        ReadOnlySpan<byte> payload,
        long arrivalMicros,
        int outliers)
    {
        // Signed distance, wraparound included: with _base 0xFFFFFFF0, sequence 5 gives +21 and
        // lands inside the window.
        int distance = (int)(sequence - _base);

        if (distance >= 0)
        {
            if (distance >= WindowFrames)
            {
                return Outlier(sequence, payload, arrivalMicros, outliers);
            }

            if (Present(sequence))
            {
                _duplicate++;
                return PushResult.Duplicate;
            }

            Store(sequence, payload, arrivalMicros, discontinuity: false);
            return PushResult.Queued;
        }

        // Behind the window, the received history decides between a repeat and a first arrival.
        if (WasReceived(sequence))
        {
            _duplicate++;
            return PushResult.Duplicate;
        }

        // Only possible while the cursor has not moved since this window was set; a playing window
        // becomes fixed at its first Advance.
        if (CanMoveBack(sequence))
        {
            MoveBack(sequence);
            Store(sequence, payload, arrivalMicros, discontinuity: false);
            return PushResult.Queued;
        }

        // An empty window whose numbers have moved on: a packet just after
        // the newest one anchors the window there.
        if (_count == 0 && sequence - _newest - 1u < WindowFrames)
        {
            // Example: _newest 100, the cursor concealed forward to _base 105, queue empty; packet
            // 103 gives 3 - 1 = 2 < 32, so the window re-anchors at 103 with _floor 101, and 101
            // or 102 may still move it back.
            ReAnchor(sequence);
            Store(sequence, payload, arrivalMicros, discontinuity: false);
            return PushResult.Queued;
        }

        // Far behind the newest packet it cannot be trusted and is counted
        // as an outlier.
        if (_newest - sequence > HistoryFrames)
        {
            return Outlier(sequence, payload, arrivalMicros, outliers);
        }

        // Within 64 of _newest but behind a fixed window: too late to play.
        _late++;

        // Recorded even though it is discarded, because the lateness itself
        // is what drives the target up.
        if (distance >= -64)
        {
            // This bounds the recorded arrivals to numbers at most 64 behind the window start.
            _jitter.Add(sequence, arrivalMicros);
        }

        return PushResult.Late;
    }

    /// <summary>
    /// Counts consecutive, sequence-continuous outliers and restarts the run on the third. With
    /// _base 100, pushes 5000, 5001, 5002 give runs 1, 2, 3 and 5002 opens a new run; 5000, 7000,
    /// 5002 start again at 1 each time.
    /// </summary>
    private PushResult Outlier(
        uint sequence,
        ReadOnlySpan<byte> payload,
        long arrivalMicros,
        int outliers)
    {
        // A retransmission of something stored before is a duplicate, and since Push already
        // cleared the run, it also breaks any outlier run in progress.
        if (IsCopyOfRemembered(sequence, payload))
        {
            _duplicate++;
            return PushResult.Duplicate;
        }

        int run = outliers > 0 && sequence == _outlierNext ? outliers + 1 : 1;

        if (run >= OutlierConfirmations)
        {
            StartRun(sequence, flagged: false, countAsResync: true);
            Store(sequence, payload, arrivalMicros, discontinuity: false);
            return PushResult.Resynchronized;
        }

        _outlierRun = run;
        _outlierNext = sequence + 1;
        // An unconfirmed outlier is counted as late and nothing is stored.
        _late++;
        return PushResult.Outlier;
    }

    /// <summary>
    /// Stores a flagged packet inside the window as a barrier. Nothing is
    /// discarded and the window is not reset, so everything already queued
    /// keeps its place.
    /// </summary>
    /// <returns>
    /// <see cref="PushResult.Resynchronized"/>, also when a packet of the
    /// same number is already here and is marked instead.
    /// </returns>
    private PushResult AddBarrier(uint sequence, ReadOnlySpan<byte> payload, long arrivalMicros)
    {
        // Counted as a resync and marked as the run start even when the packet is already stored;
        // the jitter baseline restarts so the gap across the break is not measured as jitter.
        _resyncs++;
        _runStart = sequence;
        _jitter.ResetBaseline();

        if (Present(sequence))
        {
            // The copy that arrived first is kept and takes over the flag.
            _ring[(int)sequence & Mask].Barrier = true;
            _duplicate++;
            return PushResult.Resynchronized;
        }

        Store(sequence, payload, arrivalMicros, discontinuity: true);
        return PushResult.Resynchronized;
    }

    /// <summary>
    /// True only while the window may still move back, the number is at or above _floor, and a
    /// window starting there still reaches _newest. Both subtractions wrap, so a number ahead of
    /// _base gives a huge unsigned difference and fails.
    /// </summary>
    private bool CanMoveBack(uint sequence)
    {
        // Negative when _floor is above _base, which rules out moving back at all.
        int span = (int)(_base - _floor);
        return _softBase && span >= 0 && _base - sequence <= (uint)span && _newest - sequence < WindowFrames;
    }

    /// <summary>
    /// RebaseHistory measures from the old _base, so it runs before _base changes; the cursor moves
    /// too while playing, keeping _next equal to _base.
    /// </summary>
    private void MoveBack(uint sequence)
    {
        RebaseHistory(sequence);
        _base = sequence;
        if (_state == State.Playing)
        {
            _next = sequence;
        }
    }

    /// <summary>
    /// Moves the window to <paramref name="sequence"/> and lets it move back
    /// no further than just past the newest packet seen before.
    /// </summary>
    private void ReAnchor(uint sequence)
    {
        // MoveBack runs first; only afterwards is the window made movable again.
        MoveBack(sequence);
        _softBase = true;
        // Example: _newest 100 gives _floor 101, so numbers from 101 on that were never received
        // can still be placed.
        _floor = _newest + 1;
    }

    /// <summary>
    /// Records every stored packet, overwriting the oldest entry once RememberedPackets are held.
    /// </summary>
    private void Remember(uint sequence, ReadOnlySpan<byte> payload)
    {
        _rememberedSequence[_rememberedNext] = sequence;
        _rememberedChecksum[_rememberedNext] = Checksum(payload);
        _rememberedNext = (_rememberedNext + 1) % RememberedPackets;
        if (_rememberedCount < RememberedPackets)
        {
            _rememberedCount++;
        }
    }

    /// <summary>
    /// A match needs both the number and the payload checksum, so a new packet that merely reuses
    /// an old number is not taken for a copy.
    /// </summary>
    private bool IsCopyOfRemembered(uint sequence, ReadOnlySpan<byte> payload)
    {
        if (_rememberedCount == 0)
        {
            return false;
        }

        uint checksum = Checksum(payload);
        // Scans the indices below _rememberedCount; at full count that is the whole ring in no
        // particular order.
        for (int i = 0; i < _rememberedCount; i++)
        {
            if (_rememberedSequence[i] == sequence &&
                _rememberedChecksum[i] == checksum)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each byte is XORed into a 32-bit hash, which is then multiplied, wrapping on overflow in an
    /// unchecked context; it identifies copies, not content.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> payload)
    {
        uint hash = 2166136261;
        foreach (byte b in payload)
        {
            hash = (hash ^ b) * 16777619;
        }

        return hash;
    }

    /// <summary>
    /// Shifts the received history so it is measured from
    /// <paramref name="newBase"/>, clearing it when the move is too far for
    /// any of it to still apply.
    /// </summary>
    private void RebaseHistory(uint newBase)
    {
        // A positive shift moves the base forward: older numbers move to higher bits and the
        // numbers passed over become zero bits. Example: base 100 to 97 shifts right by 3,
        // dropping 99, 98 and 97, now inside the window, and 96 moves from bit 3 to bit 0.
        int shift = (int)(newBase - _base);

        // Moves of 64 or more are cleared explicitly, because C# uses only the low six bits of a
        // ulong shift count, so a shift by 64 would leave the history unchanged.
        if (shift >= HistoryFrames || shift <= -HistoryFrames)
        {
            _history = 0;
        }
        else if (shift > 0)
        {
            _history <<= shift;
        }
        else if (shift < 0)
        {
            _history >>= -shift;
        }
    }

    /// <summary>
    /// Produces the next frame. Exactly one frame's worth of samples, every
    /// time, whether or not a packet has arrived.
    /// </summary>
    /// <param name="frame">
    /// <see cref="AudioStreamProfile.FrameSamples"/> samples, interleaved.
    /// </param>
    public PlayoutFrameKind Pull(Span<short> frame)
    {
        // Checked outside the lock; a wrong length throws before any state or counter changes.
        if (frame.Length != _frameSamples)
        {
            throw new ArgumentException($"A frame is {_frameSamples} samples.", nameof(frame));
        }

        lock (_gate)
        {
            _pulls++;
            // A barrier ahead is crossed before anything is played, so the frame returned already
            // comes from the new run's priming.
            if (_state == State.Playing && CursorAtBarrier())
            {
                CrossBarrier();
            }

            PlayoutFrameKind kind;
            // While TryStartPlaying fails, the frame is silence or a faded bridge; in the pull
            // where it succeeds, that frame is already played.
            if (_state == State.Priming && !TryStartPlaying())
            {
                kind = PrimingFrame(frame);
            }
            else
            {
                // The bridge is concealed before PlayFrame, because PlayFrame may reset the
                // decoder for the new run, after which concealment would no longer continue the
                // earlier audio.
                bool bridging = TakeBridge();
                kind = PlayFrame(frame);
                if (bridging)
                {
                    // Fades from the bridge into the first samples of whatever PlayFrame produced,
                    // decoded or concealed.
                    CrossFade(frame, _bridgeFrame, _spliceSamplesPerChannel);
                }
            }

            // Measured on what was actually output, fades included, so the next insert and any
            // bridge follow the audible result.
            _lastQuiet = IsQuiet(frame);
            _lastLoud = EndsLoud(frame);
            return kind;
        }
    }

    /// <summary>
    /// Discards everything and waits for the next packet to start a run.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            // Discarded packets are counted as flushed before the count is cleared.
            _flushed += _count;
            foreach (Slot slot in _ring)
            {
                slot.Occupied = false;
            }

            _count = 0;
            _history = 0;
            // Forgetting the remembered packets lets the next run reuse old numbers and payloads
            // without their being dropped as copies.
            _rememberedCount = 0;
            _rememberedNext = 0;
            // With no base, the next Push opens a run wherever it lands; the target and the
            // counters are left as they are.
            _hasBase = false;
            _softBase = false;
            _outlierRun = 0;
            _state = State.Priming;
            _decoderDirty = true;
            // A reset in the middle of loud audio still fades out through one concealed frame.
            _bridge |= _lastLoud;
            _primeFrames = 0;
            _concealRun = 0;
            _inUnderrun = false;
            _slip = Slip.None;
            _trimming = false;
            _smoothed = 0;
            _surplusRun = 0;
            _deficitRun = 0;
            _jitter.ResetBaseline();
        }
    }

    /// <summary>
    /// Whether a sequence number behind the window was received.
    /// </summary>
    private bool WasReceived(uint sequence)
    {
        // Example: _base 100 and sequence 97 give distance 3, which reads bit 2. A number at or
        // after _base gives a distance below 1 and is never reported.
        int distance = (int)(_base - sequence);
        return distance >= 1 && distance <= HistoryFrames && ((_history >> (distance - 1)) & 1) != 0;
    }

    /// <summary>
    /// Checks the ring against its own description of itself. It exists for
    /// tests.
    /// </summary>
    /// <returns>What is wrong with it, or null when all of it holds.</returns>
    internal string? FindInconsistency()
    {
        // Held for the whole check so every rule is tested against one state.
        lock (_gate)
        {
            int occupied = 0;
            bool anyOccupied = false;
            uint newest = 0;

            foreach (Slot slot in _ring)
            {
                if (!slot.Occupied)
                {
                    continue;
                }

                occupied++;

                // Every stored packet must lie in the window and in its own slot, and the highest
                // must match _newest; the later checks cover the count, the floor and the cursor.
                if (slot.Sequence - _base >= WindowFrames)
                {
                    return $"packet {slot.Sequence} is outside the window that starts at {_base}";
                }

                if (!ReferenceEquals(_ring[(int)slot.Sequence & Mask], slot))
                {
                    return $"packet {slot.Sequence} is in the wrong slot";
                }

                if (!anyOccupied || (int)(slot.Sequence - newest) > 0)
                {
                    newest = slot.Sequence;
                    anyOccupied = true;
                }
            }

            if (occupied != _count)
            {
                return $"{occupied} packets are queued but the count is {_count}";
            }

            if (anyOccupied && newest != _newest)
            {
                return $"the newest packet is {newest} but {_newest} is recorded";
            }

            if (_softBase && (int)(_base - _floor) < 0)
            {
                return $"the floor {_floor} is above the position {_base}";
            }

            if (_state == State.Playing && _next != _base)
            {
                return $"the cursor is at {_next} but the position is {_base}";
            }

            return null;
        }
    }

    /// <summary>
    /// Already stored or already played is a duplicate; anything else is reported late.
    /// </summary>
    private PushResult Redundant(uint sequence)
    {
        if (Present(sequence) || WasReceived(sequence))
        {
            _duplicate++;
            return PushResult.Duplicate;
        }

        _late++;
        return PushResult.Late;
    }

    /// <summary>
    /// Writes a packet whose sequence number has already been shown to be
    /// inside the window. Whatever held its slot before is flushed.
    /// </summary>
    private void Store(uint sequence, ReadOnlySpan<byte> payload, long arrivalMicros, bool discontinuity)
    {
        // Any previous occupant of the slot is evicted and counted as flushed, which keeps _count
        // equal to the number of occupied slots.
        Slot slot = _ring[(int)sequence & Mask];
        if (slot.Occupied)
        {
            slot.Occupied = false;
            _count--;
            _flushed++;
        }

        // An empty queue after a gap of IdleResetMicros or more restarts the jitter baseline, so
        // the idle time is not measured as arrival jitter.
        if (_count == 0 && arrivalMicros - _lastArrivalMicros >= IdleResetMicros)
        {
            _jitter.ResetBaseline();
        }

        // Data holds 1100 bytes, and Push refuses anything longer.
        payload.CopyTo(slot.Data);
        slot.Length = payload.Length;
        slot.Sequence = sequence;
        slot.Barrier = discontinuity;
        slot.Occupied = true;
        Remember(sequence, payload);

        // Signed wraparound compare: with _newest 0xFFFFFFFF and sequence 2 the difference is 3,
        // so 2 becomes the newest.
        if (_count == 0 || (int)(sequence - _newest) > 0)
        {
            _newest = sequence;
        }

        _count++;
        _lastArrivalMicros = arrivalMicros;

        _jitter.Add(sequence, arrivalMicros);
    }

    /// <summary>
    /// Makes <paramref name="sequence"/> the origin of a new run. Stored
    /// packets that still fall inside the new window are kept; the rest are
    /// flushed.
    /// </summary>
    private void StartRun(uint sequence, bool flagged, bool countAsResync)
    {
        // _newest starts at the new origin and is raised to the highest packet kept, so it stays
        // correct when queued packets survive the restart.
        _newest = sequence;
        int kept = 0;
        foreach (Slot slot in _ring)
        {
            if (!slot.Occupied)
            {
                continue;
            }

            // Unsigned distance: packets before the new origin wrap to huge values and are flushed
            // together with those 32 or more past it.
            if (slot.Sequence - sequence >= WindowFrames)
            {
                // Outside the new window.
                slot.Occupied = false;
                _flushed++;
                continue;
            }

            kept++;
            if (kept == 1 || (int)(slot.Sequence - _newest) > 0)
            {
                _newest = slot.Sequence;
            }
        }

        _count = kept;

        // The received history is moved along with the window rather than
        // cleared, so a number already received is still recognised.
        if (_hasBase)
        {
            RebaseHistory(sequence);
        }
        else
        {
            _history = 0;
        }

        // A restart during loud audio fades out through a concealed frame.
        _bridge |= _lastLoud;
        _base = sequence;
        _runStart = sequence;
        _hasBase = true;
        _outlierRun = 0;
        // A flagged run can never move back; an unflagged one can, for example as far as 4971 for
        // a run opened at 5002.
        _softBase = !flagged;

        // An unflagged run may have landed a few sequence numbers after
        // where it really starts, so the window may still move back. A
        // flagged run is known to start here.
        _floor = flagged ? sequence : sequence - 31;

        // A restart while still priming keeps the prime timeout counting, so repeated restarts do
        // not hold playback back.
        if (_state != State.Priming)
        {
            _primeFrames = 0;
        }

        _state = State.Priming;
        _concealRun = 0;
        _inUnderrun = false;
        // The decoder is reset before the new run's first decode, since its state belongs to the
        // earlier stream.
        _decoderDirty = true;
        _slip = Slip.None;
        _trimming = false;
        _jitter.ResetBaseline();

        if (countAsResync)
        {
            _resyncs++;
        }
    }

    /// <summary>
    /// Whether the next packet stored at or after the cursor is a barrier.
    /// </summary>
    private bool CursorAtBarrier()
    {
        if (_count == 0)
        {
            return false;
        }

        uint sequence = _next;
        // Looks only at the first stored packet at or after the cursor; a later barrier is found
        // once the cursor reaches the packets before it.
        for (int i = 0; i < WindowFrames; i++, sequence++)
        {
            Slot slot = _ring[(int)sequence & Mask];
            if (slot.Occupied && slot.Sequence == sequence)
            {
                return slot.Barrier;
            }
        }

        return false;
    }

    /// <summary>
    /// Skips the cursor to the barrier and primes the run after it the way
    /// any other is.
    /// </summary>
    private void CrossBarrier()
    {
        // CursorAtBarrier found a stored packet within 32 numbers, so this loop stops there.
        uint holes = _next;
        while (!Present(holes))
        {
            holes++;
        }

        // Each hole before the barrier is passed as not received and counted as skipped, not
        // concealed.
        int steps = (int)(holes - _next);
        for (int i = 0; i < steps; i++)
        {
            Advance(received: false);
        }

        _skipped += steps;
        _bridge |= _lastLoud;
        // The new run primes to the target span again, with a reset decoder.
        _state = State.Priming;
        _primeFrames = 0;
        _concealRun = 0;
        _inUnderrun = false;
        _decoderDirty = true;
        _slip = Slip.None;
        _trimming = false;
    }

    /// <summary>
    /// Silence while the buffer primes, or a faded concealed frame when the
    /// audio before ended loud.
    /// </summary>
    private PlayoutFrameKind PrimingFrame(Span<short> frame)
    {
        // Set by a break after loud audio: one concealed frame, faded to zero, takes the place of
        // the first silent frame.
        if (_bridge)
        {
            _bridge = false;
            ConcealSafely(frame);
            FadeOut(frame);
            _concealed++;
            return PlayoutFrameKind.Concealed;
        }

        frame.Clear();
        _silent++;
        return PlayoutFrameKind.Silence;
    }

    private bool TakeBridge()
    {
        if (!_bridge)
        {
            return false;
        }

        _bridge = false;
        // Concealment into the side buffer continues the earlier audio; this is only reached on
        // the path that is about to play.
        ConcealSafely(_bridgeFrame);
        return true;
    }

    /// <summary>
    /// How many frames sit ahead of the cursor while playing, counting the
    /// missing ones, or how many packets are queued while priming.
    /// </summary>
    private int CurrentDepth()
    {
        if (_count == 0)
        {
            return 0;
        }

        if (_state != State.Playing)
        {
            return _count;
        }

        // Holes count too: with the cursor at 100 and 100, 101, 103 and 104 stored, the depth is
        // 104 - 100 + 1 = 5.
        return (int)(_newest - _next) + 1;
    }

    /// <summary>
    /// The oldest packet held in the window.
    /// </summary>
    private uint LowestQueued()
    {
        // Callers only reach this with something queued, so the scan finds a packet within 32
        // steps.
        uint sequence = _base;
        for (int steps = 0; steps < WindowFrames && !Present(sequence); sequence++, steps++)
        {
        }

        return sequence;
    }

    /// <summary>
    /// The span from the oldest queued packet to _newest, holes included.
    /// </summary>
    private int SpanFromLowest() => (int)(_newest - LowestQueued()) + 1;

    /// <summary>
    /// Starts playing from the oldest queued packet once the queue spans the
    /// target, or once priming has taken too long.
    /// </summary>
    private bool TryStartPlaying()
    {
        // An empty queue also restarts the timeout, so it counts only pulls with something
        // waiting.
        if (_count == 0)
        {
            _primeFrames = 0;
            return false;
        }

        _primeFrames++;

        uint lowest = LowestQueued();
        // Example with target 3: 10 and 11 queued span 2 and keep priming; 10 and 12 span 3 and
        // start, leaving 11 to be recovered or concealed.
        if ((int)(_newest - lowest + 1) < _target && _primeFrames < _options.PrimeTimeoutFrames)
        {
            return false;
        }

        // The numbers from the old _base up to the oldest packet are marked not received; at 64 or
        // more the history is cleared, because a ulong shift count uses only its low six bits.
        int span = (int)(lowest - _base);
        _history = span >= HistoryFrames ? 0UL : _history << span;
        _next = lowest;
        _base = lowest;
        // Once playing, the window no longer moves back until ReAnchor.
        _softBase = false;

        _state = State.Playing;

        // The smoothed depth starts from the packet count, not the span, so holes do not count
        // toward an early surplus.
        _smoothed = _count;

        _concealRun = 0;
        _inUnderrun = false;
        _slip = Slip.None;
        _trimming = false;
        _surplusRun = 0;
        _deficitRun = 0;
        _slipCooldown = 0;
        _framesSinceAdapt = 0;
        return true;
    }

    private bool Present(uint sequence)
    {
        Slot slot = _ring[(int)sequence & Mask];
        return slot.Occupied && slot.Sequence == sequence;
    }

    private PlayoutFrameKind PlayFrame(Span<short> frame)
    {
        // The depth is observed before the packet is consumed, once per played frame, whatever
        // that frame turns out to be.
        Observe(CurrentDepth());

        Slot slot = _ring[(int)_next & Mask];
        if (!slot.Occupied || slot.Sequence != _next)
        {
            return PlayMissing(frame);
        }

        return PlayPresent(frame, slot);
    }

    /// <summary>
    /// Called once for every frame played. Folds the depth into the smoothed
    /// depth, adapts the target now and then, and decides whether a frame is
    /// to be removed or inserted to bring the depth back to the target.
    /// </summary>
    private void Observe(int depth)
    {
        // Moving average with weight 1/50. Example: smoothed 4.0 and depth 9 give 4.0 + 5/50 =
        // 4.1.
        _smoothed += (depth - _smoothed) / SmoothingFrames;

        if (++_framesSinceAdapt >= AdaptEveryFrames)
        {
            _framesSinceAdapt = 0;
            AdaptTarget();
        }

        // Positive means too deep, negative too shallow, in frames.
        double error = _smoothed - _target;

        if (_slipCooldown > 0)
        {
            _slipCooldown--;
        }

        if (error >= _options.SlipSurplusFrames)
        {
            _surplusRun++;
            _deficitRun = 0;
        }
        else if (error <= -_options.SlipDeficitFrames)
        {
            _deficitRun++;
            _surplusRun = 0;
        }
        else
        {
            _surplusRun = 0;
            _deficitRun = 0;
        }

        // Trimming continues until the error falls below the surplus threshold, not until it
        // reaches the target.
        if (_trimming && error < _options.SlipSurplusFrames)
        {
            _trimming = false;
        }

        if (_slip == Slip.None)
        {
            // The cooldown blocks every new slip, trimming included, but EndSlip leaves it at zero
            // while trimming, so trimming goes on every frame.
            if (_slipCooldown > 0)
            {
                return;
            }

            // Past the hard limit, removal is scheduled at once and again on each frame, without
            // waiting for a quiet frame.
            if (_trimming || error > _options.HardResyncFrames)
            {
                _trimming = true;
                _slip = Slip.Remove;
                return;
            }

            // Surplus is tested before deficit, and each needs its run to last the configured
            // number of frames, so brief excursions never cause a slip.
            if (_surplusRun >= _options.SlipSustainFrames)
            {
                _slip = Slip.Remove;
                _slipAge = 0;
                return;
            }

            if (_deficitRun >= _options.SlipDeficitSustainFrames)
            {
                _slip = Slip.Insert;
                _slipAge = 0;
            }
        }
        else
        {
            // A pending slip is dropped as soon as its condition clears, so a slip that waited for
            // a quiet frame is not carried out once it is no longer needed.
            if ((_slip == Slip.Remove && !_trimming && _surplusRun == 0) ||
                (_slip == Slip.Insert && _deficitRun == 0))
            {
                _slip = Slip.None;
                return;
            }

            // PlayPresent and TryRemove force the slip through once this reaches
            // SlipPatienceFrames.
            _slipAge++;
        }
    }

    /// <summary>
    /// Sets the target depth from the <see cref="TargetQuantile"/> of the
    /// arrival gaps, plus one frame. A deeper result is taken at once; a
    /// shallower one lowers the target by one frame only after it has lasted
    /// <see cref="ShrinkCalmFrames"/> frames.
    /// </summary>
    private void AdaptTarget()
    {
        // A negative result means the estimator has no quantile yet, and the target stays as it
        // is.
        int measured = _jitter.QuantileMilliseconds(TargetQuantile);
        if (measured < 0)
        {
            return;
        }

        // Example: 45 ms gives ceil(2.25) + 1 = 4 frames, then clamped to the configured range.
        int frames = Math.Clamp(
            (int)Math.Ceiling(measured / 20.0) + 1,
            _options.MinTargetFrames,
            _options.MaxTargetFrames);

        if (frames > _target)
        {
            // Deepened at once, because every frame it waits is a gap that
            // has to be concealed.
            _target = frames;
            _calmFrames = 0;
        }
        else if (frames < _target)
        {
            // Not followed until it has lasted, so a link whose jitter is
            // sporadic does not end up under a target that was right.
            _calmFrames += AdaptEveryFrames;
            // Each adaptation adds 50, so a shallower estimate must last through ten adaptations
            // in a row, 500 played frames, to lower the target by one; a deeper or equal estimate
            // in between starts the count again.
            if (_calmFrames >= ShrinkCalmFrames)
            {
                _target--;
                _calmFrames = 0;
            }
        }
        else
        {
            _calmFrames = 0;
        }
    }

    /// <summary>
    /// Plays the stored packet at the cursor, unless a pending insert takes this frame, and may
    /// join the next packet to it for a pending removal.
    /// </summary>
    private PlayoutFrameKind PlayPresent(Span<short> frame, Slot slot)
    {
        // A stored packet at the cursor ends any underrun episode.
        _inUnderrun = false;

        if (_slip == Slip.Insert)
        {
            // An inserted frame is concealed audio, played after a quiet
            // frame where it is least audible, or once the slip has waited
            // long enough.
            if (_lastQuiet || _slipAge >= SlipPatienceFrames)
            {
                // The packet is neither decoded nor consumed, so it plays on the next pull and the
                // output gains one frame of delay.
                PrepareDecoder();
                ConcealSafely(frame);
                _inserted++;
                // +1 credits the smoothed depth with the frame just added, before the average
                // would show it.
                EndSlip(+1);
                return PlayoutFrameKind.Inserted;
            }
        }

        if (slot.Barrier)
        {
            // The packets after a barrier belong to another run, so the
            // decoder starts afresh.
            _decoderDirty = true;
        }

        PrepareDecoder();
        // Decoded into the caller's frame; the packet is consumed whether or not it decodes.
        bool decoded = DecodeSafely(slot.Data.AsSpan(0, slot.Length), frame);
        Consume(slot);

        // An undecodable packet plays as a concealed frame and counts toward the concealment
        // limit.
        if (!decoded)
        {
            _undecodable++;
            return ConcealGap(frame);
        }

        // Only a frame that decoded can be joined to the next packet.
        if (_slip == Slip.Remove && TryRemove(frame) is { } removed)
        {
            return removed;
        }

        _played++;
        _concealRun = 0;
        return PlayoutFrameKind.Decoded;
    }

    /// <summary>
    /// Removes one frame by decoding the next packet as well and splicing it
    /// onto the frame just decoded.
    /// </summary>
    /// <remarks>
    /// It waits for a quiet frame unless trimming or unless the slip has
    /// waited <see cref="SlipPatienceFrames"/> frames. A quiet frame is
    /// replaced outright, a louder one is cross-faded.
    /// </remarks>
    /// <returns>
    /// Null when the removal cannot be done now, in which case the caller
    /// plays normally.
    /// </returns>
    private PlayoutFrameKind? TryRemove(Span<short> frame)
    {
        // Quietness is judged on the frame just decoded, which is the one that gets replaced or
        // spliced.
        bool quiet = IsQuiet(frame);
        if (!quiet && !_trimming && _slipAge < SlipPatienceFrames)
        {
            return null;
        }

        Slot slot = _ring[(int)_next & Mask];
        // The packet removed must be the very next number and in the same run; otherwise the slip
        // stays pending and this frame plays normally.
        if (!slot.Occupied || slot.Sequence != _next || slot.Barrier)
        {
            return null;
        }

        // Decodes into _scratch so the current frame stays intact for the splice.
        bool decoded = DecodeSafely(slot.Data.AsSpan(0, slot.Length), _scratch);

        // Consumed and counted as removed even if decoding fails; the slip ends either way.
        Consume(slot);
        _removed++;
        EndSlip(-1);

        if (!decoded)
        {
            _undecodable++;
            return ConcealGap(frame);
        }

        // A quiet frame is replaced wholly by the second packet's audio, with a fade of zero
        // length; a louder one fades into it over the splice length. Either way two packets become
        // one frame of output.
        Splice(frame, _scratch, quiet ? 0 : _spliceSamplesPerChannel);
        _played++;
        _concealRun = 0;
        return PlayoutFrameKind.Decoded;
    }

    /// <summary>
    /// Produces one frame when the cursor has nothing to play, by recovering
    /// from the next packet's redundant copy, skipping once the hole has been
    /// concealed for too long, or failing either of those by concealing.
    /// </summary>
    private PlayoutFrameKind PlayMissing(Span<short> frame)
    {
        if (_count == 0)
        {
            // Counted once for each stretch during which the queue stays empty.
            if (!_inUnderrun)
            {
                _inUnderrun = true;
                _underruns++;
            }
        }
        else
        {
            _inUnderrun = false;

            // Tried first, so a single missing packet followed by one with redundancy costs no
            // concealed frame.
            if (TryRecoverFromNext(frame))
            {
                return PlayoutFrameKind.Recovered;
            }

            // Only once concealment has run its course.
            if (_concealRun >= _options.MaxConcealedFrames && SkipHole())
            {
                // SkipHole left the cursor either on a stored packet or on the number whose
                // redundant copy that packet carries.
                Slot slot = _ring[(int)_next & Mask];
                if (slot.Occupied && slot.Sequence == _next)
                {
                    return PlayPresent(frame, slot);
                }

                if (TryRecoverFromNext(frame))
                {
                    return PlayoutFrameKind.Recovered;
                }
            }
        }

        // Reached when recovery and skipping both fail: the cursor passes the hole as not received
        // and the frame is concealed or silent.
        Advance(received: false);
        return ConcealGap(frame);
    }

    /// <summary>
    /// Rebuilds the cursor's own packet from the redundant copy carried in
    /// the one after it.
    /// </summary>
    private bool TryRecoverFromNext(Span<short> frame)
    {
        // The packet for the next number must be stored and must not start a new run.
        Slot next = _ring[(int)(_next + 1) & Mask];
        if (!next.Occupied || next.Sequence != _next + 1 || next.Barrier)
        {
            return false;
        }

        ReadOnlySpan<byte> packet = next.Data.AsSpan(0, next.Length);
        if (!HasRedundancySafely(packet))
        {
            return false;
        }

        PrepareDecoder();
        if (!RecoverSafely(packet, frame))
        {
            return false;
        }

        // The cursor passes the missing number as not received; the packet that carried the copy
        // stays queued and plays next.
        Advance(received: false);
        _recovered++;
        _concealRun = 0;
        return true;
    }

    /// <summary>
    /// Moves the cursor past a hole to the next stored packet, or to the one
    /// before it when that packet carries redundancy for it.
    /// </summary>
    private bool SkipHole()
    {
        // Finds the first stored packet within 32 numbers of the cursor.
        uint edge = _next;
        for (int i = 0; i < WindowFrames && !Present(edge); edge++, i++)
        {
        }

        if (!Present(edge))
        {
            return false;
        }

        // The redundant copy in the first packet after the hole describes
        // the frame just before it, unless that packet is a barrier.
        uint first = edge;
        Slot head = _ring[(int)edge & Mask];
        // Example: cursor at 100 and the next stored packet 106 with redundancy: the cursor moves
        // to 105 so that 105 can be recovered, skipping 100 to 104.
        if (!head.Barrier && HasRedundancySafely(head.Data.AsSpan(0, head.Length)))
        {
            first--;
        }

        int steps = (int)(first - _next);
        for (int i = 0; i < steps; i++)
        {
            Advance(received: false);
        }

        _skipped += steps;
        // Those frames leave unplayed, so the smoothed depth drops by them at once instead of over
        // the averaging period.
        _smoothed = Math.Max(0, _smoothed - steps);
        _decoderDirty = true;
        _concealRun = 0;
        return true;
    }

    /// <summary>
    /// Conceals up to MaxConcealedFrames frames in a row and outputs silence after that.
    /// </summary>
    private PlayoutFrameKind ConcealGap(Span<short> frame)
    {
        // Example with MaxConcealedFrames 3: three concealed frames, the third faded to zero, then
        // silence.
        if (_concealRun < _options.MaxConcealedFrames)
        {
            PrepareDecoder();
            ConcealSafely(frame);
            _concealRun++;

            // The last concealed frame of a run fades out into the silence
            // that follows.
            if (_concealRun == _options.MaxConcealedFrames)
            {
                FadeOut(frame);
            }

            _concealed++;
            return PlayoutFrameKind.Concealed;
        }

        // Past the limit: silence, with the decoder reset before any later decode.
        frame.Clear();
        _decoderDirty = true;
        _silent++;

        // With nothing queued, the buffer drops back to priming so it refills to the target before
        // playing again.
        if (_count == 0)
        {
            _state = State.Priming;
            _primeFrames = 0;
            _concealRun = 0;
            _slip = Slip.None;
            _trimming = false;
        }

        return PlayoutFrameKind.Silence;
    }

    /// <summary>
    /// Finishes a slip: the smoothed depth takes the frame it added or
    /// removed, the runs are measured afresh, and the next slip waits out the
    /// cooldown unless trimming.
    /// </summary>
    private void EndSlip(int delta)
    {
        _slip = Slip.None;
        _smoothed += delta;
        _surplusRun = 0;
        _deficitRun = 0;
        _slipAge = 0;
        // While trimming there is no cooldown, so Observe schedules the next removal on the
        // following frame.
        _slipCooldown = _trimming ? 0 : SlipCooldownFrames;
    }

    /// <summary>
    /// Takes a packet out of the queue once the cursor has moved on from it.
    /// </summary>
    private void Consume(Slot slot)
    {
        // The slot is freed before Advance so the count, the history and the cursor move together.
        slot.Occupied = false;
        _count--;
        Advance(received: true);
    }

    /// <summary>
    /// Moves the cursor one frame and records whether that frame was
    /// received.
    /// </summary>
    private void Advance(bool received)
    {
        // The new bit 0 describes the number the cursor just left, matching the bit numbering
        // WasReceived reads from _base - 1.
        _history = (_history << 1) | (received ? 1UL : 0UL);
        _next++;
        _base = _next;
        // Once the cursor moves the window is fixed; only ReAnchor makes it movable again.
        _softBase = false;
    }

    private void PrepareDecoder()
    {
        if (!_decoderDirty)
        {
            return;
        }

        // Cleared before the call and set again on failure, so a reset that throws is retried
        // before the next decoder use.
        _decoderDirty = false;

        try
        {
            _decoder.Reset();
        }
        catch (Exception exception)
        {
            RecordFault(exception);
            _decoderDirty = true;
        }
    }

    /// <summary>
    /// Each decoder wrapper turns an exception into a recorded fault and a failed result; all of
    /// them but HasRedundancySafely also mark the decoder for reset, since its state is then
    /// unknown.
    /// </summary>
    private bool DecodeSafely(ReadOnlySpan<byte> packet, Span<short> pcm)
    {
        try
        {
            return _decoder.TryDecode(packet, pcm);
        }
        catch (Exception exception)
        {
            RecordFault(exception);
            _decoderDirty = true;
            return false;
        }
    }

    private bool HasRedundancySafely(ReadOnlySpan<byte> packet)
    {
        try
        {
            return _decoder.HasRedundancy(packet);
        }
        catch (Exception exception)
        {
            RecordFault(exception);
            // Treated as carrying no redundancy; the decoder is not marked for reset.
            return false;
        }
    }

    private bool RecoverSafely(ReadOnlySpan<byte> nextPacket, Span<short> pcm)
    {
        try
        {
            return _decoder.TryDecodeRedundant(nextPacket, pcm);
        }
        catch (Exception exception)
        {
            RecordFault(exception);
            _decoderDirty = true;
            return false;
        }
    }

    private void ConcealSafely(Span<short> pcm)
    {
        try
        {
            _decoder.Conceal(pcm);
        }
        catch (Exception exception)
        {
            RecordFault(exception);
            _decoderDirty = true;
            // On failure the frame is silence rather than whatever the span held before.
            pcm.Clear();
        }
    }

    private void RecordFault(Exception exception)
    {
        _faults++;
        // Only the first fault's type and message are kept; the count keeps rising.
        _firstFault ??= $"{exception.GetType().Name}: {exception.Message}";
    }

    /// <summary>
    /// Compares the frame's total energy with the threshold set in the constructor.
    /// </summary>
    private bool IsQuiet(ReadOnlySpan<short> frame)
    {
        long sum = 0;
        foreach (short sample in frame)
        {
            // Each square is at most 32768², which fits an int; the total is accumulated in a
            // long.
            sum += sample * sample;
        }

        return sum < _quietSumSquares;
    }

    /// <summary>
    /// Whether the last sample of any channel in the frame is above the
    /// loud level.
    /// </summary>
    private bool EndsLoud(ReadOnlySpan<short> frame)
    {
        // An interleaved frame ends with one sample per channel, so the last _channels samples are
        // each channel's final sample.
        for (int channel = 1; channel <= _channels; channel++)
        {
            int i = channel;
            if (Math.Abs((int)frame[frame.Length - i]) > _loudPeak)
            {
                return true;
            }
        }

        return false;
    }

    private void FadeOut(Span<short> frame)
    {
        // Per channel, sample k of n is scaled by (n - 1 - k) / n. Example: n = 480 scales the
        // first by 479/480 and the last by zero.
        int frames = frame.Length / _channels;
        for (int i = 0; i < frames; i++)
        {
            int remaining = frames - 1 - i;
            for (int channel = 0; channel < _channels; channel++)
            {
                int index = i * _channels + channel;
                frame[index] = (short)(frame[index] * remaining / frames);
            }
        }
    }

    /// <summary>
    /// Fades out of <paramref name="from"/> and into the frame already
    /// written in <paramref name="frame"/>, linearly, across the given
    /// length.
    /// </summary>
    private void CrossFade(Span<short> frame, ReadOnlySpan<short> from, int fadeSamplesPerChannel)
    {
        int samples = fadeSamplesPerChannel * _channels;
        for (int i = 0; i < samples; i++)
        {
            // Weights are in 1024ths and never reach 0 or 1024. Example: a length of 120 gives
            // 1024 / 121 = 8 at the first sample and 120 * 1024 / 121 = 1015 at the last; samples
            // after the fade stay as decoded.
            int fadeIn = (i / _channels + 1) * 1024 / (fadeSamplesPerChannel + 1);
            frame[i] = (short)((from[i] * (1024 - fadeIn) + frame[i] * fadeIn) >> 10);
        }
    }

    /// <summary>
    /// Fades from the frame already written in <paramref name="from"/> into
    /// <paramref name="into"/> across the given length, and copies the rest
    /// of <paramref name="into"/> after it.
    /// </summary>
    private void Splice(Span<short> from, ReadOnlySpan<short> into, int fadeSamplesPerChannel)
    {
        int samples = fadeSamplesPerChannel * _channels;
        for (int i = 0; i < samples; i++)
        {
            // Linear, as in <see cref="CrossFade"/>.
            int fadeIn = (i / _channels + 1) * 1024 / (fadeSamplesPerChannel + 1);
            // Two weighted 16-bit samples sum well within an int before the shift back down by ten
            // bits.
            from[i] = (short)((from[i] * (1024 - fadeIn) + into[i] * fadeIn) >> 10);
        }

        // Everything after the fade is exactly the second frame.
        into.Slice(samples).CopyTo(from.Slice(samples));
    }

    /// <summary>
    /// A pending slip. <see cref="Remove"/> takes a frame out when the queue
    /// runs too deep, <see cref="Insert"/> adds a concealed one when it runs
    /// too shallow.
    /// </summary>
    private enum Slip
    {
        None,
        Remove,
        Insert,
    }

    /// <summary>
    /// Whether the buffer is filling up before playing, or playing.
    /// </summary>
    private enum State
    {
        Priming,
        Playing,
    }

    /// <summary>
    /// One held packet. The ring reuses the same buffers instead of
    /// allocating one per arrival.
    /// </summary>
    private sealed class Slot
    {
        // Large enough for the largest payload Push accepts.
        public readonly byte[] Data = new byte[1100];
        /// <summary>
        /// Valid bytes in Data; the buffer is reused, so bytes past Length belong to earlier
        /// packets.
        /// </summary>
        public int Length;
        /// <summary>
        /// Checked against the number looked up, because every number 32 apart shares this slot;
        /// meaningful only while Occupied.
        /// </summary>
        public uint Sequence;
        public bool Occupied;

        /// <summary>
        /// True when the packet starts a new run and the decoder has to be
        /// reset before it is played.
        /// </summary>
        public bool Barrier;
    }
}
