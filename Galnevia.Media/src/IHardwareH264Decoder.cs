/*
 * Narrows IVideoDecoder to the hardware H.264 decoders, adding a flag for a stream a device
 * refused and the text of the last error.
 */
namespace Galnevia.Media;

/// <summary>
/// The hardware H.264 decoders this package carries.
/// </summary>
/// <remarks>
/// One seam, so the measured entry point and the live pipeline cannot drift apart
/// about which one ran.
/// </remarks>
internal interface IHardwareH264Decoder : IVideoDecoder
{
    /// <summary>True once a device reported the stream unsupported — the pipeline reports it once, as the capability that is missing, rather than per frame.</summary>
    bool Unsupported { get; }

    string? LastError { get; }
}
