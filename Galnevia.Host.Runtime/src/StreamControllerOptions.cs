using System;
using Galnevia.Media;
using Galnevia.Transport.Video;

namespace Galnevia.Host.Runtime;

/// <summary>
/// The defaults behind <see cref="StreamController"/>.
/// </summary>
public sealed record StreamControllerOptions
{
    /// <summary>
    /// The preferred encoder (<c>"auto"</c> by default).
    /// </summary>
    public string PreferredEncoder { get; init; } = "auto";

    /// <summary>The frame rate a session starts at.</summary>
    public int DefaultFps { get; init; } = 30;

    /// <summary>The highest frame rate a session may reach.</summary>
    public int MaxFps { get; init; } = 240;

    /// <summary>The frame-rate ceiling for a software-encoded session.</summary>
    public int SoftwareMaxFps { get; init; } = 30;

    /// <summary>The poll interval while no frame is available.</summary>
    public TimeSpan IdlePollInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>The keep-alive period.</summary>
    public TimeSpan AlivePeriod { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Creates the video encoder; null when none is supplied.</summary>
    public Func<VideoEncoderOptions, IVideoEncoder>? EncoderFactory { get; init; }

    /// <summary>
    /// The minimum quantizer (QP).
    /// </summary>
    public int MinQuantizer { get; init; } = 20;

    /// <summary>The automatic ceiling's tuning.</summary>
    public AutoCeilingOptions AutoCeiling { get; init; } = new();

    /// <summary>The motion gauge's tuning.</summary>
    public MotionGaugeOptions Motion { get; init; } = new();

    /// <summary>
    /// The motion compensation settings.
    /// </summary>
    public MotionCompensationOptions MotionCompensation { get; init; } = new();

    /// <summary>
    /// The software bitrate settings.
    /// </summary>
    public SoftwareBitrateOptions SoftwareBitrate { get; init; } = new();

    /// <summary>The automatic adjustment period.</summary>
    public TimeSpan AutoPeriod { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>H.264 slice count; 4 by default.</summary>
    public int Slices { get; init; } = 4;

    /// <summary>
    /// The pacing policy.
    /// </summary>
    public PacingOptions Pacing { get; init; } = new();

    /// <summary>The link judge's tuning.</summary>
    public LinkJudgeOptions Link { get; init; } = new();

    /// <summary>The intra-refresh period.</summary>
    public TimeSpan IntraRefreshPeriod { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>The lossy buffer size, in pictures.</summary>
    public double LossyBufferPictures { get; init; } = 1;

    /// <summary>The host load ladder's tuning.</summary>
    public LoadLadderOptions Load { get; init; } = new();

    /// <summary>
    /// The OpenH264 worker pool behind the software path.
    /// </summary>
    public OpenH264WorkerOptions OpenH264Workers { get; init; } = new();

    /// <summary>The host CPU utilization sampler (null: never sampled).</summary>
    public Func<HostCpuSample>? CpuSample { get; init; }

    /// <summary>
    /// The speed-level lookup (null: none supplied).
    /// </summary>
    public Func<string, int>? SpeedLevels { get; init; }

    /// <summary>How long nothing must be sent before the idle shortcut arms.</summary>
    public TimeSpan IdleAfter { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>The repeat interval while idle.</summary>
    public TimeSpan IdleRepeatInterval { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// How often the host checks the age of its last received frame.
    /// </summary>
    public TimeSpan StallCheckInterval { get; init; } = TimeSpan.FromSeconds(1);
}

/// <summary>
/// The pacing decision's parameters.
/// </summary>
public sealed record PacingOptions
{
    /// <summary>false disables pacing.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Frame-byte factor over the target rate.</summary>
    public double RateFactor { get; init; } = 2.5;

    /// <summary>The share of one frame interval in the waiting rule.</summary>
    public double IntervalShare { get; init; } = 0.6;

    /// <summary>The pacing wait's upper limit.</summary>
    public TimeSpan Longest { get; init; } = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Frame intervals since the last keyframe.
    /// </summary>
    public double KeyframeIntervals { get; init; } = 2;
}
