using Galnevia.Audio;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Result of an output mute test: what was done, and what it was checked against.
/// </summary>
public sealed record OutputMuteReport(
    PlaybackEndpoint Target,
    OutputMuteOutcome Outcome,
    MuteVerdict Verdict,
    string Detail,
    ToneCheckResult? MutedCheck,
    ToneCheckResult? ControlCheck,
    IReadOnlyList<MutedEndpointRecord> Restored,
    IReadOnlyList<MutedEndpointRecord> Pending)
{
    /// <summary>Whether nothing was left applied that is still pending.</summary>
    public bool IsClean => Pending.Count == 0;
}

/// <summary>
/// Settings for the output mute test.
/// </summary>
public sealed record OutputMuteOptions
{
    /// <summary>
    /// How long the tone is held after the last measurement.
    /// </summary>
    public TimeSpan HoldTail { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Minimum level, in dBFS, for a reading to count as sound.
    /// </summary>
    public double MinSoundWhileMutedDbfs { get; init; } = -75d;

    /// <summary>
    /// Where measured verdicts are recorded, or <c>null</c> when nothing is.
    /// </summary>
    public MuteVerdictStore? Verdicts { get; init; }

    /// <summary>Diagnostic sink.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>
    /// The clock used for waits, or <c>null</c> for the default.
    /// </summary>
    public TimeProvider? Clock { get; init; }
}
