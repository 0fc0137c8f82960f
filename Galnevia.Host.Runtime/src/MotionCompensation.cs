/*
 * Tracks, for each connection, how far the picture rate going out falls below the encoder rate,
 * and turns that into a multiplier capped by the options. Enter starts the tracking from a picture
 * rate. Tick then raises the rate used after consecutive fast ticks, Period lowers it after
 * consecutive slow periods, and both go through Adjust, which ignores small changes. Rebase
 * follows a new encoder rate. Reset makes every call inert until the next Enter, because a zero
 * RateUsed is the "not entered" mark.
 */
namespace Galnevia.Host.Runtime;

public sealed record MotionCompensationOptions
{
    public double MostMultiplier { get; init; } = 3.0;
    public double LeastMultiplier { get; init; } = 1.15;
    public double LeastChange { get; init; } = 0.1;
    public double UpShare { get; init; } = 1.25;
    public int UpTicks { get; init; } = 2;
    public TimeSpan UpSpacing { get; init; } = TimeSpan.FromSeconds(1);
    public double DownShare { get; init; } = 1.5;
    public int DownPeriods { get; init; } = 3;
    public TimeSpan DownSpacing { get; init; } = TimeSpan.FromSeconds(5);
}

/// <summary>
/// Per-connection multiplier between the encoder rate and the picture rate measured going out.
/// </summary>
/// <remarks>
/// The multiplier is the encoder rate over the picture rate, capped at the most
/// multiplier; one below the least multiplier is taken as one. A change smaller
/// than the least change is ignored. A higher rate is taken after the set number
/// of ticks running above it, and a lower one after the set number of periods
/// below it, each waiting its own spacing after the last change.
/// </remarks>
internal sealed class MotionCompensation
{
    private readonly MotionCompensationOptions _options;
    /// <summary>
    /// Media time of the last multiplier change; Enter also sets it, so the first lowering waits
    /// DownSpacing from entry.
    /// </summary>
    private long _changedAt;
    /// <summary>
    /// False until the first real change, so the first rise waits for no spacing.
    /// </summary>
    private bool _adjusted;

    /// <summary>
    /// The two latest tick times, letting Tick measure over the span of two ticks.
    /// </summary>
    private long _lastTick;
    private long _beforeLastTick;
    private int? _lastPictures;
    private int _upTicks;
    private int _downPeriods;
    /// <summary>
    /// The highest rate seen in the current run of slow periods.
    /// </summary>
    private double _downMost;

    public MotionCompensation(MotionCompensationOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public double Multiplier { get; private set; } = 1;

    /// <summary>The picture rate the current multiplier was computed for.</summary>
    /// <remarks>0 while nothing has been measured for the call.</remarks>
    public double RateUsed { get; private set; }

    /// <summary>
    /// The multiplier for a picture rate against the encoder rate.
    /// </summary>
    public static double MultiplierFor(int encoderRate, double picturesPerSecond, MotionCompensationOptions options)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(encoderRate, 1);

        // For example, encoder 60 with 25 pictures gives 2.4. With 55 it gives 1.09, which is
        // under 1.15 and so becomes 1. With 10 it gives 6, which is capped at 3.
        var rate = Math.Clamp(picturesPerSecond, 1.0, encoderRate);

        var multiplier = Math.Min(encoderRate / rate, options.MostMultiplier);
        return multiplier < options.LeastMultiplier ? 1 : multiplier;
    }

    /// <summary>Starts over from a picture rate.</summary>
    /// <param name="nowMs">Media time, the same clock each period has.</param>
    /// <param name="encoderRate">The encoder's rate, the cap on the picture rate.</param>
    /// <param name="picturesPerSecond">The picture rate to start from.</param>
    /// <returns>The multiplier in place after the entering.</returns>
    public double Enter(long nowMs, int encoderRate, double picturesPerSecond)
    {
        Reset();
        RateUsed = Math.Clamp(picturesPerSecond, 1, encoderRate);
        Multiplier = MultiplierFor(encoderRate, RateUsed, _options);
        _changedAt = nowMs;
        _lastTick = nowMs;
        return Multiplier;
    }

    /// <summary>Takes in how many pictures went out since the last tick.</summary>
    /// <returns>The multiplier when this moment adjusts it, or null when it does not.</returns>
    public double? Tick(long nowMs, int encoderRate, int picturesThisTick)
    {
        if (RateUsed == 0)
        {
            return null;
        }

        // The rate over the last two ticks, by the time they covered.
        var coversSeconds = _lastPictures.HasValue
            ? ((double)_lastPictures + picturesThisTick) / Math.Max(0.1, (nowMs - _beforeLastTick) / 1000.0)
            : 0;

        _lastPictures = picturesThisTick;
        _beforeLastTick = _lastTick;
        _lastTick = nowMs;
        // With RateUsed 60 and the default share, a run only counts above 75 per second; any tick
        // at or below that restarts it.
        _upTicks = coversSeconds > _options.UpShare * RateUsed ? _upTicks + 1 : 0;

        if (_upTicks < _options.UpTicks ||
            (_adjusted && nowMs - _changedAt < _options.UpSpacing.TotalMilliseconds))
        {
            return null;
        }

        _upTicks = 0;

        return Adjust(nowMs, encoderRate, coversSeconds);
    }

    /// <summary>Called when a period closes with the picture rate that went out in it.</summary>
    /// <returns>The new multiplier, or null when it does not change.</returns>
    public double? Period(long nowMs, int encoderRate, double picturesPerSecond)
    {
        // Nothing has been entered yet.
        if (RateUsed == 0)
        {
            return null;
        }

        // With RateUsed 60 and the default share, periods under 40 per second count as slow.
        if (picturesPerSecond < RateUsed / _options.DownShare)
        {
            _downPeriods++;
            _downMost = Math.Max(_downMost, picturesPerSecond);
        }
        else
        {
            _downPeriods = 0;
            _downMost = 0;
        }

        // Slow periods keep counting while the spacing runs, and _downMost keeps its maximum over
        // the whole run.
        if (_downPeriods < _options.DownPeriods || nowMs - _changedAt < _options.DownSpacing.TotalMilliseconds)
        {
            return null;
        }

        // The highest rate among the slow periods.
        var needed = _downMost;

        _downPeriods = 0;
        _downMost = 0;

        return Adjust(nowMs, encoderRate, needed);
    }

    private double? Adjust(long nowMs, int encoderRate, double picturesPerSecond)
    {
        // RateUsed is updated even when the change below turns out too small to apply.
        RateUsed = Math.Clamp(picturesPerSecond, 1, encoderRate);
        var more = MultiplierFor(encoderRate, RateUsed, _options);
        // For example, going from 2.0 to 2.1 is a 5 % change, under 10 %, so it is ignored.
        if (Math.Abs(more - Multiplier) / Multiplier < _options.LeastChange)
        {
            return null;
        }

        Multiplier = more;
        _changedAt = nowMs;
        _adjusted = true;
        return more;
    }

    /// <summary>Recomputes the multiplier for the encoder rate now in force.</summary>
    /// <returns>The multiplier now in use.</returns>
    /// <remarks>
    /// The rate used is only ever lowered to the new encoder rate; with nothing
    /// measured yet, one is returned.
    /// </remarks>
    public double Rebase(int encoderRate)
    {
        if (RateUsed == 0)
        {
            return 1;
        }

        // Unlike Adjust, this applies the new multiplier however small the change and leaves the
        // change time untouched.
        RateUsed = Math.Min(RateUsed, encoderRate);
        return Multiplier = MultiplierFor(encoderRate, RateUsed, _options);
    }

    public void Reset()
    {
        Multiplier = 1;
        RateUsed = 0;
        _changedAt = 0;
        _lastTick = 0;
        _beforeLastTick = 0;
        _adjusted = false;
        _lastPictures = null;
        _upTicks = 0;
        _downPeriods = 0;
        _downMost = 0;
    }
}
