using System.Text.Json;

namespace Galnevia.Protocol.Reports;

/// <summary>
/// A stored report's summary plus its JSON body.
/// </summary>
public sealed record ReportDetail(ReportSummary Summary, JsonElement Body);
