/*
 * Holds one snapshot of a video stream's statistics as a sealed record. The positional parameters
 * carry the core frame counts, rates and latency. The init-only properties add rate targets,
 * missed and stalled picture changes, repair counts, decoder details and per-stage timing
 * summaries. Any property not set in an object initializer keeps its default, so zero, false or
 * null can mean either a real value or one that was never filled in. A changed snapshot is made
 * with a with expression, which copies every member into a new instance. System.Text.Json writes
 * every public member except Live, which carries JsonIgnore.
 */
using System.Text.Json.Serialization;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>Counters and timing for one stream. Copied, so later work cannot change it.</summary>
public sealed record RemoteStreamStatistics(
    byte StreamId, int Width, int Height,
    long FramesReceived, long FramesDecoded,
    long FramesDropped, long KeyframeRequests,
    double FramesPerSecond, double BitrateKbps,
    double AverageDecodeMilliseconds, double? LatencyMilliseconds)
{
    /// <summary>Anything that keeps the live tiles running. Values from it
    /// are copies; changing a tile means making another object.</summary>
    [JsonIgnore]
    public LiveSample<LiveStreamReading>? Live { get; init; }
    /// <summary>How late the most recent frame came, in milliseconds.</summary>
    public double? LatencyLastMilliseconds { get; init; }
    /// <summary>The target send rate for this display, in bytes a second.</summary>
    public int TargetRate { get; init; }
    /// <summary>Why <see cref="TargetRate"/> is what it is.</summary>
    public RateReason TargetReason { get; init; }
    /// <summary>The highest rate recorded for this display since it started,
    /// in bytes a second. Reconnecting can lower <see cref="TargetRate"/>,
    /// not this.</summary>
    public int TargetRateHighest { get; init; }
    /// <summary>The rate in bytes a second that this display was last
    /// promised; until a promise arrives, the rate asked for when
    /// connecting. It is not necessarily what came.</summary>
    public int AskedRate { get; init; }
    /// <summary>The video rate in frames a second; for video coming in, the
    /// rate asked for setting up is compared against decoded frames a
    /// second.</summary>
    public double? FrameRate { get; init; }
    /// <summary>Changes of this display that did not reach the screen, as
    /// the server sent them this session: a change the server dropped is
    /// counted when the next change is sent. Whether any show up here, or
    /// anywhere else, the server cannot say.</summary>
    public long ChangesMissed { get; init; }
    /// <summary>Of those, ones the server knows it never got to send.</summary>
    public long ChangesMissedBeforeSink { get; init; }
    /// <summary>Whether a shortfall here counts against this stream; drawing tiles or a
    /// log file of their own count one each.</summary>
    public bool CountedOnScreen { get; init; }
    /// <summary>How long nothing new came for this display since the last
    /// stretch of that, and since the last actual change. Not a count of
    /// anything lost: the window has to be all unchanged picture.</summary>
    public double SilentSeconds { get; init; }
    /// <summary>Whichever of the changes that went unshown from the stills
    /// or from the video and the silences, qualifies as a stretch of stuck
    /// picture, counted down while any one of them still does. The same
    /// numbers that qualify a shortfall for the sign above the title.</summary>
    public double StalledSeconds { get; init; }
    /// <summary>Which kind of damage is being counted, where there is any
    /// means to tell them apart.</summary>
    public StreamShortfall Shortfall { get; init; }
    /// <summary>What is known to be coming in this stream a second, in
    /// changes every window below agrees on and they are counted the same
    /// way: an update that repeats nothing, or text drawn over removes
    /// whatever it covers. Video has segments and stills have updates, but
    /// not across for study.</summary>
    public double ChangesPerSecond { get; init; }
    /// <summary>The video rate in frames a second, over the whole time
    /// received rather than the last two seconds; null until there is time
    /// to measure it.</summary>
    public double? FrameRateAverage { get; init; }
    /// <summary>The lowest rate actually seen in this stream since it came
    /// up, in frames a second; null until frames have come in.</summary>
    public double? FrameRateLowest { get; init; }
    /// <summary>All changes missed here since the stream came up: the server's count plus
    /// any it skipped sending over video off and on. For study.</summary>
    public long ChangesMissedTotal { get; init; }
    /// <summary>Whether the screen in this stream is changing or has just
    /// stopped; the silence and the counters for stretches of picture going
    /// unshown depend on a window of change being in progress now.</summary>
    public bool Motion { get; init; }
    /// <summary>Whether this stream's pictures all happen on one side of it, so
    /// when one goes missing the old one can sit there and stop while the rest
    /// of it lives: many clients showing what each of them is doing.</summary>
    public bool ShownAtOnce { get; init; }
    /// <summary>Windows in which this screen changed, whether or not the client drew anything.</summary>
    public long MotionChanges { get; init; }
    /// <summary>Repair requests for damaged AV1 segments sent this run.</summary>
    public long RepairRequests { get; init; }
    /// <summary>AV1 segments seen incomplete.</summary>
    public long FramesDamaged { get; init; }
    /// <summary>AV1 segments recovered and decoded.</summary>
    public long FramesRepaired { get; init; }
    /// <summary>Dimensions, in pixels, of the picture out of the decoder — the size of the
    /// decoder's own output and of what is counted in it: the delivered updates square
    /// against it, and the preview there fits inside the square drawn from it. Zero before
    /// the first picture comes out and where the renderer has it filled further.</summary>
    public int PictureWidth { get; init; }
    /// <summary>The height of that picture, in pixels; zero when not known.</summary>
    public int PictureHeight { get; init; }
    /// <summary>The kind of decoder in use, by what its own name reports; null until there
    /// is one.</summary>
    public string? Decoder { get; init; }
    /// <summary><see langword="true"/> when the decoder is of a kind that does its work on
    /// the graphics card rather than on the CPU; false for one that does not.</summary>
    public bool DecoderOnCard { get; init; }
    /// <summary>
    /// Null when no presentation figures were supplied. Record equality compares this member with
    /// its type's own Equals, so two snapshots holding separately built but identical presentation
    /// objects match only if that type defines value equality.
    /// </summary>
    public FramePresentationStatistics? Presentation { get; init; }
    /// <summary>
    /// The only summary member here declared without a nullable marker. A snapshot built without
    /// setting it still holds the type's default value, so its presence alone does not show that
    /// processing figures were gathered.
    /// </summary>
    public VideoProcessingSnapshot VideoProcessing { get; init; }
    /// <summary>
    /// A null here, as in the four timing summaries below, means no summary was supplied for this
    /// measure. Like every member but Live, it is written out when the snapshot is serialized.
    /// </summary>
    public LatencySummary? FirstChunkAge { get; init; }
    /// <summary>
    /// Each measure has its own property rather than sharing one combined figure, so any of them
    /// can be null while the others hold values, and a report shows exactly which stages were
    /// measured.
    /// </summary>
    public LatencySummary? ReassemblyDuration { get; init; }
    public LatencySummary? DecodeQueueDuration { get; init; }
    public LatencySummary? DecodedAge { get; init; }
    /// <summary>
    /// Last of the timing summaries. As with the rest, a with expression copies this member as it
    /// stands: the reference for a class, so the derived snapshot shares the same summary object,
    /// or the value itself for a struct.
    /// </summary>
    public LatencySummary? SinkDuration { get; init; }
}
