/*
 * Collects per-interval timing evidence for one remote-display stream and turns each closed
 * interval into a reading with a single condition. Producer callbacks (Alive, Notice, Arrival, the
 * Decoding/Decoded pair and the HandingOff/HandedOff pair) add to counters and set or clear
 * in-flight timestamps under one lock. Take, called once per interval, snapshots everything,
 * judges it, resets the counters and carries the screen, handed epoch and incident state into the
 * next interval. Discontinuity compares against the screen and epoch stored by the previous Take,
 * so it only answers for the current close before the next Take replaces them.
 */
namespace Galnevia.Client.Core.Diagnostics;

/// <summary>The copied display section, or that it could not be copied reliably.</summary>
readonly record struct LiveScreen(long? Presented, long? Epoch, FramePresentationStatistics? Totals,
    bool Stale = false);

/// <summary>The asynchronous link section; null RTT means unknown, and is never fabricated.</summary>
readonly record struct LiveLink(double? RoundTripMs, bool TimedOut);

/// <summary>Measures one stream's pipeline and judges each closed interval.</summary>
sealed class LiveStreamMeter
{
    /// <summary>
    /// Serialises every producer callback against Take, so a reading never mixes two intervals.
    /// </summary>
    readonly Lock _gate;
    readonly LiveEpoch _life;
    readonly ArrivalCadence _cadence;
    /// <summary>
    /// Start of the open interval; each Take moves it to its own now.
    /// </summary>
    long _since;
    long? _lastMedia;
    long? _noticeAt;
    /// <summary>
    /// In-flight markers: set when a stage begins and cleared when it ends, so an unfinished stage
    /// shows up as an elapsed time in the reading.
    /// </summary>
    long? _decodingAt, _handoffAt, _noPresentSince, _waitingSince;
    /// <summary>
    /// Alive reports the latest changed-content id and HandingOff the last decoded one; a mismatch
    /// that lasts is what Judge reports as Delivery.
    /// </summary>
    ushort? _aliveChange, _decodedChange;
    long? _pendingSince;
    int _frames, _incomplete, _repaired;
    int _decodeErrors, _sinkErrors;
    Durations _firstAge, _assembly, _queue, _decode, _sink;
    LiveScreen? _lastScreen;
    /// <summary>
    /// The handed epoch from the previous Take; Discontinuity treats any change of it as a break.
    /// </summary>
    long? _handedEpoch;
    Galnevia.Protocol.Session.StreamStallCause? _notice;
    byte _id;
    long _epoch;
    bool _switching;
    /// <summary>
    /// Set by Recover when an interval is judged a real problem, and cleared only after a full
    /// recovery period.
    /// </summary>
    bool _incident;
    long? _improvingSince;

    public LiveStreamMeter(
        byte id, long epoch,
        long start,
        bool switching = false) {
        _id = id;
        _epoch = epoch;
        _switching = switching;
        _gate = new Lock();
        _life = new LiveEpoch();
        _cadence = new ArrivalCadence();
        _since = start;
        StartedAt = start;
        Window = new WindowTiming();
    }

    /// <summary>The meter's birth: an interval cannot begin before this exists.</summary>
    public long StartedAt { get; }

    /// <summary>The statistics window clock, retaken as an interval closes.</summary>
    public WindowTiming Window { get; }
    public long Epoch => _epoch;
    public bool Switching => _switching;

    /// <summary>Marks the samples of this meter as no longer valid.</summary>
    public void Invalidate() => _life.Valid = false;

    public void Alive(long at, ushort change)
    {
        using var _ = _gate.EnterScope();
        // Media from before this meter started, or older than the latest seen, is ignored.
        if (at < StartedAt || _lastMedia is { } m && at < m) return;
        _lastMedia = at;
        _aliveChange = change;
        // The earliest unmatched report is kept: with decoded change 7, Alive(100, 8) then
        // Alive(200, 8) leave the pending time at 100, and Alive with change 7 clears it.
        if (_decodedChange != change) _pendingSince ??= at; else _pendingSince = null;
    }

    /// <summary>The host's reason for silence and when it was heard.</summary>
    public void Notice(long now, Galnevia.Protocol.Session.StreamStallCause cause)
    {
        using var _ = _gate.EnterScope();
        // Over is stored as no notice, but the hearing time is still refreshed.
        _notice = cause is not Galnevia.Protocol.Session.StreamStallCause.Over ? cause : null;
        _noticeAt = now;
    }

    public void Arrival(
        uint frameId,
        ushort? change,
        ulong captured,
        long? first,
        int rate,
        double? ageMs,
        double? assemblyMs,
        bool complete,
        bool repaired)
    {
        using var _ = _gate.EnterScope();
        // Frames whose first chunk predates the meter are dropped before they reach the cadence or
        // any counter.
        if (first is { } f && f < StartedAt) return;
        _cadence.Observe(frameId, change, captured, first, rate);
        // A real frame replaces the alive-only report, so the still check in Take cannot hold
        // while frames are arriving.
        if (first is { } n && (_lastMedia is null || n >= _lastMedia)) { _lastMedia = n; _aliveChange = null; }
        _frames++;
        if (!complete) _incomplete++;
        if (repaired) _repaired++;
        _firstAge.Add(ageMs);
        _assembly.Add(assemblyMs);
    }

    public void Decoding(long now, double? waitMs)
    {
        using var _ = _gate.EnterScope();
        _queue.Add(waitMs);
        _decodingAt = now;
    }

    public void Decoded(double ms, bool failed)
    {
        using var _ = _gate.EnterScope();
        _decodingAt = null;
        _decode.Add(ms);
        if (failed) _decodeErrors++;
    }

    public void HandingOff(long now, ushort change)
    {
        using var _ = _gate.EnterScope();
        _handoffAt = now;
        // Only the first hand-off since the last presentation starts the clock, so a run of
        // hand-offs without presented frames keeps measuring from the first one.
        _noPresentSince ??= now;
        _decodedChange = change;
        // Handing off a change resolves any pending delivery for it.
        if (_aliveChange is null || _aliveChange == change) _pendingSince = null;
    }

    public void HandedOff(double? ms, bool failed)
    {
        using var _ = _gate.EnterScope();
        _handoffAt = null;
        _sink.Add(ms);
        if (failed) _sinkErrors++;
    }

    /// <summary>Whether this close cannot be judged as normal display change.</summary>
    public bool Discontinuity(long now, long handedEpoch, LiveScreen screen)
    {
        const long NewRunLimit = 2_500_000L;
        // The limit of 2_500_000 is the same bound Take applies as secs > 2500, since secs is the
        // interval divided by 1000.
        if (now < _since || now - _since > NewRunLimit) return true;
        if (_handedEpoch is { } epoch && epoch != handedEpoch) return true;
        // With no prior screen, or a stale current one, there is nothing reliable to compare, so
        // the close counts as continuous.
        if (screen.Stale || _lastScreen is not { } prior) return false;
        if (prior.Stale || prior.Epoch != screen.Epoch
            || prior.Presented.HasValue != screen.Presented.HasValue
            || screen.Presented < prior.Presented) return true;
        // Lifted comparison: if either total is missing the result is null, which the return
        // treats as false.
        return screen.Totals?.FramesPresented < prior.Totals?.FramesPresented;
    }

    /// <summary>An internally consistent reading and its verdict for the closing interval.</summary>
    public LiveSample<LiveStreamReading> Take(
        long now,
        long handedEpoch,
        LiveScreen screen,
        LiveLink link,
        int target,
        Galnevia.Protocol.Session.RateReason reason,
        bool active,
        bool paused,
        bool awaitingKeyframe)
    {
        using var _ = _gate.EnterScope();
        // Clamped at zero so a clock running backwards cannot give a negative length.
        var secs = Math.Max(0, now - _since) / 1000.0;
        var window = Window.Take(now);
        var presented = screen.Stale ? null : screen.Presented;
        // The count of newly presented frames is known only when both this screen and the previous
        // one carry a presented count.
        var newly = presented is { } a && _lastScreen is { Presented: { } b } ? a - b : (long?)null;
        // Media counts as heard only when the latest arrival or alive report is at most 750 ms
        // old; otherwise target rate and reason are dropped from the reading.
        var heard = FrameTimingMath.ElapsedMilliseconds(_lastMedia, now) is { } h && h <= 750;
        var presenting = !screen.Stale && screen.Presented is not null; // a stale one gives no such ground
        var decode = _decode.Sample;
        // A null count also compares unequal to 0, so only a known count of zero keeps the
        // no-presentation clock running.
        if (newly != 0) _noPresentSince = null;
        if (awaitingKeyframe) _waitingSince ??= now; else _waitingSince = null;
        var r = new LiveStreamReading(_id, _epoch, secs, StreamCondition.Unavailable)
        {
            StartedAtMicros = StartedAt, SampledAtMicros = now,
            Frames = _frames, Changes = _cadence.Changes,
            TargetRate = heard ? target : 0, Reason = heard ? reason : default,
            HostNotice = FrameTimingMath.ElapsedMilliseconds(_noticeAt, now) is { } w && w <= 2000 ? _notice : null,
            RoundTripMs = link.RoundTripMs,
            SkippedAtSource = _cadence.SkippedAtSource, Bursts = _cadence.Bursts, BurstGapMs = _cadence.GapMs,
            BurstPeriodMs = _cadence.PeriodMs, Missing = _cadence.Missing, Incomplete = _incomplete,
            Repaired = _repaired, FirstChunkAge = link.RoundTripMs is not null ? _firstAge.Sample : null,
            Reassembly = _assembly.Sample, DecodeQueue = _queue.Sample, Decode = decode,
            DecodeErrors = _decodeErrors, Handoff = _sink.Sample,
            WindowWait = presenting ? window.Wait : null, WindowCall = presenting ? window.Call : null,
            OutputErrors = _sinkErrors + (presenting ? window.Rejections : 0),
            DecodingForMs = FrameTimingMath.ElapsedMilliseconds(_decodingAt, now),
            HandingOffForMs = FrameTimingMath.ElapsedMilliseconds(_handoffAt, now),
            InWindowForMs = presenting ? window.InWindowMs : null, Presented = newly,
            DisplayStatisticsStale = screen.Stale,
            MeanPublishToPresentMs = presenting ? PresentationDelta(_lastScreen?.Totals, screen.Totals) : null
        };
        StreamCondition condition;
        // Paused, switching, inactive or over-long intervals get a bare reading with no evidence,
        // and Recover is not called, so incident state carries through them unchanged.
        if (paused || _switching || !active || secs > 2500 || now < _since)
        {
            condition = paused ? StreamCondition.Paused : _switching ? StreamCondition.Switching : StreamCondition.Unavailable;
            r = new LiveStreamReading(_id, _epoch, secs, condition);
        }
        else
        {
            // Silence is 1000 ms without media, or 1_500_000 since start when no media has come at
            // all.
            var heldTooLong = FrameTimingMath.ElapsedMilliseconds(_lastMedia, now) is >= 1000
                || _lastMedia is null && now - StartedAt >= 1_500_000;
            // Still means the host's latest alive change is the one already decoded and the
            // cadence saw no changes this interval.
            var notChanging = heard && _decodedChange is { } dc && _aliveChange == dc && _cadence.Changes == 0;
            condition = Recover(Judge(r, heldTooLong, link.TimedOut, notChanging, now), now);
        }
        // Counters and duration samples restart for each interval; the cadence is stepped forward
        // in the same place.
        _frames = _incomplete = _repaired = _decodeErrors = _sinkErrors = 0;
        _firstAge = _assembly = _queue = _decode = _sink = default;
        _cadence.NextInterval();
        _since = now;
        // Stored even when stale, so the next Discontinuity reports a break after a stale screen.
        _lastScreen = screen;
        _handedEpoch = handedEpoch;
        return new LiveSample<LiveStreamReading>(_life, now, r with { Condition = condition });
    }

    /// <summary>Ranks the interval's evidence into a single condition.</summary>
    StreamCondition Judge(LiveStreamReading r, bool silent, bool noReply, bool still, long now)
    {
        // Checks run from the display end back toward the network, and the first match wins, so an
        // output fault hides any decode or loss evidence in the same interval.
        if (r.OutputErrors > 0 || r.InWindowForMs is >= 100
            || r.WindowCall is { PeakMs: >= 100 } || r.WindowWait is { PeakMs: >= 100 }
            || r.MeanPublishToPresentMs >= 100)
            return StreamCondition.Output;
        if (r.HandingOffForMs is >= 100 || r.Handoff is { PeakMs: >= 100 }) return StreamCondition.Handoff;
        if (r.DecodingForMs is >= 100 || r.DecodeErrors > 0) return StreamCondition.Decoder;
        if (r.HostNotice is not null) return StreamCondition.Source;
        if (silent) return noReply ? StreamCondition.NoReply : StreamCondition.Silent;
        if (r.Incomplete > 0 || r.Missing > 0) return StreamCondition.Loss;
        if (r.Bursts > 0) return StreamCondition.Burst;
        // A lifted subtraction: while the marker is null the pattern fails and the check is
        // skipped.
        if (now - _waitingSince is >= 500_000) return StreamCondition.WaitingForKeyframe;
        if (now - _noPresentSince is >= 500_000) return StreamCondition.Output;
        if (now - _pendingSince is >= 500_000) return StreamCondition.Delivery;
        if (r.Reassembly is { PeakMs: >= 100 }) return StreamCondition.Assembling;
        // Decoding is too slow when three or more decodes average longer than one frame period and
        // the queue peak reaches two periods or the rate is held as drain-limited: at target 60
        // the period is 16.7 ms, so a 20 ms mean with a 34 ms queue peak qualifies.
        if (r.Decode is { } d && d.Count >= 3 && r.TargetRate > 0 && d.MeanMs > 1000d / r.TargetRate
            && (r.DecodeQueue?.PeakMs >= 2000d / r.TargetRate || r.Reason.Held == Galnevia.Protocol.Session.RateHold.ClientDecoder))
            return StreamCondition.Decoder;
        if (r.DecodeQueue is { PeakMs: >= 100 }) return StreamCondition.Queue;
        if (still) return StreamCondition.Still;
        if (r.SkippedAtSource >= 2 || r.Changes > 0 && r.Reason.Held == Galnevia.Protocol.Session.RateHold.ThisPc)
            return StreamCondition.Source;
        if (r.RoundTripMs > 80) return StreamCondition.RoundTrip;
        if (r.Decode is not null) return StreamCondition.Flowing;
        // With no decode sample, the first 1_000_000 after start count as warm-up.
        return now - StartedAt < 1_000_000 ? StreamCondition.WarmingUp : StreamCondition.Unavailable;
    }

    /// <summary>A judgement without a signal earns no recovery.</summary>
    StreamCondition Recover(StreamCondition condition, long now)
    {
        const long ImprovementLimit = 1_500_000;
        // Any non-flowing verdict cancels recovery in progress; neutral states leave the incident
        // flag false, so a later flowing interval is not reported as a recovery.
        if (condition != StreamCondition.Flowing)
        {
            _improvingSince = null;
            _incident = condition is not StreamCondition.Flowing and not StreamCondition.Unavailable
                and not StreamCondition.WarmingUp and not StreamCondition.Paused and not StreamCondition.Switching
                and not StreamCondition.Still;
            return condition;
        }
        if (!_incident) return condition;
        // _since still holds this interval's start because Take moves it only after judging: with
        // 500_000-long intervals after an incident at T, the closes at T+0.5M and T+1M give
        // Recovering and the close at T+1.5M gives Recovered.
        _improvingSince ??= _since;
        if (now - _improvingSince < ImprovementLimit) return StreamCondition.Recovering;
        _incident = false;
        return StreamCondition.Recovered;
    }

    /// <summary>The exact mean interval of the frames presented between two presentation totals.</summary>
    static double? PresentationDelta(FramePresentationStatistics? previous, FramePresentationStatistics? current) =>
        previous is { } a && current is { } b && a.FramesPresented >= 0
            && b.FramesPresented > a.FramesPresented
            ? (b.AverageMilliseconds * b.FramesPresented - a.AverageMilliseconds * a.FramesPresented)
              / (b.FramesPresented - a.FramesPresented) is >= 0 and var v && v <= 86_400_000
                ? v : (double?)null
            : null;
}
