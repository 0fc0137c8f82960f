/*
 * Defines wheel scroll messages and a parameterless request for the host's Ctrl+Alt+Del.
 */
namespace Galnevia.Protocol.Session;

public sealed record WheelMessage(short Delta, bool Horizontal)
    : SessionMessage(SessionMessageType.Wheel)
{
    public override WheelMessage Copy() => this with { };
}

/// <summary>Requests the host activate Secure Attention Sequence (Ctrl+Alt+Del).</summary>
public sealed record SendSasMessage()
    : SessionMessage(SessionMessageType.SendSas)
{
    public override SendSasMessage Copy() => this with { };
}
