/*
 * Holds the time and count limits for creating, watching and removing print queues as an immutable
 * record. Its init-only defaults are the production values, so a test sets only the limits it
 * wants shorter and keeps the rest. Validate throws ArgumentException on the first limit that
 * cannot be honoured, naming the property where it can; TimeProvider and Log are never checked,
 * and null is valid for both.
 */
namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// Limits on how a queue is created and watched, for the tests: a test must be able to offer the
/// spooler far less time than production would, or its run is twenty seconds to get nothing.
/// </summary>
public sealed record PrintQueueOptions
{
    /// <summary>How long the spooler is asked to build and verify a queue. This is its own limit, not the COM call's.</summary>
    public TimeSpan AddTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How long is given, after <see cref="AddTimeout" /> runs out, to what the creation had built.</summary>
    public TimeSpan AbandonedAddWait { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the WMI query may run before it counts as unavailable. Never infinite.</summary>
    public TimeSpan FindTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a single call to the service may run. Always positive: there is no infinite.</summary>
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long removing a queue may take. Always positive.</summary>
    public TimeSpan RemoveTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>How long a port with nothing attached is kept for the queue that is about to name it.</summary>
    public TimeSpan PortGrace { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>How long between polls. Never infinite.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>How long between a watch's looks at a port.</summary>
    public TimeSpan WatchInterval {
        get;
        init;
    } = TimeSpan.FromSeconds(5);

    /// <summary>How many looks must miss a port before it counts as lost: one look is too few.</summary>
    public int LossObservations { get; init; } = 3;

    /// <summary>How long things are kept after a queue is moved, for a copy of the queue the spooler writes late to catch up.</summary>
    public TimeSpan LateQueueWindow { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>The clock the waits are measured on; null for the system's.</summary>
    public TimeProvider? TimeProvider { get; init; }

    /// <summary>Receives progress lines.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Checks a set of options for the limits that could not be honoured.</summary>
    public void Validate()
    {
        // Timeout.InfiniteTimeSpan is minus one millisecond, so this positivity check is also what
        // keeps each of these limits from being infinite.
        RequirePositive(AddTimeout, nameof(AddTimeout));
        RequirePositive(AbandonedAddWait, nameof(AbandonedAddWait));
        RequirePositive(FindTimeout, nameof(FindTimeout));
        RequirePositive(CallTimeout, nameof(CallTimeout));
        RequirePositive(RemoveTimeout, nameof(RemoveTimeout));
        RequirePositive(PollInterval, nameof(PollInterval));

        // Infinity is a real watch interval: a watch that never looks again.
        if (WatchInterval != Timeout.InfiniteTimeSpan)
            RequirePositive(WatchInterval, nameof(WatchInterval));

        // Zero is accepted for both of these spans and only a negative one is refused; unlike the
        // other checks, this exception names no property.
        if (PortGrace < TimeSpan.Zero || LateQueueWindow < TimeSpan.Zero)
            throw new ArgumentException("The time limits are not negative.");

        // A count of zero or less is refused, so at least one missed look is always required; the
        // default asks for three.
        if (LossObservations < 1)
            throw new ArgumentException("A queue is lost after at least one look that misses it.", nameof(LossObservations));
    }

    private static void RequirePositive(TimeSpan value, string name)
    {
        // Zero is refused along with negatives, so TimeSpan.Zero can never stand for "no wait" in
        // any limit checked here.
        if (value <= TimeSpan.Zero)
            throw new ArgumentException("The time limit must be positive.", name);
    }
}
