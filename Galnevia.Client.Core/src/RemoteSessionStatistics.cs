namespace Galnevia.Client.Core;

using Galnevia.Client.Core.Devices;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using System.Text.Json.Serialization;

/// <summary>
/// What a session needs to report its health, delivered in one block.
/// </summary>
public sealed record RemoteSessionStatistics(
    ConnectionPath Path,
    double? RoundTripMilliseconds,
    double? ClockOffsetMilliseconds,
    IReadOnlyList<RemoteStreamStatistics> Streams,
    long RejectedPackets,
    long DroppedPackets,
    long FramesLost,
    SessionSocketStatistics Socket,
    DeviceStatistics? Devices = null)
{
    /// <summary>The latest live mouse reading; left out of serialized output.</summary>
    [JsonIgnore]
    public LiveSample<LiveMouseReading>? LiveMouse { get; init; }

    /// <summary>The session's mode, once known.</summary>
    public SessionMode? Mode { get; init; }

    /// <summary>The host's latest link report, if one has arrived.</summary>
    public LinkReportMessage? Link { get; init; }

    /// <summary>What the host says it supports.</summary>
    public HostFeatures Host { get; init; }

    /// <summary>The stalls of the recent past.</summary>
    public IReadOnlyList<StallReport> Stalls { get; init; } = [];

    /// <summary>
    /// The keyboard layout reports heard from the host, in arrival order.
    /// </summary>
    public IReadOnlyList<KeyboardLayoutReport> Keyboard { get; init; }
}

/// <summary>A stream's counters at one moment, counted since it started.</summary>
internal readonly record struct StreamCounters(
    long Chunks,
    long Frames,
    long Decoded,
    long Shown,
    long Dropped,
    long Damaged,
    long Repaired,
    bool AwaitingKeyframe);
