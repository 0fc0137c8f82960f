namespace Galnevia.Audio.Testing;

/// <summary>
/// A maximal run of silence which had sound on both sides.
/// </summary>
public readonly record struct SpeakerGap(long StartSample, long LengthSamples);
