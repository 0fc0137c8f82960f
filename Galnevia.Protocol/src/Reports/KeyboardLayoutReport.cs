namespace Galnevia.Protocol.Reports;

/// <summary>One handshake's layout resolution — the host saying what it mapped,
/// from what it was sent. Appended in order, one per attach.</summary>
public sealed record KeyboardLayoutReport(
    DateTimeOffset At,
    string Side,       // "host" or "client"
    string Event,
    string Platform,
    string SourceId,
    string Language,
    string Result,     // "exact" | "fallback" | "unmapped"
    string? Reason,
    string? HostLayout);
