/*
 * Frames Opus fragments for the audio data channel: a message tag byte, the stream id, flags, a
 * 32-bit sequence and a 64-bit capture time, then 1 to 1100 payload bytes. TryRead rejects any
 * other message by returning false, and the payload overload of Write checks lengths before
 * delegating the header to the header-only overload.
 */
using System;
using System.Buffers.Binary;

using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The audio data channel's fragment header (15 bytes), prefixed to one packet
/// of an encoded Opus frame. Each fragment carries the full header, so a
/// receiver never derives positions from packet timing.
/// </summary>
public readonly record struct AudioPacketHeader(
    byte StreamId, AudioPacketFlags Flags, uint Sequence, ulong CaptureMicros)
{
    /// <summary>
    /// Tag, stream id and flags take one byte each, the sequence four and the capture time eight: 1
    /// + 1 + 1 + 4 + 8 = 15, so Write's field order must keep that sum.
    /// </summary>
    public const int Size = 15;

    /// <summary>The largest payload one packet carries.</summary>
    public const int MaxPayloadSize = 1100;

    /// <summary>The user message around it: header plus <see cref="MaxPayloadSize"/> bytes.</summary>
    public const int MaxMessageSize = Size + MaxPayloadSize;

    /// <summary>Whether the packet marks a break in the stream.</summary>
    public bool IsDiscontinuity => (Flags & AudioPacketFlags.Discontinuity) != 0;

    /// <summary>
    /// Parses a user message on the data channel into its header and the
    /// fragment it carries, which borrows <paramref name="message"/>. Fails
    /// for any message that is not an <see cref="AudioPacketHeader"/>.
    /// </summary>
    public static bool TryRead(
        ReadOnlySpan<byte> message, out AudioPacketHeader header, out ReadOnlySpan<byte> payload)
    {
        // Both outs are reset first, so a false return leaves no partial values.
        header = default;
        payload = default;

        var reader = new SpanReader(message);
        if (!reader.TryU8(out var tag) || tag != (byte)SessionMessageType.AudioPacket
            || !reader.TryU8(out var streamId) || !reader.TryU8(out var flags)
            || !reader.TryU32(out var sequence) || !reader.TryU64(out var captureMicros))
        {
            return false;
        }

        var length = reader.Remaining;
        // Everything after the header is payload; an empty one is rejected, so a header-only
        // message never parses.
        if (length is < 1 or > MaxPayloadSize)
        {
            return false;
        }

        header = new AudioPacketHeader(
            streamId, (AudioPacketFlags)flags, sequence, captureMicros);
        payload = reader.Rest;
        return true;
    }

    /// <summary>Writes the 15 header bytes; returns the count.</summary>
    public int Write(Span<byte> destination)
    {
        var writer = new SpanWriter(destination);
        writer.U8((byte)SessionMessageType.AudioPacket);
        writer.U8(StreamId);
        writer.U8((byte)Flags);
        writer.U32(Sequence);
        writer.U64(CaptureMicros);
        return writer.Position;
    }

    /// <summary>Writes the header and then <paramref name="payload"/>.</summary>
    public int Write(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        if (payload.Length is < 1 or > MaxPayloadSize)
        {
            throw new ArgumentException(
                $"A packet carries 1 to {MaxPayloadSize} payload bytes.", nameof(payload));
        }
        if (destination.Length < Size + payload.Length)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        // The header fills the first Size bytes, which the check above proved exist, and the
        // payload follows directly.
        Write(destination);
        payload.CopyTo(destination[Size..]);
        return Size + payload.Length;
    }
}
