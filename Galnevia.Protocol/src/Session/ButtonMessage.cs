/*
 * Defines pointer button press and release messages; ButtonAtMessage adds sequence, monitor,
 * coordinates and input epoch.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Carries only the button and its up/down state, with no position.
/// </summary>
public sealed record ButtonMessage(PointerButton Button, bool Down)
    : SessionMessage(SessionMessageType.Button)
{
    public override ButtonMessage Copy() => this with { };
}

/// <summary>Button press/release with an optional epoch-aware coordinate.</summary>
public sealed record ButtonAtMessage(
    ulong Sequence, byte MonitorId, ushort X, ushort Y, PointerButton Button, bool Down,
    bool HasPosition = true, ulong Epoch = 1)
    : SessionMessage(SessionMessageType.ButtonAt)
{
    public override ButtonAtMessage Copy() => this with { };
}
