/*
 * Holds init-only depth, concealment and slip settings for the jitter buffer, each with a default,
 * and a Validate method that throws on the first value out of range. Validate also checks how the
 * settings relate to each other: MinTargetFrames ≤ InitialTargetFrames ≤ MaxTargetFrames ≤ 24, and
 * HardResyncFrames must be no smaller than SlipSurplusFrames. The defaults pass (2 ≤ 3 ≤ 10, and
 * 1.5 ≤ 4.0). Because the type is a record, a with-expression gives an altered copy that can be
 * validated again.
 */
namespace Galnevia.Audio.Playout;

/// <summary>
/// Configuration for a <see cref="AudioJitterBuffer" />.
/// </summary>
/// <remarks>
/// <para>
/// The depth target is a delay budget: more frames ride out a burstier network but every queued frame
/// is latency the listener hears. <see cref="MaxTargetFrames" /> is therefore hard-capped at 24 frames.
/// </para>
/// </remarks>
public sealed record AudioJitterBufferOptions
{
    /// <summary>Gets the depth target, in frames, while the stream is still priming.</summary>
    public int InitialTargetFrames
    {
        get;
        // Init-only, so the value is fixed once the object initializer or with-expression
        // finishes; the default of 3 lies inside the default 2 to 10 range.
        init;
    } = 3;

    /// <summary>Gets the lowest depth target, in frames.</summary>
    public int MinTargetFrames
    {
        get;
        init;
    } = 2;

    /// <summary>
    /// Gets the highest depth target, in frames.
    /// </summary>
    public int MaxTargetFrames
    {
        get;
        init;
    } = 10;

    /// <summary>Gets the consecutive lost frames concealed before the buffer falls silent.</summary>
    /// <remarks>
    /// Longer runs produce audible machinery (the decoder fades towards noise) and they also defeat the
    /// depth controller, so the buffer abandons the run and resumes at the next received frame instead of
    /// papering over a dead transport.
    /// </remarks>
    public int MaxConcealedFrames
    {
        get;
        init;
    } = 5;

    /// <summary>Gets how long to wait, in frames, for a prime target before releasing below it.</summary>
    public int PrimeTimeoutFrames
    {
        get;
        init;
    } = 10;

    /// <summary>
    /// Gets the programme level, in dBFS, below which a frame counts as inter-room leakage for adaptive
    /// depth decisions.
    /// </summary>
    public double QuietLevelDbfs
    {
        get;
        init;
    } = -50.0;

    /// <summary>
    /// Gets the surplus, in frames, above the target that the depth controller treats as level drift
    /// rather than jitter.
    /// </summary>
    /// <remarks>
    /// Without this hysteresis every sample-pair of level disagreement between two rooms' clocks becomes a
    /// removal and the stream clicks continuously.
    /// </remarks>
    public double SlipSurplusFrames
    {
        get;
        init;
    } = 1.5;

    /// <summary>
    /// Gets the deficit, in frames below the target, beyond which extended concealment is treated as
    /// level drift rather than loss and the run is abandoned for a clean resync once the frames return.
    /// </summary>
    public double SlipDeficitFrames
    {
        get;
        init;
    } = 0.5;

    /// <summary>
    /// Gets how long contiguous programme audio may hold
    /// <see cref="AudioJitterBufferStatistics.SmoothedDepthFrames" /> above
    /// <see cref="AudioJitterBufferStatistics.TargetDepthFrames" /> by
    /// <see cref="SlipSurplusFrames" /> before catch-up removes a frame.
    /// </summary>
    /// <remarks>
    /// Longer than the deficit sustain and deliberately so: the smoothed depth takes several frames to
    /// fall under load after a removal, and shallower settings produced continuous back-to-back removal
    /// click storms during plain holds with no network events.
    /// </remarks>
    public int SlipSustainFrames
    {
        get;
        init;
    } = 100;

    /// <summary>Gets how long contiguous programme audio may hold the smoothed depth below the target by
    /// <see cref="SlipDeficitFrames" /> before a later gap abandons concealment instead of drawing
    /// elastic frames.</summary>
    public int SlipDeficitSustainFrames
    {
        get;
        init;
    } = 50;

    /// <summary>
    /// Gets the alignment slip, in frames, beyond which the buffer abandons alignment-preserving handling
    /// and resyncs cleanly on the next received frame.
    /// </summary>
    public double HardResyncFrames
    {
        get;
        init;
    } = 4.0;

    /// <summary>Throws when an option is out of range to be usable.</summary>
    /// <exception cref="ArgumentOutOfRangeException">An option is out of range.</exception>
    public void Validate()
    {
        // Each guard's exception names the failing property, because these helpers capture the
        // argument expression; a floor of 1 means no depth target can be zero frames.
        ArgumentOutOfRangeException.ThrowIfLessThan(MinTargetFrames, 1);
        // The 24-frame cap is checked before the min/max comparison, so a max above 24 fails here
        // whatever the min is.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(MaxTargetFrames, 24);
        // Equal min and max are allowed and pin the target to a single value.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxTargetFrames, MinTargetFrames);
        // The initial target must lie inside the inclusive [Min, Max] range, so any change to the
        // bounds must keep it in range.
        ArgumentOutOfRangeException.ThrowIfLessThan(InitialTargetFrames, MinTargetFrames);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(InitialTargetFrames, MaxTargetFrames);
        // Zero concealed frames is accepted, and 32 is the upper limit.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxConcealedFrames, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(MaxConcealedFrames, 32);
        ArgumentOutOfRangeException.ThrowIfLessThan(PrimeTimeoutFrames, 1);
        // Only values above 0 dBFS, the full-scale ceiling, are rejected; the -50 default and any
        // other negative level pass.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(QuietLevelDbfs, 0.0);
        ArgumentOutOfRangeException.ThrowIfLessThan(SlipSurplusFrames, 0.5);
        ArgumentOutOfRangeException.ThrowIfLessThan(SlipDeficitFrames, 0.25);
        // Both sustain counts need at least one frame of contiguous programme audio.
        ArgumentOutOfRangeException.ThrowIfLessThan(SlipSustainFrames, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(SlipDeficitSustainFrames, 1);
        // This compares against the configured surplus, so raising SlipSurplusFrames to 5 while
        // HardResyncFrames stays at the default 4.0 makes validation throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(HardResyncFrames, SlipSurplusFrames);
    }
}
