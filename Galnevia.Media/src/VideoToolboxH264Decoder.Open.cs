/*
 * Opens the VideoToolbox decoder on the device reference the constructor created, and hands its
 * pictures out as CoreVideo textures. The get_format callback finds this decoder through a weak
 * handle in the codec context's opaque field and picks the VideoToolbox format, or notes that the
 * stream offered none, which makes the decoder's rejections report the stream unsupported.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Galnevia.Media.Apple;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

public sealed partial class VideoToolboxH264Decoder
{
    private unsafe void Open(AVCodec* codec, long mark)
    {
        var context = ffmpeg.avcodec_alloc_context3(codec);
        if (context == null)
            throw new VideoCodecException("could not allocate a decoder context.");
        _context = context;
        // Weak, so the handle does not keep the decoder alive past its last user.
        _self = GCHandle.Alloc(this, GCHandleType.Weak);
        context->opaque = (void*)GCHandle.ToIntPtr(_self);
        context->hw_device_ctx = ffmpeg.av_buffer_ref(_deviceRef);
        context->get_format = new AVCodecContext_get_format_func
        {
            Pointer = (nint)(delegate* unmanaged[Cdecl]<AVCodecContext*, AVPixelFormat*, AVPixelFormat>)&ChooseFormat,
        };
        context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
        context->thread_count = 1;

        var opened = ffmpeg.avcodec_open2(context, codec, null);
        if (opened < 0)
            throw new VideoCodecException("the VideoToolbox decoder did not open: " + Ff.Describe(opened) + "." + FfmpegLog.Describe(mark));

        _packet = ffmpeg.av_packet_alloc();
        _frame = ffmpeg.av_frame_alloc();
        if (_packet == null || _frame == null)
            throw new VideoCodecException("out of memory allocating the decoder packet and frame.");
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe AVPixelFormat ChooseFormat(AVCodecContext* context, AVPixelFormat* formats)
    {
        var self = GCHandle.FromIntPtr((nint)context->opaque).Target as VideoToolboxH264Decoder;
        for (var format = formats; *format != AVPixelFormat.AV_PIX_FMT_NONE; format++)
        {
            if (*format != AVPixelFormat.AV_PIX_FMT_VIDEOTOOLBOX) continue;
            if (self is not null) self._noVideoToolboxFormat = false;
            return *format;
        }
        if (self is not null) self._noVideoToolboxFormat = true;
        return AVPixelFormat.AV_PIX_FMT_NONE;
    }

    /// <summary>The picture's CoreVideo buffer, retained for the frame handed out.</summary>
    private unsafe VideoFrame ToTexture(AVFrame* frame, long captureTimestampMicros)
    {
        var buffer = (nint)frame->data[3];
        if (buffer == 0)
            throw new VideoCodecException("VideoToolbox gave a picture without a pixel buffer.");
        var format = CoreVideo.CVPixelBufferGetPixelFormatType(buffer);
        if (format is not (CoreVideo.Nv12VideoRange or CoreVideo.Nv12FullRange))
            throw new VideoCodecException($"VideoToolbox gave a picture in {CoreVideo.FourCharacters(format)}, not NV12.");

        var description = new VideoTexture(buffer, 0, Device, VideoTextureFormat.Nv12,
            (int)CoreVideo.CVPixelBufferGetWidth(buffer), (int)CoreVideo.CVPixelBufferGetHeight(buffer),
            (int)frame->crop_left, (int)frame->crop_top,
            frame->colorspace != AVColorSpace.AVCOL_SPC_BT709, format == CoreVideo.Nv12FullRange, VideoTextureKind.CoreVideo);
        CoreVideo.CVPixelBufferRetain(buffer);
        var holder = new TextureHolder(buffer, CoreVideo.Release, description);
        try
        {
            return VideoFrame.FromTexture(holder, frame->width - (int)frame->crop_left,
                frame->height - (int)frame->crop_top, captureTimestampMicros);
        }
        catch
        {
            holder.Release();
            throw;
        }
    }
}
