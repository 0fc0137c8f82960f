/*
 * Tracks one remote monitor's picture stream on the client. Offer updates the arrival counters,
 * the damage-recovery state and the keyframe-wait state, then copies the frame and passes it to
 * Enqueue, which writes it into a bounded single-reader channel. Enqueue drops the frame and
 * starts a decoder keyframe wait when the queue passes three times the mode's length, or when a
 * deep backlog is judged not to be catching up. StreamRateInterval is given cumulative tallies
 * once per interval and turns the differences from its previous call into a rate sample that names
 * the main shortfall. Counters read across threads go through Interlocked, Volatile or volatile
 * fields.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galnevia.Audio;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Diagnostics;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using Galnevia.Transport.Clipboard;
using Galnevia.Transport.Tunnels;
using Galnevia.Transport.Video;
using VideoFrame = Galnevia.Transport.Video.VideoFrame;

namespace Galnevia.Client.Core;

public sealed partial class RemoteSession : IAsyncDisposable, Galnevia.Client.Core.Devices.IDeviceSession,
    ITunnelPort, IClipboardPort, IClipboardSession
{
    internal readonly partial record struct RateSample
    {
        /// <summary>The running total, taken from the record's last parameter.</summary>
        private readonly long _changesMissedTotal = ChangesMissedTotal;

        /// <summary>
        /// Backed by _changesMissedTotal and init-only, so a sample's running total cannot change after it is
        /// built.
        /// </summary>
        public long ChangesMissedTotal
        {
            readonly get
            {
                return this._changesMissedTotal;
            }
            init
            {
                this._changesMissedTotal = value;
            }
        }
    }

    /// <summary>
    /// Keeps each input's value from the previous Sample call so the next call can report what
    /// changed in between, plus running figures across the intervals that were counted.
    /// </summary>
    internal sealed class StreamRateInterval
    {
        /// <summary>
        /// Starts as the default tally, so the first sample's miss count is used only if the
        /// incoming epoch equals the default one.
        /// </summary>
        private ChangeTallySnapshot _handedPrev;

        /// <summary>
        /// Null until a screen tally arrives; counting on the screen needs both this and the
        /// current screen tally.
        /// </summary>
        private ChangeTallySnapshot? _screenPrev;

        /// <summary>
        /// Start of the current interval; TakeSilentSlots reads it and every sample moves it to
        /// now.
        /// </summary>
        private long _intervalStart;

        /// <summary>
        /// Cumulative loss counters as of the last sample; subtracting them gives this interval's
        /// losses.
        /// </summary>
        private long _lostOnTheWayPrev;

        private long _lostByDecoderPrev;

        /// <summary>
        /// Together with _frameRateSeconds this gives a time-weighted mean: 30 fps for 1 s and then
        /// 20 fps for 0.5 s gives (30 + 10) / 1.5 ≈ 26.7.
        /// </summary>
        private double _countedSeconds;

        private double _frameRateSeconds;

        /// <summary>
        /// Lowest rate seen in a counted interval of at least half a second; null until one exists.
        /// </summary>
        private double? _lowest;

        private long _missedTotal;

        public StreamRateInterval(long start)
        {
            this._intervalStart = start;
        }

        public RemoteSession.RateSample Sample(ChangeTallySnapshot handed, ChangeTallySnapshot? screen, StreamSilence silence, long now, double seconds, int target, bool paused, bool countable, bool linkSilent, long lostOnTheWay, long lostByDecoder, RemoteSession.KeyframeWait keyframeWait = RemoteSession.KeyframeWait.None)
        {
            // A new epoch means the tally restarted, so subtracting the old counters would be
            // meaningless; the miss delta is taken as 0 instead.
            bool sameEpoch = handed.Epoch == this._handedPrev.Epoch;
            long handedMissed = sameEpoch ? handed.Missed - this._handedPrev.Missed : 0L;
            ChangeTallySnapshot screenNow = screen.GetValueOrDefault();
            ChangeTallySnapshot screenBefore = this._screenPrev.GetValueOrDefault();
            // The screen tally is used only when it is present now and before, and both share an
            // epoch; otherwise the handed-over misses stand in.
            bool countedOnScreen = screen.HasValue && this._screenPrev.HasValue && screenNow.Epoch == screenBefore.Epoch;
            long missed = countedOnScreen ? screenNow.Missed - screenBefore.Missed : handedMissed;
            ushort? last = ((!countedOnScreen) ? handed.Last : screenNow.Last);
            // Settle gives the part of the misses the silence clock accounts for at now; the rest,
            // unsettled, is later taken out of the pc figure.
            long settled = silence.Settle(missed, last, now);
            long unsettled = missed - settled;
            long silent;
            long stalled;
            // Paused streams, and tallies with nothing shown, skip the silent-slot count, so they
            // report no silent or stalled slots.
            if (!paused && handed.Shown != 0L)
            {
                (silent, stalled) = silence.TakeSilentSlots(this._intervalStart, now, target, last);
            }
            else
            {
                silent = 0L;
                stalled = 0L;
            }
            // For example, 3 silent, 2 stalled and 4 settled misses make 9 changes missed.
            long changesMissed = silent + stalled + settled;
            double? frameRate;
            if (!paused && handed.Shown != 0L)
            {
                // A null rate makes Shortfall return None and keeps this interval out of the
                // averages below.
                frameRate = ChangeTally.FrameRate(target, changesMissed, seconds);
            }
            else
            {
                frameRate = null;
            }
            long lostOnTheWayDelta = lostOnTheWay - this._lostOnTheWayPrev;
            long lostByDecoderDelta = lostByDecoder - this._lostByDecoderPrev;
            // Stalled slots are charged to the network during a network keyframe wait, to the
            // decoder during a decoder wait, and to delivery otherwise. The pc figure is the
            // handed-over misses less the unsettled ones and both loss deltas, clamped at 0: 10
            // missed, 2 unsettled, 3 lost on the way and 1 by the decoder leave 4. Display counts
            // screen-side misses beyond those handed over.
            StreamShortfall shortfall = RemoteSession.StreamRateInterval.Shortfall(frameRate, target, linkSilent, silent, lostOnTheWayDelta + ((keyframeWait == RemoteSession.KeyframeWait.Network) ? stalled : 0), (keyframeWait == RemoteSession.KeyframeWait.None) ? stalled : 0, Math.Max(0L, handedMissed - unsettled - lostOnTheWayDelta - lostByDecoderDelta), lostByDecoderDelta + ((keyframeWait == RemoteSession.KeyframeWait.Decoder) ? stalled : 0), countedOnScreen ? Math.Max(0L, settled - handedMissed) : 0L);
            // The previous tally must have shown frames, so the first interval after a start or a
            // new epoch stays out of the running figures.
            if (countable && this._handedPrev.Shown > 0 && frameRate.HasValue)
            {
                double rate = frameRate.GetValueOrDefault();
                this._countedSeconds += seconds;
                this._frameRateSeconds += rate * seconds;
                // Only intervals of at least half a second may set the lowest, so one short
                // interval cannot drag it down.
                if (seconds >= 0.5)
                {
                    _lowest = Math.Min(this._lowest ?? rate, rate);
                }
                this._missedTotal += changesMissed;
            }
            // Frames shown plus frames missed, per second: 55 shown and 5 missed over 2 s gives
            // 30.
            double changesPerSecond = (sameEpoch ? ((handed.Shown - this._handedPrev.Shown + handedMissed) / seconds) : 0.0);
            // The new values are stored only after every delta above has been taken from the old
            // ones.
            this._handedPrev = handed;
            this._screenPrev = screen;
            this._intervalStart = now;
            this._lostOnTheWayPrev = lostOnTheWay;
            this._lostByDecoderPrev = lostByDecoder;
            // Silent and stalled slots become fractions of the target: 6 silent slots at a target
            // of 30 gives 0.2. A target of 0 gives 0.
            return new RemoteSession.RateSample(frameRate, changesMissed, handedMissed, countedOnScreen, (target > 0) ? ((double)silent / (double)target) : 0.0, (target > 0) ? ((double)stalled / (double)target) : 0.0, shortfall, changesPerSecond, (this._countedSeconds > 0.0) ? new double?(this._frameRateSeconds / this._countedSeconds) : null, this._lowest, this._missedTotal);
        }

        /// <summary>
        /// Returns None when there is no rate or the rate is within one frame of the target (target
        /// 30, rate 29.2). Otherwise it names the largest cause, and ties go in order to silent,
        /// network, delivery, pc, decoder, display.
        /// </summary>
        private static StreamShortfall Shortfall(double? frameRate, int target, bool linkSilent, long silent, long network, long delivery, long pc, long decoder, long display)
        {
            if (frameRate.HasValue)
            {
                double rate = frameRate.GetValueOrDefault();
                if (rate >= (double)(target - 1))
                {
                    return StreamShortfall.None;
                }
            }
            else
            {
                return StreamShortfall.None;
            }
            // Silent and network loss are first compared with each other, so the larger of the two
            // competes with the other causes.
            long linkLoss = Math.Max(silent, network);
            long largest = Math.Max(linkLoss, Math.Max(delivery, Math.Max(pc, Math.Max(decoder, display))));
            // Silent wins every tie, so when all causes are 0 a short rate is reported as silence.
            if (largest == silent)
            {
                // Silence is reported as NoLink when the link itself is silent, and as
                // StreamSilent otherwise.
                if (!linkSilent)
                {
                    return StreamShortfall.StreamSilent;
                }
                return StreamShortfall.NoLink;
            }
            if (largest == network)
            {
                return StreamShortfall.NetworkLoss;
            }
            if (largest == delivery)
            {
                return StreamShortfall.Delivery;
            }
            if (largest == pc)
            {
                return StreamShortfall.Pc;
            }
            if (largest == decoder)
            {
                return StreamShortfall.Decoding;
            }
            return StreamShortfall.Display;
        }
    }


    /// <summary>
    /// One monitor's client-side state: the stream the host sends, the clock that decides whether
    /// it has gone quiet, and the queue between arrival and the sink.
    /// </summary>
    private sealed partial class StreamState
    {
        private const bool CountOnScreen = true;

        /// <summary>
        /// Owning session, read for its options, parameters, sink, reassembler and effective rate.
        /// </summary>
        private readonly RemoteSession _session;

        // The target rate in frames per second, from the host's hint. Republished as TargetRate.
        private volatile int _target;

        /// <summary>
        /// Reason byte from the last hint that the silence clock accepted.
        /// </summary>
        private volatile byte _reason;

        // The highest target heard.
        private volatile int _targetHighest;
        /// <summary>
        /// Frames lost before decoding (gaps in frame ids, discards, undecodable frames, and skips
        /// during a network keyframe wait); _lostByDecoder counts frames dropped for a full queue
        /// or skipped during a decoder wait.
        /// </summary>
        private long _lostOnTheWay;
        private long _lostByDecoder;

        /// <summary>
        /// Newest frame id taken by NoteFrame; null until the first frame.
        /// </summary>
        private uint? _lastFrameId;

        private ushort? _lastChange;
        private long _motionChanges;
        private long? _lastShowTraceMs;
        private long _showChanges;
        /// <summary>
        /// A KeyframeWait value stored as an int so Interlocked can change it; 0 means no wait.
        /// </summary>
        private int _keyframeWait;
        private bool _decodeReferenceReady;

        private long _framesDecoded;

        private long _framesDropped;

        private long _framesDamaged;

        private long _framesRepaired;

        private long _bytesReceived;

        private long _previousDecoded;

        private long _previousBytes;


        private long _intervalDecodeTicks;

        private long _intervalDecoded;
        private volatile Galnevia.Client.Core.Diagnostics.LiveStreamMeter _live;

        private long _intervalLatencyMicros;

        private long _intervalLatencySamples;

        private double? _latencyLastMilliseconds;

        /// <summary>
        /// Width in the high 32 bits and height in the low 32, so both change together in one
        /// atomic exchange.
        /// </summary>
        private long _size;

        private long _pictureSize;

        /// <summary>
        /// Set by FallBehind; cleared by a keyframe or by TakeDecoderBehind.
        /// </summary>
        private bool _decoderBehind;

        /// <summary>
        /// True while the current over-deep spell has been judged a burst that is catching up, so
        /// Judge is not called again for every frame; cleared when the queue shrinks or the stream
        /// falls behind.
        /// </summary>
        private bool _inBurst;

        /// <summary>
        /// Built with Stopwatch.Frequency, so the times it is given are Stopwatch ticks.
        /// </summary>
        public StreamSilence Silence
        {
            get;
        } = new StreamSilence(Stopwatch.Frequency);

        /// <summary>
        /// Public fields rather than properties, so callers can pass them by ref to Interlocked.
        /// </summary>
        public long ChunksReceived;

        public long FramesReceived;

        public long KeyframeRequests;

        public long RepairRequests;

        public Task Worker
        {
            get;
            private set;
        } = Task.CompletedTask;

        /// <summary>
        /// Chooses between the moving and the still decode-queue length in Enqueue.
        /// </summary>
        public volatile bool Moving;

        private readonly Lock _liveGate = new();

        // True while the sink shows each image as it arrives rather than at the screen's
        // refresh.
        public volatile bool ShowAtOnce;

        private readonly VideoFramePool _pool = new(2, 0L);

        private readonly object _intervalGate = new();

        private readonly ChangeTally _handedOver = new();

        internal const int BurstRoom = 3;

        /// <summary>
        /// The first rate interval starts when the state is built.
        /// </summary>
        private readonly StreamRateInterval _rateInterval = new(Stopwatch.GetTimestamp());

        private readonly DecodeLag _lag = new();

        private readonly LatencyHistogram _firstChunkAge = new();

        private readonly LatencyHistogram _reassemblyTime = new();

        private readonly LatencyHistogram _decodeQueueTime = new();

        private readonly LatencyHistogram _decodedAge = new();

        private readonly LatencyHistogram _sinkTime = new();

        /// <summary>
        /// -1 means no value; a long holds any uint as well as that marker and can be read
        /// atomically.
        /// </summary>
        private long _decodedReference = -1;

        private long _failedReference = -1;

        private readonly Galnevia.Client.Core.Diagnostics.SlowFrameTimingGate _timingTraceGate = new();

        public StreamState(RemoteSession session, StartedMonitor monitor, Galnevia.Media.IVideoDecoder decoder, int stillQueueLength, int movingQueueLength, MotionGauge motion)
        {
            this._session = session;
            this.Motion = motion;
            this.Id = monitor.Id;
            this._live = new Galnevia.Client.Core.Diagnostics.LiveStreamMeter(Id, 0L, Galnevia.Audio.AudioClock.NowMicros(), false);
            this.Recovery = new ReferenceRecovery(monitor.Id);
            this.Sentry = new StallSentry(this._session._parameters.Profile == SessionProfile.Game);
            this._size = Pack(monitor.Width, monitor.Height);
            this.Decoder = decoder;
            // Capacity is three times the larger queue length. Enqueue checks its own limit first,
            // and with FullMode Wait, TryWrite returns false at capacity instead of evicting an
            // older frame.
            this.Queue = Channel.CreateBounded<RemoteSession.QueuedFrame>(new BoundedChannelOptions(Math.Max(stillQueueLength, movingQueueLength) * BurstRoom)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
            this.LastKeyframeRequest = Stopwatch.GetTimestamp();
        }

        public byte Id
        {
            get;
        }

        public int TargetRate => this._target;

        /// <summary>
        /// Takes a rate hint from the host; false when the silence clock did not accept it.
        /// </summary>
        public bool Heard(long now, ushort change, byte rate, RateReason reason, bool alive = false)
        {
            // A rejected hint leaves the target and the reason unchanged.
            if (!this.Silence.Heard(now, change, rate, alive))
            {
                return false;
            }
            this._reason = reason.Value;
            // The highest target only rises.
            if (rate > this._targetHighest)
            {
                this._targetHighest = rate;
            }

            this._target = rate;
            return true;
        }

        public StallSentry Sentry
        {
            get;
        }

        /// <summary>
        /// Width and height are read from one atomic load each, so neither value is torn.
        /// </summary>
        public int Width => (int)(Volatile.Read(ref this._size) >> 32);

        public int Height => (int)(Volatile.Read(ref this._size) & 0xFFFFFFFFL);

        public Galnevia.Media.IVideoDecoder Decoder
        {
            get;
        }

        public Channel<RemoteSession.QueuedFrame> Queue
        {
            get;
        }

        public long LastKeyframeRequest
        {
            get;
            set;
        }

        public bool DamagedPending
        {
            get;
            set;
        }

        public uint LastDamagedFrame
        {
            get;
            set;
        }

        public bool EarlyKeyframePending
        {
            get;
            set;
        }

        public ReferenceRecovery Recovery
        {
            get;
        }

        public MotionGauge Motion
        {
            get;
        }

        public void Start()
        {
            // Worker is a completed task until Start runs RunAsync on the thread pool, so awaiting
            // it earlier returns at once.
            this.Worker = Task.Run(this.RunAsync);
        }

        /// <summary>
        /// Changes the surface the frames expand into.
        ///
        /// Returns true when the size changed.
        /// </summary>
        public bool Resize(int width, int height)
        {
            long size = Pack(width, height);
            // Exchange returns the old packed size, so an equal value means nothing changed.
            if (Interlocked.Exchange(ref this._size, size) == size)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the decode queue has fallen behind since this was last asked; true once.
        /// </summary>
        public bool TakeDecoderBehind()
        {
            // Reads and clears the flag, so each spell of falling behind is reported once.
            bool decoderBehind = this._decoderBehind;
            this._decoderBehind = false;
            return decoderBehind;
        }

        public void NoteFrame(uint frameId)
        {
            int step;
            if (this._lastFrameId is not { } lastFrameId)
            {
                step = 1;
            }
            else
            {
                // The unchecked difference handles wraparound: last 0xFFFFFFFF and frame 1 give a
                // step of 2, which is one lost frame. Last 10 and frame 13 give 2 lost.
                step = unchecked((int)(frameId - lastFrameId));
            }
            int advance = step;
            // A repeated or older frame id gives a step of 0 or less; it is ignored and the last
            // id does not move back.
            if (advance > 0)
            {
                if (advance > 1)
                {
                    Interlocked.Add(ref this._lostOnTheWay, advance - 1);
                }
                this._lastFrameId = frameId;
            }
        }

        public void NoteChange(ushort change)
        {
            int step;
            if (this._lastChange is not { } lastChange)
            {
                step = 1;
            }
            else
            {
                // The ushort cast keeps the step between 0 and 65535, so a backward report shows
                // up as a large step: last 100 and change 98 give 65534.
                step = unchecked((ushort)(change - lastChange));
            }
            int advance = step;

            // Forward and small. A backwards jump is a pair of reports carried in
            // different datagrams, and a gap far wider than the target is the host's
            // counter having been reseeded rather than the client having missed a thousand
            // changes inside a tenth of a second -- miscounting either would fake a stall.
            if (advance > 0 && advance < 32768)
            {
                // Bounded by twice what the stream could show in the interval,
                // so a single reordered report cannot swing the gauge the whole way.
                this.Motion.Count(Math.Min(advance, 2 * this._session.EffectiveRate(this.Id)));
            }
            // Stored even when the jump is rejected, so the next difference is measured from this
            // report.
            this._lastChange = change;
        }

        public void NoteDiscardedFrame()
        {
            Interlocked.Increment(ref this._lostOnTheWay);
        }

        public void NoteMotionChange()
        {
            // Copies the gauge's current change count into _motionChanges.
            Interlocked.Exchange(ref this._motionChanges, this.Motion.Changes);
        }

        public void UpdateShowAtOnce(bool playing, long nowMs)
        {
            // Each flip of the mode is counted, and the trace below reports how many flips there
            // have been.
            if (this.ShowAtOnce != playing)
            {
                this.ShowAtOnce = playing;
                this._showChanges++;
            }

            // At most one trace line every 10 seconds (nowMs is in milliseconds), and none when
            // the mode has not flipped since the last line.
            if (this._showChanges != 0L && (this._lastShowTraceMs is null || nowMs - this._lastShowTraceMs.Value >= 10000L))
            {
                string text = (playing ? "shown at once" : "shown with the refresh of the screen");
                this._session._options.SessionTrace?.Invoke($"Stream {Id} of session {_session.SessionId}: {text} ({this._showChanges} changes since the last line)");
                this._showChanges = 0L;
                this._lastShowTraceMs = nowMs;
            }
        }

        /// <summary>
        /// The generation whose reference the decoder was last shown to reject.
        /// </summary>
        public uint? LastFailedReference
        {
            get
            {
                // A negative value is the no-value marker.
                long value = Interlocked.Read(ref this._failedReference);
                if (value < 0L)
                {
                    return null;
                }
                return (uint)value;
            }
        }

        public bool TakeDecodedReference(out uint frameId)
        {
            // Taking resets the field to -1, so each decoded reference is reported only once.
            long value = Interlocked.Exchange(ref this._decodedReference, -1L);
            frameId = ((value >= 0L) ? ((uint)value) : 0u);
            return value >= 0L;
        }

        public bool AwaitingKeyframe
        {
            get
            {
                return Volatile.Read(ref this._keyframeWait) != 0;
            }
            set
            {
                // Setting true starts a network wait only if none is running; setting false ends a
                // wait of either kind.
                if (value)
                {
                    this.BeginKeyframeWait(KeyframeWait.Network);
                }
                else
                {
                    Volatile.Write(ref this._keyframeWait, 0);
                }
            }
        }

        private void BeginKeyframeWait(KeyframeWait reason)
        {
            // Changes the value only from 0, so the first cause stands: a decoder wait is not
            // relabelled as a network wait.
            Interlocked.CompareExchange(ref this._keyframeWait, (int)reason, 0);
        }

        public void ObserveArrival(ArrivalTiming timing)
        {
            if (timing.FirstChunkAgeMs is { } ms)
            {
                _firstChunkAge.Observe(ms);
            }
            if (timing.ReassemblyMs is { } reassemblyMs)
            {
                _reassemblyTime.Observe(reassemblyMs);
            }
        }

        public void TraceDiscarded(uint frameId, ArrivalTiming timing, long nowMicros) => TraceTiming(frameId, timing, null, null, null, nowMicros, discarded: true);

        public void Offer(VideoFrame frame, bool undecodable, ArrivalTiming timing)
        {
            Galnevia.Client.Core.Diagnostics.LiveStreamMeter meter = this.Live;
            meter.Arrival(frame.FrameId, frame.Change, frame.CaptureMicros, frame.FirstArrivalMicros, frame.Rate, timing.FirstChunkAgeMs, timing.ReassemblyMs, frame.IsComplete, frame.Repaired);

            this.NoteChange(frame.Change);
            this._lag.Arrived(Stopwatch.GetTimestamp(), frame.Data.Length, frame.IsKeyframe);
            Interlocked.Increment(ref this.FramesReceived);
            Interlocked.Add(ref this._bytesReceived, frame.Data.Length);
            if (frame.Repaired)
            {
                Interlocked.Increment(ref this._framesRepaired);
            }

            // A complete non-key frame that the recovery state accepts as complete clears the
            // pending damage and early-keyframe flags.
            if (frame.IsComplete && !frame.IsKeyframe && this.Recovery.CompleteFrame(frame.FrameId, frame.IsKeyframe))
            {
                this.DamagedPending = false;
                this.EarlyKeyframePending = false;
            }

            // Incomplete frames are counted and recorded as damage, yet they are still queued
            // unless the checks below drop them.
            if (!frame.IsComplete)
            {
                Interlocked.Increment(ref this._framesDamaged);
                this.DamagedPending = true;
                this.LastDamagedFrame = frame.FrameId;
                this.Recovery.ConfirmDamage(frame.FrameId);
            }

            // Read once, so the drop decision and how the loss is counted use the same wait state.
            KeyframeWait waiting = (KeyframeWait)Volatile.Read(ref this._keyframeWait);

            if (undecodable || (waiting != KeyframeWait.None && !frame.IsKeyframe))
            {
                if (undecodable)
                {
                    this.BeginKeyframeWait(KeyframeWait.Network);
                }

                Interlocked.Increment(ref this._framesDropped);
                // Skips during a decoder wait count against the decoder; undecodable frames and
                // skips during a network wait count as lost on the way.
                if (!undecodable && waiting == KeyframeWait.Decoder)
                {
                    Interlocked.Increment(ref this._lostByDecoder);
                }
                else
                {
                    Interlocked.Increment(ref this._lostOnTheWay);
                }
                return;
            }

            // Enqueue returns the copy's buffer to ArrayPool.Shared when it drops the frame, so
            // from here the queued item owns that buffer.
            QueuedFrame item = Copy(frame, timing);
            // A frame that first arrived before the current meter started gets no meter, so the
            // new meter does not count it.
            item = item with { Meter = frame.FirstArrivalMicros is { } arrived && arrived < meter.StartedAt ? null : meter };

            this.Enqueue(item);
        }

        public void Enqueue(QueuedFrame frame)
        {
            // A keyframe ends any wait and the behind flag before the limit checks, even if the
            // frame is then dropped.
            if (frame.IsKeyframe)
            {
                this.AwaitingKeyframe = false;
                this._decoderBehind = false;
            }

            bool moving = this.Moving;
            int rate = this._session.EffectiveRate(this.Id);
            // Limits are worked out again on every call from the motion state and the effective
            // rate.
            int queueFrames = DecodeQueueFrames(this._session._options, this._session._parameters, this.Id, moving, rate);
            TimeSpan backlog = DecodeQueueTime(this._session._options, this._session._parameters, this.Id, moving, rate);

            int queueLimit = queueFrames * BurstRoom;
            if (this.Queue.Reader.Count >= queueLimit || !this.Queue.Writer.TryWrite(frame))
            {
                ArrayPool<byte>.Shared.Return(frame.Buffer);
                // The lag is judged and traced only on the first drop of a behind spell.
                if (!this._decoderBehind)
                {
                    int maximumFrames = queueLimit;
                    this._lag.Judge(this.Id, Stopwatch.GetTimestamp(), maximumFrames, backlog * 3.0, out string trace);
                    this.Trace(trace);
                }
                this.FallBehind();
                this.Recovery.ConfirmDamage(frame.FrameId);
                Interlocked.Increment(ref this._framesDropped);
                Interlocked.Increment(ref this._lostByDecoder);
                return;
            }

            // The count includes the frame just written.
            int count = this.Queue.Reader.Count;

            // No deeper than the decode queue is meant to be: nothing to say, and nothing to do.
            if (count <= queueFrames)
            {
                this._inBurst = false;
                return;
            }

            // A spell that has already been judged, or a stream that is behind or waiting for a
            // keyframe, gets no new judgement.
            if (this._inBurst || this._decoderBehind || this.AwaitingKeyframe)
            {
                return;
            }

            int frameCount = count - 1;
            // The new frame is left out, and the backlog time is scaled to depth: with queueFrames
            // 4 and a count of 7, frameCount is 6 and the allowance is backlog × 1.5.
            DecodeLagCause judgement = this._lag.Judge(this.Id, Stopwatch.GetTimestamp(), frameCount, backlog * (frameCount / (double)queueFrames), out string line);
            this.Trace(line);

            // One new waiting spell: when the lag is judged to be caught up, the spell is a
            // burst; otherwise the stream falls behind and waits for a keyframe.
            if (judgement is DecodeLagCause.NetworkBurst or DecodeLagCause.CatchingUp)
            {
                this._inBurst = true;
            }
            else
            {
                this.FallBehind();
                this.Recovery.ConfirmDamage(frame.FrameId);
            }
        }

        private void FallBehind()
        {
            // The decoder wait starts only if no other wait is running; the queue-frame check in
            // Enqueue then takes the burst path again.
            this.BeginKeyframeWait(KeyframeWait.Decoder);
            this._decoderBehind = true;
            this._inBurst = false;
        }

        public void Say(string line) => Trace(line);

        public StreamCounters ReadCounters()
        {
            long shown = -1L;
            try
            {
                // A failing sink or a null count gives -1 for frames shown.
                shown = this._session._sink.FramesShown(Id) ?? -1L;
            }
            catch (Exception) { }
            // Damaged frames are the larger of this state's own count and the reassembler's count.
            return new StreamCounters(
                Interlocked.Read(ref this.ChunksReceived),
                Interlocked.Read(ref this.FramesReceived),
                Interlocked.Read(ref this._framesDecoded),
                shown,
                Interlocked.Read(ref this._framesDropped),
                Math.Max(Interlocked.Read(ref this._framesDamaged),
                    this._session._reassembler.DamagedFrames(this.Id)),
                Interlocked.Read(ref this._framesRepaired),
                this.AwaitingKeyframe);
        }

        private void Trace(string line)
        {
            // With no trace handler nothing is formatted.
            Action<string> traceAction = this._session._options.StreamTrace;
            if (traceAction == null)
            {
                return;
            }
            // Exceptions from the handler are swallowed, so a failing trace cannot stop frame
            // handling.
            try
            {
                traceAction(line);
            }
            catch (Exception)
            {
            }
        }

        private void TraceTiming(uint frameId, ArrivalTiming timing, double? queueMs, double? decodedAgeMs, double? sinkMs, long nowMicros, bool discarded = false)
        {
            // The gate decides from the stage times whether this frame is traced at all.
            if (this._session._options.StreamTrace == null
                || !this._timingTraceGate.Take(nowMicros, timing.FirstChunkAgeMs, timing.ReassemblyMs, queueMs, decodedAgeMs, sinkMs))
            {
                return;
            }
            // Missing stage times print as "unknown"; the others print with one decimal place in
            // the invariant culture.
            static string Ms(double? value) => value is { } v ? v.ToString("F1", CultureInfo.InvariantCulture) : "unknown";
            this.Trace(
                $"Frame timing session {this._session.SessionId} stream {this.Id} frame {frameId}: " +
                $"first-chunk age {Ms(timing.FirstChunkAgeMs)} ms, reassembly {Ms(timing.ReassemblyMs)} ms, " +
                $"decode queue {Ms(queueMs)} ms, decoded age {Ms(decodedAgeMs)} ms, sink {Ms(sinkMs)} ms; " +
                $"complete {timing.Complete}, lost chunks {timing.LostChunks}, discarded {discarded}");
        }
    }
}
