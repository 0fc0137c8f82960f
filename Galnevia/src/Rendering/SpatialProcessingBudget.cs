/*
 * Counts consecutive GPU timings over 2 ms from newer samples, and latches Exceeded after four in
 * a row until Reset.
 */
namespace Galnevia.Client.Rendering;

/// <summary>
/// Turns repeated full-frame GPU budget misses into a fallback that holds until it is reset.
/// </summary>
internal sealed class SpatialProcessingBudget
{
    private long _sample;
    private int _overBudget;
    internal bool Exceeded { get; private set; }

    internal void ObserveCompleted(long completedSample, double gpuMilliseconds) =>
        Observe(completedSample, gpuMilliseconds);

    internal void Observe(long completedSample, double? gpuMilliseconds)
    {
        // Stale samples and missing, infinite or negative timings are ignored. The timings 2.5, 3,
        // 2.1, 2.4 latch; 2.5, 3, 1.0 restart the count.
        if (Exceeded || completedSample <= _sample ||
            gpuMilliseconds is not { } timing || !double.IsFinite(timing) || timing < 0)
            return;

        _sample = completedSample;
        _overBudget = timing > 2 ? _overBudget + 1 : 0;
        Exceeded = _overBudget >= 4;
    }

    internal void Reset()
    {
        _sample = 0;
        _overBudget = 0;
        Exceeded = false;
    }
}
