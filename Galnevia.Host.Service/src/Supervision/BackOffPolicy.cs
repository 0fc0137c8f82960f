/*
 * Chooses the wait before each streamer respawn from a ladder of delays indexed by consecutive
 * failures, holding at the last step; a run of at least the stable length resets the count.
 */
namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// Spaces streamer respawns out. A run that lasts long enough counts as healthy and resets the delay.
/// </summary>
public sealed class BackOffPolicy
{
    public static readonly TimeSpan StableRun = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan[] DefaultDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)];

    private readonly TimeSpan[] _delays;
    private readonly TimeSpan _stableRun;
    private int _failures;

    public BackOffPolicy(
        IReadOnlyList<TimeSpan>? delays = null,
        TimeSpan? stableRun = null)
    {
        // Copies the caller's list so later changes to it cannot alter the ladder; an empty list
        // throws because indexing needs at least one step.
        _delays = delays is null ? DefaultDelays : [.. delays];
        if (_delays.Length == 0)
        {
            throw new ArgumentException("At least one delay is required.", nameof(delays));
        }

        _stableRun = stableRun ?? StableRun;
    }

    public int Failures => _failures;

    /// <summary>Judges the run that just ended and returns how long to wait before the next spawn.</summary>
    public TimeSpan Next(TimeSpan lastRun)
    {
        if (lastRun >= _stableRun)
        {
            _failures = 0;
        }

        // With the defaults, successive short runs wait 1, 2, 5, 10, 10 seconds: failures 0 to 3
        // index directly, then the index stays at the last entry.
        var delay = _delays[Math.Min(_failures, _delays.Length - 1)];
        // Stops counting at int.MaxValue so the counter never wraps negative and breaks the index.
        if (_failures < int.MaxValue)
        {
            _failures++;
        }

        return delay;
    }

    /// <summary>
    /// Notes a completed run and rearms the backoff when it was healthy. An abnormal exit is
    /// <see cref="Next"/>'s job; both may run for one process.
    /// </summary>
    public void Completed(TimeSpan lastRun)
    {
        if (lastRun >= _stableRun)
        {
            _failures = 0;
        }
    }

    public void Reset() => _failures = 0;
}
