/*
 * Spaces resent datagrams at the session bitrate: Sent pushes a due timestamp forward by each
 * datagram's size plus ProtocolBytes, and DelayTicks reports how long remains until it.
 * FrameMilliseconds separately estimates one frame's wire time from a FramePlan.
 */
using Galnevia.Transport.Video;

namespace Galnevia.Host.Runtime;

/// <summary>Paces retransmitted packet periods so measured output equals nominal bitrate.</summary>
public sealed class RecoveryPacketPacer
{
    public const int ProtocolBytes = 73;
    public const int MaximumPacingMilliseconds = 3000;

    private readonly double _ticksPerByte;
    private double _due;

    /// <summary>Creates a pacer from the session bitrate and monotonic timestamp frequency.</summary>
    public RecoveryPacketPacer(int bitrateKbps, long frequency)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bitrateKbps, 100);
        ArgumentOutOfRangeException.ThrowIfLessThan(frequency, 1);
        // Timestamp ticks needed per byte, for example 8 × 10,000,000 / 1,000,000 = 80 ticks at
        // 1000 kbps.
        _ticksPerByte = 8d * frequency / (bitrateKbps * 1000d);
    }

    /// <summary>Returns the remaining raw-packet spacing at a monotonic timestamp.</summary>
    public long DelayTicks(long now) => Math.Max(0, (long)Math.Ceiling(_due - now));

    /// <summary>Computes the raw wire time in milliseconds for one recovery frame.</summary>
    public static double FrameMilliseconds(int encodedBytes, FramePlan plan, int bitrateKbps)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(encodedBytes);
        ArgumentOutOfRangeException.ThrowIfLessThan(bitrateKbps, 100);
        var bytes = encodedBytes
            + (plan.ChunkCount * 23L)
            + (plan.ParityCount * 1126L)
            + (plan.Total * (long)ProtocolBytes);
        // Kbps equals bits per millisecond, so 1,000 bytes at 800 kbps gives 8,000 / 800 = 10 ms.
        return bytes * 8d / bitrateKbps;
    }

    /// <summary>Accounts one raw datagram from its scheduled predecessor.</summary>
    public void Sent(int messageBytes, long now)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(messageBytes);
        // Starting from now when the schedule has fallen behind keeps idle time from letting a
        // later burst go out unpaced.
        _due = Math.Max(_due, now) + ((messageBytes + (long)ProtocolBytes) * _ticksPerByte);
    }
}
