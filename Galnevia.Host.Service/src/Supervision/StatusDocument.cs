/*
 * Holds one snapshot of the supervisor's state as a flat record of process ids, counters and
 * strings, which StatusFile builds from the supervisor's status, writes as JSON and reads back;
 * members that are null are left out of the written file.
 */
namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// The content of <see cref="StatusFile"/>: one snapshot of the supervisor's state, as written to disk.
/// </summary>
public sealed record StatusDocument
{
    /// <summary>The document's format version.</summary>
    public int Version { get; init; } = 1;

    public DateTimeOffset WrittenUtc { get; init; }

    public int ServiceProcessId { get; init; }

    public string Phase { get; init; } = string.Empty;

    public int? ConsoleSessionId { get; init; }

    public int? StreamerProcessId { get; init; }

    public int? StreamerSessionId { get; init; }

    public bool PipeConnected { get; init; }

    public string? ReportedState { get; init; }

    /// <summary>
    /// Whole milliseconds: StatusFile.Describe casts the heartbeat age's TotalMilliseconds to long,
    /// which truncates, so an age of 1499.8 ms is stored as 1499.
    /// </summary>
    public long? HeartbeatAgeMs { get; init; }

    public int Starts { get; init; }

    public int Restarts { get; init; }

    public int FailedStarts { get; init; }

    public int WatchdogTerminations { get; init; }

    public int ForcedStops { get; init; }

    public string? LastExit { get; init; }
}
