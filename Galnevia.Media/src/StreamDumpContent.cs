namespace Galnevia.Media;

/// <summary>A dump read back in one go: its header plus every record in order.</summary>
/// <param name="Records">
/// Every access unit, keyframes and delta frames alike and in encoded order. A delta frame needs the
/// keyframe before it, so to show one, feed every record from the previous keyframe up to it through a decoder.
/// </param>
/// <param name="IsTruncated">Whether the dump ended without its trailer (the capture was not stopped cleanly).</param>
public sealed record StreamDumpContent(
    StreamDumpHeader Header,
    IReadOnlyList<StreamDumpRecord> Records,
    bool IsTruncated);
