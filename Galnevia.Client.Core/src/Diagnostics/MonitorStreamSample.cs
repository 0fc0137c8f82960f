/*
 * Defines LiveStreamReading, a per-monitor record of counts and stage timings, along with the
 * accumulators behind its wait and call figures. Durations keeps the count, sum and peak of the
 * durations added since its last reset, and turns them into a StageDuration. WindowTiming marks a
 * call's start with Begin. End then folds each finished call's wait time, call time and failure
 * flag into two Durations and an error counter. Take returns those figures plus the elapsed time
 * of any open call, then empties the window. All three WindowTiming methods hold the same Lock, so
 * a Take never sees an End half applied.
 */
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Diagnostics;

/// <summary>An aggregate stream reading for one monitor.</summary>
public sealed record LiveStreamReading(byte MonitorId, long Epoch, double IntervalMs, StreamCondition Condition)
{
    /// <summary>
    /// Microseconds on the host clock at which the rate span began.
    /// </summary>
    public long StartedAtMicros { get; init; }

    /// <summary>
    /// Microseconds on the host clock at which the rate span ended.
    /// </summary>
    public long SampledAtMicros { get; init; }

    /// <summary>Frames taken from the reader in the span.</summary>
    public int Frames { get; init; }

    /// <summary>Frames whose bytes differ from the frame before them.</summary>
    public int Changes { get; init; }

    /// <summary>Frames the block passed over without reading, before or within the span.</summary>
    public long SkippedAtSource { get; init; }

    /// <summary>Frames a wire record did not finish carrying, before or within the span.</summary>
    public int Incomplete { get; init; }

    /// <summary>
    /// Chunks the reassembly gave up waiting for, before or within the span.
    /// </summary>
    public long Missing { get; init; }

    /// <summary>
    /// Frames that arrived with a chunk lost and came out intact.
    /// </summary>
    public int Repaired { get; init; }

    /// <summary>Active target rate.</summary>
    public int TargetRate { get; init; }

    /// <summary>Why the rate is what it is.</summary>
    public RateReason Reason { get; init; }

    /// <summary>The reason the host last had to leave its schedule, if it has.</summary>
    public StreamStallCause? HostNotice { get; init; }

    /// <summary>The round trip at the time of sampling.</summary>
    public double? RoundTripMs { get; init; }

    /// <summary>Bursts in the span.</summary>
    public int Bursts { get; init; }

    /// <summary>The idle gap between bursts.</summary>
    public double? BurstGapMs { get; init; }

    /// <summary>The period between bursts.</summary>
    public double? BurstPeriodMs { get; init; }

    /// <summary>
    /// How long a frame's earliest chunk had waited when the rest were in it.
    /// </summary>
    public StageDuration? FirstChunkAge { get; init; }

    /// <summary>
    /// How long a frame's assembly took.
    /// </summary>
    public StageDuration? Reassembly { get; init; }

    /// <summary>
    /// From last chunk arrival to the instant the frame reached the decoder.
    /// </summary>
    public StageDuration? DecodeQueue { get; init; }

    /// <summary>The decoder's own measurement.</summary>
    public StageDuration? Decode { get; init; }

    /// <summary>Frames the decoder refused, in the window.</summary>
    public int DecodeErrors { get; init; }

    /// <summary>
    /// From the frame reaching the decoder to the decoder having it.
    /// </summary>
    public StageDuration? Handoff { get; init; }

    /// <summary>
    /// How long the monitor thread waited at the window before the handoff.
    /// </summary>
    public StageDuration? WindowWait { get; init; }

    /// <summary>
    /// How long the platform call at that boundary took.
    /// </summary>
    public StageDuration? WindowCall { get; init; }

    /// <summary>Frames the platform refused in the window.</summary>
    public int OutputErrors { get; init; }

    /// <summary>
    /// Milliseconds spent in one continuous decoder call;
    /// null when no decoder call is running.
    /// </summary>
    public double? DecodingForMs { get; init; }

    /// <summary>
    /// Milliseconds spent in one continuous platform-output call;
    /// null when no call is running.
    /// </summary>
    public double? HandingOffForMs { get; init; }

    /// <summary>Milliseconds spent in one continuous window call; null when none is running.</summary>
    public double? InWindowForMs { get; init; }

    /// <summary>Mean host clock time from acceptance to writing one changed frame.</summary>
    public double? MeanPublishToPresentMs { get; init; }

    /// <summary>Changed frames written in the span.</summary>
    public long? Presented { get; init; }

    /// <summary>
    /// Whether the display statistics above are the last ones taken rather than the current frame's.
    /// </summary>
    public bool DisplayStatisticsStale { get; init; }
}

/// <summary>
/// Stage duration statistics.
/// </summary>
internal struct Durations
{
    /// <summary>
    /// Sample divides by this count only when it is nonzero, so an empty window yields null rather
    /// than a division by zero.
    /// </summary>
    private int _count;
    private double _sum;
    /// <summary>
    /// Starts at zero, which is safe because Add rejects negative values, so any accepted value at
    /// least matches it.
    /// </summary>
    private double _peak;

    /// <summary>
    /// Adds a duration in milliseconds to the window; values outside zero to one day are ignored.
    /// </summary>
    public void Add(double? ms)
    {
        // Skips null and anything below zero or above 86,400,000 ms, which is one day. Such values
        // change neither the count nor the mean.
        if (ms is not { } value || value is < 0 or > 86_400_000d)
            return;

        // For example, adding 4, 10 and 7 leaves a count of 3 and a sum of 21, so Sample reports a
        // mean of 7 and a peak of 10.
        ++_count;
        _sum += value;
        _peak = Math.Max(_peak, value);
    }

    /// <summary>
    /// Summarizes the window, or null if it saw nothing.
    /// </summary>
    public readonly StageDuration? Sample =>
        _count is 0 ? null : new StageDuration(_count, _sum / _count, _peak);
}

/// <summary>
/// Times the calls made at the window boundary.
/// </summary>
internal sealed class WindowTiming : IWindowTiming
{
    /// <summary>
    /// Records the start of a window call so that a later Take can report how long it has been
    /// running.
    /// </summary>
    public void Begin(long nowMicros)
    {
        using var _ = _gate.EnterScope();
        _started = nowMicros;
    }

    public void End(double waitMs, double callMs, bool failed)
    {
        using var _ = _gate.EnterScope();
        // Clears the open start first, so a Take after End reports no call in progress.
        _started = null;
        _wait.Add(waitMs);
        _call.Add(callMs);
        // A failed call still contributes its wait and call times. It is also counted once in the
        // errors total.
        if (failed)
            ++_errors;
    }

    /// <summary>
    /// Reads and resets the window in one locked step, so a sample taken here never leaks into the
    /// next window.
    /// </summary>
    internal (StageDuration? Wait, StageDuration? Call, double? InWindowMs, int Rejections) Take(long now)
    {
        lock (_gate)
        {
            // The elapsed time comes from FrameTimingMath.ElapsedMilliseconds, given the open
            // start and the caller's current time.
            var sample = (_wait.Sample, _call.Sample, FrameTimingMath.ElapsedMilliseconds(_started,
                now), _errors);
            // Resetting to default zeroes the count, sum and peak. Each later window therefore
            // begins empty, and its Sample stays null until the next Add.
            _wait = _call = default;
            // The open start is left as it is, so a call that spans a Take still counts from its
            // original start in the next sample.
            _errors = 0;
            return sample;
        }
    }

    private Durations _wait, _call;
    private long? _started;
    private int _errors;
    /// <summary>
    /// The one lock shared by Begin, End and Take.
    /// </summary>
    private readonly Lock _gate = new();
}
