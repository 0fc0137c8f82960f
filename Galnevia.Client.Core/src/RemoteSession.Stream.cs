/*
 * Samples each monitor stream's counters into a statistics record, runs the per-stream worker that
 * decodes queued frames and hands the pictures to the sink, and tears the whole session down.
 * Frames flow from the stream's queue through RunAsync into Decode, which checks the reference
 * chain, times the decoder, trims the picture to the monitor's visible size and hands it to the
 * sink. The counters Decode updates under _intervalGate or with Interlocked are read, and partly
 * reset, by Sample. The live meter is swapped only under _liveGate, so SampleLive can tell when
 * its epoch changed during a sample. CleanupAsync completes every stream queue and awaits each
 * worker before releasing the shared resources around them.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galnevia.Audio;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

public sealed partial class RemoteSession : IAsyncDisposable, Galnevia.Client.Core.Devices.IDeviceSession,
    Galnevia.Transport.Tunnels.ITunnelPort, Galnevia.Transport.Clipboard.IClipboardPort, IClipboardSession
{
        /// <summary>Per-stream worker state. One bounded queue with drop-oldest overflow so a slow
        /// decode never stalls the receive loop; a keyframe waits for a free slot instead.</summary>
        private sealed partial class StreamState
        {
            /// <summary>Reads the stream's counters over the last interval.</summary>
            /// <param name="seconds">The interval length, in seconds.</param>
            /// <param name="paused">Whether the host's capture of this monitor is paused.</param>
            /// <param name="countable">The session has ended its startup window — until then a
            /// keyframe in flight, or a target lowered to fit the link before the first one landed,
            /// ends the interval uncounted rather than as a miss.</param>
            /// <param name="linkSilent">Whether the link has gone silent — telling a host that
            /// stopped sending apart from a link that stopped both ways.</param>
            /// <param name="liveLink">The link's receive silence and reachability — what a live
            /// frame's link rate and a degraded reading are made from.</param>
            /// <remarks>The two owners' counters bleed into one another by construction: the sink
            /// ends its intervals on its reader, so a change it shows between samples counts toward
            /// the next. Over any whole number of intervals every completion lands in exactly one
            /// sample and every change is shown or missed exactly once; a shorter interval may read
            /// a seam, never double-count one.</remarks>
            public RemoteStreamStatistics Sample(double seconds, bool paused, bool countable,
                bool linkSilent, LiveLink liveLink)
            {
                // The meter is captured once, before anything else is read, so SampleLive can
                // compare it with the current one and discard a reading whose epoch was replaced
                // mid-sample.
                var liveMeter = Live;
                // This snapshot feeds the rate sample and also supplies the epoch that SampleLive
                // checks the live meter against.
                var handed = _handedOver.Snapshot();
                ChangeTallySnapshot? screen = null;
                // A sink that throws leaves screen null, and the rate sample goes on without the
                // shown-changes tally rather than failing the whole sample.
                try { screen = _session._sink.ShownChanges(Id); }
                catch (Exception) { }
                // _target is read once, so the rate sample, the live reading and TargetRate all
                // report the same value even if it changes mid-sample.
                int rateNow = _target;
                Galnevia.Protocol.Session.RateReason reasonNow = default;
                // The parse's success is not checked; the sample reports whatever reasonNow holds
                // afterwards.
                Galnevia.Protocol.Session.RateReason.TryParse(_reason, out reasonNow);
                // The rate interval combines the handed-over and shown tallies with the silence
                // tracker, the two loss counters and the current keyframe wait. It produces the
                // frame-rate, missed-change, silence and stall figures copied into the record
                // below.
                var rate = _rateInterval.Sample(handed, screen, Silence,
                    Stopwatch.GetTimestamp(), seconds, rateNow, paused, countable, linkSilent,
                    Interlocked.Read(ref _lostOnTheWay), Interlocked.Read(ref _lostByDecoder),
                    (KeyframeWait)Volatile.Read(ref _keyframeWait));
                // Running totals are read atomically and turned into per-second rates against the
                // previous sample's totals.
                long decoded = Interlocked.Read(ref _framesDecoded);
                long bytes = Interlocked.Read(ref _bytesReceived);
                long ticks, intervalDecoded, latencyMicros, latencyCount;
                double? lastLatency;
                lock (_intervalGate)
                {
                    // One lock for every counter a sample takes, so a decode landing mid-sample is
                    // counted with its ticks in the same interval, and the average is computed from
                    // reads taken together.
                    ticks = _intervalDecodeTicks;
                    intervalDecoded = _intervalDecoded;
                    latencyMicros = _intervalLatencyMicros;
                    latencyCount = _intervalLatencySamples;
                    lastLatency = _latencyLastMilliseconds;
                    // Resetting inside the same lock starts the next interval at zero.
                    // _latencyLastMilliseconds is not reset, so the last reading survives an
                    // interval with no decodes.
                    _intervalDecodeTicks = 0;
                    _intervalDecoded = 0;
                    _intervalLatencyMicros = 0;
                    _intervalLatencySamples = 0;
                }
                // Where the screen stands, read apart from the rate sample the interval owns: these
                // counters outlive an interval and the sample takes their last reading, so it must
                // not be the reason the next sample reads nothing.
                FramePresentationStatistics? presentation = null;
                VideoProcessingSnapshot? processing = null;
                try
                {
                    // If either sink call throws, whatever was read before it is kept and the rest
                    // stays null.
                    presentation = _session._sink.Presentation(Id);
                    // Sanitized where it is read: the figure is one nothing above this layer
                    // samples again, so it cannot rely on the sink never inventing one.
                    processing = _session._sink.VideoProcessing(Id)?.Sanitized();
                }
                catch (Exception) { }
                // Rates divide by seconds, so the interval must be positive. Example: 120 more
                // decoded frames and 1,500,000 more bytes over 2 seconds give 60 frames per second
                // and 1,500,000 × 8 / 1000 / 2 = 6000 kilobits per second. Average decode time is
                // the summed ticks converted to milliseconds and divided by the interval's
                // decodes, or 0 when there were none. Three latencies summing 90,000 µs average
                // 90,000 / 1000 / 3 = 30 ms.
                long pictureSize = Volatile.Read(ref _pictureSize);
                var value = new RemoteStreamStatistics(
                    Id,
                    Width,
                    Height,
                    Interlocked.Read(ref FramesReceived),
                    decoded,
                    Interlocked.Read(ref _framesDropped),
                    Interlocked.Read(ref KeyframeRequests),
                    (decoded - _previousDecoded) / seconds,
                    (bytes - _previousBytes) * 8.0 / 1000.0 / seconds,
                    intervalDecoded > 0
                        ? Stopwatch.GetElapsedTime(0, ticks).TotalMilliseconds / intervalDecoded
                        : 0,
                    // From the client's clock against the host's, published with each frame — so it reads
                    // a little high while the two clocks' difference is still being learnt. Null while no
                    // frame carrying one was decoded in the interval.
                    latencyCount > 0
                        ? latencyMicros / 1000.0 / latencyCount : null)
                {
                    Live = SampleLive(liveMeter, handed.Epoch, screen, presentation, liveLink,
                        rateNow, reasonNow),
                    LatencyLastMilliseconds     = lastLatency,
                    TargetRate                  = rateNow,
                    TargetReason = reasonNow,
                    TargetRateHighest = _targetHighest,
                    AskedRate = RemoteSession.StreamFps(_session._parameters, Id),
                    FrameRate           = rate.FrameRate,
                    ChangesMissed   = rate.ChangesMissed,
                    ChangesMissedBeforeSink = rate.ChangesMissedBeforeSink,
                    CountedOnScreen     = rate.CountedOnScreen,
                    SilentSeconds       = rate.SilentSeconds,
                    StalledSeconds      = rate.StalledSeconds,
                    Shortfall           = rate.Shortfall,
                    ChangesPerSecond    = rate.ChangesPerSecond,
                    FrameRateAverage      = rate.FrameRateAverage,
                    FrameRateLowest     = rate.FrameRateLowest,
                    ChangesMissedTotal  = rate.ChangesMissedTotal,
                    Motion              = Moving,
                    ShownAtOnce         = ShowAtOnce,
                    MotionChanges       = Interlocked.Read(ref _motionChanges),
                    RepairRequests      = Interlocked.Read(ref RepairRequests),
                    // A frame can still be lost at the repair stage, where the reassembler counts
                    // every definitive loss.
                    FramesDamaged = Math.Max(Interlocked.Read(ref _framesDamaged),
                        _session._reassembler.DamagedFrames(Id)),
                    FramesRepaired      = Interlocked.Read(ref _framesRepaired),
                    PictureWidth        = (int)(pictureSize >> 32),
                    PictureHeight       = (int)(pictureSize & 0xFFFFFFFF),
                    Decoder             = Decoder.Description,
                    DecoderOnCard       = Decoder.IsHardware,
                    Presentation        = presentation,
                    VideoProcessing     = processing,
                    FirstChunkAge      = _firstChunkAge.Snapshot(),
                    ReassemblyDuration = _reassemblyTime.Snapshot(),
                    DecodeQueueDuration = _decodeQueueTime.Snapshot(),
                    DecodedAge         = _decodedAge.Snapshot(),
                    SinkDuration       = _sinkTime.Snapshot(),
                };
                // These totals become the baseline the next sample's rates are measured from.
                _previousDecoded = decoded;
                _previousBytes = bytes;
                return value;
            }

            /// <summary>
            /// Width goes into the high 32 bits and height into the low 32 bits. The uint cast
            /// keeps a height's sign bit from spilling into the width half. Example: 1920 and 1080
            /// pack to 1920 × 2^32 + 1080, and &gt;&gt; 32 and &amp; 0xFFFFFFFF recover them.
            /// </summary>
            private static long Pack(int width, int height) => ((long)width << 32) | (uint)height;

            // ---------------- the decoder worker ----------------

            private async Task RunAsync()
            {
                try
                {
                    // ReadAllAsync ends once the queue's writer is completed and the queue
                    // drained, which is how CleanupAsync stops this loop.
                    await foreach (var frame in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
                    {
                        try
                        {
                            // Once the session has ended, queued frames are skipped without
                            // decoding, but the finally below still returns each buffer to the
                            // shared pool.
                            if (Volatile.Read(ref _session._ended) != 0) continue;
                            Decode(frame);
                        }
                        // A damaged or empty frame must not take the decoder down with it — but it still
                        // breaks the chain, so no later difference is decoded against its missing
                        // predecessor.
                        catch (Exception)
                        {
                            // The same bookkeeping as a frame that decoded to null: wait for a
                            // keyframe, clear the reference, remember the failed frame id, and
                            // count the frame as dropped and as lost by the decoder.
                            BeginKeyframeWait(KeyframeWait.Decoder);
                            _decodeReferenceReady = false;
                            Interlocked.Exchange(ref _failedReference, frame.FrameId);
                            Interlocked.Increment(ref _framesDropped);
                            Interlocked.Increment(ref _lostByDecoder);
                        }
                        finally { ArrayPool<byte>.Shared.Return(frame.Buffer); }
                    }
                }
                finally
                {
                    // The decoder and the frame pool are released only after the loop ends,
                    // including when an exception escapes it, so no decode runs on a disposed
                    // decoder.
                    Decoder.Dispose();
                    _pool.Clear();
                }
            }

            private void Decode(QueuedFrame frame)
            {
                // Only the relative profile needs a reference: every frame it sends is a difference
                // against its predecessor, so decoding one whose predecessor never arrived produces
                // garbage rather than an error — and the garbage looks like the picture.
                if (_session._parameters.Profile == SessionProfile.Work
                    && !_decodeReferenceReady && !frame.IsKeyframe)
                {
                    // Example: under Balanced, if frame 41 failed, frames 42 and 43 are dropped
                    // here without any timing, unless they are keyframes. Dropping continues until
                    // a decoded keyframe sets _decodeReferenceReady again. Other profiles decode
                    // regardless.
                    Interlocked.Increment(ref _framesDropped);
                    Interlocked.Increment(ref _lostByDecoder);
                    return;
                }
                // How long the frame sat between reassembly and decode.
                long decodeStart = AudioClock.NowMicros();
                // When ElapsedMilliseconds returns null, the queue-time figure is not fed and the
                // meter is passed null.
                double? queued = FrameTimingMath.ElapsedMilliseconds(
                    frame.Timing.ReassembledMicros, decodeStart);
                if (queued is { } queuedMs) _decodeQueueTime.Observe(queuedMs);
                frame.Meter?.Decoding(decodeStart, queued);
                // Stopwatch ticks time the decoder itself, while the AudioClock microseconds line
                // each stage up with the frame's published timing.
                long decodeStarted = Stopwatch.GetTimestamp();
                _lag.Decoding(decodeStarted);
                VideoFrame? decoded = null;
                // The decoder's own time with nothing else in it: the image construction pass and
                // the handoff below belong to their own stages, either side of this one.
                long decodeEnded;
                try
                {
                    // Only the first frame.Length bytes are decoded, because a buffer rented from
                    // ArrayPool may be longer than the frame.
                    decoded = Decoder.Decode(frame.Buffer.AsSpan(0, frame.Length), frame.CaptureMicros);
                }
                finally
                {
                    // This runs even if Decode throws, so the lag tracker and the meter always see
                    // the decode end; the exception then passes to RunAsync's handler. The
                    // returned duration in ticks also feeds the interval's tick sum below.
                    decodeEnded = _lag.Decoded(decodeStarted, Stopwatch.GetTimestamp());
                    frame.Meter?.Decoded(Stopwatch.GetElapsedTime(0, decodeEnded).TotalMilliseconds,
                        decoded is null);
                }
                try
                {
                    if (decoded is null)
                    {
                        // A frame that decoded to nothing breaks the chain: it files under the decoder,
                        // and `FramesDropped` keeps every frame that produced no picture.
                        BeginKeyframeWait(KeyframeWait.Decoder);
                        _decodeReferenceReady = false;
                        // So the feedback this turns into is asked for specifically — by this change —
                        // rather than left to look like plain congestion.
                        Interlocked.Exchange(ref _failedReference, frame.FrameId);
                        Interlocked.Increment(ref _framesDropped);
                        Interlocked.Increment(ref _lostByDecoder);
                        // A frame that produced no picture still leaves its timing behind — that is
                        // exactly the frame whose decode went over budget, which is what the trace
                        // is read to find.
                        // The handoff fields are null rather than zero: nothing was handed, and a
                        // zero here would read as a handoff that took no time.
                        TraceTiming(frame.FrameId, frame.Timing, queued, null, null,
                            AudioClock.NowMicros());
                        return;
                    }
                    if (frame.IsKeyframe)
                    {
                        // A decoded keyframe restores the chain: later differences may decode
                        // again, the failed reference is cleared to -1, and this frame becomes the
                        // decoded reference.
                        _decodeReferenceReady = true;
                        Interlocked.Exchange(ref _failedReference, -1);
                        Interlocked.Exchange(ref _decodedReference, frame.FrameId);
                    }
                    // A frame bound to a presentation the selector has retired is dropped here, and the
                    // stamp travels with it so the window the sink clears on a retire is the right one.
                    if (!_session._monitorSelection.CanShow(Id, frame.FrameId, out ulong epoch)) return;
                    // The visible size is packed the same way as Pack, width high and height low.
                    long current = Volatile.Read(ref _size);
                    int visibleWidth = (int)(current >> 32), visibleHeight = (int)(current & 0xFFFFFFFF);
                    // The picture may be padded to even dimensions, so the visible size is rounded
                    // up to even before comparing. Example: a 1366×767 monitor rounds to 1366×768,
                    // so a 1366×768 picture matches and has its last row trimmed. A 1280×720
                    // picture does not match and is shown as it is.
                    bool sameGeometry = decoded.Width == ((visibleWidth + 1) & ~1)
                                     && decoded.Height == ((visibleHeight + 1) & ~1);
                    // Recorded before any trimming, so PictureWidth and PictureHeight in Sample
                    // report the decoder's size, not the visible one.
                    Volatile.Write(ref _pictureSize, Pack(decoded.Width, decoded.Height));
                    VideoFrame? owned = null;
                    try
                    {
                        // shown stays the decoder's picture unless a trim is made below. owned
                        // holds only a frame this method created, so only that frame is disposed
                        // in the inner finally.
                        var shown = decoded;
                        if (sameGeometry && (decoded.Width != visibleWidth || decoded.Height != visibleHeight))
                        {
                            if (decoded.IsTexture)
                            {
                                // Stride and blend footprint are already visible-edge-sized inside
                                // the from-the-start render target — no second copy needed.
                                shown = owned = decoded.WithVisibleSize(visibleWidth, visibleHeight);
                            }
                            else
                            {
                                // CPU pictures are copied row by row into a pooled frame of the
                                // visible size at four bytes per pixel, which drops the padding
                                // column and the padding row.
                                shown = owned = _pool.Rent(visibleWidth, visibleHeight, frame.CaptureMicros);
                                int rowBytes = visibleWidth * 4;
                                for (int y = 0; y < visibleHeight; y++)
                                {
                                    var sourceRow = decoded.GetRow(y);
                                    sourceRow.Slice(0, rowBytes).CopyTo(owned.GetRow(y));
                                }
                            }
                        }
                        // Hands over published-monotonic age.
                        long decodedAt = AudioClock.NowMicros();
                        // The age is recorded only when the session can estimate one, and it is
                        // also passed to the trace.
                        var estimatedAge = _session.EstimateFrameAge((ulong)frame.CaptureMicros, decodedAt);
                        if (estimatedAge is { } ageSeconds)
                        {
                            _decodedAge.Observe(ageSeconds);
                        }
                        // Client-to-host latency, host's UTC now against the instant it published this
                        // frame. Measured before the handoff, so an attempt the sink refuses still counts.
                        bool hostNow = _session.TryGetHostNow(out long hostNowMicros);
                        // This is the same lock Sample takes, so the decode ticks, the count and
                        // the latency sum land in one interval together.
                        lock (_intervalGate)
                        {
                            _intervalDecodeTicks += decodeEnded;
                            _intervalDecoded++;
                            // A negative capture stamp carries no host time and is left out of
                            // latency.
                            if (hostNow && frame.CaptureMicros >= 0)
                            {
                                // A frame finished at the instant its host clock published is 0, never
                                // negative: a sender whose clock has not been learnt, or whose two views of
                                // the present disagree by a moment, would otherwise cancel out a real lag.
                                long age = hostNowMicros >= frame.CaptureMicros
                                    ? hostNowMicros - frame.CaptureMicros : 0;
                                // An age past the limit, or one the running sum cannot hold, is left out
                                // of the average.
                                if (age <= MaximumFrameAgeMicros && age <= long.MaxValue - _intervalLatencyMicros)
                                {
                                    // Example: a frame captured at 1,000,000 µs host time and
                                    // decoded when the host clock reads 1,045,000 µs adds 45,000
                                    // µs to the sum and sets the last latency to 45 ms, provided
                                    // that is within MaximumFrameAgeMicros.
                                    _intervalLatencyMicros += age;
                                    _intervalLatencySamples++;
                                    _latencyLastMilliseconds = age / 1000.0;
                                }
                            }
                        }
                        // Counted before the handoff, so a frame the sink throws on still counts
                        // as decoded. Frames the selector refused above never reach this line.
                        Interlocked.Increment(ref _framesDecoded);
                        long handoffStart = AudioClock.NowMicros();
                        bool failed = false;
                        frame.Meter?.HandingOff(handoffStart, frame.Change);
                        _lag.Handing(Stopwatch.GetTimestamp());
                        try
                        {
                            // The silence tracker and the handed-over tally are updated before the
                            // sink call, so a frame the sink then throws on still counts as handed
                            // over.
                            Silence.Shown(Stopwatch.GetTimestamp(), frame.Change);
                            _handedOver.Shown(frame.Change);
                            // The sink receives shown, which is the trimmed copy or view when one
                            // was made; owned is disposed only after this call returns.
                            _session._sink.OnFrame(new RemoteFrame(Id, frame.FrameId, frame.IsKeyframe,
                                frame.CaptureMicros, shown)
                            {
                                DiagnosticPair = _session._diagnosticRecording?.ActivePair ?? Guid.Empty,
                                Change = frame.Change,
                                // Carried to the renderer with the frame it belongs to.
                                Rate = frame.Rate,
                                Reason = frame.Reason,
                                // The monitor's own visible size, carried with the frame it belongs to
                                // so the renderer can read it on whichever thread pops it.
                                MonitorWidth = visibleWidth,
                                MonitorHeight = visibleHeight,
                                ShowAtOnce = ShowAtOnce,
                                PresentationEpoch = epoch,
                                WindowTiming = frame.Meter?.Window,
                            });
                        }
                        catch (Exception) { failed = true; }
                        finally
                        {
                            // This runs whether the sink accepted the frame or threw, and failed
                            // tells the meter which.
                            _lag.Handed();
                            // Read once: the same instant ends the handoff figure and the trace.
                            long handoffEnded = AudioClock.NowMicros();
                            double? handoff = FrameTimingMath.ElapsedMilliseconds(handoffStart, handoffEnded);
                            frame.Meter?.HandedOff(handoff, failed);
                            if (handoff is { } handedMs) _sinkTime.Observe(handedMs);
                            // The trace gets the estimated age and the handoff time; the
                            // null-picture path above passes null for both.
                            TraceTiming(frame.FrameId, frame.Timing, queued, estimatedAge,
                                handoff, handoffEnded);
                        }
                    }
                    finally
                    {
                        // Disposing `owned` returns its frame to the pool it came from, or releases the
                        // visible-size view of a texture frame.
                        owned?.Dispose();
                    }
                }
                finally
                {
                    // The decoder's handle on what it produced, unconditionally: by whichever of the
                    // outcomes above this frame reached, and after `RemoteFrame` holds its own count
                    // where it was handed one.
                    decoded?.Dispose();
                }
            }

            /// <summary>The meter of the current live epoch.</summary>
            public LiveStreamMeter Live => _live;

            /// <summary>Ends the current live epoch and starts the next one.</summary>
            /// <param name="switching">Whether the new epoch starts on a switch; null keeps the
            /// current meter's.</param>
            public void RestartLive(bool? switching = null)
            {
                // Swapping under _liveGate lets SampleLive detect the change by reference, because
                // a meter captured before this ran no longer equals _live.
                using (_liveGate.EnterScope())
                {
                    // The old meter is invalidated before it is replaced. The new meter's epoch is
                    // one higher and, when switching is null, it inherits the old meter's
                    // switching flag.
                    _live.Invalidate();
                    _live = new LiveStreamMeter(Id, _live.Epoch + 1, AudioClock.NowMicros(),
                        switching ?? _live.Switching);
                }
            }

            private LiveSample<LiveStreamReading> SampleLive(LiveStreamMeter before, long handedEpoch,
                ChangeTallySnapshot? screen, FramePresentationStatistics? presentation, LiveLink link,
                int target, Galnevia.Protocol.Session.RateReason reason)
            {
                // If the sink throws, the shown count stays null and the display counts as not
                // stale; an OutOfMemoryException is not caught.
                long? framesShown = null;
                bool stale = false;
                try
                {
                    framesShown = _session._sink.FramesShown(Id);
                    stale = _session._sink.DisplayStatisticsStale(Id);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
                // A stale display hides every screen figure and marks the reading stale; otherwise
                // a negative shown count is treated as unknown.
                var liveScreen = stale
                    ? new LiveScreen(null, null, null, true)
                    : new LiveScreen(framesShown >= 0 ? framesShown : null, screen?.Epoch, presentation, false);
                using (_liveGate.EnterScope())
                {
                    long now = AudioClock.NowMicros();
                    var state = _session.State;
                    // The meter read at the start of the sample was replaced meanwhile: this reading
                    // belongs to no epoch.
                    if (!ReferenceEquals(before, _live))
                    {
                        // An invalid epoch with a zero, Unavailable reading is returned instead of
                        // a reading measured against the new meter.
                        return new LiveSample<LiveStreamReading>(new LiveEpoch { Valid = false }, now,
                            new LiveStreamReading(Id, before.Epoch, 0, StreamCondition.Unavailable));
                    }
                    // When the meter reports a break against the handed-over epoch or the screen,
                    // a new epoch starts and the reading is taken from its start instant.
                    if (_live.Discontinuity(now, handedEpoch, liveScreen))
                    {
                        // RestartLive takes _liveGate again while this thread already holds it,
                        // which System.Threading.Lock allows because it is reentrant.
                        RestartLive();
                        now = _live.StartedAt;
                    }
                    // Session state is read once under the gate and passed as active and paused
                    // flags, together with whether a keyframe is still awaited.
                    return _live.Take(now, handedEpoch, liveScreen, link, target, reason,
                        state == RemoteSessionState.Active, state == RemoteSessionState.Paused,
                        AwaitingKeyframe);
                }
            }
        }

        /// <summary>Tears the session down. `byHost` means the session ended on the host's terms, so
        /// there is nothing left to announce to the signalling service.</summary>
        private async Task CleanupAsync(bool byHost, bool sayBye, string text)
        {
            try
            {
                // A wait for a task or a disposal that fails is passed over; any other exception
                // silently skips the remaining steps, and the outer finally still runs.
                try
                {
                    // Cancelled first, so work observing _stop starts winding down while the rest
                    // of the teardown proceeds.
                    _stop.Cancel();
                    KeyboardLayouts?.Stop();
                    // Device shutdown starts now and runs alongside the steps below; it is awaited
                    // only after the stream workers have finished.
                    Task devicesStopped = _devices?.ShutdownAsync(_options.DeviceStopTimeout) ?? Task.CompletedTask;
                    // The latest housekeeping task is read and awaited, so housekeeping is done
                    // before the bye is sent and the socket closes.
                    try { await Volatile.Read(ref _housekeeping).ConfigureAwait(false); }
                    catch (Exception) { }
                    // The grace delay is spent only when a bye was asked for and SendControl
                    // reports it was sent.
                    if (sayBye && SendControl(new ByeMessage(EndReason.ClientRequested, string.Empty)))
                    {
                        // The socket is torn down by the very next step, so the bye gets a grace
                        // period to leave first.
                        await Task.Delay(_options.ByeGracePeriod).ConfigureAwait(false);
                    }
                    // Marked closed before the socket is disposed, so a check of _closed already
                    // reads 1 when the socket goes away.
                    Volatile.Write(ref _closed, 1);
                    _socket.Dispose();
                    // Completing the writer lets the pump drain and finish, and the next line
                    // waits for it.
                    _incoming.Writer.TryComplete();
                    try { await _pump.ConfigureAwait(false); }
                    catch (Exception) { }
                    try { await _tunnels.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception) { }
                    try { await _clipboard.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception) { }
                    // Pending SSH requests are completed with a remote error; TrySetResult does
                    // nothing if a request was already answered.
                    _sshAccess?.TrySetResult(new TunnelOpenedMessage(0, TunnelOpenStatus.Unreachable, "the session ended"));
                    _sshKeys?.TrySetResult(new SshKeysMessage(SshKeysStatus.Failed, string.Empty, "the session ended", default));
                    // All queues are completed first and then each worker is awaited, so the
                    // workers wind down together rather than one after another. Each worker
                    // disposes its own decoder as it ends.
                    foreach (StreamState stream in _streams)
                    {
                        stream.Queue.Writer.TryComplete();
                    }
                    foreach (StreamState stream in _streams)
                    {
                        try { await stream.Worker.ConfigureAwait(false); }
                        catch (Exception) { }
                    }
                    try { await devicesStopped.ConfigureAwait(false); }
                    catch (Exception) { }
                    // Held streams are released only after the workers and devices have stopped.
                    foreach (HeldStream held in _held.Values)
                    {
                        held.Release();
                    }
                    _held.Clear();
                    // The protector is disposed under _sendGate, so it cannot be disposed while a
                    // send holding that lock is using it.
                    lock (_sendGate)
                    {
                        _protector?.Dispose();
                    }
                    _reassembler.Dispose();
                    _handshake.Dispose();
                    // Unsubscribing stops later signalling events from reaching this session.
                    _signaling.SessionEnded -= OnSignalingEnd;
                    _signaling.YieldAsked -= OnYieldAsked;
                    if (!byHost)
                    {
                        // The signalling service is told only when the session did not end on the
                        // host's terms. The wait is capped at two seconds, and the
                        // TimeoutException from that cap is swallowed by the catch below.
                        await _signaling.EndSessionAsync(SessionId, text).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // A busy diagnostic recording is stopped without forwarding to the host, and the
                // wait is capped at two seconds by racing the stop against a delay.
                ClientDiagnosticRecording recording = _diagnosticRecording;
                if (recording != null && recording.IsBusy)
                {
                    await Task.WhenAny(recording.Stop(DiagnosticStopReason.SessionEnded, notifyHost: false),
                        Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
                }
                // _cleaned is completed in every case, whether teardown finished or threw, so
                // anything awaiting it is released.
                _cleaned.TrySetResult();
            }
        }
}
