/*
 * Paces the pointer-motion trace lines that the host and the client each write per session. Both
 * sides see the same ping stamps (the client's microsecond clock carried by PingMessage), so a line
 * is due when a ping opens a new period of that clock: the host's and the client's lines then name
 * the same ping and can be read side by side. The local clock keeps a ping clock that jumps (a new
 * session, a reset stamp) from writing more than one line per half period.
 */
namespace Galnevia.Protocol;

/// <summary>
/// Decides whether a pointer-motion trace line is due for a ping; not thread-safe, each side
/// calls it from the one loop that handles pings.
/// </summary>
public sealed class PointerTraceInterval
{
    /// <summary>The ping-clock period of one line, in microseconds (10 s).</summary>
    public const ulong PeriodMicros = 10_000_000;

    private readonly TimeProvider _clock;
    private ulong? _lastPeriod;
    private long _lastLine;

    public PointerTraceInterval(TimeProvider clock)
    {
        _clock = clock;
    }

    /// <summary>
    /// True for the first ping of each period of the ping clock, unless a line was written less
    /// than half a period ago by the local clock.
    /// </summary>
    public bool Due(ulong ping)
    {
        ulong period = ping / PeriodMicros;
        if (_lastPeriod == period)
            return false;
        long now = _clock.GetTimestamp();
        if (_lastPeriod is not null && _clock.GetElapsedTime(_lastLine, now).TotalMicroseconds < PeriodMicros / 2)
            return false;
        _lastPeriod = period;
        _lastLine = now;
        return true;
    }
}
