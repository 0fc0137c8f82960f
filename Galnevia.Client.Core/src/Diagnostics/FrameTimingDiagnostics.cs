/*
 * Provides pure microsecond timing arithmetic for frame diagnostics: clock-pair midpoints, elapsed
 * spans and estimated frame age. It also provides a lock-free gate that lets a slow-frame detail
 * through at most once per five seconds.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace Galnevia.Client.Core.Diagnostics;

internal static class FrameTimingMath
{
    const long MaximumAgeMicros = 86_400_000_000; // one day

    const long MaximumClockPairGapMicros = 5_000; // five milliseconds

    /// <summary>
    /// Rejects a negative start, a reversed pair or a gap over 5,000 µs. For example, before 1,000
    /// and after 3,000 gives 2,000.
    /// </summary>
    public static long? ClockPairMidpoint(
        long beforeMicros,
        long afterMicros) =>
        beforeMicros is < 0
            || afterMicros < beforeMicros
            || afterMicros - beforeMicros > MaximumClockPairGapMicros
            ? null
            : beforeMicros + (afterMicros - beforeMicros) / 2;

    /// <summary>
    /// Returns null for a missing or negative start, or an end before it. For example, 1,500 µs
    /// gives 1.5.
    /// </summary>
    public static double? ElapsedMilliseconds(
        long? fromMicros,
        long toMicros) =>
        fromMicros is not { } from || from < 0 || toMicros < from
            ? null : (toMicros - from) / 1000.0;

    /// <summary>
    /// Projects the synchronized clock back to the observation time and subtracts the capture time,
    /// returning null on overflow or a result outside 0 to one day. For example, clock 10,000,000,
    /// offset 0, age 1,000,000 and capture 8,500,000 give 500 ms.
    /// </summary>
    public static double? EstimatedAgeMilliseconds(
        ulong captureMicros,
        long observedAtMicros,
        long monotonicNowMicros,
        long clockNowMicros,
        long offsetMicros)
    {
        if (captureMicros > long.MaxValue
            || observedAtMicros < 0
            || monotonicNowMicros < observedAtMicros)
            return null;
        try
        {
            long age = monotonicNowMicros - observedAtMicros;
            long unix = checked(
                clockNowMicros + offsetMicros - age - (long)captureMicros);
            return unix is < 0 || unix > MaximumAgeMicros
                ? null : unix / 1000.0;
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}

internal sealed class SlowFrameTimingGate
{
    long _lastMicros = -1;

    /// <summary>Admits at most one slow-frame detail every five seconds.</summary>
    public bool Take(
        long nowMicros,
        double? firstAgeMs,
        double? reassemblyMs,
        double? queueMs,
        double? decodedAgeMs,
        double? sinkMs)
    {
        // At least one stage must reach its threshold; a null stage never does.
        if (nowMicros is < 0
            || firstAgeMs is not >= 250
            && reassemblyMs is not >= 100
            && queueMs is not >= 100
            && decodedAgeMs is not >= 250
            && sinkMs is not >= 100)
        {
            return false;
        }
        long previous;
        // A stored value of -1 means nothing has been admitted yet. A time earlier than the last
        // admitted one is refused, and a lost compare-exchange retries.
        do
        {
            previous = Interlocked.Read(in _lastMicros);
            if (previous >= 0 && (
                    nowMicros < previous
                    || nowMicros - previous < 5_000_000))
            {
                return false;
            }
        }
        while (Interlocked.CompareExchange(
            ref _lastMicros,
            nowMicros,
            previous) != previous);
        return true;
    }
}
