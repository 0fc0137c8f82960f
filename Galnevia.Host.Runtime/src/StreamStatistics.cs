namespace Galnevia.Host.Runtime;

using System;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;

/// <summary>One stream's counters since stream start.</summary>
public sealed record StreamStatistics(
    byte StreamId,
    int Width,
    int Height,
    string EncoderName,
    long FramesCaptured,
    long FramesSent,
    long Keyframes,
    long FramesSkipped,
    long BytesSent,
    long ChunksSent,
    TimeSpan EncodeTime)
{
    /// <summary>The accepted session that owns this stream when one exists.</summary>
    public SessionId? SessionId { get; init; }

    /// <summary>Current ceiling requested for the entire session.</summary>
    public int CeilingKbps { get; init; }

    /// <summary>Current encoder target after dividing the ceiling across streams.</summary>
    public int EncoderKbps { get; init; }

    /// <summary>Whether the capture window had recent source changes.</summary>
    public bool InMotion { get; init; }

    /// <summary>Transitions between still and in-motion pacing.</summary>
    public long MotionChanges { get; init; }

    /// <summary>Parity chunks emitted to aid client-side packet recovery.</summary>
    public long ParityChunksSent { get; init; }

    /// <summary>Client requests for a replacement keyframe.</summary>
    public long RepairRequests { get; init; }

    /// <summary>Whether unrecoverable data loss is outstanding.</summary>
    public bool Lossy { get; init; }

    /// <summary>Whether the adaptive policy withheld the cursor from this stream.</summary>
    public bool PointerLeftOut { get; init; }

    /// <summary>Encoded picture width, when it differs from capture.</summary>
    public int PictureWidth { get; init; }

    /// <summary>Encoded picture height, when it differs from capture.</summary>
    public int PictureHeight { get; init; }

    /// <summary>Encoder speed selected by adaptation.</summary>
    public int Speed { get; init; }

    /// <summary>Frames whose I420 layout retained an in-memory conversion.</summary>
    public long PreparedI420Frames { get; init; }

    /// <summary>Whether the retained conversion is still active.</summary>
    public bool PreparedI420Active { get; init; }

    /// <summary>Worker width configured for software H.264 on this stream.</summary>
    public int ConfiguredSoftwareWorkers { get; init; }

    /// <summary>Encoder implementation, backend, and per-call coding options.</summary>
    public string EncoderConfiguration { get; init; }

    /// <summary>Path proven for encoder input layout since capture was enabled.</summary>
    public string EncoderInputPath { get; init; } = "unobserved";

    /// <summary>Frames retained per second in the recent observation window.</summary>
    public double FreshFramesPerSecond { get; init; }

    /// <summary>Compositor presentations per second in the recent observation window.</summary>
    public double CompositorPresentationRate { get; init; }

    /// <summary>Encoder frame rate selected by the adaptive policy.</summary>
    public int Rate { get; init; }

    /// <summary>Captured frames omitted by target-rate decimation.</summary>
    public long ChangesSkipped { get; init; }

    /// <summary>Dominant state behind the most recent rate decision.</summary>
    public RateReason Reason { get; init; }

    /// <summary>Average encode time per sent frame, or zero before the first sent frame.</summary>
    public double AverageEncodeMilliseconds => FramesSent > 0
        ? EncodeTime.TotalMilliseconds / FramesSent
        : 0;

    /// <summary>Age of the freshest displayed pixels when the encoder selected them.</summary>
    public LatencySummary? HostCaptureAge { get; init; }

    /// <summary>Encoder thread busy time.</summary>
    public LatencySummary? HostEncodeDuration { get; init; }

    /// <summary>Send/write time for completed media.</summary>
    public LatencySummary? HostSendDuration { get; init; }

    /// <summary>Host delay added while absorbing keyframe size variation.</summary>
    public LatencySummary? HostPacingDelay { get; init; }
}
