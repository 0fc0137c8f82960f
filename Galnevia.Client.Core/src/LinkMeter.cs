/*
 * Collects link delay samples over one period and, on each Take, returns that period's minimum and
 * maximum plus a floor: the smallest period minimum over the last 60 periods that had samples. All
 * values are rounded to whole milliseconds and clamped to the ushort range, and one lock guards
 * every call.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

internal sealed class LinkMeter
{
    internal const int FloorPeriods = 60; // 1 Hz measurement × 60 = 1 minute of samples for the synthetic floor
    private readonly object _gate = new();
    /// <summary>
    /// This ring buffer is written at _periods % 60.
    /// </summary>
    private readonly double[] _minima = new double[FloorPeriods];
    private double _periodMin = double.PositiveInfinity, _periodMax;
    private int _periods, _samples;
    public long Total { get; private set; }

    public void Delay(double milliseconds)
    {
        // Negative delays count as 0.
        var delay = Math.Max(0, milliseconds);
        lock (_gate) { _periodMin = Math.Min(_periodMin, delay); _periodMax = Math.Max(_periodMax, delay); _samples++; Total++; }
    }

    // `min` is a synthetic floor, not an observed packet. Measure one period early and never allow rolling
    // windows of over a minute; otherwise a RemoteApp's 1 Hz command p99 can never prove a 40-60 ms loop.
    public (ushort Floor, ushort Min, ushort Max) Take()
    {
        lock (_gate)
        {
            if (_samples == 0)
                return (Clamp(Floor()), 0, 0);
            _minima[_periods % FloorPeriods] = _periodMin;
            _periods++;
            var result = (Clamp(Floor()), Clamp(_periodMin), Clamp(_periodMax));
            _periodMin = double.PositiveInfinity;
            _periodMax = 0;
            _samples = 0;
            return result;
        }
    }

    private double Floor()
    {
        // Until 60 periods have been filled, only the slots written so far are read.
        var count = Math.Min(_periods, FloorPeriods);
        var floor = double.PositiveInfinity;
        for (var i = 0; i < count; i++) floor = Math.Min(floor, _minima[i]);
        return double.IsPositiveInfinity(floor) ? 0 : floor;
    }

    /// <summary>
    /// For example, 70000.4 becomes 65535 and 12.5 becomes 12, because Math.Round rounds halves to
    /// even.
    /// </summary>
    private static ushort Clamp(double milliseconds) => (ushort)Math.Clamp(Math.Round(milliseconds), 0, ushort.MaxValue);
}
