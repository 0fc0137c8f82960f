namespace Galnevia.Protocol.Session;

/// <summary>
/// Tells the client that the selected monitor is ready.
/// <para>
/// <see cref="RequestId"/> is the <see cref="SelectMonitorMessage.RequestId"/> being
/// answered; <see cref="InputEpoch"/> is the input epoch that applies from now on.
/// </para>
/// </summary>
public sealed record MonitorReadyMessage(uint RequestId, ulong InputEpoch)
    : SessionMessage(SessionMessageType.MonitorReady)
{
    public override MonitorReadyMessage Copy() => this with { };
}
