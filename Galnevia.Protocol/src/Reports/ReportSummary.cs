namespace Galnevia.Protocol.Reports;

/// <summary>
/// A stored report's identifying fields, together with its receive time and file size.
/// Most fields are nullable because not every kind of report carries them.
/// </summary>
public sealed record ReportSummary(
    string Id,
    string Kind,
    string? Side,
    string? Version,
    DateTimeOffset At,
    DateTimeOffset ReceivedAt,
    string? InstallId,
    string? DeviceId,
    string? DeviceName,
    string? SessionId,
    string? Signature,
    string? Title,
    long? FileBytes);
