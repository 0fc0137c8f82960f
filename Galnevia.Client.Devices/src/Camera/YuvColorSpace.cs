/*
 * How a YUV picture's colours were written: the matrix and whether luma and chroma use the full
 * byte range or the video range (16-235 and 16-240). Assumed gives what a camera that names
 * neither is taken to send: BT.709 for HD sizes, BT.601 below.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>The colour space of a YUV picture: its matrix and its range.</summary>
/// <param name="Matrix">Which matrix relates YUV and RGB.</param>
/// <param name="FullRange">Whether the samples use all of 0-255 rather than the video range.</param>
/// <remarks><c>default</c> is video-range BT.601, what a picture that says nothing is read as.</remarks>
internal readonly record struct YuvColorSpace(YuvMatrix Matrix, bool FullRange)
{
    /// <summary>The lowest picture height that is taken as HD, and so as BT.709.</summary>
    private const int HdHeight = 720;

    /// <summary>The colour space a picture of <paramref name="height"/> rows is taken to have when its type names no matrix.</summary>
    public static YuvColorSpace Assumed(int height, bool fullRange) =>
        new(height >= HdHeight ? YuvMatrix.Bt709 : YuvMatrix.Bt601, fullRange);
}
