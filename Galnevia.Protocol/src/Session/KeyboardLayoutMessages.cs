/*
 * Defines the keyboard layout records: the host sends a serial, flags and a raw layout table, and
 * the viewer replies with a serial, a result, a reason and a host layout string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Unicode;

namespace Galnevia.Protocol.Session;

/// <summary>Host-to-viewer keyboard layout transfer. Fields: type (1 byte = 62), serial, flags, table (layout block, up to 1024 bytes).</summary>
public sealed record KeyboardLayoutMessage(ushort Serial, KeyboardLayoutFlags Flags, ReadOnlyMemory<byte> Table)
    : SessionMessage(SessionMessageType.KeyboardLayout)
{
    /// <summary>
    /// Compares Table by content, because ReadOnlyMemory equality only checks the same buffer,
    /// offset and length.
    /// </summary>
    public bool Equals(KeyboardLayoutMessage? other) =>
        other is not null && Serial == other.Serial && Flags == other.Flags
        && Table.Span.SequenceEqual(other.Table.Span);

    /// <summary>
    /// Hashes the table bytes so that messages with equal content hash alike, as Equals requires.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = default;
        hash.Add(Serial);
        hash.Add(Flags);
        hash.AddBytes(Table.Span);
        return hash.ToHashCode();
    }

    public override KeyboardLayoutMessage Copy() => this with { };
}

/// <summary>Viewer-to-host keyboard layout acknowledgement or rejection. Fields: type (1 byte = 63), serial, result, reason, host_layout.</summary>
public sealed record KeyboardLayoutStateMessage(
    ushort Serial,
    KeyboardLayoutResult Result,
    KeyboardLayoutReason Reason,
    string HostLayout) : SessionMessage(SessionMessageType.KeyboardLayoutState)
{
    public override KeyboardLayoutStateMessage Copy() => this with { };
}
