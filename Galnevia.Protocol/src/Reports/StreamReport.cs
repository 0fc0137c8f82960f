namespace Galnevia.Protocol.Reports;

/// <summary>
/// One live video stream as seen by the host: identity and picture geometry
/// plus the running counters. <c>Fps</c> is smoothed; the counters are running
/// totals for the stream's life, except <c>FrameRateLowest</c> which is a
/// low-water mark.
/// </summary>
public sealed record StreamReport(
    int Id,
    int Width,
    int Height,
    int PictureWidth,
    int PictureHeight,
    string Codec,
    double Fps,
    long Frames,
    long FramesSkipped,
    long Keyframes,
    long RepairRequests,
    long FramesDamaged,
    double BitrateKbps,
    int? CeilingKbps,
    double? AverageEncodeMs,
    double? AverageDecodeMs,
    double? LatencyMs,
    int Speed,
    bool Lossy)
{
    /// <summary>Quality 0..51, lossy streams only.</summary>
    public int? Rate { get; init; }

    /// <summary>The lowest Fps the stream has reached; shown beside the axis.</summary>
    public double? FrameRateLowest { get; init; }

    /// <summary>
    /// Host-created frame replacements triggered by newer dirty content,
    /// including content discovered after a renderer timeout. No wire frame
    /// exists for these changes.
    /// </summary>
    public long? ChangesMissed { get; init; }

    /// <summary>
    /// Stale renderer records replaced before a completed wire frame existed.
    /// </summary>
    public long? ChangesSkipped { get; init; }

    /// <summary>
    /// Distinct completed wire frames the consuming client generation
    /// presented. Clients of an ended generation or no longer served by the
    /// stream do not count. <c>Frames</c> is the completed + skipped lifetime
    /// basis; <c>ChangesMissed</c> and wire losses are intentionally outside
    /// that basis.
    /// </summary>
    public long? FramesPresented { get; init; }

    /// <summary>
    /// Client presentation age from the host frame's publication instant.
    /// Intervals use the client's first user-visible presentation of each
    /// displayed frame and exclude local user-interface work.
    /// </summary>
    public double? AveragePublishToPresentMs { get; init; }

    /// <summary>
    /// Highest publish-to-present age carried by the heartbeat. Ages are
    /// valid only for the recorded client generation and host clock.
    /// </summary>
    public double? PeakPublishToPresentMs { get; init; }

    /// <summary>Host CPU render timestamp to fresh-content detection.</summary>
    public LatencySummary? HostCaptureAge { get; init; }

    /// <summary>Borrowed capture to encoded CPU bitstream.</summary>
    public LatencySummary? HostEncodeDuration { get; init; }

    /// <summary>First datagram publication to last chunk completion.</summary>
    public LatencySummary? HostSendDuration { get; init; }

    /// <summary>Encoded bitstream to first datagram publication.</summary>
    public LatencySummary? HostPacingDelay { get; init; }

    /// <summary>Host CPU render timestamp to first chunk receipt.</summary>
    public LatencySummary? ClientFirstChunkAge { get; init; }

    /// <summary>First chunk receipt to payload reassembly.</summary>
    public LatencySummary? ClientReassemblyDuration { get; init; }

    /// <summary>Payload reassembly until decode starts.</summary>
    public LatencySummary? ClientDecodeQueueDuration { get; init; }

    /// <summary>Host CPU render timestamp to decoded texture readiness.</summary>
    public LatencySummary? ClientDecodedAge { get; init; }

    /// <summary>Decoded texture readiness to presentation completion.</summary>
    public LatencySummary? ClientSinkDuration { get; init; }

    /// <summary>
    /// Host CPU publication to first user-visible client presentation. This is
    /// the whole-client pipeline duration and is client-only rather than part
    /// of the exhaustive host subtotal.
    /// </summary>
    public LatencySummary? ClientPublishToPresentDuration { get; init; }
}
