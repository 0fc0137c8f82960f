namespace Galnevia.Protocol.Session;

/// <summary>
/// Requests activation of one listed monitor on this attachment.
/// <para>
/// <see cref="Revision"/> is the number of the catalogue revision the monitor was taken
/// from, and <see cref="MonitorId"/> is the monitor's index in that revision's list.
/// <see cref="RequestId"/> is a correlation number chosen by the client and echoed in the
/// answer.
/// </para>
/// </summary>
public sealed record SelectMonitorMessage(uint RequestId, uint Revision, byte MonitorId)
    : SessionMessage(SessionMessageType.SelectMonitor)
{
    public override SelectMonitorMessage Copy() => this with { };
}
