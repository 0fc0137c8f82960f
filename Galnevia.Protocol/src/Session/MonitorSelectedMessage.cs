namespace Galnevia.Protocol.Session;

/// <summary>
/// Confirms or refuses a <see cref="SelectMonitorMessage"/>.
/// <para>
/// <see cref="RequestId"/> echoes the request being answered. <see cref="Selected"/> names
/// the selected monitor, <see cref="Monitor"/> describes it, <see cref="FirstFrameId"/> is
/// the first frame id for it and <see cref="InputEpoch"/> is the input epoch that applies
/// to it.
/// </para>
/// </summary>
public sealed record MonitorSelectedMessage(
    uint RequestId,
    MonitorSelectionStatus Status,
    byte Selected,
    StartedMonitor Monitor,
    uint FirstFrameId,
    ulong InputEpoch) : SessionMessage(SessionMessageType.MonitorSelected)
{
    /// <summary>
    /// True when the status is Changed or Restored, so the answer should be followed
    /// by frames.
    /// </summary>
    public bool AwaitsFrame => Status is MonitorSelectionStatus.Changed
        or MonitorSelectionStatus.Restored;

    public override MonitorSelectedMessage Copy() => this with { };
}
