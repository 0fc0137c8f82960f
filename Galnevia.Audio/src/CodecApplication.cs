namespace Galnevia.Audio;

/// <summary>
/// What the encoder is allowed to assume about the signal. Pick the value that matches the
/// source.
/// </summary>
public enum CodecApplication
{
    /// <summary>Speech.</summary>
    Voice,

    /// <summary>Game and music audio.</summary>
    Audio
}
