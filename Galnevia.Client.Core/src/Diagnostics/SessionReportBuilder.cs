/*
 * Builds the client's end-of-session report and its one-line title. WithFinalTimings merges the
 * measurements taken at shutdown into the last regular statistics, matching streams by StreamId.
 * Build turns those statistics into a SessionReport with rounded per-stream entries, collected
 * notes and session-wide counters. Title reads only a finished SessionReport, so it runs after
 * Build. Build receives only what the caller passes, so the shutdown figures reach the report only
 * if WithFinalTimings runs first.
 */
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Transport;

namespace Galnevia.Client.Core.Diagnostics;

/// <summary>
/// Turns one session's counters into the structured report a tester sends
/// back.
/// </summary>
public static class SessionReportBuilder
{
    /// <summary>
    /// <c>last</c> with the measurements taken at the very end of
    /// the session layered on top: the input path and frame times, loss
    /// and decode that first appear during shutdown, and any stream the
    /// final measurement saw that the earlier statistics did not.
    /// </summary>
    public static RemoteSessionStatistics WithFinalTimings(RemoteSessionStatistics last, RemoteSessionStatistics final) =>
        last with
        {
            Keyboard = final.Keyboard ?? last.Keyboard,
            Mode = final.Mode ?? last.Mode,
            Streams = last.Streams
                .Select(stream =>
                {
                    // Streams are matched by StreamId. If final lists an id twice, only the first
                    // entry is used. A stream that final does not list passes through unchanged.
                    RemoteStreamStatistics? full = final.Streams.FirstOrDefault(s => s.StreamId == stream.StreamId);

                    // The timing fields are copied from final as they are, so a null there
                    // replaces a value in last. Presentation and VideoProcessing instead keep
                    // last's value when final has none. Streams that appear only in final are
                    // appended after last's streams, in final's order.
                    return full is null
                        ? stream
                        : stream with
                        {
                            TargetRateHighest = full.TargetRateHighest,
                            FrameRateAverage = full.FrameRateAverage,
                            FrameRateLowest = full.FrameRateLowest,
                            ChangesMissedTotal = full.ChangesMissedTotal,
                            FirstChunkAge = full.FirstChunkAge,
                            ReassemblyDuration = full.ReassemblyDuration,
                            DecodeQueueDuration = full.DecodeQueueDuration,
                            DecodedAge = full.DecodedAge,
                            SinkDuration = full.SinkDuration,
                            Presentation = full.Presentation ?? stream.Presentation,
                            VideoProcessing = full.VideoProcessing ?? stream.VideoProcessing
                        };
                })
                .Concat(final.Streams.Where(current => !last.Streams.Any(stream => stream.StreamId == current.StreamId)))
                .ToArray()
        };

    /// <summary>
    /// A null statistics still yields a valid report with no streams, path "unknown" and zero
    /// packet and frame counters. The mode comes from the argument first, then from the statistics,
    /// then from the enum's default.
    /// </summary>
    public static SessionReport Build(
        RemoteSessionStatistics? statistics,
        string deviceName,
        double seconds,
        EndReason reason,
        string? text,
        SessionProfile? profile,
        QualityStrategy? quality,
        int? targetFps,
        IReadOnlyList<string>? notes = null,
        IReadOnlyList<string>? shared = null,
        DevicesReport? devices = null,
        SessionMode? mode = null)
    {
        // For example, a stream reporting PictureWidth 0 and Width 1920 is reported with a picture
        // width of 1920.
        StreamReport[]? streams = statistics?.Streams.Select(s =>
        {
            // Without a reported picture size the stream's own size is used.
            int pictureWidth = s.PictureWidth > 0 ? s.PictureWidth : s.Width;
            int pictureHeight = s.PictureHeight > 0 ? s.PictureHeight : s.Height;

            // A missing average frame rate becomes 0. An average decode time of zero or less
            // becomes null, so an unmeasured value is not shown as 0.
            return new StreamReport(
                s.StreamId,
                s.Width,
                s.Height,
                pictureWidth,
                pictureHeight,
                s.Decoder,
                s.FrameRateAverage ?? 0,
                s.FramesDecoded,
                s.FramesDropped,
                s.KeyframeRequests,
                s.RepairRequests,
                s.FramesDamaged,
                Math.Round(s.BitrateKbps, 1),
                CeilingKbps: null,
                AverageEncodeMs: null,
                LatencyMs: s.LatencyMilliseconds is { } milliseconds ? Math.Round(milliseconds, 1) : null,
                AverageDecodeMs: s.AverageDecodeMilliseconds > 0 ? Math.Round(s.AverageDecodeMilliseconds, 2) : null,
                Speed: 0,
                Lossy: false)
            {
                // A TargetRateHighest of 0 becomes null. ChangesMissed is reported only when an
                // average frame rate exists.
                Rate = s.TargetRateHighest > 0 ? s.TargetRateHighest : null,
                FrameRateLowest = s.FrameRateLowest is { } lowest ? Math.Round(lowest, 1) : null,
                ChangesMissed = s.FrameRateAverage is not null ? s.ChangesMissedTotal : null,
                FramesPresented = s.Presentation?.FramesPresented,
                AveragePublishToPresentMs = s.Presentation is { } presentation ? Math.Round(presentation.AverageMilliseconds, 2) : null,
                PeakPublishToPresentMs = s.Presentation is { } present ? Math.Round(present.PeakMilliseconds, 2) : null,
                ClientFirstChunkAge = s.FirstChunkAge,
                ClientReassemblyDuration = s.ReassemblyDuration,
                ClientDecodeQueueDuration = s.DecodeQueueDuration,
                ClientDecodedAge = s.DecodedAge,
                ClientSinkDuration = s.SinkDuration,
                ClientPublishToPresentDuration = s.Presentation?.PublishToPresent
            };
        }).ToArray() ?? Array.Empty<StreamReport>();

        // The caller's list is copied, so it is never changed. Caller notes come first, then
        // video-processing notes, then the rejected-packet and picture-size notes.
        var notesList = new List<string>(notes ?? Array.Empty<string>());

        if (statistics is not null)
        {
            notesList.AddRange(statistics.Streams
                .Where(stream => stream.VideoProcessing is not null)
                .Select(stream => stream.VideoProcessing!.DiagnosticText(stream.StreamId)));

            // For example, 3 rejected packets add "3 packet(s) did not open".
            if (statistics.RejectedPackets > 0)
                notesList.Add($"{statistics.RejectedPackets} packet(s) did not open");

            // Only widths are compared, and a PictureWidth of 0 means no size was reported. A
            // 1280-wide picture on a 1920-wide stream adds this note once, however many streams
            // qualify.
            if (statistics.Streams.Any(s => s.PictureWidth > 0 && s.PictureWidth < s.Width))
                notesList.Add("the pictures were smaller than the monitor at the end");
        }

        // Link.Loss is scaled to a percentage, so 0.0123 becomes 1.23. A TargetFps of zero or less
        // and an empty stall list become null. Tunnels is always 0 here.
        return new SessionReport(
            Role: SessionReport.ClientRole,
            PeerName: deviceName,
            Seconds: Math.Round(seconds, 1),
            EndReason: reason.ToString(),
            EndText: text ?? string.Empty,
            Path: statistics is null ? "unknown"
                : statistics.Path == ConnectionPath.Relay ? "relay"
                : "direct",
            Profile: profile?.ToString().ToLowerInvariant(),
            Quality: quality?.ToString().ToLowerInvariant(),
            TargetFps: targetFps is > 0 ? targetFps : null,
            Streams: streams,
            RoundTripMs: statistics?.RoundTripMilliseconds is { } roundTrip ? Math.Round(roundTrip, 1) : null,
            LossPercent: statistics?.Link is { } link ? Math.Round(link.Loss * 100, 2) : null,
            RejectedPackets: statistics?.RejectedPackets ?? 0,
            DroppedPackets: statistics?.DroppedPackets ?? 0,
            FramesLost: statistics?.FramesLost ?? 0,
            Devices: devices ?? statistics?.Devices?.Outcomes,
            Tunnels: 0,
            Notes: notesList,
            Shared: shared,
            Stalls: statistics?.Stalls is { Count: > 0 } stalls ? stalls : null,
            Keyboard: statistics?.Keyboard,
            Mode: SessionModes.Of(mode ?? statistics?.Mode ?? default(SessionMode)));
    }

    /// <summary>
    /// One line that names how the session ended, how long it lasted, how
    /// many monitors it showed at what frame rate and over which path.
    /// </summary>
    public static string Title(SessionReport report)
    {
        // A null report throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(report);

        // Uses the highest Fps of all streams, rounded to a whole number, so 59.6 shows as "60
        // fps". With no streams this part is left out.
        string picture = report.Streams.Count > 0
            ? $", {report.Streams.Max(s => s.Fps):0} fps"
            : string.Empty;

        // An empty EndText adds nothing, not empty parentheses.
        string ending = report.EndText.Length > 0 ? " (" + report.EndText + ")" : string.Empty;

        // Seconds is rounded to a whole number, so 124.6 prints "125 s". The monitor count is the
        // number of stream entries.
        return $"{report.EndReason}: {report.Seconds:0} s, {report.Streams.Count} monitor(s){picture}, {report.Path}{ending}";
    }
}
