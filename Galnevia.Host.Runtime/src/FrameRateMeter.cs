/*
 * Turns a cumulative sent-frame counter into a whole frames-per-second value. The first sample
 * only sets a baseline. Each later sample at least a second past the baseline yields a rate and
 * becomes the new baseline.
 */
namespace Galnevia.Host.Runtime;

/// <summary>
///   Derives a rounded frame rate from cumulative stream-frame counters.
/// </summary>
internal sealed class FrameRateMeter
{
    private readonly Lock _gate = new();

    private long _at;
    private long _frames;
    private bool _counting;
    private int? _fps;

    /// <summary>
    ///   Gets the most recent whole-second rate, or none while no complete one-second
    ///   interval has been observed.
    /// </summary>
    public int? Look(long? framesSent, long timestamp, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);

        using var _ = _gate.EnterScope();
        // A missing counter resets the meter, so the next counter seen starts a fresh baseline
        // instead of spanning the gap.
        if (framesSent is not { } count) { _counting = false; _fps = null; return null; }

        if (!_counting)
        {
            // A stream's counter enters at its first frame. An idle stream must not be
            // mistaken for a measured zero.
            _counting = true; _at = timestamp; _frames = count; _fps = null;
            return null;
        }

        // A moment behind the clock elapses nothing.
        var span = time.GetElapsedTime(_at, timestamp);
        if (span >= TimeSpan.FromSeconds(1))
        {
            // A counter that went backwards gives zero rather than a negative rate. For example,
            // 150 more frames over 2.5 s rounds to 60.
            _fps = (int)Math.Round(Math.Max(0, count - _frames) / span.TotalSeconds);
            _at = timestamp;
            _frames = count;
        }
        return _fps;
    }
}
