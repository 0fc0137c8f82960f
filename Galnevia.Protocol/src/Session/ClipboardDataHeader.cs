/*
 * Frames one slice of an encoded clip for the clipboard data channel: a message tag, then serial,
 * offset and total length as 32-bit fields, then 1 to 16 KiB of payload. TryRead and Write enforce
 * the same length and placement bounds, one by returning false, the other by throwing.
 */
using System;
using System.Buffers.Binary;

using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The clipboard data channel's chunk header (13 bytes), prefixed to one slice of an
/// encoded <see cref="ClipboardContent"/>.
/// </summary>
/// <remarks>
/// Exists because a clip's image outgrows one message, so an encoded clip travels
/// as a series of chunks, each placed by its <c>Offset</c> within <c>TotalLength</c>.
/// <para>
/// A newer clip owns the assembler even before it is complete: a slower clip's
/// tail arriving afterwards is told apart by <c>Serial</c> rather than mistaken
/// for a gap in the newer one.
/// </para>
/// </remarks>
public readonly record struct ClipboardDataHeader(
    uint Serial, uint Offset, uint TotalLength)
{
    /// <summary>
    /// One tag byte and three 32-bit fields: 1 + 4 + 4 + 4 = 13.
    /// </summary>
    public const int Size = 13;

    /// <summary>The largest slice one message carries: 16 KiB.</summary>
    public const int MaxPayloadSize = 16 * 1024;

    /// <summary>The user message around it: header plus <see cref="MaxPayloadSize"/> bytes.</summary>
    public const int MaxMessageSize = Size + MaxPayloadSize;

    /// <summary>
    /// Parses a user message on the data channel into its header and the
    /// chunk it carries, which borrows <paramref name="message"/>. Fails for
    /// any message that is not a <see cref="ClipboardDataHeader"/>, or whose
    /// bounds cannot describe one.
    /// </summary>
    public static bool TryRead(
        ReadOnlySpan<byte> message, out ClipboardDataHeader header, out ReadOnlySpan<byte> payload)
    {
        // Both outs are reset first, so a false return leaves no partial values.
        header = default;
        payload = default;

        var reader = new SpanReader(message);
        if (!reader.TryU8(out var tag) || tag != (byte)SessionMessageType.ClipboardData
            || !reader.TryU32(out var serial) || !reader.TryU32(out var offset)
            || !reader.TryU32(out var totalLength))
        {
            return false;
        }

        var length = reader.Remaining;
        // A zero or over-cap total is refused. offset + length adds a uint and an int, so it is
        // computed as long and cannot wrap; with a total of 20000 and offset 16384, at most 3616
        // payload bytes fit.
        if (length is < 1 or > MaxPayloadSize
            || totalLength is > ClipboardContent.MaxEncodedBytes or 0
            || offset + length > totalLength)
        {
            return false;
        }

        header = new ClipboardDataHeader(serial, offset, totalLength);
        payload = reader.Rest;
        return true;
    }

    /// <summary>Writes the header and then <paramref name="payload"/>.</summary>
    public int Write(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        if (payload.Length is < 1 or > MaxPayloadSize)
        {
            throw new ArgumentException(
                $"A chunk carries 1 to {MaxPayloadSize} payload bytes.", nameof(payload));
        }
        // Same arithmetic as TryRead: Offset plus the payload length is evaluated as long, so a
        // large Offset is caught rather than wrapping.
        if (TotalLength is > ClipboardContent.MaxEncodedBytes or 0
            || Offset + payload.Length > TotalLength)
        {
            throw new ArgumentException(
                "The chunk does not fit into the clip it is part of.", nameof(payload));
        }
        if (destination.Length < Size + payload.Length)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        // The checks above guarantee room for every byte written here.
        var writer = new SpanWriter(destination);
        writer.U8((byte)SessionMessageType.ClipboardData);
        writer.U32(Serial);
        writer.U32(Offset);
        writer.U32(TotalLength);
        writer.Bytes(payload);
        return writer.Position;
    }
}
