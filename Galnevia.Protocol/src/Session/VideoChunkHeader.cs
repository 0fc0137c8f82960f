/*
 * Parses and builds the wire form of one video data datagram: a 23-byte header that begins with
 * the type byte, followed by up to 1100 bytes of media. TryRead walks the message field by field
 * with a span reader and refuses the datagram at the first field that is missing or out of range.
 * Write emits the same fields in the same order with a span writer. Both sides enforce the same
 * header rules, so any header Write accepts will decode again. The two-argument Write checks the
 * payload and buffer lengths, then delegates the header to the one-argument Write and copies the
 * media behind it.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Payload of one <see cref="SessionMessageType.VideoChunk"/>: the 23-byte header, starting with the type byte, followed
/// by the chunk's media data.
/// </summary>
/// <remarks>
/// An unknown chunk flag bit or <c>RateReason</c> value makes the message undecodable (dropped), and so does a
/// message with <i>fewer</i> bytes than the header.
/// </remarks>
public readonly record struct VideoChunkHeader(
    byte StreamId,
    uint FrameId,
    ushort ChunkIndex,
    ushort ChunkCount,
    VideoChunkFlags Flags,
    ulong CaptureMicros,
    byte Rate,
    RateReason Reason,
    ushort Change)
{
    /// <summary>The header size in bytes. The transport payload is this followed by the media data itself.</summary>
    public const int Size = 23;

    /// <summary>The largest media part one chunk carries: 1100 bytes, i.e. 1123-byte datagrams.</summary>
    public const int MaxPayloadSize = 1100;

    /// <summary>The largest whole datagram: <see cref="Size"/> plus <see cref="MaxPayloadSize"/>.</summary>
    public const int MaxMessageSize = Size + MaxPayloadSize;

    /// <summary>True when the frame is an independently decodable one.</summary>
    public bool IsKeyframe => (Flags & VideoChunkFlags.Keyframe) != 0;

    /// <summary>True when the chunk holds the start of a NAL unit.</summary>
    public bool StartsNal => (Flags & VideoChunkFlags.NalStart) != 0;

    /// <summary>True when the chunk holds the end of a NAL unit.</summary>
    public bool EndsNal => (Flags & VideoChunkFlags.NalEnd) != 0;

    /// <summary>
    /// Decodes a <c>VideoChunk</c> datagram: the 23-byte header, then the chunk's media part in
    /// <paramref name="payload"/>. A message that is too short, carries another type byte, an unknown flag bit
    /// or <c>RateReason</c>, a zero rate, an index outside its frame or an oversized media part is dropped instead.
    /// </summary>
    public static bool TryRead(
        ReadOnlySpan<byte> message,
        out VideoChunkHeader header,
        out ReadOnlySpan<byte> payload)
    {
        // Both outputs are reset first, so every false return leaves an empty header and an empty
        // payload behind.
        header = default;
        payload = default;
        var reader = new SpanReader(message);

        // The type byte is tested before anything else, so a parity datagram or any other message
        // type is refused without its fields being read.
        if (!reader.TryU8(out var type) || type != (byte)SessionMessageType.VideoChunk)
        {
            return false;
        }

        // The fields are read in exactly the order Write emits them. Each TryX fails once the
        // bytes run out, so a message shorter than 23 bytes ends here. The zero-rate test sits
        // mid-chain so it runs before the remaining fields are read.
        if (!reader.TryU8(out var streamId) ||
            !reader.TryU32(out var frameId) ||
            !reader.TryU16(out var chunkIndex) ||
            !reader.TryU16(out var chunkCount) ||
            !reader.TryU8(out var flags) ||
            !reader.TryU64(out var captureMicros) ||
            !reader.TryU8(out var rate) ||
            rate == 0 ||
            !reader.TryU8(out var reason) ||
            !RateReason.TryParse(reason, out var rateReason) ||
            !reader.TryU16(out var change))
        {
            return false;
        }

        // A count of zero would leave no valid index, and an index must lie in 0..count-1: with
        // ChunkCount 4, indexes 0 to 3 pass and 4 is refused. Remaining is the media length, so a
        // datagram longer than 1123 bytes is refused, while a bare 23-byte header with empty media
        // is accepted.
        if ((flags & ~(byte)VideoChunkFlags.All) != 0 ||
            chunkCount == 0 ||
            chunkIndex >= chunkCount ||
            reader.Remaining > MaxPayloadSize)
        {
            return false;
        }

        header = new VideoChunkHeader(
            streamId, frameId, chunkIndex, chunkCount, (VideoChunkFlags)flags, captureMicros, rate, rateReason, change);
        payload = reader.Rest;

        return true;
    }

    /// <summary>
    /// Writes the header into the first <see cref="Size"/> bytes of <paramref name="destination"/> and returns
    /// the number of bytes written (<see cref="Size"/>). A header that could not survive a round trip — unknown
    /// bits in <see cref="Flags"/>, an inconsistent chunk index, or a zero rate — is an
    /// <see cref="ArgumentException"/>.
    /// </summary>
    public int Write(Span<byte> destination)
    {
        // These are the same header rules TryRead enforces, so a header that is written always
        // decodes again. This overload does not look at any payload length.
        if ((Flags & ~VideoChunkFlags.All) != 0 ||
            ChunkCount == 0 ||
            ChunkIndex >= ChunkCount ||
            Rate == 0)
        {
            throw new ArgumentException("The video chunk header is inconsistent.");
        }

        var writer = new SpanWriter(destination);
        // The field order here must stay identical to the reads in TryRead; swapping two writes
        // would make every datagram decode with wrong fields.
        writer.U8((byte)SessionMessageType.VideoChunk);
        writer.U8(StreamId);
        writer.U32(FrameId);
        writer.U16(ChunkIndex);
        writer.U16(ChunkCount);
        writer.U8((byte)Flags);
        writer.U64(CaptureMicros);
        writer.U8(Rate);
        writer.U8(Reason.Value);
        writer.U16(Change);

        // After the ten fields the position is 1+1+4+2+2+1+8+1+1+2 = 23, equal to Size.
        return writer.Position;
    }

    /// <summary>
    /// Writes the header in front of <paramref name="payload"/> into the first <c>Size + payload.Length</c> bytes
    /// of <paramref name="destination"/> and returns that total.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The payload longer than <see cref="MaxPayloadSize"/>, or an inconsistent header (see the overload without
    /// a payload).
    /// </exception>
    /// <exception cref="ArgumentException">A <paramref name="destination"/> too small for header plus payload.</exception>
    public int Write(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        // Both length checks run before anything is written, and the header check in the inner
        // Write also throws before writing. So on any exception the destination is left untouched.
        if (payload.Length > MaxPayloadSize)
        {
            throw new ArgumentException($"A chunk carries at most {MaxPayloadSize} payload bytes.", nameof(payload));
        }
        if (destination.Length < Size + payload.Length)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        _ = Write(destination);
        // The media starts at offset 23, directly behind the header. For example, a 1100-byte
        // payload fills bytes 23..1122, and the method returns 1123.
        payload.CopyTo(destination[Size..]);

        return Size + payload.Length;
    }
}
