using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Galnevia.Protocol.Session;

/// <summary>
/// One key event for the host keyboard device (design.md §17, session.md §6.1, messages.md
/// section 4.4.1). Carries the host's own scan code plus its flags: the senders never translate
/// between Windows virtual keys and HID codes, because the two operating systems do not share a
/// scan-code namespace — the receiver forwards <c>ScanCode</c> to the host keyboard device
/// unchanged. <see cref="KeyFlags.Up"/> distinguishes a key release from a key press.
/// </summary>
public sealed record KeyMessage(ushort ScanCode, KeyFlags Flags) : SessionMessage(SessionMessageType.Key)
{
    /// <summary>Whether <c>Flags</c> has <see cref="KeyFlags.Extended"/> set — an E0-prefixed key.</summary>
    public bool IsExtended => (Flags & KeyFlags.Extended) != 0;

    /// <summary>Whether this is a key release (<see cref="KeyFlags.Up"/>) rather than a key press.</summary>
    public bool IsUp => (Flags & KeyFlags.Up) != 0;

    public override KeyMessage Copy() => this with { };
}

/// <summary>
/// The sender's current lock-key state, sent alongside a <see cref="KeyMessage"/>
/// (session.md §6.1, messages.md section 4.4.2). <c>Known</c> says which lock keys the sender can
/// report at all; <c>On</c> is their state now. The receiver sets its own local indicators to
/// match, with no host round trip (design.md §17).
/// </summary>
public sealed record KeyboardIndicatorsMessage(LockKeys Known, LockKeys On)
    : SessionMessage(SessionMessageType.KeyboardIndicators)
{
    public override KeyboardIndicatorsMessage Copy() => this with { };
}
