using System;

namespace Galnevia.Protocol.Session;

/// <summary>
/// viewer → host: ask one monitor to repair one frame.
/// </summary>
public sealed record RequestRepairMessage(byte StreamId, RepairFlags Flags, uint FrameId)
    : SessionMessage(SessionMessageType.RequestRepair)
{
    public override RequestRepairMessage Copy() => this with { };
}
