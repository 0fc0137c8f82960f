/*
 * Holds the load ladder's default thresholds in one init-only options record, plus three small
 * immutable value records that carry a load step, one measured period and a verdict. The only
 * logic is on LoadStep. AtLeast checks all three fields separately, with lower numbers meaning
 * heavier work, so two steps such as (1, 2) and (2, 1) can each fail to be at least the other.
 */
namespace Galnevia.Host.Runtime;

/// <summary>
/// Tuning for the stress ladder. The ladder climbs only on evidence that
/// the frame cost is on this side of the wire. It holds there until that
/// evidence has stayed gone for a full window.
/// </summary>
public sealed record LoadLadderOptions
{
    /// <summary>Warm-up before any reading is trusted.</summary>
    public double StartGraceSeconds { get; init; } = 10;

    /// <summary>How long the capture must have been steady before a
    /// fresh reading may raise the level.</summary>
    public double SettleSeconds { get; init; } = 3;

    /// <summary>Fraction of an awake, demanded period during which
    /// the capture produced nothing to send.</summary>
    public double BusyShare { get; init; } = 0.8;

    /// <summary>Fraction of an awake period whose capture produced
    /// frames late.</summary>
    public double LateShare { get; init; } = 0.9;

    /// <summary>Fraction of an awake, demanded period during which
    /// the host-side pipeline was loaded.</summary>
    public double LoadedShare { get; init; } = 0.95;

    /// <summary>A recorded best may drop a rung on evidence that is
    /// this much worse than it.</summary>
    public double RateMargin { get; init; } = 1.5;

    /// <summary>
    /// This is a count of periods, not seconds, and defaults to two; like every setting here it can
    /// be changed only in an object initializer or a with-expression.
    /// </summary>
    public int BusyPeriods { get; init; } = 2;

    /// <summary>
    /// This is also a count, of reports rather than periods, and defaults to two.
    /// </summary>
    public int BehindReports { get; init; } = 2;

    /// <summary>How long the host-side charges stay in force after
    /// their moment.</summary>
    public double BehindWindowSeconds { get; init; } = 30;

    /// <summary>Silence required before the cost on the peer's side is
    /// given up on.</summary>
    public double CleanSeconds { get; init; } = 10;

    /// <summary>Speed and size steps are entered only this long after
    /// the last demand tick.</summary>
    public TimeSpan CalmRise { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How much of its own capability a rate measurement may
    /// show before the host is named as the bottleneck.</summary>
    public double HeadroomShare { get; init; } = 0.5;

    public double SpeedRatio { get; init; } = 1.35;

    public double FailSeconds { get; init; } = 30;

    public double BarrierSeconds { get; init; } = 60;

    /// <summary>Separate judgement ceiling for barrier and drain
    /// together.</summary>
    public double LongestBarrierSeconds { get; init; } = 480;
}

/// <summary>What the device showed, tick by tick: its own action.</summary>
public readonly record struct LoadStep(int Speed, int Scale, int Rate = 0)
{
    /// <summary>True when this action is at least as heavy as
    /// <paramref name="other"/> — building it costs what that does or
    /// more.</summary>
    public bool AtLeast(LoadStep other) =>
        Speed <= other.Speed && Scale <= other.Scale && Rate <= other.Rate;

    /// <summary>
    /// Frame rate is printed only when positive, since zero is the default for steps built without
    /// one: (2, 1) prints "speed level 2, size 1", while (2, 1, 30) adds ", frame rate 30".
    /// </summary>
    public override string ToString() =>
        Rate > 0
            ? $"speed level {Speed}, size {Scale}, frame rate {Rate}"
            : $"speed level {Speed}, size {Scale}";
}

/// <summary>
/// One measured period as positional values; record equality compares all of them together with
/// DeferHostShrink.
/// </summary>
public readonly record struct LoadPeriod(
    double Seconds,
    int FramesDue,
    int FramesSent,
    double BusySeconds,
    int DecoderBehind)
{
    /// <summary>
    /// This is not in the positional constructor, so it stays false unless set in an initializer or
    /// a with-expression.
    /// </summary>
    public bool DeferHostShrink { get; init; }
}

/// <summary>
/// Step is nullable, so a verdict can report HostBusy with no step at all.
/// </summary>
public readonly record struct LoadVerdict(
    LoadStep? Step,
    bool HostBusy)
{
    /// <summary>
    /// Like DeferHostShrink, this is init-only and false unless set explicitly, yet it still takes
    /// part in equality.
    /// </summary>
    public bool ForDecoder { get; init; }
}
