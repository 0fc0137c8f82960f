/*
 * Turns a decoded picture into a BGRA frame from the decoder's pool. The pixel converter is kept
 * while the picture's size, pixel format, colour matrix and range stay the same, and rebuilt when
 * any of them changes.
 */
using FFmpeg.AutoGen;

namespace Galnevia.Media;

public sealed unsafe partial class FfmpegH264Decoder
{
    private VideoFrame ToBgra(AVFrame* frame, long captureTimestampMicros)
    {
        var format = (AVPixelFormat)frame->format;
        // BT.709 when the stream says so, BT.601 otherwise; the J formats are full range by name.
        var matrix = frame->colorspace == AVColorSpace.AVCOL_SPC_BT709 ? ffmpeg.SWS_CS_ITU709 : ffmpeg.SWS_CS_ITU601;
        var fullRange = frame->color_range == AVColorRange.AVCOL_RANGE_JPEG
            || format is AVPixelFormat.AV_PIX_FMT_YUVJ420P or AVPixelFormat.AV_PIX_FMT_YUVJ422P or AVPixelFormat.AV_PIX_FMT_YUVJ444P;
        var key = new ConverterKey(frame->width, frame->height, format, matrix, fullRange);
        if (_converter is null || key != _converterKey)
        {
            _converter?.Dispose();
            _converter = null;
            _converter = new PixelConverter(frame->width, frame->height, format, AVPixelFormat.AV_PIX_FMT_BGRA,
                matrix, fullRange);
            _converterKey = key;
        }

        var picture = _pool.Rent(frame->width, frame->height, captureTimestampMicros);
        try
        {
            for (var plane = 0; plane < 3; plane++)
                _converter.SetSource(plane, frame->data[(uint)plane], frame->linesize[(uint)plane]);
            fixed (byte* pixels = picture.Pixels)
            {
                _converter.SetDestination(0, pixels, picture.Stride);
                _converter.Run();
            }
            return picture;
        }
        catch
        {
            picture.Dispose();
            throw;
        }
    }
}
