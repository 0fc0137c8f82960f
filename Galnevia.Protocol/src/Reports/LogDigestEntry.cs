namespace Galnevia.Protocol.Reports;

/// <summary>
/// One "thing that happened" for the grouped log. The same text repeated collapses
/// into one of these rather than crowding everything else out.
/// </summary>
public sealed record LogDigestEntry(string Level, string Category, string Message, int Count, DateTimeOffset Last);
