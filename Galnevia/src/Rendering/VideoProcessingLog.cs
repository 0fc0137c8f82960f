/*
 * Logs each video monitor's upscaling decision from the session statistics, but only when it
 * differs from the last one logged for that monitor or when 30 seconds have passed. Observe is
 * called repeatedly with fresh statistics. It remembers the last logged snapshot and its Stopwatch
 * timestamp for each stream id, and SameDecision decides what counts as a change. Frame rates are
 * not part of the decision, so they only appear when a decision is logged anyway. When the session
 * id changes, everything remembered is discarded.
 */
using System.Diagnostics;
using Galnevia.Client.Core;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client.Rendering;

/// <summary>
/// Keeps the video-processing log useful: it records each DISTINCT decision
/// — what was requested, what runs now, on which backend (and backend
/// version). An unchanged decision is logged at most every 30 seconds, so
/// the decoded/presented frame rates can always be read without tripling
/// the log.
/// </summary>
internal sealed class VideoProcessingLog
{
    private readonly ILogger? _log;

    /// <summary>
    /// Keyed by stream id; holds the snapshot last written to the log and the Stopwatch tick count
    /// at that moment, never a snapshot that was skipped.
    /// </summary>
    private readonly Dictionary<byte, (VideoProcessingSnapshot Snapshot, long AtTimestamp)> _last;
    /// <summary>
    /// Session that the entries in _last belong to, so entries from one session cannot suppress the
    /// first log lines of the next.
    /// </summary>
    private string _session;

    public VideoProcessingLog(ILogger? log)
    {
        _log = log;
        _last = new Dictionary<byte, (VideoProcessingSnapshot, long)>();
        _session = string.Empty;
    }

    /// <summary>Logs every video monitor's processing decision that changed
    /// (or repeated after 30 seconds).</summary>
    public void Observe(string sessionId, RemoteSessionStatistics statistics)
    {
        if (_log is null)
        {
            return;
        }

        if (_session != sessionId)
        {
            _session = sessionId;
            _last.Clear();
        }

        foreach (var stream in statistics.Streams)
        {
            var processing = stream.VideoProcessing;
            if (processing is null)
            {
                continue; // not a video monitor
            }

            var snapshot = processing.Sanitized();
            // Uses monotonic Stopwatch ticks rather than wall-clock time, so a system clock change
            // cannot stretch or shorten the 30-second window.
            var now = Stopwatch.GetTimestamp();
            // Skips only when all three hold: the stream was logged before, the decision matches,
            // and less than 30 seconds have elapsed. For example, an unchanged decision logged at
            // 0 s is skipped at 10 s and at 29 s, then logged again at 31 s, which restarts the
            // window.
            if (_last.TryGetValue(stream.StreamId, out var previous) &&
                SameDecision(previous.Snapshot, snapshot) &&
                Stopwatch.GetElapsedTime(previous.AtTimestamp, now) < TimeSpan.FromSeconds(30))
            {
                continue;
            }

            _last[stream.StreamId] = (snapshot, now);
            // Decoded fps is rounded to two places and sent as null when NaN or infinite; frame
            // rate is rounded to one place; both come from the stream, not the snapshot.
            _log.LogInformation(
                "Video processing of session {SessionId}, monitor {MonitorId}: " +
                "requested {RequestedUpscaler}, active {ActiveUpscaler}, backend {VideoBackend}, " +
                "version {VideoBackendVersion}, adapter {VideoAdapter}, generation {VideoDeviceGeneration}, " +
                "reason {VideoProcessingReason}, input {VideoInputWidth}x{VideoInputHeight}, " +
                "output {VideoOutputWidth}x{VideoOutputHeight}, CPU submit {VideoCpuSubmitMs} ms, " +
                "GPU processing {VideoGpuMs} ms ({VideoGpuTimingScope}), " +
                "renderer enhanced submissions {VideoProcessedFrames}, renderer ordinary submissions " +
                "{VideoBypassedFrames}, renderer fallback attempts {VideoFallbacks}, decoded {VideoDecodedFps} fps, " +
                "unique presented frames {VideoPresentedFrames}, frame rate {VideoFrameRate} of {VideoTargetRate} fps",
                sessionId, stream.StreamId, snapshot.Requested, snapshot.Active, snapshot.Backend,
                snapshot.Version, snapshot.Adapter, snapshot.DeviceGeneration, snapshot.Reason,
                snapshot.InputWidth, snapshot.InputHeight, snapshot.OutputWidth, snapshot.OutputHeight,
                snapshot.CpuSubmitMs, snapshot.GpuMs, snapshot.GpuTimingScope,
                snapshot.ProcessedFrames, snapshot.BypassedFrames, snapshot.Fallbacks,
                double.IsFinite(stream.FramesPerSecond) ? Math.Round(stream.FramesPerSecond, 2) : null,
                stream.Presentation?.FramesPresented, stream.FrameRate is double fr ? Math.Round(fr, 1) : null,
                stream.TargetRate);
        }
    }

    /// <summary>
    /// GPU and CPU times are compared only by whether they are present, so a shifting measurement
    /// is not a new decision, but a timing that appears or disappears is.
    /// </summary>
    private static bool SameDecision(VideoProcessingSnapshot previous, VideoProcessingSnapshot current) =>
        previous.Requested == current.Requested &&
        previous.Active == current.Active &&
        previous.Backend == current.Backend &&
        previous.Version == current.Version &&
        previous.Adapter == current.Adapter &&
        previous.DeviceGeneration == current.DeviceGeneration &&
        previous.GpuTimingScope == current.GpuTimingScope &&
        (previous.GpuMs is null) == (current.GpuMs is null) &&
        (previous.CpuSubmitMs is null) == (current.CpuSubmitMs is null) &&
        previous.Reason == current.Reason &&
        previous.InputWidth == current.InputWidth &&
        previous.InputHeight == current.InputHeight &&
        previous.OutputWidth == current.OutputWidth &&
        previous.OutputHeight == current.OutputHeight;
}
