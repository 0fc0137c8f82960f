/*
 * The read side of a PCM stream, where the caller supplies the buffer and the source fills it at
 * its format.
 */
namespace Galnevia.Audio;

/// <summary>
/// A place that produces PCM at its <see cref="Format"/>.
/// </summary>
public interface IPcmSource
{
    PcmFormat Format { get; }

    /// <summary>
    /// Fills the destination with interleaved samples; its length is a multiple of the
    /// channel count.
    /// </summary>
    void Read(Span<short> samples);
}
