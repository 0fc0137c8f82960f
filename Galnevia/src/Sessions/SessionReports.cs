/*
 * Passes a finished session's report, with its title, device and session ids and end time, to a
 * recorder. The empty implementation accepts every call and drops it.
 */
using Galnevia.Protocol.Reports;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Hands a finished session to whatever records them.
/// </summary>
internal interface ISessionReports
{
    void Report(SessionReport report, string title, string deviceId, string sessionId, DateTimeOffset endedAt);
}

/// <summary>Used where there is no one to record them.</summary>
internal sealed class NoSessionReports : ISessionReports
{
    public static NoSessionReports Instance { get; } = new();
    public void Report(SessionReport report, string title, string deviceId, string sessionId, DateTimeOffset endedAt) { }
}
