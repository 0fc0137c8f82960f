namespace Galnevia.Audio.Playout;

/// <summary>
/// Point-in-time counters for an <see cref="AudioJitterBuffer" />, exposed for diagnostics and the
/// resilience tests.
/// </summary>
/// <param name="PacketsReceived">Frames accepted into the buffer.</param>
/// <param name="PacketsRejected">Frames turned away as too old to be useful.</param>
/// <param name="Pulls">Frames taken out for playback, real or concealed.</param>
/// <param name="FramesPlayed">Pulled frames that carried received audio.</param>
/// <param name="FramesConcealed">
/// Lost frames rebuilt by decoding the following frame, or faded when that was not possible.
/// </param>
/// <param name="FramesRecovered">
/// Frames decoded from the copy carried alongside the next frame, having lost their own live packet.
/// </param>
/// <param name="FramesInserted">Low-level frames synthesised to bridge a brief depth shortfall.</param>
/// <param name="FramesRemoved">Frames dropped while playing to pull the depth back down.</param>
/// <param name="FramesSilent">Pulled frames that were deliberate silence rather than an audible sound.</param>
/// <param name="DroppedLate">Runs our playout moved past before a late keyframe arrived.</param>
/// <param name="DroppedDuplicate">Received frames discarded as duplicates or stale retransmissions.</param>
/// <param name="PacketsFlushed">
/// Superseded audio discarded wholesale on an epoch advance, whether or not its sequence range held a
/// missing frame to be lost.
/// </param>
/// <param name="PacketsUndecodable">
/// Received frames that could not be decoded, typically because their predecessor is missing, that were
/// concealed instead; counted at decode time, so a frame that kept failing until it became unreachable is
/// counted once per attempt.
/// </param>
/// <param name="FramesSkipped">
/// Lost frames abandoned rather than repeated.
/// </param>
/// <param name="PacketsQueued">Frames currently waiting to be played.</param>
/// <param name="Resyncs">Resynchronisations: catch-up transients and cross-epoch discontinuities.</param>
/// <param name="Underruns">Times the buffer had to conceal because nothing suitable was queued.</param>
/// <param name="DecoderFaults">Decoder failures on an unbroken sequence.</param>
/// <param name="DepthFrames">Frames queued at the time of the snapshot.</param>
/// <param name="TargetDepthFrames">The current adaptive depth target.</param>
/// <param name="SmoothedDepthFrames">The smoothed depth the adaptive target tracks.</param>
/// <param name="IsPlaying">Whether the buffer has started releasing audio.</param>
public readonly record struct AudioJitterBufferStatistics(
    long PacketsReceived,
    long PacketsRejected,
    long Pulls,
    long FramesPlayed,
    long FramesConcealed,
    long FramesRecovered,
    long FramesInserted,
    long FramesRemoved,
    long FramesSilent,
    long DroppedLate,
    long DroppedDuplicate,
    long PacketsFlushed,
    long PacketsUndecodable,
    long FramesSkipped,
    long PacketsQueued,
    long Resyncs,
    long Underruns,
    long DecoderFaults,
    int DepthFrames,
    int TargetDepthFrames,
    double SmoothedDepthFrames,
    bool IsPlaying);
