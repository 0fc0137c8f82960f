/*
 * Four independent limiters, each with its own lock, reading timestamps from the given
 * TimeProvider. WindowRateLimiter and OccupantCloseGate keep a ring of the last N accepted
 * timestamps and admit a new event only once the oldest has aged past the window. IntervalLimiter
 * spaces consecutive accepted events, and TokenBucket refills continuously up to a cap. A refused
 * attempt never records a timestamp, so rejections do not push back the next allowed event.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// A limit on how many events occur within any one window.  The earliest retained occurrence is forgotten as each new
/// one is recorded, so the window measures against the event that actually started it rather than against the last
/// reset, and the client can never restart its own budget.
/// </summary>
internal sealed class WindowRateLimiter
{
    /// <summary>
    /// Ring of accepted timestamps; once full, _next points at the oldest.
    /// </summary>
    private readonly long[] _stamps;
    private readonly TimeSpan _window;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private int _next;
    private int _count;

    public WindowRateLimiter(int maxEvents, TimeSpan window, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEvents, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);

        _stamps = new long[maxEvents];
        _window = window;
        _time = time;
    }

    public bool TryAcquire()
    {
        var now = _time.GetTimestamp();

        lock (_gate)
        {
            if (_count == _stamps.Length)
            {
                // For example, with three events per 10 s accepted at 0, 2 and 4 s, a call at 9 s
                // is refused because the oldest is 9 s old; one at 10 s is accepted, overwrites
                // it, and the oldest becomes 2 s.
                if (_time.GetElapsedTime(_stamps[_next], now) < _window)
                    return false;
            }
            else
            {
                // While the ring is filling, every call is accepted.
                _count++;
            }

            _stamps[_next] = now;
            _next = (_next + 1) % _stamps.Length;
            return true;
        }
    }
}

/// <summary>
/// A minimum interval between events.  The interval is measured between the starts of consecutive events, so a
/// response that takes longer than the interval is not charged a second wait on top of it.
/// </summary>
internal sealed class IntervalLimiter
{
    private readonly TimeSpan _interval;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private long _last;
    /// <summary>
    /// Distinguishes no event yet, so the first call passes whatever _last holds.
    /// </summary>
    private bool _any;

    public IntervalLimiter(TimeSpan interval, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(interval, TimeSpan.Zero);

        _interval = interval;
        _time = time;
    }

    public bool TryAcquire()
    {
        var now = _time.GetTimestamp();

        lock (_gate)
        {
            // A zero interval admits every call.
            if (_any && _time.GetElapsedTime(_last, now) < _interval)
                return false;

            _last = now;
            _any = true;
            return true;
        }
    }
}

/// <summary>
/// A sustained rate with a burst allowance: tokens accumulate up to the capacity as time passes and each message
/// spends one, or more for the messages that demand more work of the host.
/// </summary>
internal sealed class TokenBucket
{
    private readonly double _capacity;
    private readonly double _perSecond;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private double _tokens;
    private long _stamp;

    public TokenBucket(double capacity, double perSecond, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(capacity, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(perSecond, 0);

        _capacity = capacity;
        _perSecond = perSecond;
        _time = time;
        // Starts full, so a burst of the whole capacity is allowed at once.
        _tokens = capacity;
        _stamp = time.GetTimestamp();
    }

    public bool TryTake(double amount = 1)
    {
        var now = _time.GetTimestamp();

        lock (_gate)
        {
            var elapsed = _time.GetElapsedTime(_stamp, now).TotalSeconds;
            _stamp = now;
            // For example, capacity 10 at 2 per second with 3 tokens left gains 3 in 1.5 s to
            // reach 6, and a take of 4 leaves 2; a refused take has its refill credited, so no
            // time is lost.
            _tokens = Math.Min(_capacity, _tokens + Math.Max(0.0, elapsed) * _perSecond);

            // An amount above capacity can never succeed.
            if (_tokens < amount)
                return false;

            _tokens -= amount;
            return true;
        }
    }
}

/// <summary>
/// Rate control for occupant close requests: one close in flight at a time, a minimum interval between the starts of
/// consecutive closes, and a maximum number of closes within any one window across a session.
/// </summary>
internal sealed class OccupantCloseGate
{
    private readonly TimeSpan _interval;
    private readonly TimeSpan _window;
    private readonly TimeProvider _time;
    private readonly long[] _stamps;
    private readonly object _gate = new();
    private int _next;
    private int _count;
    private long _last;
    private bool _inFlight;

    public OccupantCloseGate(TimeSpan interval, int maxPerWindow, TimeSpan window, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(interval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPerWindow, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);

        _interval = interval;
        _stamps = new long[maxPerWindow];
        _window = window;
        _time = time;
    }

    public OccupantCloseVerdict TryBegin()
    {
        var now = _time.GetTimestamp();

        lock (_gate)
        {
            // Checked in order busy, too soon, too many, and only Allowed records anything; every
            // Allowed must be followed by End, or later calls stay Busy.
            if (_inFlight)
                return OccupantCloseVerdict.Busy;

            // A non-zero count means a close has started before, so _last holds a real timestamp.
            if (_count > 0 && _time.GetElapsedTime(_last, now) < _interval)
                return OccupantCloseVerdict.TooSoon;

            if (_count == _stamps.Length)
            {
                if (_time.GetElapsedTime(_stamps[_next], now) < _window)
                    return OccupantCloseVerdict.TooMany;
            }
            else
            {
                _count++;
            }

            _stamps[_next] = now;
            _next = (_next + 1) % _stamps.Length;
            _last = now;
            _inFlight = true;
            return OccupantCloseVerdict.Allowed;
        }
    }

    public void End()
    {
        lock (_gate)
            _inFlight = false;
    }
}
