namespace Galnevia.Media;

/// <summary>
/// What <see cref="EncoderProbe"/> measures: the picture size, rate and bitrate each engine is opened with, the
/// frames fed before timing starts and the frames timed.
/// </summary>
public sealed record EncoderProbeOptions(int Width, int Height, int Fps, int BitrateKbps, int WarmupFrames, int MeasuredFrames);
