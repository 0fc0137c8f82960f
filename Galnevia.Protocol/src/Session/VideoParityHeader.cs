/*
 * Parses and builds the wire form of one parity datagram for a video frame. It carries a 24-byte
 * header followed by a symbol of exactly 1102 bytes, so every valid datagram is 1126 bytes long.
 * GroupCount and DataChunksInGroup split a frame's chunk count into groups of 32. TryRead uses
 * GroupCount to reject a group index beyond the frame, and Write enforces the same rules before
 * writing. The header repeats the frame identifier and chunk count of the data chunks, which lets
 * a receiver match a symbol to its frame. Apart from the group fields, the header mirrors the
 * data-chunk header field for field.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Payload of one <see cref="SessionMessageType.VideoParity"/>: the 24-byte header followed by the 1102-byte parity
/// symbol that is combined with the group's data chunks. Every datagram is exactly 1126 bytes.
/// </summary>
/// <remarks>
/// A frame's data chunks are coded in groups of <see cref="GroupSize"/>, each with at most
/// <see cref="MaxParityCount"/> parity symbols. The chunk count and frame identifier mirror the data chunks, so a
/// parity symbol belongs to the frame of its data chunks.
/// </remarks>
public readonly record struct VideoParityHeader(
    byte StreamId,
    uint FrameId,
    ushort ChunkCount,
    byte GroupIndex,
    byte ParityIndex,
    byte ParityCount,
    VideoChunkFlags Flags,
    ulong CaptureMicros,
    byte Rate,
    RateReason Reason,
    ushort Change)
{
    /// <summary>The header size in bytes.</summary>
    public const int Size = 24;

    /// <summary>Data chunks per FEC group.</summary>
    public const int GroupSize = 32;

    /// <summary>The largest parity count per group.</summary>
    public const int MaxParityCount = 32;

    /// <summary>The fixed symbol length on the wire: 1102 bytes.</summary>
    public const int PayloadSize = 1102;

    /// <summary>The largest whole datagram: <see cref="Size"/> plus <see cref="PayloadSize"/>.</summary>
    public const int MaxMessageSize = Size + PayloadSize;

    /// <summary>The number of FEC groups a frame of <paramref name="chunkCount"/> data chunks splits into.</summary>
    public static int GroupCount(int chunkCount) =>
        (chunkCount + GroupSize - 1) / GroupSize;

    /// <summary>
    /// The number of data chunks in group <paramref name="groupIndex"/>: the last group of a frame may be
    /// shorter, every other one holds <see cref="GroupSize"/>.
    /// </summary>
    public static int DataChunksInGroup(int chunkCount, int groupIndex) =>
        Math.Clamp(chunkCount - groupIndex * GroupSize, 0, GroupSize);

    /// <summary>
    /// Decodes a <c>VideoParity</c> datagram: the 24-byte header then the fixed 1102-byte symbol in
    /// <paramref name="payload"/>. A short or long datagram, another type byte, an unknown flag bit or
    /// <c>RateReason</c>, a zero rate, an inconsistent group or an index outside it is dropped instead.
    /// </summary>
    public static bool TryRead(
        ReadOnlySpan<byte> message,
        out VideoParityHeader header,
        out ReadOnlySpan<byte> payload)
    {
        // Both outputs are reset first, so every false return leaves an empty header and an empty
        // payload behind.
        header = default;
        payload = default;
        var reader = new SpanReader(message);

        // The type byte is tested first, so a data chunk sent to this decoder is refused before
        // its fields are read.
        if (!reader.TryU8(out var type) || type != (byte)SessionMessageType.VideoParity)
        {
            return false;
        }

        // The reads follow Write's field order; the three group bytes sit between the chunk count
        // and the flags. Running out of bytes before the last field, in a message under 24 bytes,
        // fails here.
        if (!reader.TryU8(out var streamId) ||
            !reader.TryU32(out var frameId) ||
            !reader.TryU16(out var chunkCount) ||
            !reader.TryU8(out var groupIndex) ||
            !reader.TryU8(out var parityIndex) ||
            !reader.TryU8(out var parityCount) ||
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

        // The group index must fall inside the frame. With ChunkCount 70, GroupCount gives
        // (70+31)/32 = 3, so group indexes 0..2 pass and 3 is refused. The parity count must be
        // 1..32 and the parity index below it. Because the remaining length must equal 1102
        // exactly, a datagram of any length other than 1126 is refused, too long as well as too
        // short.
        if ((flags & ~(byte)VideoChunkFlags.All) != 0 ||
            chunkCount == 0 ||
            groupIndex >= GroupCount(chunkCount) ||
            parityCount is 0 or > MaxParityCount ||
            parityIndex >= parityCount ||
            reader.Remaining != PayloadSize)
        {
            return false;
        }

        header = new VideoParityHeader(
            streamId, frameId, chunkCount, groupIndex, parityIndex, parityCount,
            (VideoChunkFlags)flags, captureMicros, rate, rateReason, change);
        // Only a complete 1102-byte symbol reaches this point, so the payload always has the fixed
        // symbol length.
        payload = reader.Rest;

        return true;
    }

    /// <summary>
    /// Writes the header in front of the symbol into the first <see cref="MaxMessageSize"/> bytes of
    /// <paramref name="destination"/> and returns that total. A header that could not survive a round trip and
    /// a symbol that is not exactly <see cref="PayloadSize"/> bytes are both an
    /// <see cref="ArgumentException"/>.
    /// </summary>
    public int Write(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        // These checks match TryRead's, so any datagram written here decodes again. As a worked
        // case of DataChunksInGroup for 70 chunks: group 0 holds clamp(70,0,32) = 32 chunks and
        // group 2 holds clamp(70-64,0,32) = 6.
        if ((Flags & ~VideoChunkFlags.All) != 0 ||
            ChunkCount == 0 ||
            GroupIndex >= VideoParityHeader.GroupCount(ChunkCount) ||
            ParityCount is 0 or > MaxParityCount ||
            ParityIndex >= ParityCount ||
            Rate == 0)
        {
            throw new ArgumentException("The parity chunk header is inconsistent.");
        }
        if (payload.Length != PayloadSize)
        {
            throw new ArgumentException(
                $"A parity chunk carries a symbol of {PayloadSize} bytes.", nameof(payload));
        }
        // The full 1126 bytes are required whatever the rest of the buffer holds, and all three
        // checks run before any byte is written.
        if (destination.Length < MaxMessageSize)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        var writer = new SpanWriter(destination);
        writer.U8((byte)SessionMessageType.VideoParity);
        writer.U8(StreamId);
        writer.U32(FrameId);
        writer.U16(ChunkCount);
        writer.U8(GroupIndex);
        writer.U8(ParityIndex);
        writer.U8(ParityCount);
        writer.U8((byte)Flags);
        writer.U64(CaptureMicros);
        writer.U8(Rate);
        writer.U8(Reason.Value);
        writer.U16(Change);

        // The symbol always lands at offset 24, right behind the 1+1+4+2+1+1+1+1+8+1+1+2 = 24
        // header bytes.
        payload.CopyTo(destination[Size..]);

        // The return value is always 1126, since the symbol length is fixed.
        return MaxMessageSize;
    }
}
