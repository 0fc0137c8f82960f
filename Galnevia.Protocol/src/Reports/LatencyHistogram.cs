/*
 * Sorts latency samples into fixed, roughly doubling millisecond buckets plus one overflow bucket
 * under a single lock. Snapshot turns the counts into a summary whose 95th percentile is the upper
 * edge of the bucket it falls in, so the figure is an upper bound rather than an exact percentile.
 */
namespace Galnevia.Protocol.Reports;

public readonly record struct LatencySummary(long Samples, double P95UpperBoundMs, double MaxMs);

/// Small fixed-bucket latency accumulator. It is intentionally lossy; callers retain exact samples
/// only in bounded short windows and feed those samples at this boundary for lifetime reports.
public sealed class LatencyHistogram
{
    private static readonly double[] Bounds = [1, 2, 4, 8, 16, 32, 64, 125, 250, 500, 1000, 2000, 4000, 8000];
    private const double MaximumObservationMs = 8.640e7;

    private readonly object _gate = new();
    private readonly long[] _buckets = new long[Bounds.Length + 1];
    private long _samples;
    private double _maximum;

    public void Observe(double milliseconds)
    {
        if (!double.IsFinite(milliseconds) || milliseconds < 0 || milliseconds > MaximumObservationMs) return;
        var bucket = 0;
        while (bucket < Bounds.Length && milliseconds > Bounds[bucket]) bucket++;
        lock (_gate)
        {
            if (_samples == long.MaxValue) return;
            _buckets[bucket]++; _samples++; _maximum = Math.Max(_maximum, milliseconds);
        }
    }

    public LatencySummary? Snapshot()
    {
        lock (_gate)
        {
            if (_samples == 0) return null;
            // With 100 samples the threshold is 95. Below 20 samples the division gives zero, so
            // every sample must be counted and the highest occupied bucket is reported.
            var threshold = _samples - _samples / 20;
            long cumulative = 0;
            for (var bucket = 0; bucket < _buckets.Length; bucket++)
            {
                cumulative += _buckets[bucket];
                if (cumulative < threshold) continue;
                // When the threshold is only reached in the overflow bucket, there is no bound to
                // report, so the observed maximum stands in as the upper bound.
                return new(_samples, bucket < Bounds.Length ? Bounds[bucket] : _maximum, _maximum);
            }
            throw new InvalidOperationException("The histogram counters are inconsistent.");
        }
    }
}
