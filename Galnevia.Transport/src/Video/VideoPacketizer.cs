/*
 * Cuts one stream's encoded pictures into chunk datagrams that each carry a header and at most
 * 1100 payload bytes. When a parity share is set, each group of up to 32 chunks is followed by its
 * parity datagrams. Plan cuts a frame, either in fixed 1100-byte steps or along 0 0 1 start codes,
 * and stores each chunk's offset and flags in _offsets and _flags. Emit must then be called with
 * the same frame; it walks that plan and writes every datagram into one shared buffer before
 * passing it to the sink. Packetize does both in order. Frame ids rise by one per emitted frame
 * and can only be wound back.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Video;

/// <summary>The chunks and parities a planned frame goes out as.</summary>
public readonly record struct FramePlan(int ChunkCount, int ParityCount) {
    public int Total => ChunkCount + ParityCount;
}

/// <summary>
/// Cuts the encoded pictures of one stream into numbered chunk datagrams, with parity groups
/// behind them when a parity share is set.
/// </summary>
public sealed class VideoPacketizer {
    public const int MaxFrameSize = 8 * 1024 * 1024;
    /// <summary>
    /// Ceiling division: 8 388 608 bytes in 1100-byte chunks gives 7627 chunks, which fits the
    /// ushort chunk index and count in the header.
    /// </summary>
    public const int MaxChunkCount = (MaxFrameSize + ChunkSize - 1) / ChunkSize;

    /// <summary>The payload bytes a chunk carries.</summary>
    private const int ChunkSize = 1100;

    /// <summary>A parity symbol: the chunk's length in two bytes, then its payload padded to the chunk size.</summary>
    private const int SymbolSize = 2 + ChunkSize;

    /// <summary>The plan of the last frame, for <see cref="Emit{TState}"/> to re-walk.</summary>
    private int _planned, _plannedLength;

    /// <summary>The parity share, 0 to 1 of the data chunks.</summary>
    private double _parityShare;

    private uint _nextFrameId;

    /// <summary>
    /// Holds one datagram at a time, sized for a chunk datagram and for a parity datagram, which is
    /// longer.
    /// </summary>
    private readonly byte[] _buffer = new byte[Math.Max(1123, 1126)];
    /// <summary>
    /// The current group's symbols lie back to back here, up to 32 of 1102 bytes each, filled as
    /// chunks go out and reused for every group.
    /// </summary>
    private readonly byte[] _symbols = new byte[ParityCode.MaxData * SymbolSize];
    private readonly byte[] _parity = new byte[SymbolSize];
    /// <summary>
    /// Grown by Reserve and never shrunk, so a large frame keeps its capacity for the frames after
    /// it.
    /// </summary>
    private int[] _offsets = new int[64];
    private byte[] _flags = new byte[64];

    /// <param name="firstFrameId">
    /// Where the numbering starts, for a stream that carries on from an earlier packetizer's ids.
    /// Zero is the fresh start.
    /// </param>
    public VideoPacketizer(byte streamId, uint firstFrameId = 0) {
        StreamId = streamId;
        _nextFrameId = firstFrameId;
    }

    public byte StreamId { get; }

    /// <summary>The id the next emitted frame will carry, for seeding a recovering packetizer.</summary>
    public uint NextFrameId => _nextFrameId;

    /// <summary>
    /// Cut at NAL unit boundaries rather than every 1100 bytes.
    /// </summary>
    public bool CutAtNalUnits { get; set; }

    public double ParityShare { get => _parityShare; set {
        // The comparisons are negated so that NaN fails both and is rejected too.
        if (!(value >= 0) || !(value <= 1))
            throw new ArgumentOutOfRangeException(nameof(value), value, "The parity share is 0 to 1.");
        _parityShare = value;
    } }

    /// <summary>How many chunks a frame of this length cuts into, without knowing its contents.</summary>
    public static int GetChunkCount(int frameLength) {
        ArgumentOutOfRangeException.ThrowIfLessThan(frameLength, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frameLength, MaxFrameSize);
        // Example: 2200 bytes make 2 chunks and 2201 bytes make 3.
        return (frameLength + ChunkSize - 1) / ChunkSize;
    }

    /// <summary>How many parities a group of this size needs at this share, and none without the share.</summary>
    public static int ParityCount(int groupSize, double share) {
        if (share <= 0 || groupSize <= 0) return 0;
        // Ceiling of size times share; the tiny subtraction keeps a product that should be whole
        // but lands a hair above it from rounding up. The result is clamped to at least one and at
        // most the group size and 32. Examples: 10 chunks at 0.25 give 3, and 3 chunks at 0.1 give
        // 1.
        return Math.Clamp((int)Math.Ceiling(groupSize * share - 1e-9), 1, Math.Min(groupSize, ParityCode.MaxParity));
    }

    /// <summary>
    /// Writes one chunk of a frame cut in full chunks into <paramref name="destination"/> and returns
    /// the datagram's length.
    /// </summary>
    public static int WriteChunk(byte streamId, uint frameId, bool keyframe,
                                 ulong captureMicros, byte rate, RateReason reason,
                                 ushort change,
                                 ReadOnlySpan<byte> frame, int chunkIndex, Span<byte> destination) {
        ArgumentOutOfRangeException.ThrowIfZero(rate);
        // The count comes from the length alone and the payload from index times ChunkSize, so
        // this static path only ever writes fixed-size cuts and never uses a plan.
        var count = GetChunkCount(frame.Length);
        ArgumentOutOfRangeException.ThrowIfNegative(chunkIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(chunkIndex, count);
        var offset = chunkIndex * ChunkSize;
        // The last chunk takes whatever remains, so it may be shorter than ChunkSize.
        var payload = frame.Slice(offset, Math.Min(ChunkSize, frame.Length - offset));
        var header = new VideoChunkHeader(
            streamId, frameId, (ushort)chunkIndex, (ushort)count,
            keyframe ? VideoChunkFlags.Keyframe : VideoChunkFlags.None, captureMicros, rate, reason, change);
        return header.Write(payload, destination);
    }

    /// <summary>
    /// Cuts a frame and counts the chunks and parities it will go out as. <see cref="Emit{TState}"/>
    /// then walks this plan for the same frame.
    /// </summary>
    public FramePlan Plan(ReadOnlySpan<byte> frame) {
        ArgumentOutOfRangeException.ThrowIfLessThan(frame.Length, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frame.Length, MaxFrameSize);
        // A frame of at least one byte always yields at least one chunk, so _planned is nonzero
        // after this, which Emit relies on to tell that a plan exists.
        _planned = CutAtNalUnits ? CutAtNals(frame) : CutInFullChunks(frame.Length, flagged: false);
        _plannedLength = frame.Length;
        // Parity only when a share is set.
        var parities = 0;
        if (_parityShare > 0) {
            // Each group's parity count comes from the same ParityCount call Emit makes when it
            // closes a group.
            for (var group = 0; group < VideoParityHeader.GroupCount(_planned); group++) {
                parities += ParityCount(VideoParityHeader.DataChunksInGroup(_planned, group), _parityShare);
            }
        }
        return new FramePlan(_planned, parities);
    }

    /// <summary>
    /// Builds the planned frame's datagrams one by one into the packetizer's own buffer, handing each
    /// to the sink, with each group's parities behind its last chunk.
    /// </summary>
    /// <returns>The frame identifier, which every datagram of it carries.</returns>
    public uint Emit<TState>(ReadOnlySpan<byte> frame, bool keyframe, ulong captureMicros, byte rate,
                             RateReason reason, ushort change, TState state,
                             VideoChunkSink<TState> sink) {
        ArgumentOutOfRangeException.ThrowIfZero(rate);
        ArgumentNullException.ThrowIfNull(sink);
        // Only the length is compared, not the contents, to tie this frame to the plan.
        if (_planned == 0 || frame.Length != _plannedLength)
            throw new InvalidOperationException("Plan the frame first.");
        var count = _planned;
        var frameId = _nextFrameId;
        var keyFlag = keyframe ? VideoChunkFlags.Keyframe : VideoChunkFlags.None;
        var withParity = _parityShare > 0;
        var groupStart = 0;
        var groupLength = 0;
        for (var i = 0; i < count; i++) {
            var offset = _offsets[i];
            // A chunk ends where the next one starts, or at the frame's end for the last, so the
            // chunks cover the frame with no gaps.
            var end = i + 1 < count ? _offsets[i + 1] : frame.Length;
            var payload = frame[offset..end];
            // The plan's Start and End flags for this chunk are combined with the keyframe flag.
            var chunkFlags = keyFlag | (VideoChunkFlags)_flags[i];
            var header = new VideoChunkHeader(
                StreamId, frameId, (ushort)i, (ushort)count,
                chunkFlags, captureMicros, rate, reason, change);
            // The datagram goes into _buffer, which the next datagram overwrites, so the sink has
            // to finish with the span before it returns.
            var size = header.Write(payload, _buffer);
            if (withParity) {
                // The symbol is the length, the payload and zero padding, so a repaired chunk knows
                // its own length.
                var symbol = _symbols.AsSpan(groupLength * SymbolSize, SymbolSize);
                // The length goes first, little-endian; at most 1100, it always fits two bytes.
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(symbol, (ushort)payload.Length);
                payload.CopyTo(symbol[2..]);
                // Zero padding brings a short chunk up to a full symbol and adds nothing to the
                // parity sums.
                symbol[(2 + payload.Length)..].Clear();
            }
            sink(state, _buffer.AsSpan(0, size));
            groupLength++;
            // A group closes after 32 chunks or at the frame's last chunk. Example: 70 chunks
            // close groups of 32, 32 and 6.
            if (!withParity || (groupLength != ParityCode.MaxData && i + 1 != count)) continue;
            // Groups start at multiples of 32, so dividing the start gives the group's index: 0, 1
            // and 2 in the 70-chunk example.
            var groupIndex = (byte)(groupStart / ParityCode.MaxData);
            var parities = ParityCount(groupLength, _parityShare);
            for (var p = 0; p < parities; p++) {
                // Each parity index re-encodes the whole group from _symbols into _parity, which
                // is then written out before the next index reuses it.
                ParityCode.Encode(_symbols, groupLength, SymbolSize, p, _parity);
                var parityHeader = new VideoParityHeader(
                    StreamId, frameId, (ushort)count, groupIndex, (byte)p, (byte)parities, keyFlag,
                    captureMicros, rate, reason, change);
                var parityPacket = parityHeader.Write(_parity, _buffer);
                sink(state, _buffer.AsSpan(0, parityPacket));
            }
            groupStart = i + 1;
            groupLength = 0;
        }
        // Clearing the plan makes a second Emit without a new Plan throw.
        _planned = 0;
        _nextFrameId = frameId + 1;
        return frameId;
    }

    /// <summary>Walks the numbering back to an earlier id; an id is only given again, never skipped.</summary>
    public void Rewind(uint frameId) {
        // The difference is read as a signed int, so ids compare correctly across wraparound. With
        // the next id at 10, rewinding to 7 gives -3 and is allowed, while 12 gives 2 and throws.
        // With the next id at 2, uint.MaxValue gives -3 and is allowed.
        if (unchecked((int)(frameId - _nextFrameId)) > 0)
            throw new ArgumentOutOfRangeException(nameof(frameId), frameId,
                $"The next frame id is {_nextFrameId}; an id is only given again, never skipped.");
        _nextFrameId = frameId;
    }

    public uint Packetize(ReadOnlySpan<byte> frame, bool keyframe, ulong captureMicros, byte rate,
                          RateReason reason, ushort change,
                          VideoChunkSink sink) {
        ArgumentNullException.ThrowIfNull(sink);
        // The sink itself is passed as the state to a static lambda, so no closure is allocated
        // per call.
        return Packetize(frame, keyframe, captureMicros, rate, reason, change, sink, static (sink, message) => sink(message));
    }

    public uint Packetize<TState>(ReadOnlySpan<byte> frame, bool keyframe, ulong captureMicros, byte rate,
                                  RateReason reason, ushort change, TState state,
                                  VideoChunkSink<TState> sink) {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentOutOfRangeException.ThrowIfZero(rate);
        // Plan fills the offsets, flags and length that the Emit call right after it checks and
        // walks.
        Plan(frame);
        return Emit(frame, keyframe, captureMicros, rate, reason, change, state, sink);
    }

    /// <summary>
    /// Records a frame cut into consecutive chunks of the payload size, the last one possibly short.
    /// </summary>
    // The offset of each chunk and its flags, remembered by the plan so the emit pass does not cut
    // the frame again: a chunk is found by its offset rather than by its index times a size.
    private int CutInFullChunks(int frameLength, bool flagged) {
        // With flagged set, as when a start-code cut falls back, the first chunk is marked Start
        // and the last End, so the whole frame reads as one unit.
        var count = GetChunkCount(frameLength);
        Reserve(count);
        for (var i = 0; i < count; i++) {
            _offsets[i] = i * ChunkSize;
            _flags[i] = (byte)(flagged
                ? (i == 0 ? VideoChunkFlags.NalStart : VideoChunkFlags.None) | (i == count - 1 ? VideoChunkFlags.NalEnd : VideoChunkFlags.None)
                : VideoChunkFlags.None);
        }
        return count;
    }

    /// <remarks>
    /// Units are packed into parts of at most a chunk each; a unit longer than a chunk is cut at
    /// chunk intervals. When the chunks would run past <see cref="MaxChunkCount"/>, the frame falls
    /// back to full chunks.
    /// </remarks>
    private int CutAtNals(ReadOnlySpan<byte> frame) {
        // Walk the units and tally what a part would hold. A part closes when the next unit would
        // pass the chunk size.
        var count = 0;
        var partStart = 0;
        var partLength = 0;
        // Flags for the part now open; every part begins as a Start, and End is added when it
        // closes.
        var flags = VideoChunkFlags.NalStart;
        for (var start = 0; start < frame.Length;) {
            // Searching from start + 1 skips the start code of the current unit. The unit runs up
            // to the next start code, counting its lead zeros, or to the frame's end.
            var next = NextNalStart(frame, start + 1);
            var unit = next - start;
            if (unit > ChunkSize) {
                // Too big for a chunk: close the part, then cut the unit at chunk intervals.
                if (partLength > 0 && !Add(partStart, flags | VideoChunkFlags.NalEnd, ref count))
                    return CutInFullChunks(frame.Length, flagged: true);
                var inside = start;
                while (inside < next) {
                    var size = Math.Min(ChunkSize, next - inside);
                    // Only the unit's first piece carries Start and only its last carries End.
                    // Example: a 2500-byte unit becomes 1100 with Start, 1100 with no flag, and
                    // 300 with End.
                    var chunkFlags = (inside == start ? VideoChunkFlags.NalStart : VideoChunkFlags.None)
                        | (inside + size == next ? VideoChunkFlags.NalEnd : VideoChunkFlags.None);
                    if (!Add(inside, chunkFlags, ref count)) return CutInFullChunks(frame.Length, flagged: true);
                    inside += size;
                }
                // The next part begins right after the large unit.
                partStart = next;
                partLength = 0;
                flags = VideoChunkFlags.NalStart;
            } else if (partLength + unit > ChunkSize) {
                // The next unit would overflow the open part, so the part closes and a new one
                // opens holding just this unit. Example: units of 400, 500 and 300 give chunks of
                // 900 and 300.
                if (!Add(partStart, flags | VideoChunkFlags.NalEnd, ref count))
                    return CutInFullChunks(frame.Length, flagged: true);
                partStart = start;
                partLength = unit;
            } else {
                // The unit fits, so the open part grows to include it.
                partLength += unit;
            }
            start = next;
        }
        // Closes the part still open when the frame ends.
        if (partLength > 0 && !Add(partStart, flags | VideoChunkFlags.NalEnd, ref count))
            return CutInFullChunks(frame.Length, flagged: true);
        return count;
    }

    private bool Add(int offset, VideoChunkFlags flags, ref int count) {
        // False makes the caller fall back to fixed cuts, which a frame within MaxFrameSize keeps
        // within MaxChunkCount.
        if (count >= MaxChunkCount) return false;
        Reserve(count + 1);
        _offsets[count] = offset;
        _flags[count] = (byte)flags;
        count++;
        return true;
    }

    private void Reserve(int count) {
        if (_offsets.Length >= count) return;
        // Doubling keeps the number of resizes small as frames grow.
        var grown = Math.Max(count, _offsets.Length * 2);
        Array.Resize(ref _offsets, grown);
        Array.Resize(ref _flags, grown);
    }

    /// <summary>The offset of the next NAL start code from three bytes past <paramref name="from"/>,
    /// including its lead zeros, or the end of the frame when there is none.</summary>
    internal static int NextNalStart(ReadOnlySpan<byte> frame, int from) {
        // Clamped so a search near the end of the frame starts at its end and finds nothing,
        // rather than slicing past it.
        var searchFrom = Math.Min(frame.Length, from + 3);
        var offset = frame[searchFrom..].IndexOf(StartCode);
        if (offset < 0) return frame.Length;
        var start = searchFrom + offset;
        // A four-byte start code's zero belongs to whichever unit follows it.
        while (start > searchFrom && frame[start - 1] == 0) start--;
        return start;
    }

    private static ReadOnlySpan<byte> StartCode => [0, 0, 1];
}
