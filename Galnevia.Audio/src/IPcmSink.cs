/*
 * The write side of a PCM stream, implemented by PcmFrameCutter to collect captured samples at a
 * fixed format.
 */
namespace Galnevia.Audio;

/// <summary>
/// A place that accepts PCM at its <see cref="Format"/>.
/// </summary>
public interface IPcmSink
{
    PcmFormat Format { get; }

    /// <summary>
    /// Writes interleaved samples; the length is a multiple of the channel count.
    /// </summary>
    void Write(ReadOnlySpan<short> samples);
}
