using Galnevia.Media;

namespace Galnevia.Host.Runtime.Frames;

/// <summary>
/// Cumulative facts about what a capture has obtained.
/// </summary>
/// <param name="Updates">Frames the capture delivered.</param>
/// <param name="Rebuilds">How many times the capture was rebuilt.</param>
/// <param name="Losses">How many times the capture was lost.</param>
public readonly record struct CaptureFacts(long Updates, int Rebuilds, int Losses);

/// <summary>
/// What a presented stream is from — enough to tell whether a frame has already
/// been reported.
/// </summary>
/// <param name="PresentedFrames">The progress mark within one <paramref name="Identity"/>.</param>
/// <param name="Identity">The stream the frame belongs to.</param>
/// <param name="Generation">The capture's generation on its stream.</param>
public readonly record struct PresentationSourceSnapshot(
    long PresentedFrames,
    object? Identity,
    int Generation);
