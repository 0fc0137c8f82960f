namespace Galnevia.Protocol.Reports;

/// <summary>
/// A recurring finding across stored reports: the rule and severity, its subject,
/// how often it occurred, when it was last seen, and the id of a matching report.
/// </summary>
public sealed record Finding(
    string Rule,
    string Severity,
    string Subject,
    string SubjectName,
    int Count,
    DateTimeOffset LastAt,
    string Text,
    string ReportId);
