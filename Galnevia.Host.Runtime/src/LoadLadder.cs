/*
 * Turns each measured period into a setting on three axes (encoder speed, picture scale and frame
 * rate) and gives the setting back when the machine has room. Next is called once per period: it
 * advances the ladder's own clock, skips quiet spans, then checks decoder complaints, then strain,
 * and otherwise looks for a step back up. Moves down go through Down, which may bar the setting
 * being left; moves up go through Rise, which stamps the time so that a quick fall back counts as
 * a failure. Both end in Move, which resets the counters and starts a settle span. Limit takes new
 * speed levels or scale weights and clamps the setting to them.
 */
namespace Galnevia.Host.Runtime;

/// <summary>
/// Where the server should be, on the three settings it owns, after every period.
/// </summary>
/// <remarks>
/// Speed is the encoder, which gets faster before anything cheaper. Scale is how
/// much of the image goes over the wire. Rate asks for fewer pictures a second,
/// down to the floor.
///
/// A step back up is taken only where its cost leaves headroom. The cost is the
/// busy time per picture before and after a step down, measured on this machine
/// and recorded against the setting it came from; with no measurement, fixed
/// ratios stand.
///
/// Down is asked for for two reasons: the server being too busy for its deadline,
/// or the client saying its decoder has fallen behind. A step down for the decoder,
/// or one soon after a move back up, bars the setting it leaves for a while, and
/// the barrier doubles after each failure up to a longest time. Quiet work raises
/// the setting back one step at a time and never into the barrier. The periods
/// right after a move ask for nothing.
/// </remarks>
public sealed class LoadLadder
{
    /// <summary>The least frame rate the ladder works back to.</summary>
    public const int FloorFps = 30;

    /// <summary>How far any measured ratio is trusted.</summary>
    private const double LargestRatio = 4.0;

    /// <summary>The share of due pictures a period must send for its cost to be measured.</summary>
    private const double MeasuredShare = 0.25;

    private readonly LoadLadderOptions _options;
    private int _speedLevels;
    private double[] _weights;

    /// <summary>The clock the ladder keeps for itself, in seconds from its own start.</summary>
    private double _clock;

    /// <summary>Until when periods are left alone while the stream settles.</summary>
    private double _quietUntil;

    /// <summary>
    /// Seconds of untroubled periods with headroom, counted toward a step back up; it is reset by
    /// any trouble or move.
    /// </summary>
    private double _clean;
    /// <summary>
    /// Seconds without a loaded or busy period and without decoder complaints; it keeps counting
    /// even inside quiet spans.
    /// </summary>
    private double _calm;
    /// <summary>
    /// Set by a decoder move and cleared by a strain move; while it is set, a rate rise is held to
    /// one step.
    /// </summary>
    private bool _decoderHeld;
    /// <summary>
    /// One clock stamp per decoder report, so a period reporting three adds three entries.
    /// </summary>
    private readonly Queue<double> _behind = new();
    /// <summary>
    /// Keyed by the setting before a move down and the setting after it; the value is how many
    /// times dearer a picture was before the move.
    /// </summary>
    private readonly Dictionary<(LoadStep, LoadStep), double> _ratios = new();
    /// <summary>
    /// Negative infinity means no rise is recent, so Down never counts a move as failed.
    /// </summary>
    private double _movedUpAt = double.NegativeInfinity;
    /// <summary>
    /// Consecutive strained periods; a move is asked for once this reaches BusyPeriods.
    /// </summary>
    private int _busy;
    /// <summary>
    /// The setting most recently left by a failed or decoder move, with its span length and end
    /// time on the ladder clock.
    /// </summary>
    private LoadStep? _barrier;
    private double _barrierSeconds;
    private double _barrierUntil;

    /// <summary>The setting and its cost, kept until the next period says what the move bought.</summary>
    private LoadStep? _cameFrom;

    /// <summary>
    /// Busy seconds per sent picture in the period that triggered the move recorded in _cameFrom.
    /// </summary>
    private double _costBefore;

    /// <summary>
    /// The rates worth asking for, highest first.
    /// </summary>
    /// <param name="fps">The picture rate the image arrives at.</param>
    /// <returns>The given rate, then each popular rate below it down to the floor.</returns>
    public static IReadOnlyList<int> RatesFor(int fps)
    {
        // For example, 144 gives 144, 120, 100, 90, 75, 60, 50, 40, 30. 61 gives 61, 60, 50, 40,
        // 30, and 20 gives only 20, because the floor filter drops every popular rate.
        ArgumentOutOfRangeException.ThrowIfLessThan(fps, 1);

        return [fps, .. PopularRates.Where(r => r < fps && r >= FloorFps)];
    }

    public LoadStep Current { get; private set; }

    public IReadOnlyList<int> Rates { get; }

    /// <summary>The common display rates the levels are taken from.</summary>
    public static IReadOnlyList<int> PopularRates { get; } = [360, 300, 240, 200, 165, 144, 120, 100, 90, 75, 60, 50, 40, 30];

    /// <summary>Why the current setting is what it is.</summary>
    public string LastReason { get; private set; } = string.Empty;

    public LoadLadder(
        int speedLevels,
        IReadOnlyList<double> scaleWeights,
        LoadLadderOptions? options = null,
        IReadOnlyList<int>? rates = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(speedLevels, 1);
        ArgumentNullException.ThrowIfNull(scaleWeights);
        ArgumentOutOfRangeException.ThrowIfLessThan(scaleWeights.Count, 1);

        _options = options ?? new LoadLadderOptions();
        _speedLevels = speedLevels;
        // The list is copied. With no rates given, the ladder has the floor alone, so CanSlow is
        // never true.
        Rates = rates is { Count: > 0 } ? [.. rates] : [FloorFps];
        for (var i = 0; i < Rates.Count; i++)
        {
            // Rate indices only work if a higher index always means a lower rate, so equal
            // neighbours are rejected too.
            if (Rates[i] <= 0 || (i > 0 && Rates[i] >= Rates[i - 1]))
            {
                throw new ArgumentException("The rates must be positive and strictly decreasing.", nameof(rates));
            }
        }

        _weights = [.. scaleWeights];
        // The clock starts at zero, so the start grace is the first quiet span.
        _quietUntil = _options.StartGraceSeconds;
    }

    /// <summary>
    /// True while at least one axis has a level left to give up.
    /// </summary>
    public bool CanGiveWay => Current.Speed < _speedLevels - 1 || CanSlow || CanShrink;

    public bool CanShrink => Current.Scale < _weights.Length - 1;

    public bool CanSlow => Current.Rate < Rates.Count - 1;
    public bool CanEaseDecoder => CanSlow || CanShrink;

    public LoadVerdict Next(in LoadPeriod period)
    {
        // The clock only moves by period lengths, so every time span in the ladder is in summed
        // period seconds.
        _clock += period.Seconds;

        var due = period.FramesDue;
        var sent = period.FramesSent;
        // The share of the period spent working; a zero-length period counts as idle.
        var busy = period.Seconds > 0 ? period.BusySeconds / period.Seconds : 0;
        // With the defaults, 100 due, busy 0.85 and 85 sent is strained (0.85 ≥ 0.8 and 85 < 90).
        // The same period with 95 sent is not strained, but it is loaded.
        var strained = due > 0 && busy >= _options.BusyShare && sent < due * _options.LateShare;
        var loaded = due > 0 && sent >= due * _options.LoadedShare;

        // The calm count is updated before the quiet check, so it also grows through settle spans.
        _calm = loaded || busy >= _options.BusyShare || period.DecoderBehind > 0
            ? 0
            : _calm + period.Seconds;

        // The first spans are the stream filling its buffers, not the work.
        if (_clock < _quietUntil)
        {
            return default;
        }

        for (var i = 0; i < period.DecoderBehind; i++)
        {
            _behind.Enqueue(_clock);
        }

        // Drops reports older than the window. A count that cannot be acted on stays queued until
        // it ages out.
        while (_behind.Count > 0 && _clock - _behind.Peek() > _options.BehindWindowSeconds)
        {
            _behind.Dequeue();
        }

        // Decoder complaints are handled before strain and can move even while the host is idle.
        if (_behind.Count >= Math.Max(1, _options.BehindReports) && CanEaseDecoder)
        {
            var reason = $"the client said {_behind.Count} times in {_options.BehindWindowSeconds:F0} s that its decoder is behind";
            _behind.Clear();
            _cameFrom = null;
            // A shrink only when the rate is at its last index; otherwise the rate skips two
            // indices, capped at the last one. For example, with five rates and index 3, the
            // result is 4.
            var asked = !CanSlow
                ? Current with { Scale = Current.Scale + 1 }
                : Current with { Rate = Math.Min(Current.Rate + 2, Rates.Count - 1) };
            _decoderHeld = true;
            // A decoder move always bars the setting left and clears any pending cost measurement.
            return new LoadVerdict(Down(asked, reason, forDecoder: true), strained && CanGiveWay) { ForDecoder = true };
        }

        if (strained)
        {
            _clean = 0;
            if (!CanGiveWay)
            {
                return default;
            }

            // One period of it can be the settling that follows the last move.
            if (++_busy < Math.Max(1, _options.BusyPeriods))
            {
                return new LoadVerdict(null, HostBusy: true);
            }

            // Taken in this order: speed first, then rate, then scale.
            LoadStep asked;
            if (Current.Speed < _speedLevels - 1)
            {
                asked = Current with { Speed = Current.Speed + 1 };
            }
            else if (CanSlow)
            {
                // Down to the first rate the pictures sent per busy second can carry, with a margin.
                var required = _options.RateMargin * (period.BusySeconds > 0 ? sent / period.BusySeconds : sent);
                // For example, sent 600 in 10 busy seconds with margin 1.5 gives a required rate
                // of 90. From rates 144, 120, 90, 60, 30 at index 0, the loop skips 120 and stops
                // at 90. It never passes the last index.
                var rate = Current.Rate + 1;
                while (rate < Rates.Count - 1 && Rates[rate] > required)
                {
                    rate++;
                }

                asked = Current with { Rate = rate };
            }
            else
            {
                asked = Current with { Scale = Current.Scale + 1 };
            }

            // A shrink is left for later when the period asks for it.
            if (period.DeferHostShrink && asked.Scale > Current.Scale)
            {
                // _busy stays at or past the trigger, so the next strained period asks again.
                return new LoadVerdict(null, HostBusy: true);
            }

            // Only speed and scale moves are measured; Ratio works out rate moves from the rates
            // themselves.
            if (asked.Rate == Current.Rate)
            {
                // The cost before the move is kept so the next period can measure what it bought.
                _cameFrom = Current;
                _costBefore = sent > 0 ? period.BusySeconds / sent : 0;
            }
            else
            {
                _cameFrom = null;
            }

            _decoderHeld = false;
            var verdict = Down(asked, $"{sent} of {due} pictures went out with the stream at work {busy * 100:F0} % of the time");
            // One short of the trigger, so the next strained period moves again.
            _busy = Math.Max(0, _options.BusyPeriods - 1);
            return new LoadVerdict(verdict, true);
        }

        _busy = 0;
        // The measurement waits for a later period that sent enough; it is dropped by the next
        // move, decoder move or Limit.
        if (_cameFrom is { } before)
        {
            // The ratio is taken once enough pictures went out to measure the cost.
            if (due > 0 && sent >= due * MeasuredShare && _costBefore > 0)
            {
                var cost = period.BusySeconds / sent;
                if (cost > 0)
                {
                    // For example, a cost of 0.010 s per picture before the move and 0.008 s after
                    // gives 1.25. Ratios under 1 are raised to 1, and ratios over 4 are cut to 4.
                    _ratios[(before, Current)] = Math.Clamp(_costBefore / cost, 1, LargestRatio);
                }

                _cameFrom = null;
            }
        }

        // Decoder trouble counts against coasting up rather than against standing.
        if (period.DecoderBehind > 0)
        {
            _clean = 0;
            return default;
        }

        // The barrier and its doubling clear once the setting is back at least as heavy as the
        // barred one and has held FailSeconds since the last rise.
        if (_barrier is { } barred && Current.AtLeast(barred) && _clock - _movedUpAt >= _options.FailSeconds)
        {
            _barrier = null;
            _barrierSeconds = 0;
        }

        // Nothing is given up, so there is nothing to raise.
        if (Current == default)
        {
            return default;
        }

        // A long calm gives back one rate step.
        if (Current.Rate > 0 && _options.CalmRise > TimeSpan.Zero && _calm >= _options.CalmRise.TotalSeconds)
        {
            var step = Current with { Rate = Current.Rate - 1 };
            // A barred rate step falls through to the ordinary rise checks below.
            if (!Barred(step))
            {
                return Rise(step, $"{_calm:F0} s without high load or decoder complaints");
            }
        }

        // Gives back in the reverse order of giving up: scale first, then rate, then speed.
        LoadStep above;
        if (Current.Scale > 0)
        {
            above = Current with { Scale = Current.Scale - 1 };
        }
        else if (Current.Rate > 0)
        {
            // Only a period that sent nearly all it was due shows what the rate costs.
            if (due <= 0 || sent < due * _options.LoadedShare)
            {
                return default;
            }

            // The highest rate the measured load leaves headroom for.
            var ask = 0;
            // For example, busy 0.3 at 60 fps from rates 144, 120, 90, 60: 144 would give 0.72 and
            // 120 would give 0.6, both over 0.5, while 90 gives 0.45, so the ask is 90.
            while (ask < Current.Rate && busy * Rates[ask] / Rates[Current.Rate] > _options.HeadroomShare)
            {
                ask++;
            }

            // After the decoder asked for less, the rate comes back one step at a time.
            if (_decoderHeld)
            {
                // The bigger index is the lower rate, so this caps the climb at one step.
                ask = Math.Max(ask, Current.Rate - 1);
            }

            if (ask == Current.Rate)
            {
                _clean = 0;
                return default;
            }

            above = Current with { Rate = ask };
        }
        else
        {
            above = Current with { Speed = Current.Speed - 1 };
        }

        // A rate step was chosen by its headroom; the others are checked by what they would cost now.
        if (above.Rate == Current.Rate && busy * Ratio(above) > _options.HeadroomShare)
        {
            _clean = 0;
            return default;
        }

        // The clean count builds only across consecutive periods that pass every check above.
        _clean += period.Seconds;
        if (_clean < _options.CleanSeconds)
        {
            return default;
        }

        // The clean count is kept, so the rise happens on the first period after the barrier ends.
        if (Barred(above))
        {
            return default;
        }

        return Rise(above, $"{_clean:F0} s without trouble, and room for more");
    }

    /// <summary>
    /// Extends the quiet span without ever shortening one already set.
    /// </summary>
    public void Settle()
    {
        _quietUntil = Math.Max(_quietUntil, _clock + _options.SettleSeconds);
        _busy = 0;
    }

    /// <summary>
    /// Follows the levels the options have now.
    /// </summary>
    public LoadStep Limit(int speedLevels, IReadOnlyList<double> scaleWeights)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(speedLevels, 1);
        ArgumentNullException.ThrowIfNull(scaleWeights);
        ArgumentOutOfRangeException.ThrowIfLessThan(scaleWeights.Count, 1);

        // Only a real change clears the measurements; the same levels passed again keep them.
        if (speedLevels != _speedLevels || !scaleWeights.SequenceEqual(_weights))
        {
            _speedLevels = speedLevels;
            _weights = [.. scaleWeights];

            // The ratios were for weights that no longer are.
            _ratios.Clear();
            _cameFrom = null;
        }

        // The setting is clamped to the new number of levels; Rates never change after
        // construction.
        var limited = new LoadStep(
            Math.Min(Current.Speed, _speedLevels - 1),
            Math.Min(Current.Scale, _weights.Length - 1),
            Math.Min(Current.Rate, Rates.Count - 1));

        // A changed setting starts the calm count again.
        if (limited != Current)
        {
            _calm = 0;
        }

        Current = limited;
        return Current;
    }

    /// <summary>What a move to <paramref name="above"/> costs in CPU, relative to the current setting.</summary>
    private double Ratio(LoadStep above)
    {
        // Looked up under the key the measurement was stored with: the setting above, then the
        // current setting.
        if (_ratios.TryGetValue((above, Current), out var measured))
        {
            return measured;
        }

        // No scale change and no lower rate means a speed step; a lower rate index means a rate
        // step. For example, 90 over 60 gives 1.5.
        if (above.Scale >= Current.Scale)
        {
            // Without a measurement: the fixed speed ratio, or the ratio of the two rates.
            return above.Rate >= Current.Rate ? Math.Max(1, _options.SpeedRatio) : (double)Rates[above.Rate] / Rates[Current.Rate];
        }

        // A scale step costs the ratio of the two weights, for example 1.0 over 0.5 gives 2.
        return _weights[above.Scale] / _weights[Current.Scale];
    }

    /// <summary>
    /// Only steps at least as heavy as the barred setting are refused, and only until
    /// the barrier time runs out.
    /// </summary>
    private bool Barred(LoadStep step) => _barrier is { } barred && step.AtLeast(barred) && _clock < _barrierUntil;

    private LoadVerdict Rise(LoadStep step, string reason)
    {
        var verdict = Move(step, reason);

        // A step down soon after this one counts as its failure.
        _movedUpAt = _clock;
        return new LoadVerdict(verdict, false);
    }

    private LoadStep Down(LoadStep step, string reason, bool forDecoder = false)
    {
        // True when this move down comes within FailSeconds of the last rise.
        var failed = _clock - _movedUpAt <= _options.FailSeconds;
        if (failed || forDecoder)
        {
            // Doubles while the setting is still at or past the barred one, up to the longer of
            // the two limits. With the defaults, this gives 60, 120, 240, 480 and then 480.
            _barrierSeconds = _barrier is { } barred && Current.AtLeast(barred) && _barrierSeconds > 0
                ? Math.Min(_barrierSeconds * 2, Math.Max(_options.BarrierSeconds, _options.LongestBarrierSeconds))
                : _options.BarrierSeconds;
            _barrier = Current;
            _barrierUntil = _clock + _barrierSeconds;
            reason += FormattableString.Invariant($"; {(failed ? "the move back up failed, " : string.Empty)}{Current} is barred for {_barrierSeconds:0} s");
        }

        // Clears the rise stamp, so a later move down counts as failed only after a new rise.
        _movedUpAt = double.NegativeInfinity;
        return Move(step, reason);
    }

    private LoadStep Move(LoadStep step, string reason)
    {
        Current = step;
        LastReason = reason;
        _clean = 0;

        // No alarm is left over to add to the ones the new setting brings with it.
        _calm = 0;
        _busy = 0;

        // Every move opens a settle span, during which Next only counts calm time.
        _quietUntil = _clock + _options.SettleSeconds;
        return step;
    }
}
