/*
 * Runs a background thread that makes the probe on first use and polls it every interval while
 * started. It passes each sighting through its own PointerReportFilter and hands confirmed changes
 * to the callback on that thread. Start, Stop and Dispose only set flags and signal the wake
 * event. _generation lets the thread notice a restart that happened between polls. The probe is
 * made, used and disposed on the thread alone.
 */
namespace Galnevia.Host.Platform.Input;

/// <summary>
///     Polls a pointer probe from its own thread, because a probe attaches its
///     thread to the input desktop: it is touched from one thread and disposed
///     at the end of its run.
/// </summary>
public sealed class PointerWatcher : IDisposable
{
    /// <summary>The default poll period.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(8);

    private readonly Func<IPointerProbe> _makeProbe;
    private readonly Action<PointerSighting> _tell;
    private readonly TimeSpan _interval;
    private readonly Thread _thread;
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _started;
    private volatile bool _disposed;
    /// <summary>
    /// Each Start raises it, and the thread compares it with the value it last handled.
    /// </summary>
    private int _generation;
    private long _failures;

    public PointerWatcher(Func<IPointerProbe> makeProbe, Action<PointerSighting> tell,
        TimeSpan? interval = null)
    {
        _makeProbe = makeProbe ?? throw new ArgumentNullException(nameof(makeProbe));
        _tell = tell ?? throw new ArgumentNullException(nameof(tell));
        _interval = interval ?? DefaultInterval;
        // The check runs after the default is applied, so a null interval becomes 8 ms and passes,
        // while zero or a negative interval throws.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_interval, TimeSpan.Zero, nameof(interval));
        _thread = new Thread(Run) { IsBackground = true, Name = "pointer-watch" };
        _thread.Start();
    }

    public bool IsStarted => _started;

    /// <summary>How many polls and disposals have failed and gone unreported.</summary>
    public long Failures => Interlocked.Read(ref _failures);

    /// <summary>
    ///     Resumes polling and starts the confirmation over.
    /// </summary>
    public void Start()
    {
        // The generation is raised before the started flag is set, so the thread, once woken, sees
        // the new value and starts its filter over.
        Interlocked.Increment(ref _generation);
        _started = true;
        _wake.Set();
    }

    /// <summary>
    /// Only the flag is cleared; the thread notices after its current wait and then sleeps until
    /// woken.
    /// </summary>
    public void Stop() => _started = false;

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _started = false;
        _wake.Set();
        // The join waits at most 2 s, then the event is disposed; a thread still running then
        // leaves through the ObjectDisposedException catch.
        _thread.Join(TimeSpan.FromSeconds(2));
        _wake.Dispose();
    }

    private void Run()
    {
        IPointerProbe? probe = null;
        var filter = new PointerReportFilter();
        var handled = 0;
        try
        {
            while (!_disposed)
            {
                if (!_started)
                {
                    _wake.WaitOne();
                    continue;
                }
                var generation = Volatile.Read(ref _generation);
                if (generation != handled)
                {
                    // A verdict begun before the watcher was started again must not
                    // be what counts after it.
                    handled = generation;
                    filter.StartOver();
                }
                try
                {
                    // The probe is made on this thread, so it is this thread that gets attached; a
                    // factory that throws is counted and tried again on the next poll.
                    probe ??= _makeProbe();
                    // A report is told only if the watcher is still started and no Start came
                    // during this poll, so a verdict from before a restart is dropped.
                    if (probe.TryLook(out var sighting) && filter.Next(sighting, out var report)
                        && _started && generation == Volatile.Read(ref _generation))
                        _tell(report);
                }
                catch (Exception)
                {
                    // A failed poll is counted and the polling goes on.
                    Interlocked.Increment(ref _failures);
                }
                // Waits one interval, or less when Start or Dispose sets the event.
                _wake.WaitOne(_interval);
            }
        }
        catch (ObjectDisposedException)
        {
            // The wake event was disposed while the watcher was going away.
        }
        finally
        {
            try { probe?.Dispose(); }
            catch (Exception)
            {
                // finishing must not fail the thread
                Interlocked.Increment(ref _failures);
            }
        }
    }
}
