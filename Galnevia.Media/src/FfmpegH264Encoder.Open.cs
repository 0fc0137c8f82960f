/*
 * Opens one encoder of the FfmpegH264Encoder. OpenCore finds the codec by name, applies its
 * tuning and the options' rate, buffer, slices, threads and intra refresh, and picks how pictures
 * reach it: on the card through a Direct3D 11 frames pool on the caller's device, or from memory
 * through the band converter (even sizes in NV12 or I420), the pixel converter (scaling, or odd
 * sizes after padding) or a plain row copy (an encoder that takes BGRA itself). A software encoder
 * opens under OpenH264Pool's lock and is counted there once it is open. On libopenh264 the chroma
 * policy turns background detection off and reads it back after the open; a wrapper that cannot do
 * that raises ChromaPolicyException, which Open answers by opening again without the policy.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

public sealed unsafe partial class FfmpegH264Encoder
{
    /// <summary>The libopenh264 wrapper's switch for OpenH264's background detection.</summary>
    const string BackgroundDetectionOption = "background_detection";

    /// <summary>Frames the card pool holds: one being captured, one being encoded and spares.</summary>
    const int CardPoolFrames = 4;

    /// <summary>True while the open encoder takes prepared I420 pictures from memory.</summary>
    public bool AcceptsI420 => !_disposed && TextureDevice == 0 && _frame != null &&
        (AVPixelFormat)_frame->format == AVPixelFormat.AV_PIX_FMT_YUV420P;

    void OpenCore(string name, nint device, bool preservePolicy)
    {
        var mark = FfmpegLog.Mark();
        var codec = ffmpeg.avcodec_find_encoder_by_name(name);
        if (codec == null)
            throw new VideoCodecException("this FFmpeg build has no such encoder.");

        var tuning = Tune(name, Options);
        var software = !tuning.Hardware;
        // Every software open is serialized with the other encoders of the process.
        using var openLock = software ? OpenH264Pool.EnterOpen(Options.SoftwareReconfiguration) : null;

        _context = ffmpeg.avcodec_alloc_context3(codec);
        if (_context == null)
            throw new VideoCodecException("could not allocate an encoder context.");
        var context = _context;
        context->width = CodedWidth;
        context->height = CodedHeight;
        context->time_base = new AVRational { num = 1, den = Options.Fps };
        context->framerate = new AVRational { num = Options.Fps, den = 1 };
        context->max_b_frames = 0;
        context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
        context->bit_rate = Options.BitrateKbps * 1_000L;
        context->rc_max_rate = Options.BitrateKbps * 1_000L;
        context->rc_buffer_size = BufferBits(Options.BitrateKbps,
            tuning.RateControl == VideoRateControl.Ceiling ? Options.BufferKbits : 0);
        context->slices = Options.Slices > 0 ? Options.Slices : tuning.Slices;
        var threads = software ? OpenH264Pool.Threads(tuning.Threads) : tuning.Threads;
        context->thread_count = threads;
        context->colorspace = AVColorSpace.AVCOL_SPC_BT709;
        context->color_primaries = AVColorPrimaries.AVCOL_PRI_BT709;
        context->color_trc = AVColorTransferCharacteristic.AVCOL_TRC_BT709;
        context->color_range = AVColorRange.AVCOL_RANGE_MPEG;
        // Only the hardware encoders refresh by intra slices; on NVENC the refresh period is the
        // GOP length.
        var intraRefresh = tuning.Hardware && name is "h264_nvenc" or "h264_amf" or "h264_qsv"
            ? Options.IntraRefreshPeriod : 0;
        context->gop_size = intraRefresh > 0 && name == "h264_nvenc" ? intraRefresh : GopLength;

        if (device != 0)
        {
            OpenCardFrames(device);
            context->pix_fmt = AVPixelFormat.AV_PIX_FMT_D3D11;
            context->hw_frames_ctx = ffmpeg.av_buffer_ref(_cardFrames);
        }
        else
        {
            context->pix_fmt = ChoosePixelFormat(codec, name, Options.Scales);
        }

        // An option this build of the encoder does not know is left out rather than failing the open;
        // AppliedEncoderTuning shows it as unavailable.
        foreach (var (key, value) in tuning.Options)
            if (FindOption(context, key) != null)
                Ff.Check(ffmpeg.av_opt_set(context, key, value, ffmpeg.AV_OPT_SEARCH_CHILDREN), $"{name} option {key}");

        var policy = preservePolicy && name == "libopenh264";
        if (policy)
        {
            BackgroundDetectionConfiguredEnabled = false;
            if (FindOption(context, BackgroundDetectionOption) == null)
                throw new ChromaPolicyException($"the {name} wrapper has no {BackgroundDetectionOption} option.");
            Ff.Check(ffmpeg.av_opt_set_int(context, BackgroundDetectionOption, 0, ffmpeg.AV_OPT_SEARCH_CHILDREN),
                $"{name} option {BackgroundDetectionOption}");
        }

        var opened = ffmpeg.avcodec_open2(context, codec, null);
        if (opened < 0)
            throw new VideoCodecException($"did not open: {Ff.Describe(opened)}.{FfmpegLog.Describe(mark)}");
        if (software)
        {
            OpenH264Pool.Opened(threads);
            _softwareRegistered = true;
            ConfiguredSoftwareThreads = threads;
        }

        if (policy)
        {
            BackgroundDetectionNativeEnabled = ToEnabled(ReadIntegerOption(context, BackgroundDetectionOption));
            if (BackgroundDetectionNativeEnabled is not false)
                throw new ChromaPolicyException(
                    $"{name} reports background detection {(BackgroundDetectionNativeEnabled is true ? "on" : "unknown")} after the open.");
            SoftwareChromaPolicy = "native: background detection off";
            SoftwareChromaPolicyError = null;
        }

        _packet = ffmpeg.av_packet_alloc();
        _frame = ffmpeg.av_frame_alloc();
        if (_packet == null || _frame == null)
            throw new VideoCodecException("out of memory allocating the encoder packet and frame.");
        if (device == 0)
            PrepareMemoryInput(context->pix_fmt);
        else
            TextureDevice = device;

        _hardware = tuning.Hardware;
        RateControl = tuning.RateControl;
        BitrateKbps = Options.BitrateKbps;
        IntraRefreshPeriod = intraRefresh;
        Speed = Math.Clamp(Options.Speed, 0, SpeedLevels(name) - 1);
        EncoderImplementationVersion = codec->wrapper_name == null
            ? $"libavcodec {CodecVersion(ffmpeg.avcodec_version())}"
            : $"libavcodec {CodecVersion(ffmpeg.avcodec_version())} ({Marshal.PtrToStringUTF8((nint)codec->wrapper_name)})";
        AppliedEncoderTuning = string.Join(" ", tuning.Options.Select(o => $"{o.Name}={ReadOption(context, o.Name)}"));
    }

    /// <summary>The frame memory pictures are written into, and what writes them.</summary>
    void PrepareMemoryInput(AVPixelFormat format)
    {
        _frame->format = (int)format;
        _frame->width = CodedWidth;
        _frame->height = CodedHeight;
        Ff.Check(ffmpeg.av_frame_get_buffer(_frame, 0), "av_frame_get_buffer");

        var even = CodedWidth == Width && CodedHeight == Height;
        if (IsCapturedLayout(format))
        {
            if (!even) AllocatePadding();
        }
        else if (Options.Scales)
        {
            _converter = new PixelConverter(_frameWidth, _frameHeight, CodedWidth, CodedHeight,
                AVPixelFormat.AV_PIX_FMT_BGRA, format, ffmpeg.SWS_CS_ITU709, false, SwsFlags.SWS_BILINEAR);
        }
        else if (even)
        {
            _bandConverter = new BandColorConverter(Width, Height, format == AVPixelFormat.AV_PIX_FMT_NV12, BandThreads);
        }
        else
        {
            AllocatePadding();
            _converter = new PixelConverter(CodedWidth, CodedHeight, AVPixelFormat.AV_PIX_FMT_BGRA, format,
                ffmpeg.SWS_CS_ITU709, false);
        }
    }

    void AllocatePadding()
    {
        _paddedStride = CodedWidth * 4;
        _padded = GC.AllocateArray<byte>(_paddedStride * CodedHeight, pinned: true);
        _paddedPointer = (byte*)Marshal.UnsafeAddrOfPinnedArrayElement(_padded, 0);
    }

    /// <summary>
    /// A Direct3D 11 frames pool on the caller's device, its textures bindable as render targets so the capture can
    /// draw into them. FFmpeg releases the device with the pool, so it takes a reference of its own.
    /// </summary>
    void OpenCardFrames(nint device)
    {
        var deviceRef = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
        if (deviceRef == null)
            throw new VideoCodecException("this FFmpeg build has no Direct3D 11 devices.");
        _cardDevice = deviceRef;
        var hardware = (AVHWDeviceContext*)deviceRef->data;
        ((delegate* unmanaged[Stdcall]<nint, uint>)(*(void***)device)[1])(device);
        ((AVD3D11VADeviceContext*)hardware->hwctx)->device = (ID3D11Device*)device;
        Ff.Check(ffmpeg.av_hwdevice_ctx_init(deviceRef), "av_hwdevice_ctx_init");

        var framesRef = ffmpeg.av_hwframe_ctx_alloc(deviceRef);
        if (framesRef == null)
            throw new VideoCodecException("could not allocate a Direct3D 11 frames pool.");
        _cardFrames = framesRef;
        var frames = (AVHWFramesContext*)framesRef->data;
        frames->format = AVPixelFormat.AV_PIX_FMT_D3D11;
        frames->sw_format = AVPixelFormat.AV_PIX_FMT_BGRA;
        frames->width = CodedWidth;
        frames->height = CodedHeight;
        frames->initial_pool_size = CardPoolFrames;
        ((AVD3D11VAFramesContext*)frames->hwctx)->BindFlags |= BindRenderTarget;
        Ff.Check(ffmpeg.av_hwframe_ctx_init(framesRef), "av_hwframe_ctx_init");
    }
}
