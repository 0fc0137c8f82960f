/*
 * Watches the recent-log ring for entries at Information or above from a fixed set of diagnostics
 * categories, and turns one into a two-step plan: a collection shortly after, then a follow-up. A
 * small state machine (Idle, Initial, FollowUp) under one lock shares the timer, due time and
 * throttle between the log callback and the timer callback. OnFailure only arms the plan and Tick
 * only runs and advances it. The collect action runs outside the lock, with a _collecting flag
 * that stops a second tick from overlapping it. Dispose is the only place that unsubscribes from
 * the ring and stops the timer.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Galnevia.Diagnostics;

/// <summary>Plans a log collection when the diagnostics machinery itself logs a failure.</summary>
/// <remarks>
/// A qualifying failure schedules one collection after <see cref="InitialDelay"/> and a follow-up after
/// <see cref="FollowUpDelay"/>; further failures within <see cref="BurstSpacing"/> don't start another.
/// </remarks>
public sealed class FailureLogJournal : IDisposable
{
    private const int Idle = 0;
    private const int Initial = 1;
    private const int FollowUp = 2;

    private readonly RecentLogBuffer _recent;
    private readonly Func<bool> _enabled;
    private readonly TimeProvider _clock;
    private readonly Action<string> _collect;
    private readonly object _gate = new();
    /// <summary>
    /// Earliest instant another plan may start; MinValue lets the very first qualifying failure
    /// through.
    /// </summary>
    private DateTimeOffset _nextAllowed = DateTimeOffset.MinValue;
    private ITimer? _timer;
    /// <summary>
    /// Absolute due time of the pending step; Tick compares against it, so a timer that fires early
    /// just re-arms for the rest.
    /// </summary>
    private DateTimeOffset _due;
    private int _stage;
    private bool _collecting;
    private bool _disposed;

    /// <param name="recent">The ring subscribed to for qualifying failure logs.</param>
    /// <param name="collect">What one planned collection does, given a reason naming the stage ("failure" or "failure-followup").</param>
    /// <param name="enabled">False when there is no telemetry home to write into, so a step resolves to nothing.</param>
    public FailureLogJournal(RecentLogBuffer recent, Action<string> collect, Func<bool> enabled, TimeProvider? clock = null)
    {
        _recent = recent ?? throw new ArgumentNullException(nameof(recent));
        _collect = collect ?? throw new ArgumentNullException(nameof(collect));
        _enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
        _clock = clock ?? TimeProvider.System;
        // Created disarmed, with infinite due time and period; OnFailure and Tick re-arm it as
        // one-shot each time.
        _timer = _clock.CreateTimer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _recent.FailureLogged += OnFailure;
    }

    /// <summary>How long after a failure the first collection runs, so a burst of failures has settled by then.</summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(2);

    /// <summary>How long after the first collection the follow-up collection runs.</summary>
    public static readonly TimeSpan FollowUpDelay = TimeSpan.FromSeconds(30);

    /// <summary>Repeated failures inside this spacing don't plan another collection.</summary>
    public static readonly TimeSpan BurstSpacing = TimeSpan.FromMinutes(5);

    private void OnFailure(LogLevel level, string category)
    {
        // Only Information and above from the diagnostics machinery's own categories count.
        if (level < LogLevel.Information || category is not ("Diagnostics" or "ReportSender" or "HostDiagnostics" or "LogJournal" or "HttpReportTransport"))
        {
            return;
        }

        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            // A plan in progress, disabled telemetry or a failure inside the burst window drops
            // the event; e.g. failures at 0:00 and 3:00 plan once, and one at 6:00 plans again if
            // the earlier plan is back to Idle.
            if (_disposed || _stage != Idle || !_enabled() || now < _nextAllowed)
            {
                return;
            }

            // The burst window runs from the failure that planned, not from when collecting
            // finishes.
            _nextAllowed = now + BurstSpacing;
            _due = now + InitialDelay;
            _stage = Initial;
            _timer!.Change(InitialDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void Tick()
    {
        string reason;
        lock (_gate)
        {
            // _collecting stops a second tick from starting while the collect action still runs
            // outside the lock.
            if (_disposed || _stage == Idle || _collecting)
            {
                return;
            }

            var now = _clock.GetUtcNow();
            // The tick callback can already be queued when settings are cleared
            // ("diagnostics off" has to mean off).
            if (!_enabled())
            {
                _stage = Idle;
                return;
            }

            // Fired before _due: re-arm for the remaining time instead of collecting.
            if (now < _due)
            {
                _timer!.Change(_due - now, Timeout.InfiniteTimeSpan);
                return;
            }

            _collecting = true;
            reason = _stage == Initial ? "failure" : "failure-followup";
        }

        // Outside the lock, so a slow collection never blocks OnFailure on the logging path.
        try
        {
            _collect(reason);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Best effort: a failed collection still counts against the throttle.
        }
        finally
        {
            lock (_gate)
            {
                _collecting = false;
                if (_disposed || _stage != Initial)
                {
                    // Disposed, or the follow-up has run: back to idle.
                    _stage = Idle;
                }
                else
                {
                    // The follow-up is timed from when the first collection finished, e.g. one
                    // that ends 4 seconds after starting puts the follow-up about 36 seconds after
                    // the failure.
                    _stage = FollowUp;
                    _due = _clock.GetUtcNow() + FollowUpDelay;
                    _timer!.Change(FollowUpDelay, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }

    /// <summary>Unsubscribes and disposes the timer. Safe to call repeatedly.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _stage = Idle;
            // Done under the lock, so no OnFailure can arm the timer after it is disposed; a Tick
            // already running sees _disposed when it finishes and goes Idle.
            _recent.FailureLogged -= OnFailure;
            _timer!.Dispose();
        }
    }
}
