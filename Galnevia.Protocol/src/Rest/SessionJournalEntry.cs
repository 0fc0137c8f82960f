namespace Galnevia.Protocol.Rest;

/// <summary>One journal entry describing a session (active or ended).</summary>
public sealed record SessionJournalEntry(
    string SessionId,
    string State,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    double? Seconds,
    string ClientName,
    string? ClientInstall,
    string? ClientAccount,
    string DeviceId,
    string DeviceName,
    string DeviceNumber,
    string? EndedBy,
    string? EndReason,
    string? EndText,
    JournalParameters Parameters,
    string? ClientDeviceId = null,
    string? Purpose = null,
    bool? Trusted = null,
    string? TrustScope = null);
