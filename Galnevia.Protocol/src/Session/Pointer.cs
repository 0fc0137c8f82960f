/*
 * Defines the pointer messages as immutable records, each tagged with its own session message
 * type: an absolute sample on one monitor, a sequenced position sample, and relative motion as
 * signed 16-bit deltas.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Galnevia.Protocol.Session;

/// <summary>One absolute pointer sample (session.md §6.5, messages.md section 4.5.1), to be sent on the unreliable pointer stream.</summary>
public sealed record PointerAbsMessage(byte MonitorId, ushort X, ushort Y) : SessionMessage(SessionMessageType.PointerAbs)
{
    public override PointerAbsMessage Copy() => this with { };
}

/// <summary>
/// Like PointerAbsMessage but with a Sequence number; a caller that omits the last two arguments
/// gets AfterButtonSequence 0 and Epoch 1.
/// </summary>
public sealed record PointerPositionMessage(ulong Sequence, byte MonitorId, ushort X, ushort Y, ulong AfterButtonSequence = 0, ulong Epoch = 1)
    : SessionMessage(SessionMessageType.PointerPosition)
{
    public override PointerPositionMessage Copy() => this with { };
}

/// <summary>Relative pointer motion (session.md §6.4, messages.md section 4.5.2), e.g. when the host pointer integration is active (design.md §14.3).</summary>
public sealed record PointerRelMessage(short Dx, short Dy) : SessionMessage(SessionMessageType.PointerRel)
{
    public override PointerRelMessage Copy() => this with { };
}
