/*
 * Builds the swscale context of a PixelConverter: the two sizes and pixel formats, the scaling
 * flags, and the colour matrix and range of whichever side is YUV.
 */
using FFmpeg.AutoGen;

namespace Galnevia.Media;

internal sealed unsafe partial class PixelConverter
{
    /// <param name="yuvMatrix">The SWS_CS_* matrix of the YUV side, for example 1 for BT.709 and 5 for BT.601.</param>
    /// <param name="yuvFullRange">True when the YUV side uses the full 0–255 range rather than 16–235.</param>
    public PixelConverter(
        int width,
        int height,
        int destinationWidth,
        int destinationHeight,
        AVPixelFormat sourceFormat,
        AVPixelFormat destinationFormat,
        int yuvMatrix,
        bool yuvFullRange,
        SwsFlags flags)
    {
        VideoFrame.Validate(width, height);
        VideoFrame.Validate(destinationWidth, destinationHeight);
        Height = height;
        DestinationHeight = destinationHeight;
        _sourceData = new byte*[4];
        _sourceStride = new int[4];
        _destinationData = new byte*[4];
        _destinationStride = new int[4];

        _context = ffmpeg.sws_getContext(width, height, sourceFormat, destinationWidth, destinationHeight,
            destinationFormat, (int)flags, null, null, null);
        if (_context == null)
            throw new VideoCodecException(
                $"swscale cannot convert {sourceFormat} {width}x{height} to {destinationFormat} {destinationWidth}x{destinationHeight}.");

        var coefficients = ffmpeg.sws_getCoefficients(yuvMatrix);
        var table = new int_array4();
        for (uint i = 0; i < 4; i++) table[i] = coefficients[i];
        // The range flag of an RGB side is full range.
        var sourceRange = IsYuv(sourceFormat) ? (yuvFullRange ? 1 : 0) : 1;
        var destinationRange = IsYuv(destinationFormat) ? (yuvFullRange ? 1 : 0) : 1;
        // Brightness 0, contrast and saturation 1.0 in 16.16 fixed point.
        if (ffmpeg.sws_setColorspaceDetails(_context, table, sourceRange, table, destinationRange, 0, 1 << 16, 1 << 16) < 0
            && (IsYuv(sourceFormat) || IsYuv(destinationFormat)))
        {
            Dispose();
            throw new VideoCodecException($"swscale does not take the colour matrix {yuvMatrix} for {sourceFormat} to {destinationFormat}.");
        }
    }
}
