/*
 * Thins a stream of frame timestamps to a target rate. The constructor fixes the target period and
 * an early-arrival slack from the two rates. Accept keeps one deadline: it passes the first frame,
 * and after that passes a frame only when it reaches the deadline minus the slack. The deadline is
 * re-anchored when the clock jumps back or the stream falls a whole period behind. The state
 * belongs to one stream, so each stream needs its own instance, fed in arrival order.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Decides, from the times at which frames arrive, which of them to pass on so that frames leave at a lower rate than they arrive, without ever passing one that was taken too recently.
/// </summary>
/// <remarks>
/// Each accepted frame moves the deadline on by one period of the target rate. A frame that arrives a little before its deadline, by at most half the source's own frame interval, still counts as the one that was due, so that an uneven source does not lose frames it should keep.
/// </remarks>
internal sealed class FrameRateLimiter
{
    /// <summary>
    /// How many 100 ns ticks a second has.
    /// </summary>
    public const long TicksPerSecond = 10_000_000;

    /// <summary>
    /// How many ticks one frame at the target rate takes.
    /// </summary>
    private readonly long _period;

    /// <summary>
    /// How much earlier than its deadline a frame may arrive and still be the one that was due: half the source's frame interval, but no more than half the period.
    /// </summary>
    private readonly long _slack;

    /// <summary>
    /// When the next frame is due.
    /// </summary>
    private long _due;

    /// <summary>
    /// Whether a frame has been accepted yet.
    /// </summary>
    private bool _started;

    /// <param name="framesPerSecond">The rate frames are to leave at, which is the mode's frame rate.</param>
    /// <param name="sourceFramesPerSecond">The rate the source delivers at, which decides how early a frame may arrive.</param>
    public FrameRateLimiter(double framesPerSecond, double sourceFramesPerSecond)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(framesPerSecond, 0);

        // A rate above one frame per tick has no period to speak of.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(framesPerSecond, TicksPerSecond);

        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sourceFramesPerSecond, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(sourceFramesPerSecond, TicksPerSecond);

        // Truncated rather than rounded.
        _period = Math.Max((long)(TicksPerSecond / framesPerSecond), 1);
        // Traced for a target of 30 from a source of 60: the period is 333333 ticks (truncated
        // from 333333.3), and the slack is min(83333, 166666) = 83333.
        _slack = Math.Min((long)(TicksPerSecond / sourceFramesPerSecond / 2), _period / 2);
    }

    /// <summary>
    /// Decides whether a frame is passed on.
    /// </summary>
    /// <param name="timestampTicks">When the frame arrived, by the same clock as the deadlines.</param>
    /// <returns>True when the frame is the one that was due, and false when it came too early.</returns>
    public bool Accept(long timestampTicks)
    {
        if (!_started)
        {
            _started = true;
            _due = timestampTicks + _period;
            return true;
        }

        // With that example, frames at 0, 166666, 333333 and 500000 go as follows: pass (due
        // 333333), reject (below 250000), pass (due 666666), reject. So every second frame leaves.
        if (timestampTicks < _due - _slack)
        {
            // A frame from well before the previous deadline means the clock went back, so the stream is anchored anew.
            if (timestampTicks < _due - _period - _slack)
            {
                _due = timestampTicks + _period;
                return true;
            }

            return false;
        }

        _due += _period;
        // Example: a frame at 1000000 when 333333 was due moves the deadline to 666666, which is
        // still not past the frame. The deadline therefore becomes 1333333, rather than letting a
        // burst of catch-up frames through.
        if (timestampTicks >= _due)
        {
            // Fallen behind by a whole period or more: the next deadline is counted from this frame.
            _due = timestampTicks + _period;
        }
        return true;
    }
}
