/*
 * Reads the Stopwatch timestamp, which only moves forward, and converts it to microseconds.
 */
namespace Galnevia.Audio;

using System.Diagnostics;

/// <summary>
/// Monotonic microseconds for the capture → encode → send → decode → playback chain.
/// </summary>
public static class AudioClock
{
    /// <summary>Current monotonic time in microseconds.</summary>
    public static long NowMicros() => Micros(Stopwatch.GetTimestamp());

    /// <summary>A Stopwatch timestamp in microseconds.</summary>
    public static long Micros(long ticks)
    {
        long freq = Stopwatch.Frequency;
        // Whole seconds and the leftover ticks are scaled separately, so multiplying ticks by a
        // million cannot overflow a long.
        return ticks / freq * 1_000_000L + (ticks % freq) * 1_000_000L / freq;
    }
}
