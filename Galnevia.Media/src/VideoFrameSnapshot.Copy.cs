/*
 * Copies a frame's picture, scaled to the requested size, into a new BGRA frame of its own. A
 * picture in memory is scaled as it is; a CoreVideo texture is read through its locked pixel
 * buffer, and a Direct3D 11 texture from a decoder is first downloaded from the card. Both textures
 * hold NV12 and are converted from their crop offset with their own colour matrix and range.
 */
using FFmpeg.AutoGen;

namespace Galnevia.Media;

public static partial class VideoFrameSnapshot
{
    internal static unsafe VideoFrame CopyFrom(VideoFrame source, int width, int height, IPixelBuffer buffers)
    {
        ArgumentNullException.ThrowIfNull(source);
        FfmpegLoader.Load();
        var copy = VideoFrame.Create(width, height, source.CaptureTimestampMicros);
        try
        {
            fixed (byte* pixels = copy.Pixels)
            {
                if (!source.IsTexture)
                {
                    using var converter = new PixelConverter(source.Width, source.Height, width, height,
                        AVPixelFormat.AV_PIX_FMT_BGRA, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_CS_ITU709, true, SwsFlags.SWS_BILINEAR);
                    fixed (byte* input = source.Pixels)
                    {
                        converter.SetSource(0, input, source.Stride);
                        converter.SetDestination(0, pixels, copy.Stride);
                        converter.Run();
                    }
                }
                else
                {
                    var texture = source.Texture;
                    using var converter = new PixelConverter(source.Width, source.Height, width, height,
                        AVPixelFormat.AV_PIX_FMT_NV12, AVPixelFormat.AV_PIX_FMT_BGRA,
                        texture.Bt601 ? ffmpeg.SWS_CS_ITU601 : ffmpeg.SWS_CS_ITU709, texture.FullRange, SwsFlags.SWS_BILINEAR);
                    converter.SetDestination(0, pixels, copy.Stride);
                    if (texture.Kind == VideoTextureKind.CoreVideo)
                        ReadNv12(buffers, texture, source, converter);
                    else
                        Download(texture, source, converter);
                }
            }
            return copy;
        }
        catch
        {
            copy.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Downloads the decoder's Direct3D 11 frame behind <paramref name="source"/> into memory and points
    /// <paramref name="converter"/> at both NV12 planes from the crop offset.
    /// </summary>
    private static unsafe void Download(VideoTexture texture, VideoFrame source, PixelConverter converter)
    {
        var frame = source.TextureFrame;
        if (frame == null || texture.Format != VideoTextureFormat.Nv12)
            throw new VideoCodecException("Cannot read this texture: it did not come from a decoder.");
        var picture = ffmpeg.av_frame_alloc();
        if (picture == null)
            throw new VideoCodecException("out of memory downloading a picture.");
        try
        {
            Ff.Check(ffmpeg.av_hwframe_transfer_data(picture, frame, 0), "av_hwframe_transfer_data");
            if ((AVPixelFormat)picture->format != AVPixelFormat.AV_PIX_FMT_NV12
                || ((texture.CropLeft | texture.CropTop) & 1) != 0
                || texture.CropLeft + source.Width > picture->width
                || texture.CropTop + source.Height > picture->height)
                throw new VideoCodecException("Cannot read this texture.");
            for (var plane = 0; plane < 2; plane++)
            {
                var rowLength = picture->linesize[(uint)plane];
                converter.SetSource(plane, picture->data[(uint)plane] + (texture.CropTop >> plane) * rowLength + texture.CropLeft, rowLength);
            }
            converter.Run();
        }
        finally
        {
            ffmpeg.av_frame_free(&picture);
        }
    }
}
