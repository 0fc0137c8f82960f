/*
 * Declares what a receiver hands out for a rebuilt picture, what it reports for one dropped before
 * decoding, and the limits a reassembler runs under. VideoFrame is a ref struct over a span, so it
 * cannot be stored on the heap or outlive the call that produced it, and its Data stays valid only
 * until the next frame is requested. DiscardedVideoFrame is an ordinary value that can be kept for
 * counting.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Video;

/// <summary>A picture handed out by a reassembler, valid only until the next one is requested.</summary>
public readonly ref struct VideoFrame {
    internal VideoFrame(byte streamId, uint frameId, bool isKeyframe,
                        ulong captureMicros, byte rate, RateReason reason, ushort change,
                        ReadOnlySpan<byte> data,
                        bool isComplete, int lostChunks, bool repaired, long? firstArrivalMicros) {
        StreamId = streamId;
        FrameId = frameId;
        IsKeyframe = isKeyframe;
        CaptureMicros = captureMicros;
        Rate = rate;
        Reason = reason;
        Change = change;
        // The span is kept as given, with no copy, so it refers to whatever memory the reassembler
        // built the frame in.
        Data = data;
        IsComplete = isComplete;
        LostChunks = lostChunks;
        Repaired = repaired;
        FirstArrivalMicros = firstArrivalMicros;
    }

    public byte StreamId { get; }
    public uint FrameId { get; }
    public bool IsKeyframe { get; }
    public ulong CaptureMicros { get; }

    /// <summary>Server pictures per second after this frame, and what changed it.</summary>
    public byte Rate { get; }
    public RateReason Reason { get; }
    public ushort Change { get; }

    /// <summary>
    /// The bytes of the frame in order; see <see cref="IsComplete"/>.
    /// </summary>
    public ReadOnlySpan<byte> Data { get; }

    public bool IsComplete { get; }
    public int LostChunks { get; }

    /// <summary>Whether parity restored lost chunks of this frame.</summary>
    public bool Repaired { get; }

    /// <summary>
    /// When the frame's first datagram arrived, in microseconds, or null when unknown.
    /// </summary>
    public long? FirstArrivalMicros { get; }
}

/// <summary>The identity of a picture that ended without reaching the decoder, for counting.</summary>
public readonly record struct DiscardedVideoFrame(
    byte StreamId,
    uint FrameId,
    ulong CaptureMicros,
    long? FirstArrivalMicros,
    int LostChunks);

public sealed class VideoReassemblerOptions {
    public int MaxStreams { get; init; } = 16;
    public int MaxFramesInProgress { get; init; } = 4;
    /// <summary>
    /// The default matches the packetizer's 8 MiB cap, so by default the largest frame a packetizer
    /// sends is within the limit.
    /// </summary>
    public int MaxFrameSize { get; init; } = VideoPacketizer.MaxFrameSize;

    public bool DeliverIncomplete { get; init; }
}
