/*
 * Turns the host's video frames into per-stream measurements and offers them to each stream's
 * pipeline. Frames that come before their stream is announced are held back once Start has been
 * sent. Housekeeping runs on a loop: it posts ticks to the worker, sends pings and link reports,
 * looks for stalls and publishes statistics samples. Pongs feed a round-trip and clock-offset
 * estimate under _clockGate, which frame-age, flight-delay and statistics code then read. Control,
 * media, tunnel and clipboard records are each sealed with the shared protector and sent on their
 * own socket channel, and these sends return false once the session is closed or torn down.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galnevia.Audio;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using Galnevia.Transport.Clipboard;
using Galnevia.Transport.Tunnels;
using Galnevia.Transport.Video;

namespace Galnevia.Client.Core;

/// <summary>
/// One authenticated session with a remote host.
/// </summary>
public sealed partial class RemoteSession : IAsyncDisposable, IDeviceSession, ITunnelPort, IClipboardPort, IClipboardSession
{
    /// <summary>The faucet was cut between two of a frame's datagrams: that frame
    /// can never turn whole.</summary>
    private void OnDiscardedFrame(DiscardedVideoFrame frame)
    {
        // The change mark the frame carried, if any.
        ushort? change = _frameChanges.TryTake(frame.StreamId, frame.FrameId, out ushort mark)
            ? mark
            : null;

        // A monitor nobody watches, as for a frame that arrived whole.
        if (SingleOpenWindow && !_monitorSelection.CurrentSource(frame.StreamId, frame.FrameId))
        {
            // Stop before the pipeline is looked up, so an unwatched monitor's lost frame does not
            // show up in its counters.
            return;
        }

        // Its pipeline's counters and screen. No such pipeline means a monitor the
        // host has retired while the chunks were still on the way: nobody to say
        // it to.
        StreamState? state = _streamsById[frame.StreamId];
        // The lookup by stream id yields null for an id that has no live pipeline.
        if (state is null)
        {
            return;
        }

        // A single timestamp on the audio clock serves as the finish time for the age estimate,
        // the reassembly span and the trace.
        long doneAt = AudioClock.NowMicros();
        // The age is estimated only when the first chunk's arrival is known; it stays null while
        // no clock offset exists. Complete is always false here because the frame can never be
        // whole.
        ArrivalTiming timing = new(
            doneAt,
            frame.FirstArrivalMicros is { } firstArrival
                ? EstimateFrameAge(frame.CaptureMicros, firstArrival)
                : null,
            FrameTimingMath.ElapsedMilliseconds(frame.FirstArrivalMicros, doneAt),
            Complete: false,
            frame.LostChunks);
        // The discarded frame counts toward arrival timing and the live view like any frame, so
        // gaps show in the measurements instead of vanishing.
        state.ObserveArrival(timing);
        state.Live.Arrival(frame.FrameId, change, frame.CaptureMicros, frame.FirstArrivalMicros,
            state.TargetRate, timing.FirstChunkAgeMs, timing.ReassemblyMs, false, false);

        // The frame id is noted before the change mark and the discard count, the same order that
        // is used for whole frames.
        state.NoteFrame(frame.FrameId);
        if (change is { } changed)
        {
            state.NoteChange(changed);
        }

        // The frame is counted and traced as discarded, but it is never offered to a decoder.
        state.NoteDiscardedFrame();
        state.TraceDiscarded(frame.FrameId, timing, doneAt);
    }

    /// <summary>
    /// Measures an arrived frame and hands it to its stream's pipeline, or holds it while that
    /// stream's announcement may still be coming.
    /// </summary>
    private void OnEncodedFrame(VideoFrame frame)
    {
        // Forget the frame's change mark first, even of a monitor nobody watches.
        _frameChanges.Remove(frame.StreamId, frame.FrameId);

        // With everything in one window a video can outlast the monitor it
        // shows: what was delivered here still belongs to that monitor, and
        // nobody may put an unseen screen's picture up.
        if (SingleOpenWindow && !_monitorSelection.CurrentSource(frame.StreamId, frame.FrameId))
        {
            // The change mark was already removed above, so returning here leaves no entry behind.
            return;
        }

        // The timing record mirrors the one built for discarded frames, but completeness and lost
        // chunks come from the frame.
        long doneAt = AudioClock.NowMicros();
        var timing = new ArrivalTiming(
            doneAt,
            frame.FirstArrivalMicros is { } firstArrival
                ? EstimateFrameAge(frame.CaptureMicros, firstArrival)
                : null,
            FrameTimingMath.ElapsedMilliseconds(frame.FirstArrivalMicros, doneAt),
            frame.IsComplete,
            frame.LostChunks);

        // With the host's time in hand the flight can be measured; without
        // it the gauges stay on their predictions.
        if (TryGetHostNow(out long hostNow))
        {
            // Flight delay in milliseconds is the host's estimated now minus the capture time. For
            // example, a host now of 5,040,000 µs and a capture at 5,000,000 µs give 40 ms.
            _link.Delay((hostNow - (long)Math.Min(frame.CaptureMicros, long.MaxValue)) / 1000.0);
        }

        // It must be read BEFORE the frame is offered, because the offer lifts it.
        bool needsKeyframe = _reassembler.NeedsKeyframe(frame.StreamId);

        // Its pipeline is live. A pipeline that is gone, or not yet announced,
        // sets this frame aside or drops it.
        StreamState? state = _streamsById[frame.StreamId];
        // A known pipeline gets the frame at once; the holding logic below applies only to streams
        // that are not yet known.
        if (state is not null)
        {
            state.ObserveArrival(timing);
            state.NoteFrame(frame.FrameId);
            state.Offer(frame, needsKeyframe, timing);
            return;
        }

        // Frames are held only in the window between sending Start and receiving it. Before Start
        // is sent, and after Start is received, an unknown stream's frame is dropped.
        if (Volatile.Read(ref _startReceived) != 0 || Volatile.Read(ref _startSent) == 0)
        {
            return;
        }

        // Nothing announced it, and Start is already on its way. Let it come and see.
        if (!_held.TryGetValue(frame.StreamId, out HeldStream? held))
        {
            // New held streams stop being created once the dictionary reaches this count; frames
            // for streams already held go on.
            if (_held.Count >= MaxOutstandingPings)
            {
                return;
            }

            // The entry is created on the first frame of an unknown stream, even when that frame
            // is dropped below, so a leading drop still marks a Gap.
            _held[frame.StreamId] = held = new();
        }

        // Whether this would be the stream's first held frame; a held run must start on a
        // keyframe.
        bool first = held.Frames.Count == 0;

        // Set aside only what a decoder could be handed whole, and never across a
        // hole.
        if (needsKeyframe || held.Gap ||
            (first && !frame.IsKeyframe) ||
            !frame.IsComplete ||
            held.Frames.Count >= 4 ||
            _heldBytes + frame.Data.Length > MaxHeldBytes)
        {
            // Once one is dropped, nothing after it is set aside.
            held.Gap = true;
            // Gap stays set for this held stream. For example: keyframe kept, delta kept, then an
            // incomplete delta sets Gap, and every later frame is dropped even if complete.
            return;
        }

        // Copies: the reassembler lends out its own bytes, which the next record
        // overwrites.
        _heldBytes += frame.Data.Length;
        // Each held stream keeps at most 4 frames, and all held frames together keep _heldBytes
        // within MaxHeldBytes.
        held.Frames.Add(Copy(frame, timing));
    }

    /// <summary>
    /// Makes a pooled copy of the frame's bytes together with its metadata. The recorded length is
    /// the frame's own, because the rented array may be longer.
    /// </summary>
    private static QueuedFrame Copy(VideoFrame frame, ArrivalTiming timing)
    {
        // Math.Max keeps the rental at one byte or more even for an empty frame.
        byte[] data = ArrayPool<byte>.Shared.Rent(Math.Max(frame.Data.Length, 1));
        frame.Data.CopyTo(data);
        // The capture time is capped at long.MaxValue so the conversion to long cannot wrap to a
        // negative value.
        return new QueuedFrame(data, frame.Data.Length, frame.FrameId, frame.IsKeyframe,
            (long)Math.Min(frame.CaptureMicros, (ulong)long.MaxValue), timing, frame.Rate,
            frame.Reason, frame.Change, null);
    }

    /// <summary>
    /// Periodic work on the worker side, driven by the Tick entries that housekeeping posts.
    /// </summary>
    private void OnTick()
    {
        // Until a protector exists there is no session to maintain, so every tick is ignored.
        if (_protector is null)
        {
            return;
        }

        // Firm up on what is really shown.
        PollMonitorPresentation();
        // Reassembly gives up on frames that stay incomplete longer than the configured timeout;
        // they no longer count as pending.
        _reassembler.DropIncompleteOlderThan(_options.IncompleteFrameTimeout);

        // Motion is updated before keyframe requests, so those requests see each stream's current
        // Moving state.
        UpdateMotion();
        RequestKeyframes(true);
    }

    /// <summary>One screen is in its play window: the host came from an input at it
    /// this long ago.</summary>
    private bool Playing(byte id)
    {
        // The input timestamp is read once, so the zero check and the elapsed check use the same
        // value.
        long last = Volatile.Read(ref _lastInputTimestamp);
        // True only when the pointer is known, not shown, on this monitor, and the last input
        // happened within ShowAtOnceAfterInput.
        return PointerKnown && Pointer is { Shown: false } p && p.MonitorId == id && last != 0 &&
               Stopwatch.GetElapsedTime(last) <= _options.ShowAtOnceAfterInput;
    }

    /// <summary>The Motion Gauge, per stream: whether its picture is moving, and the
    /// rate it is measured against.</summary>
    private void UpdateMotion()
    {
        // Under the HighFps profile every stream counts as in play and the motion gauge is skipped
        // entirely.
        bool high = _parameters.Profile == SessionProfile.Game;
        // The current time in whole milliseconds from the stopwatch; the gauge and the recovery
        // request both use this scale.
        long now = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

        foreach (StreamState state in _streams)
        {
            // The play window counts as motion.
            bool play = high || Playing(state.Id);
            state.UpdateShowAtOnce(play, now);
            if (high)
            {
                continue;
            }

            // The gauge's rate is the stream's effective rate, never below 1.
            state.Motion.Rate = Math.Max(1, EffectiveRate(state.Id));
            // Tick returns true only when the moving or still verdict flips. Everything below runs
            // once per change, not on every tick.
            if (state.Motion.Tick(now, play))
            {
                state.Moving = state.Motion.Moving;
                state.NoteMotionChange();
                // The reassembler is told to deliver incomplete frames for a moving stream and to
                // stop for a still one.
                _reassembler.SetDeliverIncomplete(state.Id, state.Moving);

                // The picture is still and some rows rest on a guess: a request
                // now beats waiting for the host to send its next intermittent
                // frame.
                if (!state.Moving && state.Recovery.HasUnrepairedDamage)
                {
                    state.Recovery.Expedite(now);
                }

                MotionGauge g = state.Motion;
                // The trace shows the bar for entering motion, and for still streams the leaving
                // bar, which is half of it.
                _options.SessionTrace?.Invoke(state.Moving
                    ? FormattableString.Invariant($"Motion of session {SessionId} stream {state.Id}: in motion, {g.PerSecond:F0} new pictures a second (enters at {g.Bar(play):F0}, rate {g.Rate})")
                    : FormattableString.Invariant($"Motion of session {SessionId} stream {state.Id}: still, {g.PerSecond:F0} new pictures a second (leaves below {g.Bar(play) / 2:F0}, rate {g.Rate})"));
            }
        }
    }

    /// <summary>
    /// Sends the host the link figures gathered since the previous report, as deltas of the
    /// reassembler's running totals.
    /// </summary>
    private void SendLinkReport()
    {
        // The link is only of interest while the host is still listening.
        if (State != RemoteSessionState.Active || (Host & HostFeatures.LinkReports) == 0)
        {
            return;
        }

        // The swap makes each report's span start where the previous report's ended.
        long now = Stopwatch.GetTimestamp();
        long previous = Interlocked.Exchange(ref _lastReportTimestamp, now);
        // The first report has no predecessor, so its span is taken to be the ping interval.
        double span = previous == 0 ? _options.PingInterval.TotalMilliseconds : Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds;
        VideoReassemblerStatistics totals;
        try
        {
            totals = _reassembler.Statistics;
        }
        catch (ObjectDisposedException)
        {
            // The session is being torn down; the ticker ends with it.
            return;
        }

        // Deltas are taken against the totals that were current at the previous report.
        VideoReassemblerStatistics delta = _reported;
        _reported = totals;
        // Deltas are clamped so a counter that goes backwards yields 0. Lost chunks can never
        // exceed expected ones: expected 1200−1000=200 and lost 15−10=5 give 195 received.
        long expected = Math.Max(0, totals.ChunksExpected - delta.ChunksExpected);
        long lost = Math.Clamp(totals.ChunksLost - delta.ChunksLost, 0, expected);
        long damaged = Math.Max(0, totals.FramesDamaged - delta.FramesDamaged);
        long repaired = Math.Max(0, totals.FramesRepaired - delta.FramesRepaired);

        (ushort time, ushort packets, ushort loss) = _link.Take();
        long round;
        lock (_clockGate)
        {
            // The round trip is converted from microseconds to whole milliseconds; until a pong is
            // measured (negative) it is 0.
            round = _roundTripMicros >= 0 ? _roundTripMicros / 1000 : 0;
        }

        // Every field is clamped to its wire width. The received count is expected minus lost,
        // which the clamp above keeps at zero or more.
        var report = new LinkReportMessage(
            (ushort)Math.Clamp(Math.Round(span), 0, ushort.MaxValue),
            (uint)Math.Min(expected, uint.MaxValue),
            (uint)Math.Min(expected - lost, uint.MaxValue),
            (ushort)Math.Min(damaged, ushort.MaxValue),
            (ushort)Math.Min(repaired, ushort.MaxValue),
            (ushort)Math.Clamp(round, 0, ushort.MaxValue),
            time, packets, loss);
        if (SendControl(report))
        {
            // Only a report that was actually sent becomes the last report, which the statistics
            // and stall lines quote.
            _lastReport = report;
        }
    }

    /// <summary>
    /// Runs until _stopToken is cancelled. Each wake does device ticking and worker signalling, and
    /// pings, stall checks and statistics each on their own interval.
    /// </summary>
    private async Task HousekeepingAsync()
    {
        long lastPing = Stopwatch.GetTimestamp();
        long lastStatistics = lastPing;

        // A stall still standing answers when the next frame comes, which may be never.
        long lastStallLook = lastPing;
        // The first ping goes out immediately, so a clock offset can exist before the first
        // interval has passed.
        SendPing();

        try
        {
            while (true)
            {
                await Task.Delay(TickInterval, _stopToken).ConfigureAwait(false);

                // The worker counts the time itself.
                _incoming.Writer.TryWrite(new Incoming(IncomingKind.Tick, 0, null, 0, 0, 0));
                // Device ticks happen here, on the housekeeping loop, and not on the worker.
                TickDevices();
                long now = Stopwatch.GetTimestamp();
                // Each interval is measured against the stopwatch reading taken above. A late wake
                // fires once and does not catch up.
                if (Stopwatch.GetElapsedTime(lastPing, now) >= _options.PingInterval)
                {
                    lastPing = now;
                    SendPing();

                    // The host hears how the link went.
                    SendLinkReport();
                }

                // Stalls are also checked on this timer, so a stall is reported even if no frame
                // ever arrives to end it.
                if (Stopwatch.GetElapsedTime(lastStallLook, now) >= StallLookInterval)
                {
                    lastStallLook = now;
                    LookForStalls();
                }

                if (Stopwatch.GetElapsedTime(lastStatistics, now) >= _options.StatisticsInterval)
                {
                    // Statistics wait for Start. Because lastStatistics is not advanced until
                    // then, the first sample comes on the first tick after Start arrives.
                    if (Volatile.Read(ref _startReceived) != 0)
                    {
                        lastStatistics = now;
                        RemoteSessionStatistics statistics = Sample();
                        try
                        {
                            StatisticsUpdated?.Invoke(statistics);
                        }
                        catch (Exception)
                        {
                            // Presentation code must not stop measurement.
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The session is over.
        }
    }

    /// <summary>
    /// Looks at every pipeline, raises the stalls this side decides on, and tells
    /// the host of the troubling ones when it takes such notices.
    /// </summary>
    private void LookForStalls()
    {
        // Before Start is received no pipeline exists to watch.
        if (Volatile.Read(ref _startReceived) == 0)
        {
            return;
        }

        // The sentries take time in milliseconds, the same scale UpdateMotion uses.
        long now = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        bool serving = State == RemoteSessionState.Active;
        foreach (StreamState state in _streams)
        {
            // With the host gone the next frame is not coming.
            StallTurn? turn = serving ? state.Sentry.Next(now, state.ReadCounters()) : state.Sentry.Reset(now);
            // A null turn means nothing changed for this stream on this look.
            if (turn is not { } t)
            {
                continue;
            }

            // The stall line quotes the decoder and the last link report that was sent, to give
            // context.
            state.Say(StallLine.Of(state.Id, t, state.Decoder.Description, _lastReport));
            NoteStall(state.Id, t);

            // An ended stall troubles nobody.
            if (t.Kind != StallTurnKind.Ended && ((Host & HostFeatures.StallNotices) != 0))
            {
                SendControl(new StreamTroubleMessage(state.Id, StreamTroubleKind.Stalled));
            }
        }
    }

    /// <summary>
    /// Puts a stall into the report: its start is noted when it begins, and it is
    /// stamped with how long it lasted when it ends.
    /// </summary>
    private void NoteStall(byte streamId, in StallTurn turn)
    {
        // A continuing stall changes nothing in the record; only starts and ends are written.
        if (turn.Kind == StallTurnKind.GoesOn)
        {
            return;
        }

        lock (_stallsGate)
        {
            if (turn.Kind == StallTurnKind.Began)
            {
                // The start is backdated by the seconds already elapsed. A stall found at wall
                // time T after 2 s is recorded as starting at T minus 2 s.
                _stallStarts[streamId] = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(turn.Seconds);
                return;
            }

            // At most MostStalls finished stalls are kept; beyond that cap ended stalls are not
            // recorded.
            if (_stalls.Count < MostStalls)
            {
                // Removing the entry yields the start time for the report and clears the stream's
                // open stall.
                _stallStarts.Remove(streamId, out DateTimeOffset when);
                _stalls.Add(new StallReport(when, streamId, Math.Round(turn.Seconds, 1), "client", StallLine.Name(turn.Place)));
            }
        }
    }

    /// <summary>The finished stalls, and the ones there are now.</summary>
    private IReadOnlyList<StallReport> StallsNow()
    {
        // Builds the report list from a copy, so callers never see _stalls change beneath them.
        long now = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        lock (_stallsGate)
        {
            var all = new List<StallReport>(_stalls);
            foreach (StreamState state in _streams)
            {
                // An ongoing stall is listed only when its sentry still reports it and its start
                // was noted, with seconds rounded to one decimal.
                if (state.Sentry.Current(now) is (var place, var seconds) &&
                    _stallStarts.TryGetValue(state.Id, out DateTimeOffset when))
                {
                    all.Add(new StallReport(when, state.Id, Math.Round(seconds, 1), "client", StallLine.Name(place)));
                }
            }

            return all;
        }
    }

    private void OnStreamStalled(StreamStalledMessage stall)
    {
        // The live view of the named stream gets the notice, if that stream exists.
        _streamsById[stall.StreamId]?.Live.Notice(AudioClock.NowMicros(), stall.Cause);

        if (_options.StreamTrace is { } trace)
        {
            try
            {
                // A cause of Over means the host reports the stream going on again, so the trace
                // wording differs.
                trace(stall.Cause == StreamStallCause.Over
                    ? FormattableString.Invariant($"The host says that stream {stall.StreamId} goes on after {stall.Seconds} s")
                    : FormattableString.Invariant($"The host says that stream {stall.StreamId} stands for {stall.Seconds} s: {stall.Text}"));
            }
            catch (Exception)
            {
                // A trace formatter must never take the receive loop with it.
            }
        }

        try
        {
            StreamStalled?.Invoke(stall);
        }
        catch (Exception)
        {
            // A notice's presentation must never take the receive loop with it.
        }
    }

    /// <summary>
    /// Starts device redirection with the host's feature set; no device handler means nothing to
    /// do.
    /// </summary>
    private void StartDevices()
    {
        if (_devices is null)
        {
            return;
        }

        try
        {
            _devices.Start(Host);
        }
        catch (Exception)
        {
            // Devices are a feature of their own: a failure there must not take the session.
        }
    }

    /// <summary>
    /// Called from the housekeeping loop on every tick.
    /// </summary>
    private void TickDevices()
    {
        if (_devices is null)
        {
            return;
        }

        try
        {
            _devices.Tick();
        }
        catch (Exception)
        {
            // As StartDevices: a device must not be able to take the session down.
        }
    }

    /// <summary>
    /// Sends a ping stamped with the session clock and remembers the stamp so the matching pong can
    /// be recognized.
    /// </summary>
    private void SendPing()
    {
        // The stamp is clamped to zero or more so its conversion to ulong is exact.
        long transmitted = Math.Max(0, _clock.Invoke());
        lock (_clockGate)
        {
            _outstandingPings.Add(transmitted);
            // Only the newest MaxOutstandingPings stamps are kept; a pong for an evicted ping is
            // ignored.
            if (_outstandingPings.Count > MaxOutstandingPings)
            {
                _outstandingPings.RemoveAt(0);
            }
        }

        // Pointer motion is sampled against the ping stamp only for a ping that was sent while
        // active, and only when session tracing is on.
        if (SendControl(new PingMessage((ulong)transmitted)) && State == RemoteSessionState.Active)
        {
            if (_options.SessionTrace is { } trace)
            {
                PointerMotion?.Sample(SessionId, (ulong)transmitted, trace);
            }
        }
    }

    /// <summary>
    /// Turns a pong into a round trip and a host clock offset, keeping the offset from the fastest
    /// of the last 8 exchanges.
    /// </summary>
    private void OnPong(PongMessage pong)
    {
        long received = _clock.Invoke();
        lock (_clockGate)
        {
            long transmitted = (long)Math.Min(pong.EchoSentAtMicros, (ulong)long.MaxValue);
            // Only an echo of a remembered ping counts. A repeated or unknown pong finds nothing
            // to remove and is ignored.
            if (!_outstandingPings.Remove(transmitted))
            {
                return;
            }

            long round = received - transmitted;
            // A negative round trip means the clock went backwards, so the sample is discarded.
            if (round < 0)
            {
                return;
            }

            // Any answer from the host is life on the link.
            Volatile.Write(ref _lastPongAt, Stopwatch.GetTimestamp());
            // The offset assumes the host read its clock halfway through the round trip. Sent at
            // 1,000,000 µs and received at 1,040,000 µs, with the host reporting 5,020,000 µs,
            // gives 4,000,000 µs.
            long offset = (long)Math.Min(pong.ReceiverNowMicros, (ulong)long.MaxValue) - (transmitted + round / 2);
            // A ring of 8 samples; the count keeps growing and picks the slot modulo 8.
            _clockSamples[_clockSampleCount % 8] = (round, offset);
            _clockSampleCount++;
            var best = _clockSamples[0];
            // Only filled slots are searched, so early on the first sample is compared with none
            // but those after it.
            for (int index = 1; index < Math.Min(_clockSampleCount, 8); index++)
            {
                if (_clockSamples[index].RoundTripMicros < best.RoundTripMicros)
                {
                    best = _clockSamples[index];
                }
            }

            // The reported round trip is the latest one, while the offset comes from the sample
            // with the lowest delay.
            _roundTripMicros = round;
            _offsetMicros = best.OffsetMicros;
            _hasOffset = true;
        }
    }

    /// <summary>
    /// The host's current time in microseconds, derived from the local clock plus the offset, or
    /// false when it cannot be had.
    /// </summary>
    private bool TryGetHostNow(out long hostNowMicros)
    {
        hostNowMicros = 0;
        if (!_hasOffset)
        {
            return false;
        }

        long local = _clock.Invoke();
        lock (_clockGate)
        {
            try
            {
                // checked turns an overflowing sum into a failure instead of a wrapped time.
                hostNowMicros = checked(local + _offsetMicros);
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        // A negative host time is treated as unavailable.
        return hostNowMicros >= 0;
    }

    /// <summary>
    /// The age a frame has reached, estimated in the client's clock with the
    /// session's clock offset (<see cref="FrameTimingMath"/>).
    /// </summary>
    /// <returns>The age in milliseconds, <c>null</c> while there is no offset.</returns>
    private double? EstimateFrameAge(ulong captureMicros, long observedAtMicros)
    {
        if (!_hasOffset)
        {
            return null;
        }

        try
        {
            // Read around the session clock's own read, so both name one moment.
            long startAt = AudioClock.NowMicros();
            long pairAt = _clock.Invoke();
            long endAt = AudioClock.NowMicros();
            // No midpoint means the two audio-clock reads could not be paired, and the estimate is
            // given up.
            if (FrameTimingMath.ClockPairMidpoint(startAt, endAt) is not { } local)
            {
                return null;
            }

            long offset;
            lock (_clockGate)
            {
                offset = _offsetMicros;
            }

            // The capture time, the arrival time, the paired local reading and the offset together
            // give the age in milliseconds.
            return FrameTimingMath.EstimatedAgeMilliseconds(captureMicros, observedAtMicros,
                local, pairAt, offset);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure in the arithmetic leaves the age unknown instead of failing frame
            // handling; only OutOfMemoryException escapes.
            return null;
        }
    }

    /// <summary>
    /// Takes one statistics snapshot for the session and every stream, and keeps it as _statistics.
    /// </summary>
    private RemoteSessionStatistics Sample()
    {
        lock (_statisticsGate)
        {
            long now = Stopwatch.GetTimestamp();
            // The elapsed time is held at 1 ms or more, so two samples in the same instant do not
            // divide rates by zero.
            double elapsedSeconds = Math.Max(
                0.001,
                Stopwatch.GetElapsedTime(_lastSampleTimestamp, now).TotalSeconds);
            _lastSampleTimestamp = now;

            RemoteSessionState state = State;
            bool isPaused = state == RemoteSessionState.Paused;
            // The flag stores whether this sample saw the session paused. countable is true when the
            // previous sample had not stored paused and the session is now active.
            bool countable = Interlocked.Exchange(ref _pausedSinceSample, isPaused ? 1 : 0) == 0 &&
                           state == RemoteSessionState.Active;
            long lastPong = Volatile.Read(ref _lastPongAt);
            // A pong is overdue after 2.5 ping intervals, for example 2.5 s with a 1 s interval;
            // before any pong the check stays false.
            bool pongOverdue = lastPong != 0 &&
                Stopwatch.GetElapsedTime(lastPong, now) > TimeSpan.FromSeconds(2.5 * _options.PingInterval.TotalSeconds);
            double? roundTripMilliseconds;
            double? clockOffsetMilliseconds;
            object gate = _clockGate;
            bool entered = false;
            LiveLink probe;
            try
            {
                // Monitor.Enter with the entered flag guarantees the finally block exits only a
                // gate that was actually taken.
                Monitor.Enter(gate, ref entered);
                roundTripMilliseconds = _roundTripMicros < 0
                    ? null
                    : _roundTripMicros / 1_000.0;
                clockOffsetMilliseconds = _hasOffset
                    ? _offsetMicros / 1_000.0
                    : null;
                // The client's own answer to "is the link answering now": the
                // pong freshness is read inside the clock's gate.
                probe = Probe(Stopwatch.GetTimestamp(), Volatile.Read(ref _liveFrom), _lastPongAt,
                    _options.PingInterval, roundTripMilliseconds);
            }
            finally
            {
                if (entered)
                {
                    Monitor.Exit(gate);
                }
            }

            // The stream array is read once, so the loop sees one consistent set even if it is
            // replaced meanwhile.
            var streams = _streams;
            var samples = new RemoteStreamStatistics[streams.Length];
            for (int index = 0; index < streams.Length; index++)
            {
                samples[index] = streams[index].Sample(elapsedSeconds, isPaused, countable, pongOverdue, probe);
            }

            long framesDropped = 0;
            try
            {
                // Reading the reassembler fails once it is disposed; the dropped-frame count then
                // stays 0.
                framesDropped = _reassembler.Statistics.FramesDropped;
            }
            catch (ObjectDisposedException)
            {
                // Shutdown.
            }

            // The live mouse figure is given only while active or paused, and it marks input as
            // blocked when paused or when monitor selection blocks input.
            var statistics = new RemoteSessionStatistics(
                _path,
                roundTripMilliseconds,
                clockOffsetMilliseconds,
                samples,
                Interlocked.Read(ref _rejected),
                Interlocked.Read(ref _dropped),
                framesDropped,
                _socket.GetStatistics(),
                GetDeviceStatistics())
            {
                Link = _lastReport,
                Host = Host,
                Stalls = StallsNow(),
                LiveMouse = State is RemoteSessionState.Active or RemoteSessionState.Paused
                    ? PointerMotion?.Live(AudioClock.NowMicros(), isPaused || _monitorSelection.InputBlocked)
                    : null
            };
            return _statistics = statistics;
        }
    }

    /// <summary>
    /// Seals a record and sends it through the socket's media channel. A negative
    /// answer means it was not sent.
    /// </summary>
    private bool SendMedia(ReadOnlySpan<byte> message)
    {
        // The protector is read once, so the check and the Seal below use the same instance.
        PacketProtector? protector = _protector;
        if (State != RemoteSessionState.Active || protector is null || Volatile.Read(ref _closed) != 0)
        {
            return false;
        }

        try
        {
            // The sealed record has to fit in a 1163-byte stack buffer. The message plus 24 bytes
            // must fit, so messages above 1139 bytes are refused.
            Span<byte> encrypted = stackalloc byte[1163];
            if (message.Length + 24 > encrypted.Length)
            {
                return false;
            }

            // Media is sealed and sent on channel 2.
            int size = protector.Seal(2, message, encrypted);
            return _socket.Send(2, encrypted[..size]);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
    }

    // The clipboard and the device channels reach the host through these.
    bool IDeviceSession.SendControl(SessionMessage message) => SendControl(message);

    /// <summary>
    /// Guid.Empty stands in for no active diagnostic recording pair.
    /// </summary>
    Guid IDeviceSession.PlaybackPair => _diagnosticRecording?.ActivePair ?? Guid.Empty;

    void IDeviceSession.ObserveSpeakerPcm(Guid pair, ReadOnlySpan<short> samples)
        => _diagnosticRecording?.OnSystemAudio(samples, pair);

    /// <summary>
    /// Only tunnel opens need the Tunnels grant; all other tunnel control messages are sent without
    /// that check.
    /// </summary>
    bool ITunnelPort.SendControl(SessionMessage message)
        => (message is not TunnelOpenMessage || Granted(TicketGrants.Tunnels, "a tunnel")) && SendControl(message);

    bool ITunnelPort.SendData(ReadOnlySpan<byte> message, object tag)
    {
        // This first check avoids renting a buffer for a closed session; it is repeated under the
        // gate.
        if (Volatile.Read(ref _closed) != 0)
        {
            return false;
        }

        PacketProtector? protector = _protector;
        if (protector is null)
        {
            return false;
        }

        // The rented buffer has room for the message plus 24 bytes and is always returned in
        // finally.
        byte[] encrypted = ArrayPool<byte>.Shared.Rent(message.Length + 24);
        try
        {
            using Lock.Scope _ = _tunnelGate.EnterScope();
            if (Volatile.Read(ref _closed) != 0)
            {
                return false;
            }

            int size = protector.Seal(4, message, encrypted);
            // Tunnel data goes on channel 4 with the tag the socket later passes to
            // OnReliableDelivered.
            return _socket.Send(4, encrypted.AsSpan(0, size), tag);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(encrypted);
        }
    }

    bool IClipboardPort.SendData(ReadOnlySpan<byte> message, object tag)
    {
        // Same shape as the tunnel path, with its own gate and channel, so the two never wait on
        // each other.
        if (Volatile.Read(ref _closed) != 0)
        {
            return false;
        }

        PacketProtector? protector = _protector;
        if (protector is null)
        {
            return false;
        }

        byte[] encrypted = ArrayPool<byte>.Shared.Rent(message.Length + 24);
        try
        {
            using Lock.Scope _ = _clipboardGate.EnterScope();
            if (Volatile.Read(ref _closed) != 0)
            {
                return false;
            }

            // Clipboard data is sealed and sent on channel 5.
            int size = protector.Seal(5, message, encrypted);
            return _socket.Send(5, encrypted.AsSpan(0, size), tag);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(encrypted);
        }
    }

    /// <summary>
    /// A delivery tag could belong to either user, so both the tunnels and the clipboard are told.
    /// </summary>
    private void OnReliableDelivered(object tag)
    {
        _tunnels.OnDelivered(tag);
        _clipboard.OnDelivered(tag);
    }

    // The media sink and packet clock for the device channels.
    bool IDeviceSession.SendMedia(ReadOnlySpan<byte> message) => SendMedia(message);

    /// <summary>
    /// The device clock is the session clock, held at zero or more.
    /// </summary>
    long IDeviceSession.NowMicros() => Math.Max(0, _clock.Invoke());

    // A final status of the speaker, whose sound the recording takes, means the recording is over.
    void IDeviceSession.RaiseStatusChanged(DeviceStatus status)
    {
        // A final status of the speaker stops the diagnostic recording, and the status is still
        // raised afterwards.
        if (status.Kind == DeviceKind.Speaker && status.IsFinal)
        {
            _diagnosticRecording?.Stop(DiagnosticStopReason.Reconfigured, true);
        }

        // Handler failures are swallowed so device status delivery cannot break the session.
        try
        {
            DeviceStatusChanged?.Invoke(status);
        }
        catch (Exception)
        {
        }
    }

    void IDeviceSession.RaiseOccupantRequestEnded(DeviceOccupantResult result)
    {
        try
        {
            DeviceOccupantRequestEnded?.Invoke(result);
        }
        catch (Exception)
        {
        }
    }

    void IDeviceSession.RaiseHostUnsupported(string text)
    {
        try
        {
            DeviceRedirectionUnsupported?.Invoke(text);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Encodes and seals a control message on channel 0 and returns false when it could not be
    /// sent.
    /// </summary>
    private bool SendControl(SessionMessage message)
    {
        // Encoding happens before the gate is taken, which keeps the locked section short.
        byte[] plaintext = SessionMessageCodec.ToArray(message);
        try
        {
            using Lock.Scope _ = _sendGate.EnterScope();
            PacketProtector? protector = _protector;
            if (protector is null || Volatile.Read(ref _closed) != 0)
            {
                return false;
            }

            byte[] packet = protector.Seal(0, plaintext);
            return _socket.Send(0, packet);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            // The encoded sign-in message is wiped whether or not it was sent.
            if (message is WindowsSignInMessage) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    internal IPAddress? LivePeer { get; private set; }

    /// <summary>
    /// The peer is returned when the socket is unbound or bound to IPAddress.Any; any specific bind
    /// yields null.
    /// </summary>
    internal static IPAddress? LiveDestination(IPAddress? bind, IPAddress peer) =>
        bind is null || bind.Equals(IPAddress.Any) ? peer : null;

    /// <summary>
    /// A screen's switch to or from its Live window: its pipeline restarts its
    /// live measurement, and so does the pointer's.
    /// </summary>
    internal void SetLiveSwitching(byte streamId, bool switching)
    {
        // An unknown stream id is ignored.
        StreamState? state = _streamsById[streamId];
        if (state is null)
        {
            return;
        }

        // The pointer's measurement restarts too, because it is measured against the screen that
        // switched.
        state.RestartLive(switching);
        PointerMotion?.Restart(AudioClock.NowMicros());
    }

    /// <summary>
    /// Restarts the live measurement of the session, the pointer and every
    /// pipeline in one piece.
    /// </summary>
    private void RestartLive()
    {
        // _liveFrom marks the new start for the session-level probe that Sample computes.
        Volatile.Write(ref _liveFrom, Stopwatch.GetTimestamp());
        PointerMotion?.Restart(AudioClock.NowMicros());
        foreach (StreamState state in _streams)
        {
            state.RestartLive(null);
        }
    }
}
