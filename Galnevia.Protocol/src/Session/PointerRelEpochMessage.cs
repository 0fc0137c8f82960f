namespace Galnevia.Protocol.Session;

/// <summary>
/// Relative pointer motion for one input epoch.
/// <para>
/// <see cref="Epoch"/> is the <see cref="MonitorSelectedMessage.InputEpoch"/> the motion
/// belongs to.
/// </para>
/// </summary>
public sealed record PointerRelEpochMessage(ulong Epoch, short Dx, short Dy)
    : SessionMessage(SessionMessageType.PointerRelEpoch)
{
    public override PointerRelEpochMessage Copy() => this with { };
}
