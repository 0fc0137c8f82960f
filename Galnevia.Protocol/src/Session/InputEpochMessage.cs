namespace Galnevia.Protocol.Session;

/// <summary>Announces the input epoch that a button/position batch targets.</summary>
public sealed record InputEpochMessage(ulong Epoch)
    : SessionMessage(SessionMessageType.InputEpoch)
{
    public override InputEpochMessage Copy() => this with { };
}
