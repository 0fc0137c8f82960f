namespace Galnevia.Media;

/// <summary>What the dump's video looked like.</summary>
public sealed record StreamDumpHeader(int Width, int Height, int Fps, StreamDumpFlags Flags, int Slices, string Encoder);
