/*
 * A TimeProvider for tests whose time moves only through Advance. The timers it creates are kept
 * in a list and run synchronously on the thread that calls Advance. Advance steps the clock to
 * each due time in turn, earliest first, so a callback reads the time it was due at. GetUtcNow and
 * GetTimestamp read the same field.
 */
namespace Galnevia.Tests.Diagnostics;

/// <summary>A clock that moves only when told to, firing its timers in order as it passes their due times.</summary>
sealed class ManualClock(DateTimeOffset start) : TimeProvider
{
    readonly List<Timer> _timers = [];
    DateTimeOffset _now = start;

    public ManualClock() : this(new DateTimeOffset(2025, 3, 14, 12, 0, 0, TimeSpan.Zero)) { }

    public override DateTimeOffset GetUtcNow() => _now;
    /// <summary>
    /// Timestamps are UTC ticks, so elapsed times computed from them equal the advanced spans
    /// exactly.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => _now.UtcTicks;
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new Timer(this, callback, state);
        timer.Change(dueTime, period);
        _timers.Add(timer);
        return timer;
    }

    public void Advance(TimeSpan by)
    {
        var target = _now + by;
        // A null Due never compares as less than or equal, so disarmed timers are skipped. With a
        // period of 1 s, an Advance of 3 s fires at +1, +2 and +3.
        while (_timers.Where(t => t.Due <= target).MinBy(t => t.Due) is { } next)
        {
            _now = next.Due!.Value;
            // The timer is rescheduled before its callback runs, so a Change made inside the
            // callback has the last word.
            next.Due = next.Period > TimeSpan.Zero ? _now + next.Period : null;
            next.Callback(next.State);
        }
        _now = target;
    }

    sealed class Timer(ManualClock clock, TimerCallback callback, object? state) : ITimer
    {
        public DateTimeOffset? Due;
        public TimeSpan Period;
        public TimerCallback Callback => callback;
        public object? State => state;

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            Due = dueTime == Timeout.InfiniteTimeSpan ? null : clock._now + dueTime;
            Period = period == Timeout.InfiniteTimeSpan ? TimeSpan.Zero : period;
            return true;
        }

        public void Dispose() => clock._timers.Remove(this);
        public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
    }
}
