/*
 * Runs a dedicated background thread that reads a snapshot and sends it once per interval until it
 * is stopped. Start must be called once for any beat to happen. Dispose sets the stop signal and
 * waits a bounded time for the thread to end. The read and send delegates run only on that thread.
 */
using Galnevia.Host.Runtime.Supervisor;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Diagnostics;

// One beat per interval, nothing in between. The loop waits on the stop signal rather than polling, so a stop ends it without finishing the wait. A facts read that throws ends the beat and not the source.
internal sealed class PulseSource : IDisposable
{
    /// <summary>
    /// This is the default interval, used when the constructor gets no interval.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly Func<StreamerPulse> _read;
    private readonly Action<StreamerPulse> _send;
    private readonly ILogger _logger;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _stopWait;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _stop = new();

    public PulseSource(Func<StreamerPulse> read, Action<StreamerPulse> send, ILogger logger, TimeSpan? interval = null, TimeSpan? stopWait = null)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _interval = interval ?? Interval;
        // Without a value, Dispose waits up to two seconds for the thread to end.
        _stopWait = stopWait ?? TimeSpan.FromSeconds(2);
        // A background thread does not keep the process alive if Dispose is never called.
        _thread = new Thread(Run) { IsBackground = true, Name = "pulse" };
    }

    /// <summary>
    /// This is also true before Start, since a thread that has not started is not alive. Dispose
    /// before Start therefore releases the signal at once.
    /// </summary>
    internal bool Ended => !_thread.IsAlive;

    /// <summary>
    /// A Thread can be started only once, so a second call throws.
    /// </summary>
    public void Start() => _thread.Start();

    public void Dispose()
    {
        // Setting the signal wakes the loop's Wait early, so the loop ends without finishing the
        // current interval.
        _stop.Set();
        if (Ended || _thread.Join(_stopWait))
        {
            // A thread that would not have stopped keeps its handle rather than finding disposed under it.
            _stop.Dispose();
        }
    }

    private void Run()
    {
        // Wait returns false when the interval times out, and that triggers a beat. It returns
        // true once stopped, which ends the loop. The first beat comes one full interval after
        // Start.
        while (!_stop.Wait(_interval))
        {
            try
            {
                // A send that throws is handled the same way as a read that throws.
                _send(_read());
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Only the message is logged, without the stack trace. The next beat is tried
                // after the next interval as usual.
                _logger.LogWarning("The pulse could not be read: {Error}", error.Message);
            }
        }
    }
}
