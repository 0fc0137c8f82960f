/*
 * Turns counts of encoded pictures into a per-second rate over a sliding window, and into a Moving
 * flag that flips only after the rate has stayed past its bar for a hold time. The caller adds
 * pictures with Count as the encoder makes them and calls Tick as time passes. Each Tick moves the
 * pending count into the window, drops samples older than the window, recomputes the rate and runs
 * the hysteresis. Rate can change between ticks, and the bar moves with it. Reset clears the
 * window and the flag.
 */
namespace Galnevia.Transport.Video;

/// <summary>
/// Estimates how many pictures a second a stream actually encodes, summed over a sliding window,
/// and says, with hysteresis and a hold time, whether that rate is above the bar for motion.
/// </summary>
public sealed class MotionGauge {
    private readonly MotionGaugeOptions _options;
    /// <summary>
    /// Pictures counted since the last Tick, which turns them into one sample and sets this back to
    /// zero.
    /// </summary>
    private long _count;
    /// <summary>
    /// Running total of the counts in _samples, kept in step with every enqueue and dequeue so the
    /// rate never needs a walk of the queue.
    /// </summary>
    private long _sum;
    private long? _lastTick;
    /// <summary>
    /// Tick at which the rate first crossed toward the other state; null while it has not, so a
    /// crossing that lapses for even one tick starts its hold over.
    /// </summary>
    private long? _since;
    private int _rate;

    /// <summary>The rate of the underlying stream, which is what the bar scales with.</summary>
    public int Rate {
        get => _rate;
        set {
            // Rates below one are rejected, so the bar computed in Bar is always a share of at
            // least one picture a second.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            _rate = value;
        }
    }

    /// <summary>The pictures counted at each tick, oldest first, for the sliding window.</summary>
    private readonly Queue<(long Tick, long Count)> _samples = new();

    public MotionGauge(int rate, MotionGaugeOptions? options = null) {
        Rate = rate;
        _options = options ?? new MotionGaugeOptions();
    }

    /// <summary>Whether the estimate is above the bar, with the hysteresis applied.</summary>
    public bool Moving { get; private set; }

    /// <summary>How many times Moving has changed, for working out whether a threshold flutters.</summary>
    public long Changes { get; private set; }

    /// <summary>The rate at which new content is arriving, in the stream's pictures a second.</summary>
    public double PerSecond { get; private set; }

    /// <summary>
    /// The bar the rate is held against, with its own share and cap while playback runs.
    /// </summary>
    public double Bar(bool playing)
        => playing
            ? Math.Min(_options.PlayShare * Rate, _options.PlayCap)
            : Math.Min(_options.Share * Rate, _options.Cap);

    /// <summary>Records pictures the encoder has just produced.</summary>
    public void Count(int pictures) {
        ArgumentOutOfRangeException.ThrowIfNegative(pictures);
        _count += pictures;
    }

    /// <summary>
    /// Brings the estimate up to date after a picture has been approved or the stream has stood still.
    /// Returns whether Moving changed, so the caller knows to tell the client.
    /// </summary>
    /// <param name="nowMs">The current time on the encoder's clock.</param>
    public bool Tick(long nowMs, bool playing = false) {
        // Bumping a late tick rather than skipping it keeps the rate continuous from then on.
        nowMs = Math.Max(_lastTick ?? nowMs, nowMs);
        // Remembering the bumped time keeps later ticks from going backwards, so window expiry and
        // hold times only ever move forward.
        _lastTick = nowMs;
        _samples.Enqueue((nowMs, _count));
        _sum += _count;
        _count = 0;
        // A sample exactly one window old is dropped, so with a one-second window a sample at 1000
        // no longer counts at a tick at 2000.
        while (_samples.TryPeek(out var oldest) &&
               oldest.Tick <= nowMs - _options.Window.TotalMilliseconds) {
            _sum -= _samples.Dequeue().Count;
        }
        // Example: 24 pictures in a two-second window give a PerSecond of 12.
        PerSecond = _sum / _options.Window.TotalSeconds;
        // Entering needs the rate at or above the bar, leaving needs it below half the bar. With a
        // bar of 30, a rate of 20 keeps a moving stream moving and keeps a still one still.
        var crossed = Moving ? PerSecond < Bar(playing) / 2 : PerSecond >= Bar(playing);
        if (!crossed) {
            _since = null;
            return false;
        }
        // Only the first tick of a crossing sets the start of the hold; later ticks measure from
        // it.
        var since = _since ??= nowMs;
        var needed = (Moving ? _options.LeaveAfter : _options.EnterAfter).TotalMilliseconds;
        // Example: with EnterAfter at 500 ms and a crossing first seen at 1000, Moving flips at
        // the first tick at or after 1500 that still shows the crossing.
        if (nowMs - since < needed) return false;
        Moving = !Moving;
        Changes++;
        // Cleared so the next change in the other direction needs its own full hold.
        _since = null;
        return true;
    }

    /// <summary>Forgets everything, for a rebuilt encoder that no longer holds the old frames.</summary>
    public void Reset() {
        // Changes and Rate are kept, so a reset does not hide earlier flutter.
        Moving = false;
        _samples.Clear();
        _count = _sum = 0;
        _lastTick = _since = null;
        PerSecond = 0;
    }
}
