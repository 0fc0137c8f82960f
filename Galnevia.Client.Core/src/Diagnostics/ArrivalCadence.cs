/*
 * Reads the rhythm of one stream's arriving frames for a live reading. Frame ids that never came
 * are missing (lost on the way); change numbers the host passed over between consecutive frames
 * were skipped at the source. Frames captured a period or more apart that arrive almost together
 * form a burst: the count of bursts, the idle gap before each and the period between their starts
 * say how the network or the host bunches delivery. Counts are per interval (NextInterval starts a
 * new one); the last frame seen carries over so gaps across a boundary are still counted.
 */
namespace Galnevia.Client.Core.Diagnostics;

/// <summary>Arrival rhythm of one stream, under its meter's lock.</summary>
internal sealed class ArrivalCadence
{
    /// <summary>A change-number jump longer than this is a restart of the numbering, not skipping.</summary>
    private const int LargestGap = ChangeTally.LargestGap;

    private uint? _lastFrame;
    private ushort? _lastChange;
    private ulong _lastCaptured;
    private long? _lastArrival;
    private bool _inBurst;
    private long? _lastBurstStart;

    private double _gapSum;
    private int _gapCount;
    private double _periodSum;
    private int _periodCount;

    /// <summary>Frames whose change number differs from the frame before them.</summary>
    public int Changes { get; private set; }

    /// <summary>Change numbers skipped between consecutive frames.</summary>
    public long SkippedAtSource { get; private set; }

    /// <summary>Frame ids between arrivals that never came.</summary>
    public long Missing { get; private set; }

    /// <summary>Bursts that began in the interval.</summary>
    public int Bursts { get; private set; }

    /// <summary>Mean idle gap before the interval's bursts, in milliseconds.</summary>
    public double? GapMs => _gapCount == 0 ? null : _gapSum / _gapCount;

    /// <summary>Mean time between the starts of consecutive bursts, in milliseconds.</summary>
    public double? PeriodMs => _periodCount == 0 ? null : _periodSum / _periodCount;

    /// <param name="frameId">The frame's id in the stream.</param>
    /// <param name="change">Its change number, when it carries one.</param>
    /// <param name="captured">Its capture time on the host clock, in microseconds.</param>
    /// <param name="first">When its first chunk arrived, in microseconds, when known.</param>
    /// <param name="rate">The target rate the frame was sent at.</param>
    public void Observe(uint frameId, ushort? change, ulong captured, long? first, int rate)
    {
        // A frame older than the last one seen (a late completion) counts as a change only.
        bool next = _lastFrame is not { } last || (int)(frameId - last) > 0;
        bool consecutive = _lastFrame is { } previous && frameId - previous == 1;
        if (_lastFrame is { } before && next)
        {
            long lost = (long)(frameId - before) - 1;
            if (lost is > 0 and <= LargestGap)
                Missing += lost;
        }

        if (change is { } number)
        {
            if (_lastChange != number)
                Changes++;
            // Skipping is read only across frames that both came, so a lost frame's change is not
            // also counted as skipped at the source.
            if (consecutive && _lastChange is { } lastChange)
            {
                int gap = (ushort)(number - lastChange);
                if (gap is > 1 and <= LargestGap)
                    SkippedAtSource += gap - 1;
            }
            _lastChange = number;
        }

        if (!next)
            return;

        if (first is { } arrival && _lastArrival is { } lastArrival && rate > 0)
        {
            double period = 1_000_000.0 / rate;
            long arrivalGap = arrival - lastArrival;
            double capturedGap = captured >= _lastCaptured ? captured - _lastCaptured : 0;
            // Captured at least half a period after the one before, yet in within a quarter.
            bool bunched = capturedGap >= period / 2 && arrivalGap < period / 4;
            if (bunched && !_inBurst)
            {
                Bursts++;
                // The burst began with the frame before this one; the idle gap is what preceded it.
                if (_precedingGap is { } gap)
                {
                    _gapSum += gap / 1000.0;
                    _gapCount++;
                }
                if (_lastBurstStart is { } start)
                {
                    _periodSum += (lastArrival - start) / 1000.0;
                    _periodCount++;
                }
                _lastBurstStart = lastArrival;
            }
            _inBurst = bunched;
            _precedingGap = arrivalGap;
        }
        else
        {
            _inBurst = false;
            _precedingGap = null;
        }

        _lastFrame = frameId;
        _lastCaptured = captured;
        if (first is not null)
            _lastArrival = first;
    }

    /// <summary>The arrival gap before the last frame seen, which opens a burst if the next one bunches.</summary>
    private long? _precedingGap;

    /// <summary>Starts a new interval: the counts restart, the last frame is kept.</summary>
    public void NextInterval()
    {
        Changes = 0;
        SkippedAtSource = 0;
        Missing = 0;
        Bursts = 0;
        _gapSum = _periodSum = 0;
        _gapCount = _periodCount = 0;
    }
}
