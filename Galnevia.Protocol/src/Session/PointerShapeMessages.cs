/*
 * Links a plain pointer-position value to its wire message by turning the shown boolean into a
 * flag and back, so a PointerState keeps its values through the message.
 */
using System;
using System.Buffers.Binary;

namespace Galnevia.Protocol.Session;

public readonly record struct PointerState(
    bool Shown,
    byte MonitorId,
    ushort X,
    ushort Y);

public sealed record PointerStateMessage(
    PointerStateFlags Flags,
    byte MonitorId,
    ushort X,
    ushort Y
) : SessionMessage(SessionMessageType.PointerState)
{
    /// <summary>
    /// Only the Shown flag can be set from a PointerState; all other flags stay clear.
    /// </summary>
    public PointerStateMessage(PointerState pointer) : this(
        pointer.Shown ? PointerStateFlags.Shown : PointerStateFlags.None,
        pointer.MonitorId,
        pointer.X,
        pointer.Y)
    { }

    /// <summary>
    /// Only the Shown bit is read, so any other flags set in Flags are dropped.
    /// </summary>
    public PointerState Pointer => new(
        (Flags & PointerStateFlags.Shown) != 0,
        MonitorId,
        X,
        Y);

    public override PointerStateMessage Copy() => this with { };
}
