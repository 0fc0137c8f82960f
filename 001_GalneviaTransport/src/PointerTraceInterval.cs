/*
 * Paces the pointer-motion trace lines that host and client write on a ping. Both sides see the
 * same ping stamps, so the choice of a ping is made from its stamp: a ping is due when it falls in
 * a later ten-second window of the client's clock than the last one logged. This side's own clock
 * also keeps lines at least half a window apart, so stamps that jump about cannot flood the log.
 */
namespace Galnevia.Transport;

/// <summary>
/// Decides which pings a pointer-motion trace line is written for, the same on host and client.
/// </summary>
public sealed class PointerTraceInterval
{
    /// <summary>The span of ping stamps one line stands for.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private ulong? _lastWindow;
    private long _lastDue;

    /// <param name="clock">This side's clock, which keeps lines apart.</param>
    public PointerTraceInterval(TimeProvider clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Whether a line is due for the ping sent at <paramref name="ping"/> microseconds of the
    /// client's clock. A due answer is taken: the same window is not due again.
    /// </summary>
    public bool Due(ulong ping)
    {
        var window = ping / (ulong)(Window.Ticks / TimeSpan.TicksPerMicrosecond);
        var now = _clock.GetTimestamp();
        lock (_gate)
        {
            if (_lastWindow == window)
                return false;
            if (_lastWindow is not null && _clock.GetElapsedTime(_lastDue, now) < Window / 2)
                return false;
            _lastWindow = window;
            _lastDue = now;
            return true;
        }
    }
}
