/*
 * Keeps the last lock flag that was read, so that only real changes come out. OnReading compares
 * each reading with Current, stores it, and returns it only when it differs from an earlier
 * reading. IsAheadOfFlag lets the watcher see whether a notification announced a state that the
 * flag does not show yet.
 */
namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Which locked state was last read, so a poll that reads the same lock flag as before - and
/// the notification that usually arrives with it - produces one event between them rather
/// than two.
///
/// The first reading only sets the state and is not reported. Not thread-safe - the watcher
/// drives it.
/// </summary>
internal sealed class LockChangeTracker
{
    /// <summary>The state last read, or <see langword="null"/> before the first reading.</summary>
    public bool? Current { get; private set; }

    /// <summary>A reading of the lock flag may report a change (the tracker's state moves).</summary>
    /// <param name="locked">The state just read.</param>
    /// <returns>The state to report, or <see langword="null"/> when nothing is to be reported.</returns>
    public bool? OnReading(bool locked)
    {
        // A repeat reading, such as true after true, reports nothing and leaves the state as it
        // was.
        if (Current == locked)
        {
            return null;
        }

        // Example: null then false gives no report; a later true returns true; a further true
        // returns null.
        var isFirstReading = Current is null;
        Current = locked;

        // The first reading sets the state without a report.
        return isFirstReading ? null : locked;
    }

    /// <summary>
    /// True when the state last read differs from <paramref name="announced"/> - the case where
    /// a notification ran ahead of the lock flag.
    /// </summary>
    /// <param name="announced">The state the event announced.</param>
    public bool IsAheadOfFlag(bool announced)
    {
        // Before any reading Current is null, so any announced state counts as ahead of the flag.
        return Current != announced;
    }
}
