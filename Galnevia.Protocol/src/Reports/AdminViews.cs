/*
 * Immutable records carrying admin report data: overall report, crash and session counts with
 * their findings, and one device's health summary.
 */
namespace Galnevia.Protocol.Reports;

public sealed record AdminOverview(
    int Reports, int Crashes, int Sessions, int SessionsFailed,
    int HostsReporting, int ClientsReporting, IReadOnlyList<Finding> Findings);

public sealed record DeviceHealthView(string DeviceId, string Name, long AccountId, bool Online,
    string? Version, DateTimeOffset? LastReportAt, int Restarts, int Crashes,
    int SessionsFailed, int Sessions, string? LastExit, bool LogsRequested);
