/*
 * Reports link quality over a period and derives the loss fraction and queueing delay from the raw
 * counts.
 */
using System;
using System.Buffers.Binary;

namespace Galnevia.Protocol.Session;

public sealed record LinkReportMessage(
    ushort PeriodMs,
    uint ChunksExpected,
    uint ChunksReceived,
    ushort FramesDamaged,
    ushort FramesRepaired,
    ushort RoundTripMs,
    ushort DelayFloorMs,
    ushort DelayMs,
    ushort DelayPeakMs
) : SessionMessage(SessionMessageType.LinkReport)
{
    /// <summary>
    /// Zero expected yields 0 instead of dividing by zero; 100 expected and 90 received gives 0.1,
    /// and more received than expected clamps to 0.
    /// </summary>
    public double Loss => ChunksExpected == 0 ? 0 : Math.Clamp(
        1 - (double)ChunksReceived / ChunksExpected, 0, 1);
    /// <summary>
    /// The ushort values are promoted to int, so 30 minus 45 gives -15, which clamps to 0; 45 minus
    /// 30 gives 15.
    /// </summary>
    public int QueueMs => Math.Max(0, DelayMs - DelayFloorMs);

    public override LinkReportMessage Copy() => this with { };
}
