/*
 * Watches the lock state of the streamer's session from two sources that share one
 * LockChangeTracker under _gate. One is a background poll thread started by Start; the other is
 * OnSupervisorEvent, which reads the flag at once when a lock-related event for this session
 * arrives. Every reading passes through ReadAndReport, so the sink hears locked or unlocked only
 * on a change, whichever path saw it first. When an event announces a state the flag does not show
 * yet, _fastUntil opens a one-second window and _wake cuts the current wait short, so the loop
 * rereads quickly. Dispose sets _stop, which ends the loop at its next wait.
 */
using System.Diagnostics;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Supervisor;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Tells the leaf whether its user is at the lock screen, from the supervisor's session
/// notifications and from the lock flag of the streamer's own session, polled at
/// <see cref="DefaultPollInterval"/>.
///
/// A notification makes the flag be read at once; when the flag has not caught up with what
/// the notification announced, the poll runs faster for a while. Each reading is sent only when
/// it differs from the last one.
/// </summary>
internal sealed class LockStateWatcher : IDisposable
{
    /// <summary>The poll interval, except right after a notification announced a change.</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>The poll interval while an announced change has not shown in the flag yet.</summary>
    private static readonly TimeSpan FastPollInterval = TimeSpan.FromMilliseconds(20);

    /// <summary>How long the fast poll is kept after a notification that ran ahead of the flag.</summary>
    private static readonly TimeSpan FastPollTime = TimeSpan.FromSeconds(1);

    private readonly ISessionEventSink _events;
    private readonly Func<bool> _isLocked;
    private readonly int _ownSessionId;
    private readonly TimeSpan _pollInterval;
    private readonly ILogger _logger;

    /// <summary>
    /// _gate guards the tracker, _readFailed, _thread and _disposed, and keeps the sink calls made
    /// by the poll thread and by notifications from overlapping.
    /// </summary>
    private readonly object _gate = new();
    private readonly LockChangeTracker _tracker = new();

    private readonly ManualResetEvent _stop = new(initialState: false);
    private readonly AutoResetEvent _wake = new(initialState: false);
    private Thread? _thread;
    private bool _readFailed;
    private bool _disposed;
    /// <summary>
    /// Stopwatch timestamp until which the fast poll applies; its default of zero is already past,
    /// so no window is open at the start; it is accessed through Volatile because the poll thread
    /// reads it outside _gate.
    /// </summary>
    private long _fastUntil;

    /// <summary>The watcher, not yet started.</summary>
    /// <param name="events">The sink the lock events go to.</param>
    /// <param name="isLocked">
    /// The lock flag of the streamer's own session; thrown on a read that failed, and skipped
    /// until the next one.
    /// </param>
    /// <param name="ownSessionId">The streamer's own session, for the notifications' filter.</param>
    /// <param name="logger">Where poll failures go.</param>
    /// <param name="pollInterval">How often the flag is read; <see cref="DefaultPollInterval"/> by default.</param>
    public LockStateWatcher(
        ISessionEventSink events,
        Func<bool> isLocked,
        int ownSessionId,
        ILogger logger,
        TimeSpan? pollInterval = null)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _isLocked = isLocked ?? throw new ArgumentNullException(nameof(isLocked));
        _ownSessionId = ownSessionId;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A custom interval at or below 20 ms stays in force during the fast window too, since
        // PollLoop switches only when the fast interval is shorter.
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    /// <summary>Starts the poll thread; a no-op once started.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Checked under _gate, so two concurrent calls start only one thread.
            if (_thread is not null)
            {
                return;
            }

            // A background thread, so it never keeps the process alive on exit.
            _thread = new Thread(PollLoop)
            {
                IsBackground = true,
                Name = "Galnevia lock watcher",
            };
            _thread.Start();
        }
    }

    /// <summary>
    /// Called with every session event from the supervisor; keeps lock notifications.
    /// </summary>
    /// <param name="e">The received event.</param>
    /// <returns>
    /// True for an event that carries a lock state, also when it is for another session and is
    /// dropped; for the streamer's own session the lock flag is read at once.
    /// </returns>
    public bool OnSupervisorEvent(SupervisorSessionEvent e)
    {
        bool isLock;

        // Only these two kinds carry a lock state, each mapped to the state it announces; any
        // other kind returns false without touching the watcher.
        switch (e.Kind)
        {
            case SupervisorSessionEventKind.Lock:
                isLock = true;
                break;
            case SupervisorSessionEventKind.Unlock:
                isLock = false;
                break;
            default:
                return false;
        }

        // A negative session id passes this filter, so such an event is handled as one for the
        // streamer's own session.
        if (e.SessionId is >= 0 && e.SessionId != _ownSessionId)
        {
            return true;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return true;
            }

            // The flag is read first, so the tracker holds the latest state before it is compared
            // with the announced one.
            ReadAndReport("notification");

            // Example: a lock event arrives while the flag still reads unlocked; the window is set
            // to one second from now, and the poller is woken so it reads every 20 ms from then
            // on.
            if (_tracker.IsAheadOfFlag(isLock))
            {
                // Converts the window from seconds to Stopwatch ticks; at a frequency of
                // 10,000,000, one second adds 10,000,000 ticks.
                Volatile.Write(ref _fastUntil, Stopwatch.GetTimestamp() + (long)(FastPollTime.TotalSeconds * Stopwatch.Frequency));
                _wake.Set();
            }
        }

        return true;
    }

    /// <summary>Stops the poller; a no-op once stopped.</summary>
    public void Dispose()
    {
        Thread? thread;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock, so a second Dispose returns at once and later notifications stop
            // reading the flag.
            _disposed = true;
            thread = _thread;
            _thread = null;
        }

        _stop.Set();

        // Locked around the report (notification feed, pump thread) a join could waste its
        // whole timeout; a poller out of time is left to a process that is exiting.
        if (thread is null || thread.Join(TimeSpan.FromSeconds(2)))
        {
            _stop.Dispose();
            _wake.Dispose();
        }
    }

    private void PollLoop()
    {
        var waits = new WaitHandle[] { _stop, _wake };

        while (true)
        {
            // The loop reads before its first wait, so the silent first reading is taken as soon
            // as the thread starts.
            lock (_gate)
            {
                ReadAndReport("lock flag");
            }

            // Re-evaluated every round, so the fast window ends by itself once its timestamp
            // passes; a wake through _wake or a timeout simply leads to the next read.
            var wait = IsInFastWindow() && FastPollInterval < _pollInterval ? FastPollInterval : _pollInterval;

            // The stop handle comes first: after a dispose the wait returns at once with it.
            if (WaitHandle.WaitAny(waits, wait) == 0)
            {
                return;
            }
        }
    }

    private bool IsInFastWindow()
    {
        return Stopwatch.GetTimestamp() < Volatile.Read(ref _fastUntil);
    }

    private void ReadAndReport(string source)
    {
        bool locked;

        try
        {
            locked = _isLocked();
            _readFailed = false;
        }
        catch (Exception ex)
        {
            // Only the first of a run of failures is logged; a successful read clears the flag, so
            // the next failure is logged again.
            if (!_readFailed)
            {
                _readFailed = true;
                _logger.LogWarning(ex, "The lock flag could not be read");
            }

            // A failed read leaves the tracker as it was, so the next good reading is compared
            // with the last good one.
            return;
        }

        if (_tracker.OnReading(locked) is not { } reported)
        {
            return;
        }

        _logger.LogInformation(
            "Session {State} (seen through the {Source})",
            reported ? "locked" : "unlocked",
            source);

        if (reported)
        {
            _events.OnSessionLocked();
        }
        else
        {
            _events.OnSessionUnlocked();
        }
    }
}
