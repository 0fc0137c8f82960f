/*
 * Builds the CameraFrameConverter's pixel converter and scratch for one source shape and
 * letterbox rectangle, and keeps them while neither changes.
 */
using FFmpeg.AutoGen;

namespace Galnevia.Media.Camera;

public sealed unsafe partial class CameraFrameConverter
{
    /// <summary>Rebuilds the converter and its scratch when the source size or the rectangle has changed.</summary>
    private void Prepare(int sourceWidth, int sourceHeight, LetterboxRect rect)
    {
        var key = new ConverterKey(sourceWidth, sourceHeight, rect.Width, rect.Height);
        if (_converter is not null && key == _key)
            return;
        _converter?.Dispose();
        _converter = null;
        // Luma rows rounded up to the row alignment, then the half-height interleaved chroma rows
        // at the same stride.
        var stride = (rect.Width + RowAlignment - 1) / RowAlignment * RowAlignment;
        _scratch = GC.AllocateArray<byte>(stride * rect.Height + stride * rect.Height / 2 + ScratchSlack, pinned: true);
        _scratchStride = stride;
        _scratchUvOffset = stride * rect.Height;
        _converter = new PixelConverter(sourceWidth, sourceHeight, rect.Width, rect.Height,
            AVPixelFormat.AV_PIX_FMT_BGRA, AVPixelFormat.AV_PIX_FMT_NV12,
            Matrix == CameraColorMatrix.Bt709 ? ffmpeg.SWS_CS_ITU709 : ffmpeg.SWS_CS_ITU601, false, SwsFlags.SWS_BILINEAR);
        // Recorded last, so a converter that failed to build is built again next time.
        _key = key;
    }
}
