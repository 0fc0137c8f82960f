/*
 * Stands between the session and the per-monitor panels as one IFrameSink. It routes each frame by
 * its MonitorId to the sink attached for that monitor and drops it otherwise. Each query asks the
 * attached sink, and gives null or false when none is attached. Detach keeps the panel's last
 * sanitized video-processing snapshot so VideoProcessing can still answer after the panel is gone.
 * Attach and DetachAll throw that kept value away.
 */
using System.Collections.Concurrent;

using Galnevia.Client.Core;

namespace Galnevia.Client.Shell;

/// <summary>
/// Routes the session's frames to whatever panel shows them.
///
/// The panels are created while the connection is running, one per monitor the
/// remote PC reports, and are not all there from the start - so the session
/// cannot be handed a sink when it is started. It is handed this instead: it
/// forwards each frame to the panel registered for its monitor, or drops it while
/// none is - a monitor with no panel of its own simply has its frames dropped.
/// </summary>
internal sealed class SessionFrames : IFrameSink
{
    // Keyed by the monitor's id - the one number the frame header names.
    private readonly ConcurrentDictionary<byte, IFrameSink> _sinks = new();
    // Sanitized video-source measurements kept after a monitor panel is already
    // gone, so final diagnostics include the last source window.
    private readonly ConcurrentDictionary<byte, VideoProcessingSnapshot> _finalVideoProcessing = new();

    /// <summary>Routes this monitor's frames to that panel from now.</summary>
    public void Attach(byte monitorId, IFrameSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Consume any final value, so that later panel closes
        // cannot overwrite a newer panel's current-generation measurements.
        _finalVideoProcessing.TryRemove(monitorId, out _);
        // Attaching to a monitor that already has a sink replaces that sink without detaching it,
        // so its last values are not kept.
        _sinks[monitorId] = sink;
    }

    /// <summary>
    /// Stops routing this monitor's frames to its panel - the frames are
    /// dropped until somebody takes the monitor over, which is what happens when a
    /// panel is thrown away and built again.
    /// </summary>
    public void Detach(byte monitorId)
    {
        if (_sinks.TryRemove(monitorId, out var sink))
        {
            try
            {
                // The removed sink is asked for its own monitor's values one last time before it
                // is let go.
                var processing = sink.VideoProcessing(monitorId);
                if (processing is not null)
                {
                    // Stored in sanitized form, and overwrites any value kept earlier for this
                    // monitor.
                    _finalVideoProcessing[monitorId] = processing.Sanitized();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The panel could not report its last values; nothing is kept for it.
            }
        }
    }

    /// <summary>Drops every monitor's sink - rebuilding a panel takes all of them down together.</summary>
    public void DetachAll()
    {
        _sinks.Clear();
        // Kept values go too, so VideoProcessing gives null for every monitor until one is
        // attached again.
        _finalVideoProcessing.Clear();
    }

    /// <summary>What this monitor's panel has on screen, when both exist.</summary>
    public PresentedFrame? LastPresentedFrame(byte monitorId) =>
        _sinks.TryGetValue(monitorId, out var sink) ? sink.LastPresentedFrame(monitorId) : null;

    public long? FramesShown(byte monitorId) =>
        _sinks.TryGetValue(monitorId, out var sink) ? sink.FramesShown(monitorId) : null;

    /// <summary>
    /// False when no panel is attached, so a missing panel never counts as stale.
    /// </summary>
    public bool DisplayStatisticsStale(byte monitorId) =>
        _sinks.TryGetValue(monitorId, out var sink) && sink.DisplayStatisticsStale(monitorId);

    public FramePresentationStatistics? Presentation(byte monitorId) =>
        _sinks.TryGetValue(monitorId, out var sink) ? sink.Presentation(monitorId) : null;

    public ChangeTallySnapshot? ShownChanges(byte monitorId) =>
        _sinks.TryGetValue(monitorId, out var sink) ? sink.ShownChanges(monitorId) : null;
    /// <summary>
    /// For example, after Detach(2) kept a snapshot, VideoProcessing(2) returns it until Attach(2,
    /// ...) removes it. A monitor that was never attached gives null.
    /// </summary>
    public VideoProcessingSnapshot? VideoProcessing(byte monitorId) =>
        _sinks.TryGetValue(monitorId, out var sink) ? sink.VideoProcessing(monitorId) :
            _finalVideoProcessing.GetValueOrDefault(monitorId);

    /// <summary>
    /// Routes one frame to the monitor it was captured from, and drops frames of a
    /// monitor that has no panel.
    /// </summary>
    public void OnFrame(in RemoteFrame frame)
    {
        // A frame whose monitor has no attached sink is dropped here, and nothing records it.
        if (!_sinks.TryGetValue(frame.MonitorId, out var sink))
        {
            return;
        }

        try
        {
            // The frame is passed on by reference. Only the three exception types caught below are
            // swallowed, and any other reaches the caller.
            sink.OnFrame(in frame);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException or InvalidOperationException)
        {
            // The panel was taken down between the look-up and the frame reaching it -
            // the monitor is gone, and the next frame finds no sink at all.
        }
    }
}
