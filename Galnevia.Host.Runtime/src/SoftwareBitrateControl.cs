/*
 * Steers a software encoder's target bitrate from observed periods, each of which advances an
 * internal clock by its length. Reported trouble accumulates toward a reduction. Clean periods
 * with no repair or keyframe requests accumulate toward a recovery probe. A reduction soon after a
 * probe counts as that probe failing: the target is capped at its pre-probe value and recovery is
 * held off by a growing barrier. Every change passes through Move, which records the reason and
 * resets both streaks.
 */
namespace Galnevia.Host.Runtime;

/// <summary>
///   Tunable hysteresis for the software encoder's output-bitrate controller.
/// </summary>
public sealed record SoftwareBitrateOptions
{
    /// <summary>Gets how long receiver queue/loss trouble must persist before a reduction.</summary>
    public double CongestionSeconds { get; init; } = 2.0;

    /// <summary>Gets the minimum time between one target change and another.</summary>
    public double ReopenIntervalSeconds { get; init; } = 4.0;

    /// <summary>Gets the continuous healthy time required before increasing bitrate again.</summary>
    public double RecoverySeconds { get; init; } = 6.0;

    /// <summary>Gets the maximum multiplicative recovery step per clean window.</summary>
    public double RecoveryFactor { get; init; } = 2.0;

    /// <summary>Gets the minimum actual send rate, as a share of target, required to increase.</summary>
    public double RecoveryDemandShare { get; init; } = 0.6;

    /// <summary>Gets the minimum non-zero send rate, as a share of target, that defines demand.</summary>
    public double MinimumDemandShare { get; init; } = 0.1;

    /// <summary>Gets the ordinary queue threshold that can trigger a reduction.</summary>
    public int QueueTroubleMs { get; init; } = 50;

    /// <summary>Gets the queue level that allows loss-only trouble to count as congestion.</summary>
    public int HeavyLossQueueMs { get; init; } = 10;

    /// <summary>Gets the queue level that makes a reduction steeper.</summary>
    public int HardQueueMs { get; init; } = 200;

    /// <summary>Gets the packet-loss fraction that counts as hard trouble.</summary>
    public double HardLoss { get; init; } = 0.10;

    /// <summary>Gets how soon after a rise congestion is treated as probe feedback.</summary>
    public double ProbeFailureSeconds { get; init; } = 10.0;

    /// <summary>Gets the initial recovery backoff after a failed probe.</summary>
    public double ProbeBarrierSeconds { get; init; } = 10.0;

    /// <summary>Gets the maximum recovery backoff after repeated probe failures.</summary>
    public double LongestProbeBarrierSeconds { get; init; } = 120.0;
}

/// <summary>
///   Software encoder's controller over a target output bitrate.
/// </summary>
/// <remarks>
///   The media pipeline owns measurement and encoder reconfiguration; this owns only the
///   kilobit-per-second policy. It never exceeds the negotiated ceiling. Both reduction and
///   recovery use hysteresis, and a period without a receiver link report cannot authorise
///   a change. The controller needs no wall clock; time advances only by the observed periods.
/// </remarks>
public sealed class SoftwareBitrateControl
{
    private readonly SoftwareBitrateOptions _options;
    /// <summary>
    /// Sum of observed period lengths in seconds; the only time base, against which the marks below
    /// are compared.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Seconds of unbroken trouble and, below, of unbroken clean periods; each resets when a period
    /// of the other kind arrives.
    /// </summary>
    private double _bad;
    private double _clean;
    /// <summary>
    /// Clock value at the last target change or encoder restart, used for the reopen interval.
    /// </summary>
    private double _changed;
    /// <summary>
    /// Target held before the latest probe; a reduction judged a failed probe is capped to it.
    /// </summary>
    private int _probeFrom;
    /// <summary>
    /// Probe-failure backoff length, zero until the first failure; the clock must pass the mark
    /// below before recovery can resume.
    /// </summary>
    private double _barrierSeconds;
    private double _barrierUntil;
    /// <summary>
    /// Negative infinity means no probe is in flight, which makes the failed-probe test always
    /// false.
    /// </summary>
    private double _probeAt = double.NegativeInfinity;

    /// <summary>
    ///   Initializes a controller starting at a bounded target.
    /// </summary>
    public SoftwareBitrateControl(int startKbps, int floorKbps, SoftwareBitrateOptions? options = null, int? maximumKbps = null)
    {
        // Requires 1 ≤ floor ≤ start ≤ maximum; without a maximum the start is the ceiling, so
        // recovery never rises above it.
        ArgumentOutOfRangeException.ThrowIfLessThan(floorKbps, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(startKbps, floorKbps);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumKbps ?? startKbps, startKbps);
        CurrentKbps = startKbps;
        MaximumKbps = maximumKbps ?? startKbps;
        FloorKbps = floorKbps;
        _options = options ?? new();
    }

    /// <summary>Gets the current target in whole kbit/s.</summary>
    public int CurrentKbps { get; private set; }
    /// <summary>Gets the session ceiling that recovery may never exceed.</summary>
    public int MaximumKbps { get; }
    /// <summary>Gets the lower bound that keeps software video coherent.</summary>
    public int FloorKbps { get; }
    /// <summary>Gets the plain reason attached to the last adjustment.</summary>
    public string LastReason { get; private set; } = string.Empty;

    /// <summary>
    ///   Feeds exactly one observed period, returning the new target when it changes.
    /// </summary>
    public int? Next(in StreamPeriod period)
    {
        // Negative period lengths add no time, so the clock never runs backwards.
        _clock += Math.Max(0, period.Seconds);
        // A period without a link report breaks both streaks, so neither trouble nor clean time
        // carries across it.
        if (!period.LinkReported)
        {
            _bad = _clean = 0;
            return null;
        }

        var hard = period.QueueMs >= _options.HardQueueMs || period.Loss >= _options.HardLoss;
        // Trouble needs a queue build-up, or hard loss together with at least a small queue. With
        // the defaults, 12% loss at a 20 ms queue counts as trouble, but the same loss at a 5 ms
        // queue does not.
        var trouble = period.QueueMs >= _options.QueueTroubleMs
            || period.Loss >= _options.HardLoss && period.QueueMs >= _options.HeavyLossQueueMs;
        if (trouble)
        {
            _clean = 0;
            _bad += period.Seconds;
            var failedProbe = _clock - _probeAt <= _options.ProbeFailureSeconds;
            // Trouble time keeps accumulating while a reduction is blocked: by too short a streak,
            // by being at the floor, by too little being sent to show demand, or by the reopen
            // interval.
            if (_bad < _options.CongestionSeconds || CurrentKbps <= FloorKbps
                || period.FramesSent == 0 || period.Kbps < CurrentKbps * _options.MinimumDemandShare
                || _clock - _changed < _options.ReopenIntervalSeconds)
            {
                return null;
            }

            var factor = hard ? 0.5 : 0.8;
            // The cut lands between half the target and the smaller of the factor's cut and 85% of
            // the send rate. For example, a target of 4000 with ordinary trouble, sending 3000,
            // gives max(2000, min(3200, 2550)) = 2550.
            var demanded = Math.Max(CurrentKbps * 0.5, Math.Min(CurrentKbps * factor, period.Kbps * 0.85));
            if (failedProbe)
            {
                demanded = Math.Min(demanded, _probeFrom);
                // The backoff starts at the initial barrier and doubles on each further failure up
                // to the longest: 10, 20, 40, 80, 120 s with the defaults.
                _barrierSeconds = _barrierSeconds > 0
                    ? Math.Min(_options.LongestProbeBarrierSeconds, _barrierSeconds * 2)
                    : _options.ProbeBarrierSeconds;
                _barrierUntil = _clock + _barrierSeconds;
                _probeAt = double.NegativeInfinity;
            }

            // Rounding to hundreds can land below the floor, so the floor is applied afterwards.
            return Move(Math.Max(FloorKbps, Rounded(demanded)),
                FormattableString.Invariant($"{_bad:0.#} s of link congestion: queue {period.QueueMs} ms, loss {period.Loss * 100:0.#} %, took {period.Kbps} kbit/s"));
        }

        _bad = 0;
        // Repair or keyframe requests restart the clean streak without counting as trouble.
        if (period.RepairRequests > 0 || period.KeyframeRequests > 0)
        {
            _clean = 0;
            return null;
        }

        _clean += period.Seconds;
        if (CurrentKbps >= MaximumKbps || _clean < _options.RecoverySeconds || _clock < _barrierUntil
            || _clock - _changed < _options.ReopenIntervalSeconds || period.FramesSent == 0
            || period.Kbps < CurrentKbps * _options.RecoveryDemandShare)
        {
            return null;
        }

        // A probe rises by the recovery factor, by at least 100 kbit/s, and never past the
        // ceiling. For example, 2600 with a 4000 ceiling becomes min(4000, max(2700, 5200)) =
        // 4000.
        var target = Math.Min(MaximumKbps, Math.Max(CurrentKbps + 100, Rounded(CurrentKbps * _options.RecoveryFactor)));
        _probeFrom = CurrentKbps; _probeAt = _clock;
        return Move(target,
            FormattableString.Invariant($"{_clean:0.#} clean seconds and demand for more: a bounded recovery probe"));
    }

    /// <summary>
    ///   Finishes the current reconfiguration settling window. A restarted encoder also
    ///   restarts the change interval and forgets any probe in flight.
    /// </summary>
    public void Settle(bool restarted = false)
    {
        // Both streaks restart, so periods before and after a reconfiguration never combine.
        _bad = _clean = 0;
        if (restarted)
        {
            _changed = _clock;
            _probeAt = double.NegativeInfinity;
        }
    }

    private int? Move(int target, string reason)
    {
        // An unchanged target keeps the reason, the change time and the streaks.
        if (target == CurrentKbps)
        {
            return null;
        }

        CurrentKbps = target;
        LastReason = reason;
        _changed = _clock;
        _bad = _clean = 0;
        return target;
    }

    /// <summary>
    /// Rounds to the nearest hundred, with halves going away from zero: 2550 becomes 2600 and 2549
    /// becomes 2500.
    /// </summary>
    private static int Rounded(double value)
        => (int)(Math.Round(value / 100.0, MidpointRounding.AwayFromZero) * 100.0);
}
