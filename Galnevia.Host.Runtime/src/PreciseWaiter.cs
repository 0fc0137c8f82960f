/*
 * Lets a stream's thread sleep until its next due moment with better than the system timer's
 * resolution, while any other thread can cut the sleep short. The wait sleeps on an event until
 * about a millisecond before the deadline and spins the rest. A wake that comes while the thread is
 * busy is kept, so the next wait returns at once; several wakes count as one.
 */
using System.Diagnostics;

namespace Galnevia.Host.Runtime;

/// <summary>A wait that ends at its deadline to within a fraction of a millisecond, or on a wake.</summary>
internal sealed class PreciseWaiter : IDisposable
{
    /// <summary>How much of the wait is spun rather than slept, for the timer's coarseness.</summary>
    private static readonly TimeSpan SpinPart = TimeSpan.FromMilliseconds(1.5);

    private readonly AutoResetEvent _signal = new(false);
    private volatile bool _disposed;

    /// <summary>Waits until <see cref="Wake"/> is called or <paramref name="timeout"/> has passed.</summary>
    public void Wait(TimeSpan timeout)
    {
        if (_disposed)
            return;
        var start = Stopwatch.GetTimestamp();
        var sleep = timeout - SpinPart;
        if (sleep > TimeSpan.Zero && _signal.WaitOne(sleep))
            return;
        var spinner = new SpinWait();
        while (Stopwatch.GetElapsedTime(start) < timeout)
        {
            if (_signal.WaitOne(0))
                return;
            spinner.SpinOnce(sleep1Threshold: -1);
        }
    }

    /// <summary>Ends the current or the next wait. A wake that races with <see cref="Dispose"/> is dropped.</summary>
    public void Wake()
    {
        if (_disposed)
            return;
        try { _signal.Set(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _disposed = true;
        _signal.Dispose();
    }
}
