namespace Galnevia.Protocol.Reports;

/// <summary>
/// The body returned to the reporter once a report has been accepted: the report id
/// and whether logs should be collected as well.
/// </summary>
public sealed record ReportAccepted(string Id, bool CollectLogs = false);
