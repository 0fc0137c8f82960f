namespace Galnevia.Protocol.Rest;

/// <summary>
/// One host lifecycle event, as the attendance endpoint states it and the host logs it.
/// </summary>
public sealed record HostLifecycleEvent(
    long Generation,
    long Sequence,
    string Kind,
    DateTimeOffset At,
    string? PresenceId = null);

/// <summary>
/// The five known event kinds.
/// </summary>
public static class HostLifecycleKinds
{
    /// <summary>The host started.</summary>
    public const string Started = "started";

    /// <summary>The host is stopping.</summary>
    public const string Stopping = "stopping";

    /// <summary>The host is shutting down.</summary>
    public const string ShuttingDown = "shutting-down";

    /// <summary>The host is suspending.</summary>
    public const string Suspending = "suspending";

    /// <summary>The host resumed.</summary>
    public const string Resumed = "resumed";

    /// <summary>Whether <paramref name="kind"/> is one of the five known kinds.</summary>
    public static bool IsKnown(string kind) =>
        kind == Started || kind == Stopping || kind == ShuttingDown || kind == Suspending || kind == Resumed;
}
