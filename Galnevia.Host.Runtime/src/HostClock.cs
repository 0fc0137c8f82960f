/*
 * Reads the wall clock once, then advances only by Stopwatch elapsed time, so later wall-clock
 * changes never move it.
 */
using System.Diagnostics;

namespace Galnevia.Host.Runtime;

/// <summary>Monotonic clock compatible with the headless harness's synthetic timestamps.</summary>
public static class HostClock
{
    private static readonly long BaseMicros = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000;
    private static readonly long BaseTimestamp = Stopwatch.GetTimestamp();

    /// <summary>
    /// Elapsed ticks are 100 ns, so dividing by ten gives microseconds.
    /// </summary>
    public static long NowMicros => BaseMicros + Stopwatch.GetElapsedTime(BaseTimestamp).Ticks / 10;

    public static long NowMilliseconds => NowMicros / 1_000;
}
