namespace Galnevia.Media.Diagnostics;

/// <summary>What one video stream of a diagnostic recording held when the recording ended.</summary>
public sealed record DiagnosticRecordedStream(
    byte Id,
    int Width,
    int Height,
    long Frames,
    long Skipped,
    long Gaps,
    long Invalid,
    long? FirstCaptureMicros,
    long? FirstObservedMicros,
    long? LastCaptureMicros,
    long? LastObservedMicros);

/// <summary>
/// How a diagnostic recording ended: why it stopped, the first failure if any, where its files are and what they
/// hold. <see cref="Directory"/> is the final folder once the manifest was published, the pending one otherwise.
/// </summary>
public sealed record DiagnosticRecordingResult(
    Guid PairId,
    DiagnosticRecordingSide Side,
    string Directory,
    DiagnosticMediaStopReason Reason,
    string? Failure,
    long DurationMicros,
    IReadOnlyList<DiagnosticRecordedStream> Streams,
    long AudioFrames,
    long AudioSilenceSamplesPerChannel,
    IReadOnlyList<DiagnosticRecordedFile> Files)
{
    /// <summary>True when nothing failed, the folder included: a failed publish is a failure too.</summary>
    public bool Succeeded => Failure is null;
}
