namespace Galnevia.Audio.Testing;

/// <summary>
/// One step through the stimulus on the speaker side, with what was measured there.
/// </summary>
/// <param name="Index">Zero-based position in the stimulus.</param>
/// <param name="StartSample">Where the speaker stream now stands, in samples.</param>
/// <param name="RmsDbfs">Level of the speaker signal over the step.</param>
/// <param name="FrequencyHz">Peak frequency found there.</param>
/// <param name="ToneLevelDbfs">Level of that peak.</param>
/// <param name="ToneFraction">Share of the stretch's power held at the peak.</param>
public readonly record struct SpeakerWindow(
    int Index, long StartSample, double RmsDbfs, double FrequencyHz,
    double ToneLevelDbfs, double ToneFraction);
