/*
 * What a stream's frame rate is held at and why: the rate, the rate the stream asked for, and the
 * cause, stage and worker that hold it. Reason packs the same into the byte every video chunk and
 * alive message carries to the client.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime;

/// <summary>The rate a stream is held at, and why.</summary>
/// <param name="Fps">The frames a second the stream sends at.</param>
/// <param name="AskedFps">The frames a second the stream was asked for.</param>
/// <param name="Cause">Why the rate is below the asked one; None when nothing holds it.</param>
/// <param name="Stage">The stage whose rate is matched for a busy reason.</param>
/// <param name="Worker">What that stage runs on.</param>
public sealed record RateTarget(int Fps, int AskedFps, RateCause Cause, BusyStage Stage, StageWorker Worker)
{
    /// <summary>The reason as the client reads it.</summary>
    public RateReason Reason => new(SlowStageOf(Stage, Worker), Cause switch
    {
        RateCause.HostBusy or RateCause.SoftwareEncoding => RateHold.ThisPc,
        RateCause.ClientDecoder => RateHold.ClientDecoder,
        _ => RateHold.None,
    }, Cause == RateCause.SoftwareEncoding);

    private static SlowStage SlowStageOf(BusyStage stage, StageWorker worker) => stage switch
    {
        BusyStage.Capture => worker == StageWorker.GraphicsCard ? SlowStage.CaptureOnCard : SlowStage.CaptureOnProcessor,
        BusyStage.Preparation => SlowStage.PreparationOnProcessor,
        BusyStage.Encoding => worker == StageWorker.GraphicsCard ? SlowStage.EncodingOnCard : SlowStage.EncodingOnProcessor,
        _ => SlowStage.Unknown,
    };
}
