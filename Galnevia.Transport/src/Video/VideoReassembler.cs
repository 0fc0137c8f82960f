/*
 * Rebuilds video frames from numbered chunks and parity symbols that may arrive in any order,
 * keeping each partly received frame in a per-stream slot whose pooled buffer holds chunk data at
 * index times ChunkSize. Push validates a message, finds or opens the frame's slot through
 * TryFindOrOpen and records the chunk; Settle then tries parity repair and delivers the frame once
 * every chunk is present. Each stream keeps a floor, the newest finished frame, and any chunk at
 * or behind it is late. Delivering a frame first finishes every older slot, so frames leave in
 * order. The host calls DropIncompleteOlderThan periodically to expire stalled frames, and polls
 * TakeLostWhole, NeedsKeyframe and TryTakeEarlyRepair to decide what to ask the sender for. The
 * frame handler sees a span over a buffer that goes back to the pool as soon as the handler
 * returns.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Video;

/// <summary>
/// Reassembles fragmented video access units from an unreliable datagram stream.
/// Chunks may arrive in any order, partial frames are retained, and frame boundaries
/// use a bounded no-progress timeout rather than TCP-style head-of-line behavior.
/// </summary>
public sealed class VideoReassembler : IDisposable
{
    // Fixed protocol constants; every endpoint must agree on them.
    private const int ChunkSize = 1_100;
    /// <summary>
    /// A parity symbol is a two-byte little-endian chunk length followed by the chunk's data
    /// zero-padded to ChunkSize, so each symbol is 1,102 bytes.
    /// </summary>
    private const int SymbolSize = 2 + ChunkSize;
    /// <summary>
    /// Parity covers runs of 32 consecutive chunk indices, so chunk 70 is in group 2 at position 6
    /// (70 / 32 and 70 % 32).
    /// </summary>
    private const int GroupSize = 32;

    /// <summary>
    /// There is one table entry for every possible byte stream ID, so any streamId indexes the
    /// per-stream arrays directly.
    /// </summary>
    private const int StreamTableSize = 256;
    /// <summary>
    /// This is the upper limit for MaxFramesInProgress, which sets how many slots each stream
    /// allocates up front.
    /// </summary>
    private const int MaximumActualFramesInProgress = 64;
    private const int MaximumFrameSize = 8 * 1024 * 1024;
    /// <summary>
    /// This is the ceiling of MaximumFrameSize divided by ChunkSize: 8,388,608 / 1,100 rounds up to
    /// 7,627.
    /// </summary>
    private const int MaximumChunkCount = 7_627;
    /// <summary>
    /// A message whose first byte has this value is parsed as parity instead of as a data chunk.
    /// </summary>
    private const byte ParityMessageType = 50;
    /// <summary>
    /// DropIncompleteOlderThan caps a frame's total age at the larger of this and 16 times the
    /// no-progress age. An age of 100 ms still allows 4,000 ms, while 500 ms allows 8,000 ms.
    /// </summary>
    private const long MinimumAbsoluteTimeoutMs = 4_000;
    private const long AbsoluteTimeoutMultiple = 16;

    /// <summary>
    /// Each reassembled unit returns as one Annex-B frame: the complete
    /// per-access-unit records the sender framed, byte for byte.
    /// </summary>
    private readonly VideoFrameHandler _onFrame;
    /// <summary>
    /// These admission limits are copied from the validated options. _maxStreams bounds how many
    /// entries of _streams may be non-null at once.
    /// </summary>
    private readonly int _maxStreams;
    private readonly int _maxFramesInProgress;
    /// <summary>
    /// This is derived from the frame size limit, so a header can't claim more chunks than a
    /// maximal frame needs.
    /// </summary>
    private readonly int _maxChunkCount;
    private readonly int _maxFrameSize;

    // Per-stream admission state.
    private readonly StreamState?[] _streams = new StreamState?[StreamTableSize];
    /// <summary>
    /// Per stream, this chooses between delivering damaged frames trimmed to whole records and
    /// dropping them. It starts from the options default, and SetDeliverIncomplete changes one
    /// entry.
    /// </summary>
    private readonly bool[] _deliverIncomplete = new bool[StreamTableSize];
    // Scratch buffers for parity repair, reused across groups and frames.
    private readonly byte[] _groupData = new byte[GroupSize * SymbolSize];
    /// <summary>
    /// Holds up to one group's worth of parity symbols for the decoder. _groupIndices holds their
    /// parity indices and _groupPresent marks which data positions are present.
    /// </summary>
    private readonly byte[] _groupParity = new byte[GroupSize * SymbolSize];
    private readonly byte[] _groupIndices = new byte[GroupSize];
    private readonly bool[] _groupPresent = new bool[GroupSize];
    /// <summary>
    /// Parity objects from released slots are kept here and reused by PushParity, so steady traffic
    /// doesn't allocate one object per parity message.
    /// </summary>
    private readonly Stack<Parity> _spareParities = [];
    /// <summary>
    /// This millisecond tick source measures progress times, frame start times and all timeouts.
    /// </summary>
    private readonly Func<long> _clockMs;
    /// <summary>
    /// Damaged-frame counts per stream. Reset leaves them unchanged.
    /// </summary>
    private readonly long[] _damagedByStream = new long[StreamTableSize];
    /// <summary>
    /// Counts the non-null entries in _streams. It is compared with _maxStreams when a new stream
    /// ID first appears.
    /// </summary>
    private int _streamCount;
    private bool _disposed;

    private long _chunksAccepted;
    private long _duplicateChunks;
    private long _lateChunks;
    private long _malformedChunks;
    private long _rejectedChunks;
    private long _framesDelivered;
    private long _framesDropped;
    /// <summary>
    /// Besides real frames, these totals include frames that never arrived at all, counted with the
    /// chunk count of the stream's last finished frame.
    /// </summary>
    private long _chunksExpected;
    private long _chunksLost;
    private long _parityChunks;
    private long _framesRepaired;
    private long _framesDamaged;

    /// <summary>
    /// Raised when a frame is given up on rather than delivered, with the number
    /// of chunks it was missing.
    /// </summary>
    public event Action<DiscardedVideoFrame>? FrameDiscarded;

    /// <summary>
    /// Creates a reassembler. Incoming chunks are untrusted, so stream count, frames
    /// in progress and frame size are bounded by the options rather than taken on faith.
    /// </summary>
    public VideoReassembler(VideoFrameHandler onFrame, VideoReassemblerOptions? options = null)
        : this(onFrame, options, static () => Environment.TickCount64) { }

    /// <summary>
    /// The clock is passed in as a function so that every timeout follows the given time source;
    /// the public constructor passes Environment.TickCount64.
    /// </summary>
    internal VideoReassembler(VideoFrameHandler onFrame, VideoReassemblerOptions? options, Func<long> clockMs)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        options ??= new VideoReassemblerOptions();
        // Each limit must lie between 1 and its fixed maximum, because the stream table, the slot
        // arrays and the bitmaps are sized by the constants.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaxStreams, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.MaxStreams, StreamTableSize, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaxFramesInProgress, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.MaxFramesInProgress, MaximumActualFramesInProgress, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaxFrameSize, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.MaxFrameSize, MaximumFrameSize, nameof(options));

        _onFrame = onFrame;
        _maxStreams = options.MaxStreams;
        _maxFramesInProgress = options.MaxFramesInProgress;
        _maxFrameSize = options.MaxFrameSize;
        // This rounds the frame size up to whole chunks. A MaxFrameSize of 1,000,000 gives
        // (1,000,000 + 1,099) / 1,100 = 910 chunks, since 909 chunks hold only 999,900 bytes.
        _maxChunkCount = Math.Min(
            MaximumChunkCount,
            (options.MaxFrameSize + ChunkSize - 1) / ChunkSize);
        // Every stream starts from the same default. SetDeliverIncomplete can change one stream's
        // setting later, even before that stream exists.
        Array.Fill(_deliverIncomplete, options.DeliverIncomplete);
        _clockMs = clockMs;
    }

    /// <summary>
    /// Whether a frame of this stream was lost whole since the last call.
    /// Clears the indication.
    /// </summary>
    public bool TakeLostWhole(byte streamId)
        => TakeLostWhole(streamId, out _);

    /// <summary>
    /// Takes the indication that a frame of this stream was lost whole, together
    /// with the ID of the latest such frame.
    /// </summary>
    public bool TakeLostWhole(byte streamId, out uint frameId)
    {
        frameId = 0;
        StreamState? stream = _streams[streamId];

        // An unknown stream and a stream with no pending loss both report false, with frameId 0.
        if (stream is not { LostWhole: true })
        {
            return false;
        }

        // Clearing the flag means each loss is reported once. A later loss overwrites
        // LostWholeFrame, so only the newest one is returned.
        stream.LostWhole = false;
        frameId = stream.LostWholeFrame;
        return true;
    }

    /// <summary>
    /// The newest frame of this stream that was delivered or given up on.
    /// </summary>
    public bool TryGetLastFinishedFrame(byte streamId, out uint frameId)
    {
        StreamState? stream = _streams[streamId];
        // HasFloor stays false until the stream finishes its first frame, and frameId is 0 in that
        // case.
        frameId = stream?.Floor ?? 0;
        return stream?.HasFloor ?? false;
    }

    /// <summary>
    /// Finds an incomplete frame that has waited long enough for its missing chunks
    /// to be worth asking for again, and reports it once.
    /// </summary>
    public bool TryTakeEarlyRepair(byte streamId, double roundTripMs, double frameIntervalMs, TimeSpan timeout, out uint frameId, out bool keyframe)
    {
        frameId = 0;
        keyframe = false;
        StreamState? stream = _streams[streamId];
        if (stream is null)
        {
            return false;
        }

        // Non-finite or negative inputs fall back to defaults: no round trip, a
        // 30-frames-per-second interval, and a timeout of at least 1 ms.
        double roundTrip = double.IsFinite(roundTripMs) ? Math.Max(0, roundTripMs) : 0;
        double frameInterval = double.IsFinite(frameIntervalMs) ? Math.Max(1, frameIntervalMs) : 1000.0 / 30;
        double limit = Math.Max(1, timeout.TotalMilliseconds);
        // Once the frame's tail was seen, only reordering can still be delaying
        // the rest; before that, the sender may simply not be done.
        double tailWait = Math.Min(limit, Math.Max(2 * roundTrip + 20,
            Math.Max(Math.Min(2 * frameInterval, 80), 2 * stream.ReorderingMs)));
        // Example: a 30 ms round trip, a 33.3 ms frame interval, 10 ms of reordering and a 500 ms
        // timeout give tailWait = min(500, max(80, max(66.7, 20))) = 80 ms. They give openWait =
        // max(80, 66.7 + 60 + 20) = 146.7 ms.
        double openWait = Math.Min(limit, Math.Max(tailWait, 2 * frameInterval + 2 * roundTrip + 20));
        long now = _clockMs();

        // Slots are scanned in array order, not by frame age, and the first eligible frame is
        // returned. Free slots, complete frames and frames already reported are skipped.
        foreach (Slot slot in stream.Slots)
        {
            if (!slot.InUse || slot.EarlyRepairReported || slot.ReceivedCount == slot.ChunkCount)
            {
                continue;
            }

            // The tail counts as seen when the last data chunk has arrived, or when a parity
            // symbol with the highest index of the last group has.
            bool tailSeen = IsReceived(slot, slot.ChunkCount - 1)
                || slot.Parities.Any(parity =>
                    parity.Group == VideoParityHeader.GroupCount(slot.ChunkCount) - 1
                    && parity.Index == parity.Count - 1);
            // The wait is measured from the last progress rather than from when the frame opened,
            // so each new chunk or useful parity symbol restarts it.
            if (now - slot.LastProgressAtMs < (tailSeen ? tailWait : openWait))
            {
                continue;
            }

            // The mark means a frame is reported at most once while it stays in this slot.
            slot.EarlyRepairReported = true;
            frameId = slot.FrameId;
            keyframe = (slot.FrameFlags & VideoChunkFlags.Keyframe) != 0;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Without an arrival time, the frame's first arrival is recorded as unknown.
    /// </summary>
    public VideoChunkResult Push(ReadOnlySpan<byte> chunkMessage) => Push(chunkMessage, null);

    public VideoChunkResult Push(ReadOnlySpan<byte> chunkMessage, long? arrivalMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Messages are told apart by their first byte alone. An empty message goes to the data
        // chunk parser, which decides whether it is malformed.
        if (chunkMessage.Length > 0 && chunkMessage[0] == ParityMessageType)
        {
            return PushParity(chunkMessage, arrivalMicros);
        }

        if (!VideoChunkHeader.TryRead(chunkMessage, out VideoChunkHeader header, out ReadOnlySpan<byte> payload))
        {
            _malformedChunks++;
            return VideoChunkResult.Malformed;
        }

        bool last = header.ChunkIndex == header.ChunkCount - 1;
        // Every chunk must carry data; Repair likewise treats a recovered length of zero as
        // malformed.
        if (payload.Length == 0)
        {
            _malformedChunks++;
            return VideoChunkResult.Malformed;
        }

        // A header may not claim more chunks than the size limit allows, and the last chunk fixes
        // the frame's real size. With 3 chunks and a 500-byte last payload, the frame is 2 * 1,100
        // + 500 = 2,700 bytes, and it is rejected if that exceeds MaxFrameSize.
        if (header.ChunkCount > _maxChunkCount
            || (last && (header.ChunkCount - 1) * ChunkSize + Math.Max(payload.Length, 1) > _maxFrameSize))
        {
            _rejectedChunks++;
            return VideoChunkResult.Rejected;
        }

        // Only the keyframe bit describes the whole frame. The record boundary bits differ from
        // chunk to chunk, so they are stored per chunk below and kept out of the consistency
        // check.
        VideoChunkFlags frameFlags = header.Flags & VideoChunkFlags.Keyframe;
        if (!TryFindOrOpen(header.StreamId, header.FrameId, header.ChunkCount, frameFlags, header.CaptureMicros,
                header.Rate, header.Reason, header.Change, out StreamState? stream, out Slot? slot, out VideoChunkResult result))
        {
            return result;
        }

        // The Received bitmap keeps one bit per chunk in 64-bit words: chunk 70 is bit 6 of word
        // 1.
        int word = header.ChunkIndex >> 6;
        ulong bit = 1UL << (header.ChunkIndex & 63);
        if ((slot.Received[word] & bit) != 0)
        {
            _duplicateChunks++;
            return VideoChunkResult.Duplicate;
        }

        // Only the first accepted message of a frame sets its arrival time; the duplicates
        // rejected above never do.
        MarkArrival(slot, arrivalMicros);
        slot.Received[word] |= bit;
        slot.ReceivedCount++;
        // Repair needs the lengths to rebuild symbols, and Compact needs both the lengths and the
        // flags to pack and trim the data.
        slot.Lengths![header.ChunkIndex] = (ushort)payload.Length;
        slot.Flags![header.ChunkIndex] = (byte)(header.Flags & (VideoChunkFlags.NalStart | VideoChunkFlags.NalEnd));
        // Each chunk lands at its own fixed offset, so chunks that arrive out of order need no
        // reordering. Compact later closes the gaps that short chunks leave.
        payload.CopyTo(slot.Buffer.AsSpan(header.ChunkIndex * ChunkSize));
        _chunksAccepted++;
        // ObserveProgress runs after ReceivedCount is raised, so its test for more than one item
        // leaves the frame's first chunk out of the reordering estimate.
        ObserveProgress(stream, slot);
        // Settle may repair, deliver and release the slot. The result is FrameCompleted only when
        // the frame was delivered.
        return Settle(stream, slot, header.StreamId);
    }

    private VideoChunkResult PushParity(ReadOnlySpan<byte> message, long? arrivalMicros)
    {
        if (!VideoParityHeader.TryRead(message, out VideoParityHeader header, out ReadOnlySpan<byte> symbol))
        {
            _malformedChunks++;
            return VideoChunkResult.Malformed;
        }

        // Only the chunk count can be checked here; the frame size limit is applied when the last
        // data chunk arrives.
        if (header.ChunkCount > _maxChunkCount)
        {
            _rejectedChunks++;
            return VideoChunkResult.Rejected;
        }

        VideoChunkFlags frameFlags = header.Flags & VideoChunkFlags.Keyframe;
        // A parity message can open a frame's slot on its own, and it must match that frame's
        // header fields just as a data chunk must.
        if (!TryFindOrOpen(header.StreamId, header.FrameId, header.ChunkCount, frameFlags, header.CaptureMicros,
                header.Rate, header.Reason, header.Change, out StreamState? stream, out Slot? slot, out VideoChunkResult result))
        {
            return result;
        }

        // Parity for a frame that is already whole can't help, so it counts as late.
        if (slot.ReceivedCount == slot.ChunkCount)
        {
            _lateChunks++;
            return VideoChunkResult.Late;
        }

        // Two symbols with the same group and index are duplicates, and every symbol of one group
        // must state the same parity count.
        foreach (Parity existing in slot.Parities)
        {
            if (existing.Group == header.GroupIndex && existing.Index == header.ParityIndex)
            {
                _duplicateChunks++;
                return VideoChunkResult.Duplicate;
            }
            if (existing.Group == header.GroupIndex && existing.Count != header.ParityCount)
            {
                _malformedChunks++;
                return VideoChunkResult.Malformed;
            }
        }

        // A frame keeps at most GroupSize symbols per group in total. A parity index must be below
        // the group's data chunk count, which together with the duplicate check bounds the
        // distinct indices per group.
        if (slot.Parities.Count >= VideoParityHeader.GroupCount(slot.ChunkCount) * GroupSize
            || header.ParityIndex >= VideoParityHeader.DataChunksInGroup(header.ChunkCount, header.GroupIndex))
        {
            _rejectedChunks++;
            return VideoChunkResult.Rejected;
        }

        MarkArrival(slot, arrivalMicros);
        // The symbol is copied into a pooled array because the incoming span is valid only during
        // this call. Release returns the array.
        Parity parity = _spareParities.Count > 0 ? _spareParities.Pop() : new Parity();
        parity.Group = header.GroupIndex;
        parity.Index = header.ParityIndex;
        parity.Count = header.ParityCount;
        parity.Symbol = ArrayPool<byte>.Shared.Rent(SymbolSize);
        symbol.CopyTo(parity.Symbol);
        slot.Parities.Add(parity);
        _parityChunks++;

        // Parity counts as progress only while it still brings its group closer
        // to being repairable.
        int missing = MissingInGroup(slot, header.GroupIndex);
        // Example: with 3 chunks missing from a group, the first three symbols of that group
        // refresh the progress time and a fourth does not. Surplus parity therefore can't keep a
        // stalled frame alive.
        if (missing > 0 && slot.Parities.Count(p => p.Group == header.GroupIndex) <= missing)
        {
            ObserveProgress(stream, slot);
        }

        return Settle(stream, slot, header.StreamId);
    }

    /// <summary>
    /// Tracks the largest gap between two progress events of any frame as the stream's reordering
    /// estimate. Once a frame's tail is seen, TryTakeEarlyRepair waits at least twice this long.
    /// </summary>
    private void ObserveProgress(StreamState stream, Slot slot)
    {
        long now = _clockMs();
        // For a frame's first item, LastProgressAtMs still holds the slot's opening time, so there
        // is no real gap to measure yet.
        if (slot.ReceivedCount + slot.Parities.Count > 1)
        {
            stream.ReorderingMs = Math.Max(stream.ReorderingMs, Math.Max(0L, now - slot.LastProgressAtMs));
        }
        slot.LastProgressAtMs = now;
    }

    /// <summary>
    /// Returns the frame's slot, opening one when needed. On failure, result says why and the
    /// matching counter has already been raised.
    /// </summary>
    private bool TryFindOrOpen(
        byte streamId,
        uint frameId,
        int chunkCount,
        VideoChunkFlags frameFlags,
        ulong captureMicros,
        byte rate,
        RateReason reason,
        ushort change,
        [NotNullWhen(true)] out StreamState? stream,
        [NotNullWhen(true)] out Slot? slot,
        out VideoChunkResult result)
    {
        slot = null;
        result = VideoChunkResult.Accepted;
        stream = _streams[streamId];
        if (stream is null)
        {
            // A new stream ID gets a table entry only while fewer than MaxStreams are in use;
            // Reset frees entries again.
            if (_streamCount >= _maxStreams)
            {
                _rejectedChunks++;
                result = VideoChunkResult.Rejected;
                return false;
            }

            stream = _streams[streamId] = new StreamState(_maxFramesInProgress);
            _streamCount++;
        }

        // A frame at or behind the floor was already delivered or given up on, so its chunks are
        // late even when a slot is free.
        if (stream.HasFloor && !IsNewer(frameId, stream.Floor))
        {
            _lateChunks++;
            result = VideoChunkResult.Late;
            return false;
        }

        Slot? found = FindSlot(stream, frameId);
        if (found is null)
        {
            // To make room, AcquireSlot may finish the stream's oldest frame, which delivers or
            // drops it and raises the floor.
            found = AcquireSlot(stream, streamId, frameId);
            if (found is null)
            {
                _lateChunks++;
                result = VideoChunkResult.Late;
                return false;
            }

            // Renting the buffer is what marks the slot in use. The pool may return larger arrays,
            // so only the first chunkCount entries mean anything.
            found.Buffer = ArrayPool<byte>.Shared.Rent(chunkCount * ChunkSize);
            found.Lengths = ArrayPool<ushort>.Shared.Rent(chunkCount);
            found.Flags = ArrayPool<byte>.Shared.Rent(chunkCount);
            // Every per-frame field is reset because slots are reused from frame to frame.
            found.FrameId = frameId;
            found.ChunkCount = chunkCount;
            found.ReceivedCount = 0;
            found.RepairedCount = 0;
            found.FrameFlags = frameFlags;
            found.CaptureMicros = captureMicros;
            found.Rate = rate;
            found.Reason = reason;
            found.Change = change;
            found.StartedAtMs = _clockMs();
            found.LastProgressAtMs = found.StartedAtMs;
            found.EarlyRepairReported = false;
            found.ArrivalSeen = false;
            found.FirstArrivalMicros = null;
            // Only the bitmap words this frame uses are cleared; 100 chunks need (100 + 63) / 64 =
            // 2 words.
            Array.Clear(found.Received, 0, (chunkCount + 63) / 64);
            Array.Clear(found.Lengths, 0, chunkCount);
            Array.Clear(found.Flags, 0, chunkCount);
        }
        else if (found.ChunkCount != chunkCount
            || found.FrameFlags != frameFlags
            || found.CaptureMicros != captureMicros
            || found.Rate != rate
            || found.Reason != reason
            || found.Change != change)
        {
            // Every chunk of a frame must describe the same frame.
            _malformedChunks++;
            result = VideoChunkResult.Malformed;
            return false;
        }

        slot = found;
        return true;
    }

    /// <summary>
    /// Keeps only the first arrival time of a frame. A missing or negative time is stored as null,
    /// and ArrivalSeen stops later messages from filling it in.
    /// </summary>
    private static void MarkArrival(Slot slot, long? arrivalMicros)
    {
        if (slot.ArrivalSeen)
        {
            return;
        }

        slot.ArrivalSeen = true;
        slot.FirstArrivalMicros = arrivalMicros is >= 0L ? arrivalMicros : null;
    }

    private VideoChunkResult Settle(StreamState stream, Slot slot, byte streamId)
    {
        // Repair runs only once every group with gaps has at least as many parity symbols as gaps;
        // until then, parity just accumulates.
        if (slot.ReceivedCount < slot.ChunkCount && slot.Parities.Count > 0 && CanRepair(slot))
        {
            Repair(slot);
        }

        if (slot.ReceivedCount < slot.ChunkCount)
        {
            return VideoChunkResult.Accepted;
        }

        // Deliver finishes older incomplete frames first, then hands out this one and releases its
        // slot.
        Deliver(stream, slot, streamId);
        return VideoChunkResult.FrameCompleted;
    }

    // Recency is unsigned and modular: a frame newer than the head of a
    // wrapped range is smaller than it as a number, so comparing the raw values
    // decides both orders wrongly at the boundary. Signed subtraction is what
    // survives the wrap.
    private static bool IsNewer(uint frameId, uint than) => (int)(frameId - than) > 0;

    /// <summary>
    /// Each read passes the current counter values, so a snapshot already taken doesn't change with
    /// later activity.
    /// </summary>
    public VideoReassemblerStatistics Statistics => new(
        _chunksAccepted, _duplicateChunks, _lateChunks, _malformedChunks, _rejectedChunks,
        _framesDelivered, _framesDropped, _chunksExpected, _chunksLost,
        _parityChunks, _framesRepaired, _framesDamaged);

    /// <summary>
    /// Counts slots that hold a buffer, scanning every stream's slot array on each read.
    /// </summary>
    public int FramesInProgress
    {
        get
        {
            int count = 0;
            foreach (StreamState? stream in _streams)
            {
                if (stream is null)
                {
                    continue;
                }
                foreach (Slot slot in stream.Slots)
                {
                    if (slot.InUse)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }

    /// <summary>
    /// True while a stream is waiting for a keyframe that has not yet arrived.
    /// </summary>
    public bool NeedsKeyframe(byte streamId) => _streams[streamId]?.NeedsKeyframe ?? false;

    /// <summary>
    /// Whether a damaged frame may be delivered rather than given up on.
    /// </summary>
    public void SetDeliverIncomplete(byte streamId, bool deliver)
        => _deliverIncomplete[streamId] = deliver;

    /// <summary>
    /// How many of this stream's frames were damaged: delivered incomplete,
    /// given up on, or never seen at all.
    /// </summary>
    public long DamagedFrames(byte streamId) => Interlocked.Read(ref _damagedByStream[streamId]);

    /// <summary>
    /// Finishes frames that made no progress within <paramref name="age"/>, or that
    /// are too old overall, delivering what is usable of them where allowed.
    /// Returns the number of frames finished.
    /// </summary>
    public int DropIncompleteOlderThan(TimeSpan age)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        long now = _clockMs();
        // Example: with an age of 300 ms at time 10,000, a frame expires if its last progress was
        // at or before 9,700. It also expires if it opened at or before 10,000 - max(4,000, 4,800)
        // = 5,200.
        long threshold = now - (long)age.TotalMilliseconds;
        // A frame still making chunk-by-chunk progress is not expired by the
        // no-progress timeout, but it is still bounded by an absolute age.
        long oldestAllowed = now - Math.Max(MinimumAbsoluteTimeoutMs,
            (long)age.TotalMilliseconds * AbsoluteTimeoutMultiple);
        int dropped = 0;

        // Every stream ID is visited. The checked cast back to byte can't fail, because the table
        // has exactly 256 entries.
        for (int streamId = 0; streamId < _streams.Length; streamId++)
        {
            StreamState? stream = _streams[streamId];
            if (stream is null)
            {
                continue;
            }

            // Expired frames are finished oldest first, so the floor only rises.
            while (OldestExpired(stream, threshold, oldestAllowed) is { } oldest)
            {
                // Older frames still in progress are finished first, so frames leave in order.
                while (OldestOlderThan(stream, oldest) is { } older)
                {
                    FinishIncomplete(stream, older, checked((byte)streamId));
                    dropped++;
                }
                // Each FinishIncomplete releases the slot, so the loop ends once no expired slot
                // remains.
                FinishIncomplete(stream, oldest, checked((byte)streamId));
                dropped++;
            }
        }

        return dropped;
    }

    /// <summary>
    /// Releases all state of one stream.
    /// </summary>
    public void Reset(byte streamId)
    {
        // Returns every slot's pooled buffers and frees the table entry, so the next chunk for
        // this ID starts a fresh stream with no floor. The ID's deliver-incomplete setting and
        // damaged count stay as they were.
        StreamState? stream = _streams[streamId];
        if (stream is null)
        {
            return;
        }

        foreach (Slot slot in stream.Slots)
        {
            Release(slot);
        }
        _streams[streamId] = null;
        _streamCount--;
    }

    public void Reset()
    {
        for (int streamId = 0; streamId < _streams.Length; streamId++)
        {
            // Reset returns at once for an ID that has no stream, so only streams in use do any
            // work.
            Reset(checked((byte)streamId));
        }
    }

    public void Dispose()
    {
        // A second call does nothing. After the first call, Push and DropIncompleteOlderThan
        // throw.
        if (_disposed)
        {
            return;
        }

        Reset();
        _disposed = true;
    }

    /// <summary>
    /// A linear scan over the stream's few slots. At most one in-use slot holds a given frame ID,
    /// because a slot is opened only after this lookup fails.
    /// </summary>
    private static Slot? FindSlot(StreamState stream, uint frameId)
    {
        foreach (Slot slot in stream.Slots)
        {
            if (slot.InUse && slot.FrameId == frameId)
            {
                return slot;
            }
        }
        return null;
    }

    /// <summary>
    /// The comparison handles wraparound, so frame 4,294,967,295 counts as older than frame 2.
    /// </summary>
    private static Slot? OldestInUse(StreamState stream)
    {
        Slot? oldest = null;
        foreach (Slot slot in stream.Slots)
        {
            if (slot.InUse && (oldest is null || IsNewer(oldest.FrameId, slot.FrameId)))
            {
                oldest = slot;
            }
        }
        return oldest;
    }

    /// <summary>
    /// The oldest expired frame is picked rather than any expired one, so DropIncompleteOlderThan
    /// raises the floor in frame order.
    /// </summary>
    private static Slot? OldestExpired(StreamState stream, long threshold, long oldestAllowed)
    {
        Slot? oldest = null;
        foreach (Slot slot in stream.Slots)
        {
            if (slot.InUse
                && (slot.LastProgressAtMs <= threshold || slot.StartedAtMs <= oldestAllowed)
                && (oldest is null || IsNewer(oldest.FrameId, slot.FrameId)))
            {
                oldest = slot;
            }
        }
        return oldest;
    }

    /// <summary>
    /// Returns the oldest in-use frame before the given one, or null. Deliver calls it repeatedly
    /// as each frame it finds is released.
    /// </summary>
    private static Slot? OldestOlderThan(StreamState stream, Slot than)
    {
        Slot? oldest = null;
        foreach (Slot slot in stream.Slots)
        {
            if (slot.InUse && slot != than && IsNewer(than.FrameId, slot.FrameId)
                && (oldest is null || IsNewer(oldest.FrameId, slot.FrameId)))
            {
                oldest = slot;
            }
        }
        return oldest;
    }

    private Slot? AcquireSlot(StreamState stream, byte streamId, uint frameId)
    {
        // A free slot is used first; only when every slot is busy can a newer frame push out the
        // oldest.
        foreach (Slot slot in stream.Slots)
        {
            if (!slot.InUse)
            {
                return slot;
            }
        }

        // All slots are taken: a newer frame evicts the oldest one, an older
        // frame is too late to get in.
        Slot? oldest = OldestInUse(stream);
        // If the incoming frame isn't newer than the oldest busy one, nothing is evicted, and the
        // caller reports the chunk as late.
        if (oldest is null || !IsNewer(frameId, oldest.FrameId))
        {
            return null;
        }

        // Finishing may deliver the evicted frame's usable records. Either way it releases the
        // buffers, leaving the slot free for the caller.
        FinishIncomplete(stream, oldest, streamId);
        return oldest;
    }

    // Frames between the last delivered one and this one that were never
    // finished here were lost without a single chunk arriving.
    private void CountSkipped(StreamState stream, uint frameId, byte streamId)
    {
        // Before any delivery there is no reference point, so nothing counts as skipped.
        if (!stream.HasDelivered)
        {
            return;
        }

        // Example: after frame 10 is delivered and frame 12 is dropped, finishing frame 14 gives
        // 14 - 10 - 1 - 1 = 2 skipped frames, namely 11 and 13.
        long skipped = frameId - stream.LastDelivered - 1u - stream.FinishedSinceDelivery;
        if (skipped > 0)
        {
            _framesDropped += skipped;
            _framesDamaged += skipped;
            _damagedByStream[streamId] += skipped;
            // Skipped frames never showed their size, so their lost chunks are counted with the
            // chunk count of the stream's last finished frame.
            _chunksExpected += skipped * stream.LastChunkCount;
            _chunksLost += skipped * stream.LastChunkCount;
            // Adding them to FinishedSinceDelivery keeps a later call for a newer frame from
            // counting the same gap again.
            stream.FinishedSinceDelivery += skipped;
            // With damaged delivery on, a gap is reported as a whole-frame loss naming the frame
            // just before this one. Otherwise the stream waits for a keyframe.
            if (_deliverIncomplete[streamId])
            {
                stream.LostWhole = true;
                stream.LostWholeFrame = frameId - 1u;
                return;
            }
            stream.NeedsKeyframe = true;
        }
    }

    /// <summary>
    /// Either delivers the frame's usable records, or drops it with statistics and a discard event;
    /// in both cases the slot ends up released.
    /// </summary>
    private void FinishIncomplete(StreamState stream, Slot slot, byte streamId)
    {
        int lost = slot.ChunkCount - slot.ReceivedCount;
        bool keyframe = (slot.FrameFlags & VideoChunkFlags.Keyframe) != 0;
        // A damaged frame is delivered only if it has data and has something to build on, meaning
        // an earlier delivery or being a keyframe itself. The stream must also not be waiting for
        // a keyframe already.
        if (_deliverIncomplete[streamId]
            && slot.ReceivedCount > 0
            && (stream.HasDelivered || keyframe)
            && !stream.NeedsKeyframe)
        {
            // If trimming leaves no whole record, the frame falls through and is dropped instead.
            int length = Compact(slot, whole: false);
            if (length > 0)
            {
                Finish(stream, slot, streamId, length, isComplete: false, lost);
                return;
            }
        }

        // Gaps before this frame are counted first, while FinishedSinceDelivery doesn't include
        // this frame yet.
        CountSkipped(stream, slot.FrameId, streamId);
        RaiseFloor(stream, slot.FrameId);
        _framesDropped++;
        _framesDamaged++;
        _damagedByStream[streamId]++;
        _chunksExpected += slot.ChunkCount;
        _chunksLost += lost;
        // Counting the dropped frame here keeps the next CountSkipped from also counting it as
        // skipped.
        stream.FinishedSinceDelivery++;
        stream.LastChunkCount = slot.ChunkCount;

        // With damaged delivery on, a lost non-key frame after an earlier delivery only raises
        // LostWhole, while a lost keyframe or a loss before any delivery also demands a keyframe.
        // With it off, every drop demands one.
        if (_deliverIncomplete[streamId])
        {
            stream.LostWhole = true;
            stream.LostWholeFrame = slot.FrameId;
            if (!stream.HasDelivered || keyframe)
            {
                stream.NeedsKeyframe = true;
            }
        }
        else
        {
            stream.NeedsKeyframe = true;
        }

        try
        {
            FrameDiscarded?.Invoke(new DiscardedVideoFrame(streamId, slot.FrameId, slot.CaptureMicros, slot.FirstArrivalMicros, lost));
        }
        catch (Exception)
        {
            // A failing handler must not keep the slot from being released.
        }

        Release(slot);
    }

    private void Deliver(StreamState stream, Slot completed, byte streamId)
    {
        // Older frames can no longer complete in order; finish them first.
        while (OldestOlderThan(stream, completed) is { } older)
        {
            // Each finish releases the frame it found, so the loop moves on to the next older
            // frame until none remains.
            FinishIncomplete(stream, older, streamId);
        }

        // A complete frame is packed without trimming, so the handler gets every chunk's bytes in
        // order, with only the padding gaps removed.
        int length = Compact(completed, whole: true);
        Finish(stream, completed, streamId, length, isComplete: true, lostChunks: 0);
    }

    /// <summary>
    /// Records the delivery and updates keyframe and loss state, then hands the packed bytes to the
    /// handler and releases the slot even if the handler throws.
    /// </summary>
    private void Finish(StreamState stream, Slot slot, byte streamId, int length, bool isComplete, int lostChunks)
    {
        // This must run before LastDelivered changes, since it measures the gap from the previous
        // delivery.
        CountSkipped(stream, slot.FrameId, streamId);
        bool keyframe = (slot.FrameFlags & VideoChunkFlags.Keyframe) != 0;
        // A complete keyframe clears both the keyframe need and any pending whole-loss report. A
        // damaged keyframe, or a first delivery that isn't a keyframe, leaves the stream waiting
        // for one.
        if (keyframe)
        {
            stream.NeedsKeyframe = !isComplete;
            if (isComplete)
            {
                stream.LostWhole = false;
            }
        }
        else if (!stream.HasDelivered)
        {
            stream.NeedsKeyframe = true;
        }

        stream.LastDelivered = slot.FrameId;
        stream.HasDelivered = true;
        stream.FinishedSinceDelivery = 0;
        stream.LastChunkCount = slot.ChunkCount;
        RaiseFloor(stream, slot.FrameId);
        _framesDelivered++;
        _chunksExpected += slot.ChunkCount;
        _chunksLost += lostChunks;
        if (slot.RepairedCount > 0 && isComplete)
        {
            _framesRepaired++;
        }

        if (!isComplete)
        {
            _framesDamaged++;
            _damagedByStream[streamId]++;
        }
        else
        {
            // Each complete frame shrinks the reordering estimate by 2%, so 100 ms falls to 98 ms
            // and old spikes fade.
            stream.ReorderingMs *= 0.98;
        }

        try
        {
            // The data is a span over the slot's pooled buffer, which returns to the pool in the
            // finally block, so a handler has to copy any bytes it keeps after the call.
            _onFrame(new VideoFrame(
                streamId,
                slot.FrameId,
                keyframe,
                slot.CaptureMicros,
                slot.Rate,
                slot.Reason,
                slot.Change,
                slot.Buffer.AsSpan(0, length),
                isComplete,
                lostChunks,
                slot.RepairedCount > 0,
                slot.FirstArrivalMicros));
        }
        finally
        {
            Release(slot);
        }
    }

    /// <summary>
    /// The floor only moves forward: finishing an older frame after a newer one leaves the floor at
    /// the newer ID.
    /// </summary>
    private static void RaiseFloor(StreamState stream, uint frameId)
    {
        if (!stream.HasFloor || IsNewer(frameId, stream.Floor))
        {
            stream.Floor = frameId;
            stream.HasFloor = true;
        }
    }

    /// <summary>
    /// Moves the received chunks together at the start of the buffer and returns
    /// the length. Unless the whole frame is present, each run of received chunks
    /// is trimmed to the records it holds whole, found by their start codes.
    /// </summary>
    private static int Compact(Slot slot, bool whole)
    {
        byte[] buffer = slot.Buffer!;
        ushort[] lengths = slot.Lengths!;
        byte[] flags = slot.Flags!;
        int written = 0;
        int index = 0;

        // The walk works on runs of consecutive received chunks; missing chunks contribute
        // nothing.
        while (index < slot.ChunkCount)
        {
            if (!IsReceived(slot, index))
            {
                index++;
                continue;
            }

            int runStart = index;
            while (index < slot.ChunkCount && IsReceived(slot, index))
            {
                index++;
            }
            int runEnd = index;

            int runOffset = runStart * ChunkSize;
            int runLength = 0;
            int position = runOffset;
            // A chunk is shorter than ChunkSize when its payload was, so each chunk is slid left
            // to follow the previous one. Span CopyTo handles the overlapping ranges.
            for (int chunk = runStart; chunk < runEnd; chunk++)
            {
                Span<byte> data = buffer.AsSpan(chunk * ChunkSize, lengths[chunk]);
                if (chunk * ChunkSize != position)
                {
                    data.CopyTo(buffer.AsSpan(position));
                }
                position += data.Length;
                runLength += data.Length;
            }

            Span<byte> run = buffer.AsSpan(runOffset, runLength);
            int keepFrom = 0;
            int keepTo = runLength;
            if (!whole)
            {
                // A run that doesn't start at chunk 0 may begin mid-record unless its first chunk
                // carries the start mark; repaired chunks carry no marks. Such a run is cut to
                // begin at its first start code, or dropped if it has none.
                if (runStart > 0 && ((VideoChunkFlags)flags[runStart] & VideoChunkFlags.NalStart) == 0)
                {
                    int first = run.IndexOf(StartCode);
                    // A zero just before the three-byte start code is kept as part of a four-byte
                    // one. If the first 0, 0, 1 sits at offset 3 and offset 2 holds zero, the kept
                    // bytes start at 2.
                    keepFrom = first < 0 ? runLength : first > 0 && run[first - 1] == 0 ? first - 1 : first;
                }
                // A run that stops before the last chunk, with no end mark on its final chunk,
                // loses everything from its last start code on, because that record is cut off.
                if (runEnd < slot.ChunkCount && ((VideoChunkFlags)flags[runEnd - 1] & VideoChunkFlags.NalEnd) == 0)
                {
                    int last = run.LastIndexOf(StartCode);
                    keepTo = last < 0 ? 0 : last > 0 && run[last - 1] == 0 ? last - 1 : last;
                }
            }

            // A run with nothing left after trimming is skipped. Kept bytes move down to the write
            // position, which never passes them because written grows only by kept lengths.
            if (keepTo > keepFrom)
            {
                Span<byte> kept = run[keepFrom..keepTo];
                if (runOffset + keepFrom != written)
                {
                    kept.CopyTo(buffer.AsSpan(written));
                }
                written += kept.Length;
            }
        }

        // For a complete frame, this is the sum of all the chunk lengths.
        return written;
    }

    private static ReadOnlySpan<byte> StartCode => [0, 0, 1];

    private static bool IsReceived(Slot slot, int index)
        => (slot.Received[index >> 6] & (1UL << (index & 63))) != 0;

    /// <summary>
    /// True when every group with gaps holds at least as many parity symbols as gaps; one short
    /// group makes the frame unrepairable for now.
    /// </summary>
    private static bool CanRepair(Slot slot)
    {
        int groups = VideoParityHeader.GroupCount(slot.ChunkCount);
        for (int group = 0; group < groups; group++)
        {
            int missing = MissingInGroup(slot, group);
            if (missing == 0)
            {
                continue;
            }

            int available = 0;
            foreach (Parity parity in slot.Parities)
            {
                if (parity.Group == group)
                {
                    available++;
                }
            }
            if (available < missing)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Counts the absent data chunks in one group, taking the group's data count from
    /// DataChunksInGroup rather than from GroupSize.
    /// </summary>
    private static int MissingInGroup(Slot slot, int group)
    {
        int dataCount = VideoParityHeader.DataChunksInGroup(slot.ChunkCount, group);
        int received = 0;
        for (int chunk = group * GroupSize; chunk < group * GroupSize + dataCount; chunk++)
        {
            if (IsReceived(slot, chunk))
            {
                received++;
            }
        }
        return dataCount - received;
    }

    private void Repair(Slot slot)
    {
        // Decodes group by group. Groups repaired before a failure stay repaired.
        int groups = VideoParityHeader.GroupCount(slot.ChunkCount);
        for (int group = 0; group < groups; group++)
        {
            int dataCount = VideoParityHeader.DataChunksInGroup(slot.ChunkCount, group);
            int first = group * GroupSize;
            int missing = 0;

            // Each symbol is the chunk's length followed by its zero-padded data.
            for (int i = 0; i < dataCount; i++)
            {
                int chunk = first + i;
                bool present = IsReceived(slot, chunk);
                _groupPresent[i] = present;
                Span<byte> symbol = _groupData.AsSpan(i * SymbolSize, SymbolSize);
                if (present)
                {
                    // The tail is zeroed explicitly because _groupData is reused across groups and
                    // frames, and a symbol's padding must be zeros.
                    ushort length = slot.Lengths![chunk];
                    BinaryPrimitives.WriteUInt16LittleEndian(symbol, length);
                    slot.Buffer.AsSpan(chunk * ChunkSize, length).CopyTo(symbol[2..]);
                    symbol[(2 + length)..].Clear();
                }
                else
                {
                    missing++;
                }
            }

            // A group with no gaps needs no decoding.
            if (missing == 0)
            {
                continue;
            }

            int used = 0;
            foreach (Parity parity in slot.Parities)
            {
                // Only as many symbols as there are gaps are passed to the decoder, taken in list
                // order.
                if (parity.Group == group && used < missing)
                {
                    parity.Symbol.AsSpan(0, SymbolSize).CopyTo(_groupParity.AsSpan(used * SymbolSize));
                    _groupIndices[used] = parity.Index;
                    used++;
                }
            }

            // The missing positions are marked absent, and the loop below reads the recovered
            // symbols back from those positions of _groupData. If decoding fails, the later groups
            // are left untouched and the frame stays incomplete.
            if (!ParityCode.Decode(
                    _groupData,
                    dataCount,
                    SymbolSize,
                    _groupPresent.AsSpan(0, dataCount),
                    _groupParity.AsSpan(0, used * SymbolSize),
                    _groupIndices.AsSpan(0, used)))
            {
                return;
            }

            for (int i = 0; i < dataCount; i++)
            {
                if (_groupPresent[i])
                {
                    continue;
                }

                int chunk = first + i;
                Span<byte> symbol = _groupData.AsSpan(i * SymbolSize, SymbolSize);
                ushort length = BinaryPrimitives.ReadUInt16LittleEndian(symbol);
                // A recovered length of zero or above ChunkSize can't belong to a valid chunk.
                // Repair stops, and the frame waits for more data or for its timeout.
                if (length > ChunkSize || length == 0)
                {
                    _malformedChunks++;
                    return;
                }

                symbol.Slice(2, length).CopyTo(slot.Buffer.AsSpan(chunk * ChunkSize));
                slot.Lengths![chunk] = length;
                // Repaired chunks carry no record boundary marks, so Compact never trusts their
                // edges as boundaries.
                slot.Flags![chunk] = 0;
                slot.Received[chunk >> 6] |= 1UL << (chunk & 63);
                slot.ReceivedCount++;
                // A nonzero RepairedCount marks the frame as repaired, both in the statistics and
                // in the delivered frame.
                slot.RepairedCount++;
            }
        }
    }

    private void Release(Slot slot)
    {
        // Each field is nulled before its array goes back to the pool, and a null Buffer is what
        // makes InUse false. The Received bitmap is left as is and cleared when the slot next
        // opens.
        byte[]? buffer = slot.Buffer;
        if (buffer is not null)
        {
            slot.Buffer = null;
            ArrayPool<byte>.Shared.Return(buffer);
        }

        ushort[]? lengths = slot.Lengths;
        if (lengths is not null)
        {
            slot.Lengths = null;
            ArrayPool<ushort>.Shared.Return(lengths);
        }

        byte[]? flags = slot.Flags;
        if (flags is not null)
        {
            slot.Flags = null;
            ArrayPool<byte>.Shared.Return(flags);
        }

        foreach (Parity parity in slot.Parities)
        {
            byte[]? symbol = parity.Symbol;
            if (symbol is not null)
            {
                parity.Symbol = null;
                ArrayPool<byte>.Shared.Return(symbol);
            }
            // Each parity object goes back to the spare stack for PushParity to reuse.
            _spareParities.Push(parity);
        }
        slot.Parities.Clear();
    }

    /// <summary>
    /// One received parity symbol: its group, its index within that group's parity, the group's
    /// stated parity count, and the pooled symbol bytes.
    /// </summary>
    private sealed class Parity
    {
        public byte Group;
        public byte Index;
        public byte Count;
        public byte[]? Symbol;
    }

    /// <summary>
    /// Reassembly state of one frame. Received and Parities are allocated once per slot and reused,
    /// while Buffer, Lengths and Flags are rented for each frame.
    /// </summary>
    private sealed class Slot
    {
        public byte[]? Buffer;
        public ushort[]? Lengths;
        public byte[]? Flags;
        public uint FrameId;
        public int ChunkCount;
        public int ReceivedCount;
        public int RepairedCount;
        public VideoChunkFlags FrameFlags;
        public ulong CaptureMicros;
        public byte Rate;
        public RateReason Reason;
        public ushort Change;
        public long StartedAtMs;
        public long LastProgressAtMs;
        public bool EarlyRepairReported;
        public bool ArrivalSeen;
        public long? FirstArrivalMicros;

        /// <summary>
        /// A slot is in use exactly while it holds a rented buffer.
        /// </summary>
        public bool InUse => Buffer is not null;

        /// <summary>
        /// Sized for the largest possible chunk count, (7,627 + 63) / 64 = 120 words, so it never
        /// needs reallocating.
        /// </summary>
        public readonly ulong[] Received = new ulong[(MaximumChunkCount + 63) / 64];
        public readonly List<Parity> Parities = [];
    }

    /// <summary>
    /// Per-stream ordering and loss state shared by every slot of the stream.
    /// </summary>
    private sealed class StreamState
    {
        public readonly Slot[] Slots;
        /// <summary>
        /// The newest frame delivered or dropped; chunks at or behind it are late.
        /// </summary>
        public uint Floor;
        public bool HasFloor;
        public uint LastDelivered;
        public bool HasDelivered;
        public int LastChunkCount;
        /// <summary>
        /// Counts frames finished since LastDelivered, so that CountSkipped can tell frames never
        /// seen from frames already accounted for.
        /// </summary>
        public long FinishedSinceDelivery;
        public bool NeedsKeyframe;
        public bool LostWhole;
        public uint LostWholeFrame;
        public double ReorderingMs;

        public StreamState(int slots)
        {
            // Every slot is created up front, so a stream's slot count is fixed for its lifetime.
            Slots = CreateSlots(slots);
        }

        private static Slot[] CreateSlots(int count)
        {
            Slot[] slots = new Slot[count];
            for (int i = 0; i < count; i++)
            {
                slots[i] = new Slot();
            }
            return slots;
        }
    }
}
