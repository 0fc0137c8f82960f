/*
 * Decodes H.264 access units on a Direct3D 11 device through FFmpeg's D3D11VA and hands out the
 * newest completed picture of each call as a Direct3D 11 texture. The constructor wraps the
 * caller's device, taking a reference FFmpeg releases with its device context, and opens the
 * codec. The get_format callback builds the decoder's frames pool with textures a renderer can
 * also sample, or notes that the stream offered no D3D11 format, after which every rejection marks
 * the stream unsupported. A handed-out picture holds its own reference to the decoder's frame.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>
/// Decodes H.264 on the graphics card through FFmpeg's Direct3D 11 video decoding, the decoder engine of Windows.
/// </summary>
public sealed unsafe class D3D11H264Decoder : IHardwareH264Decoder
{
    /// <summary>D3D11_BIND_SHADER_RESOURCE, so the pictures can be drawn from.</summary>
    private const uint BindShaderResource = 8;

    /// <summary>Pictures a renderer may hold on top of what the decoder needs for its references.</summary>
    private const int HeldPictures = 4;

    private readonly string _adapterName;
    private AVBufferRef* _deviceRef;
    private AVCodecContext* _context;
    private AVPacket* _packet;
    private AVFrame* _frame;
    private GCHandle _self;
    private bool _noD3D11Format;
    private bool _disposed;

    /// <param name="device">An <c>ID3D11Device</c> of the caller's; the decoder takes a reference of its own.</param>
    /// <param name="adapterName">Named after where the decoding takes place.</param>
    public D3D11H264Decoder(nint device, string? adapterName = null)
    {
        FfmpegLoader.Load();
        if (device == 0)
            throw new VideoCodecException("there is no Direct3D 11 device to decode on.");
        Device = device;
        _adapterName = string.IsNullOrWhiteSpace(adapterName) ? "the graphics card" : adapterName.Trim();

        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec == null)
            throw new VideoCodecException("this FFmpeg build does not contain an H.264 decoder.");
        var mark = FfmpegLog.Mark();
        try
        {
            _deviceRef = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
            if (_deviceRef == null)
                throw new VideoCodecException("this FFmpeg build has no Direct3D 11 video decoding.");
            // IUnknown::AddRef, the second entry of the device's table.
            ((delegate* unmanaged[Stdcall]<nint, uint>)(*(void***)device)[1])(device);
            ((AVD3D11VADeviceContext*)((AVHWDeviceContext*)_deviceRef->data)->hwctx)->device = (ID3D11Device*)device;
            var result = ffmpeg.av_hwdevice_ctx_init(_deviceRef);
            if (result < 0)
                throw new VideoCodecException("Direct3D 11 video decoding did not start: " + Ff.Describe(result) + "." + FfmpegLog.Describe(mark));

            _context = ffmpeg.avcodec_alloc_context3(codec);
            if (_context == null)
                throw new VideoCodecException("could not allocate a decoder context.");
            _self = GCHandle.Alloc(this, GCHandleType.Weak);
            _context->opaque = (void*)GCHandle.ToIntPtr(_self);
            _context->hw_device_ctx = ffmpeg.av_buffer_ref(_deviceRef);
            _context->get_format = new AVCodecContext_get_format_func
            {
                Pointer = (nint)(delegate* unmanaged[Cdecl]<AVCodecContext*, AVPixelFormat*, AVPixelFormat>)&ChooseFormat,
            };
            _context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
            _context->thread_count = 1;
            result = ffmpeg.avcodec_open2(_context, codec, null);
            if (result < 0)
                throw new VideoCodecException("the Direct3D 11 decoder did not open: " + Ff.Describe(result) + "." + FfmpegLog.Describe(mark));

            _packet = ffmpeg.av_packet_alloc();
            _frame = ffmpeg.av_frame_alloc();
            if (_packet == null || _frame == null)
                throw new VideoCodecException("out of memory allocating the decoder packet and frame.");
        }
        catch
        {
            ReleaseNative();
            throw;
        }
    }

    ~D3D11H264Decoder() => ReleaseNative();

    /// <summary>The device the pictures are decoded on.</summary>
    public nint Device { get; }

    /// <inheritdoc/>
    public long FailedAccessUnits { get; private set; }

    /// <inheritdoc/>
    public long FramesDecoded { get; private set; }

    /// <inheritdoc/>
    public string Description => "h264 on " + _adapterName + " (Direct3D 11)";

    /// <inheritdoc/>
    public bool IsHardware => true;

    /// <inheritdoc/>
    public bool Unsupported { get; private set; }

    /// <inheritdoc/>
    public string? LastError { get; private set; }

    /// <summary>Sends one access unit and returns the newest picture it completed, or <c>null</c> when none was.</summary>
    public VideoFrame? Decode(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (accessUnit.IsEmpty)
            return null;

        var mark = FfmpegLog.Mark();
        Ff.Check(ffmpeg.av_new_packet(_packet, accessUnit.Length), "av_new_packet");
        accessUnit.CopyTo(new Span<byte>(_packet->data, accessUnit.Length));
        _packet->pts = captureTimestampMicros;
        _packet->dts = captureTimestampMicros;
        var result = ffmpeg.avcodec_send_packet(_context, _packet);
        ffmpeg.av_packet_unref(_packet);
        if (result < 0 && result != Ff.Again)
        {
            Reject(result, mark);
            return null;
        }

        VideoFrame? newest = null;
        try
        {
            while (true)
            {
                result = ffmpeg.avcodec_receive_frame(_context, _frame);
                if (result == Ff.Again || result == ffmpeg.AVERROR_EOF)
                    break;
                if (result < 0)
                {
                    Reject(result, mark);
                    break;
                }
                newest?.Dispose();
                newest = ToTexture(_frame, captureTimestampMicros);
                ffmpeg.av_frame_unref(_frame);
            }
        }
        catch
        {
            newest?.Dispose();
            ffmpeg.av_frame_unref(_frame);
            throw;
        }

        if (newest is not null)
        {
            FramesDecoded++;
            Unsupported = false;
        }
        return newest;
    }

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ffmpeg.avcodec_flush_buffers(_context);
        _noD3D11Format = false;
        Unsupported = false;
    }

    public void Dispose()
    {
        _disposed = true;
        ReleaseNative();
        GC.SuppressFinalize(this);
    }

    private void Reject(int result, long mark)
    {
        FailedAccessUnits++;
        LastError = Ff.Describe(result) + FfmpegLog.Describe(mark);
        if (_noD3D11Format)
        {
            Unsupported = true;
            LastError = "Direct3D 11 offers no decoding of this stream: " + LastError;
        }
    }

    /// <summary>
    /// Picks the D3D11 format with a frames pool whose textures can also be sampled, or none when the stream cannot
    /// be decoded that way.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static AVPixelFormat ChooseFormat(AVCodecContext* context, AVPixelFormat* formats)
    {
        var self = GCHandle.FromIntPtr((nint)context->opaque).Target as D3D11H264Decoder;
        for (var format = formats; *format != AVPixelFormat.AV_PIX_FMT_NONE; format++)
        {
            if (*format != AVPixelFormat.AV_PIX_FMT_D3D11) continue;
            AVBufferRef* frames = null;
            if (ffmpeg.avcodec_get_hw_frames_parameters(context, context->hw_device_ctx, *format, &frames) < 0)
                break;
            var pool = (AVHWFramesContext*)frames->data;
            ((AVD3D11VAFramesContext*)pool->hwctx)->BindFlags |= BindShaderResource;
            pool->initial_pool_size += HeldPictures;
            if (ffmpeg.av_hwframe_ctx_init(frames) < 0)
            {
                ffmpeg.av_buffer_unref(&frames);
                break;
            }
            ffmpeg.av_buffer_unref(&context->hw_frames_ctx);
            context->hw_frames_ctx = frames;
            if (self is not null) self._noD3D11Format = false;
            return *format;
        }
        if (self is not null) self._noD3D11Format = true;
        return AVPixelFormat.AV_PIX_FMT_NONE;
    }

    /// <summary>The picture's texture, held through a reference of its own to the decoder's frame.</summary>
    private VideoFrame ToTexture(AVFrame* frame, long captureTimestampMicros)
    {
        if ((AVPixelFormat)frame->format != AVPixelFormat.AV_PIX_FMT_D3D11 || frame->hw_frames_ctx == null)
            throw new VideoCodecException("the decoder gave a picture that is not a Direct3D 11 texture.");
        var pool = (AVHWFramesContext*)frame->hw_frames_ctx->data;
        if (pool->sw_format != AVPixelFormat.AV_PIX_FMT_NV12)
            throw new VideoCodecException($"the decoder gave a picture in {pool->sw_format}, not NV12.");
        var description = new VideoTexture((nint)frame->data[0], (int)frame->data[1], Device, VideoTextureFormat.Nv12,
            pool->width, pool->height, (int)frame->crop_left, (int)frame->crop_top,
            frame->colorspace != AVColorSpace.AVCOL_SPC_BT709, frame->color_range == AVColorRange.AVCOL_RANGE_JPEG);
        var held = ffmpeg.av_frame_clone(frame);
        if (held == null)
            throw new VideoCodecException("out of memory holding a decoded picture.");
        var holder = new TextureHolder(held, description);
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

    private void ReleaseNative()
    {
        var packet = _packet;
        _packet = null;
        if (packet != null) ffmpeg.av_packet_free(&packet);
        var frame = _frame;
        _frame = null;
        if (frame != null) ffmpeg.av_frame_free(&frame);
        var context = _context;
        _context = null;
        if (context != null) ffmpeg.avcodec_free_context(&context);
        var deviceRef = _deviceRef;
        _deviceRef = null;
        if (deviceRef != null) ffmpeg.av_buffer_unref(&deviceRef);
        if (_self.IsAllocated) _self.Free();
    }
}
