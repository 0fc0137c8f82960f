/*
 * Immutable record of health figures: start and stop counters, uptime, disk and log sizes, warning
 * totals, and grouped log entries.
 */
namespace Galnevia.Protocol.Reports;

public sealed record HealthReport(
    string Phase, string ReportedState,
    int Starts, int Restarts, int FailedStarts, int WatchdogTerminations, int ForcedStops,
    string? LastExit, double UptimeSeconds, string Driver, bool? SshRunning,
    long FreeDiskMb, long LogBytes, int Warnings, int Errors,
    IReadOnlyList<LogDigestEntry> TopMessages, int Sessions,
    int ConsoleChanges);
