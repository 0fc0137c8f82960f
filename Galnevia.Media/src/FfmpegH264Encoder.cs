/*
 * Encodes BGRA screen pictures, or pictures already in card textures, to H.264 through FFmpeg, and
 * keeps the first candidate encoder that opens and returns an IDR for a test picture. The
 * constructor walks the order from BuildCandidates. For NVENC with a Direct3D 11 device and even
 * sides it tries the texture path first, then the memory path, and ReleaseNative clears each
 * failed attempt before the next one. Memory pictures go through ConvertInput into one reused
 * AVFrame. Submit then numbers the picture, stores its capture time in a ring, sends it and drains
 * packets into a queue that ToAccessUnit fills. Texture pictures need NextTexture before every
 * EncodeTexture, and a keyframe request stays in force until an IDR or key packet comes out.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using FFmpeg.AutoGen;
using Galnevia.Media.Apple;

namespace Galnevia.Media;

/// <summary>H.264 through FFmpeg.AutoGen. Frames go in as BGRA.</summary>
/// <remarks>
/// NVENC takes the captured layout and converts on the card. The others take
/// NV12 where they offer it, else I420, written by the converter.
///
/// When the picture already sits on the card, <see cref="NextTexture"/>
/// takes the frame the encoder's own wrapper allocated for it and
/// <see cref="EncodeTexture"/> encodes it there. NVENC reads the picture where
/// it was captured, so the converter and the card download drop away.
/// </remarks>
public sealed unsafe partial class FfmpegH264Encoder : ITextureVideoEncoder, IAdjustableVideoEncoder, II420VideoEncoder
{
    const uint BindRenderTarget = 32;
    /// <summary>
    /// WaitForOutput writes one log line per this many timeouts: the 1st, the 101st, the 201st and
    /// so on.
    /// </summary>
    internal const int OutputWaitTimeoutsPerLine = 100;
    const int GopLength = 65535;
    const int VbvMilliseconds = 150;

    /// <summary>The live <c>AVCodecContext*</c>, or null after Dispose.</summary>
    AVCodecContext* _context;

    /// <summary>
    /// The single frame every picture is written into and sent from; its pts is the submission
    /// index that ToAccessUnit maps back to a capture time.
    /// </summary>
    AVFrame* _frame;
    /// <summary>
    /// Reused for every receive; Drain copies each packet into an access unit and unrefs it right
    /// after.
    /// </summary>
    AVPacket* _packet;

    /// <summary>The device the frames live in, for the single texture the loop encodes.</summary>
    AVBufferRef* _cardDevice;

    /// <summary>
    /// The pool NextTexture takes buffers from. _textureTaken says whether _frame currently holds
    /// one; NextTexture sets it, and EncodeTexture and ReleaseNative clear it.
    /// </summary>
    AVBufferRef* _cardFrames;
    bool _textureTaken;

    PixelConverter? _converter;
    BandColorConverter? _bandConverter;
    /// <summary>
    /// The bands object from the last band conversion and its Clears count read just after clearing
    /// it, so the next frame can convert only the rows marked since.
    /// </summary>
    ChangedBands? _keptBands;
    long _keptClears;
    /// <summary>
    /// A frame whose sides are odd is padded out to even sides first. The
    /// converter reads whole 2×2 blocks, and one that overran its source
    /// would read past the picture.
    /// </summary>
    byte[]? _padded;
    /// <summary>
    /// Where PadInto writes the evened-out copy and the converter then reads it; _paddedStride is
    /// that copy's row length in bytes.
    /// </summary>
    byte* _paddedPointer;
    int _paddedStride;

    /// <summary>
    /// The size Encode expects from memory pictures: the source size when the options scale, else
    /// the stream size.
    /// </summary>
    readonly int _frameWidth;
    readonly int _frameHeight;
    /// <summary>
    /// SPS and PPS from the last IDR that carried both, put in front of a later IDR that comes
    /// without them.
    /// </summary>
    byte[]? _parameterSets;

    /// <summary>
    /// Input carries no timestamps, so output is numbered in order and the
    /// capture time goes back out through this ring. The depth absorbs the
    /// hardware's reordering and its latency between submit and output.
    /// </summary>
    long _submitted;
    /// <summary>
    /// Must stay a power of two, because the slot is the index masked with TimestampRing - 1:
    /// submission 70 lands in slot 6.
    /// </summary>
    const int TimestampRing = 64;
    readonly long[] _timestamps = new long[TimestampRing];
    /// <summary>
    /// Units already drained but not yet handed out; Submit returns one per call, so extra packets
    /// wait here for later calls.
    /// </summary>
    readonly Queue<EncodedAccessUnit> _pending = [];

    bool _keyframePending;        // asked for and not yet seen in the output
    bool _disposed;
    bool _hardware;
    /// <summary>
    /// When set, the context is freed through OpenH264Pool.Close instead of directly.
    /// </summary>
    bool _softwareRegistered;
    string _encoderName = string.Empty;

    /// <summary>
    /// The encoder a card of this vendor offers, or null when this code does not
    /// know that vendor. The number is the PCI vendor id from the device, which
    /// is the one thing every Windows card reports: the adapter description can
    /// carry the operating system's own label in its place.
    /// </summary>
    public static string? EncoderOfCardVendor(uint vendorId) => vendorId switch
    {
        VendorNvidia => "h264_nvenc",
        VendorAmd => "h264_amf",
        VendorIntel => "h264_qsv",
        _ => null,
    };

    /// <summary>
    /// The order the public constructor tries when no exact encoder is named.
    /// </summary>
    public static IReadOnlyList<string> CandidateOrder(
        VideoEncoderOptions options) => BuildCandidates(options);

    /// <param name="options">Needed to tell the hardware encoders their GOP length.</param>
    public FfmpegH264Encoder(VideoEncoderOptions options)
        : this(options, exactEncoder: null, verify: true)
    {
    }

    /// <summary>Opens this named encoder and nothing else. A name that does not
    /// exist in the loaded FFmpeg build throws rather than falling through to a
    /// different codec.</summary>
    public FfmpegH264Encoder(VideoEncoderOptions options, string? exactEncoder)
        : this(options, exactEncoder, verify: true, requireExactEncoder: true)
    {
    }

    public string EncoderImplementationVersion { get; private set; } = string.Empty;
    public string AppliedEncoderTuning { get; private set; } = string.Empty;

    /// <summary>
    /// With verify false the first-picture check is skipped. Any VideoCodecException moves on to
    /// the next path or candidate, and any other exception frees this attempt and ends
    /// construction.
    /// </summary>
    internal FfmpegH264Encoder(VideoEncoderOptions options, string? exactEncoder, bool verify,
        bool requireExactEncoder = false)
    {
        if (requireExactEncoder)
            ArgumentException.ThrowIfNullOrWhiteSpace(exactEncoder);
        ArgumentNullException.ThrowIfNull(options);
        // Options are checked and the FFmpeg libraries loaded before any ffmpeg call below.
        options.Validate();
        FfmpegLoader.Load();

        Options = options;
        Width = options.Width;
        Height = options.Height;
        _frameWidth = options.Scales ? options.SourceWidth : Width;
        _frameHeight = options.Scales ? options.SourceHeight : Height;
        // Addition binds tighter than &, so this is (Width + 1) & ~1, rounding an odd side up to
        // even: 1279 becomes 1280 and 1280 stays 1280.
        CodedWidth = Width + 1 & ~1;
        CodedHeight = Height + 1 & ~1;

        // A named encoder makes a one-item list, so a failure there has nothing to fall back to.
        var candidates = exactEncoder is null ? BuildCandidates(options) : [exactEncoder];
        var attempts = new List<string>();
        foreach (var encoderName in candidates)
        {
            // Frames already on the card skip the conversion and the download:
            // a codec that takes them that way is only worth choosing when the
            // picture is in that layout — at another size it would be padded on
            // read and waste both.
            if (options.Direct3D11Device != 0 && TakesTextures(encoderName) &&
                CodedWidth == Width && CodedHeight == Height)
            try
            {
                _encoderName = encoderName;
                Open(encoderName, options.Direct3D11Device);
                if (verify) VerifyFirstTexture();
                return;
            }
            catch (VideoCodecException e)
            {
                // Only the last texture failure is kept. Control falls through to the memory path
                // with the same encoder.
                ReleaseNative();
                TextureProblem = $"{encoderName}: {e.Message}";
            }
            catch
            {
                // Free what this attempt allocated before passing the error on.
                ReleaseNative();
                throw;
            }

            // Every candidate gets the memory path, including one whose texture path just failed.
            try
            {
                _encoderName = encoderName;
                Open(encoderName, device: 0);
                if (verify) VerifyFirstFrame();
                return;
            }
            catch (VideoCodecException e)
            {
                ReleaseNative();
                // Collected so the final exception lists why each candidate was refused.
                attempts.Add($"{encoderName}: {e.Message}");
            }
            catch
            {
                ReleaseNative();
                throw;
            }
        }

        // Each failed attempt has already released its native state and no object is returned, so
        // the finalizer has nothing left to do.
        GC.SuppressFinalize(this);
        throw new VideoCodecException(
            $"No H.264 encoder could be opened for {Width}x{Height} at {options.Fps} fps, " +
            $"{options.BitrateKbps} kbit/s. " + string.Join(" ", attempts));
    }

    /// <summary>
    /// Frees native state when Dispose never ran; ReleaseNative nulls each pointer before freeing,
    /// so a second run does nothing.
    /// </summary>
    ~FfmpegH264Encoder()
    {
        ReleaseNative();
    }

    /// <summary>
    /// Preferred encoder first, then the card vendor's, then the platform order, skipping names
    /// already present regardless of case. Example on Windows with "LIBOPENH264 " preferred and an
    /// NVIDIA card: libopenh264, h264_nvenc, h264_amf, h264_qsv, h264_mf.
    /// </summary>
    static List<string> BuildCandidates(VideoEncoderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Room for the platform order plus the preferred and card entries.
        var list = new List<string>(AutomaticOrder.Count + 2);
        if (!options.IsAutomatic)
            list.Add(options.PreferredEncoder.Trim().ToLowerInvariant());
        var forCard = EncoderOfCardVendor(options.CardVendorId);
        if (forCard is not null && !list.Contains(forCard, StringComparer.OrdinalIgnoreCase))
            list.Add(forCard);
        foreach (var c in AutomaticOrder)
            if (!list.Contains(c, StringComparer.OrdinalIgnoreCase))
                list.Add(c);
        return list;
    }

    // PCI vendor ids.
    const uint VendorNvidia = 0x10DE;
    const uint VendorAmd = 0x1002;
    const uint VendorIntel = 0x8086;

    /// <summary>
    /// The state from the first open is released before the retry. The policy fields are set only
    /// once the retry succeeds, and an error from the retry propagates.
    /// </summary>
    void Open(string name, nint device)
    {
        // When the encoder rejects the chroma policy, retry the same encoder
        // once without it and record why; no other error does this.
        try
        {
            OpenCore(name, device, preservePolicy: true);
        }
        catch (ChromaPolicyException first)
        {
            ReleaseNative();
            OpenCore(name, device, preservePolicy: false);
            SoftwareChromaPolicy = "legacy: native policy verification failed";
            SoftwareChromaPolicyError = first.Message;
        }
    }

    /// <summary>
    /// Splits a packed major.minor.micro number by bytes: 0x3C0A64 gives "60.10.100".
    /// </summary>
    static string CodecVersion(uint version) =>
        $"{version >> 16}.{(version >> 8) & 0xFF}.{version & 0xFF}";

    /// <summary>
    /// Searching children reaches options held in the codec's private data as well as the context's
    /// own.
    /// </summary>
    static AVOption* FindOption(AVCodecContext* context, string key) =>
        ffmpeg.av_opt_find(context, key, null, 0, ffmpeg.AV_OPT_SEARCH_CHILDREN);

    /// <summary>
    /// Null when the option is missing or cannot be read as an integer, which av_opt_get_int
    /// reports with a negative result.
    /// </summary>
    static long? ReadIntegerOption(AVCodecContext* context, string key)
    {
        long value;
        if (ffmpeg.av_opt_get_int(context, key, ffmpeg.AV_OPT_SEARCH_CHILDREN, &value) < 0)
            return null;
        return value;
    }

    /// <summary>
    /// Only 0 and 1 map to a setting; null and every other value give null.
    /// </summary>
    internal static bool? ToEnabled(long? value) => value switch
    {
        0 => false,
        1 => true,
        _ => null,
    };

    /// <summary>What a codec's own code reported.</summary>
    static unsafe string ReadOption(AVCodecContext* context, string key)
    {
        // Reads from the codec's private data, so a context without it reports "unavailable"
        // rather than failing.
        if ((nint)context->priv_data == 0)
            return "unavailable";
        byte* value = null;
        try
        {
            if (ffmpeg.av_opt_get(context->priv_data, key, 0, &value) < 0 || (nint)value == 0)
                return "unavailable";
            var length = 0;
            while (length < 128 && value[length] is not 0) length++;
            return Encoding.UTF8.GetString(value, length);
        }
        finally { ffmpeg.av_free(value); }
    }

    /// <summary>
    /// The test picture takes submission index 0 and therefore the two-second first wait in Submit.
    /// </summary>
    void VerifyFirstFrame()
    {
        // One picture through the real path. An encoder that only reports
        // failure at that point has passed its open, and players do not start
        // decoding without this key at the head of the stream.
        using var first = VideoFrame.Create(_frameWidth, _frameHeight, 0);
        SyntheticPattern.Fill(first, 0);
        using var unit = EncodeCore(first, forceKeyframe: true)
            ?? throw new VideoCodecException(
                "returned no output for the first frame (the encoder holds frames back, which a live stream cannot afford).");
        if (!unit.IsKeyframe)
            throw new VideoCodecException("the first output is not an IDR picture.");

        // The test output is thrown away, so the first real picture is forced to an IDR as well.
        _keyframePending = true;
    }

    void VerifyFirstTexture()
    {
        // The test picture is encoded through a pool buffer like any captured one, with capture
        // time 0.
        NextTexture();
        using var unit = EncodeTexture(captureTimestampMicros: 0, forceKeyframe: true)
            ?? throw new VideoCodecException(
                "returned no output for the first texture (the encoder holds frames back, which a live stream cannot afford).");
        if (!unit.IsKeyframe)
            throw new VideoCodecException("the first output is not an IDR picture.");
        _keyframePending = true;
    }

    EncodedAccessUnit? EncodeCore(VideoFrame frame, bool forceKeyframe)
    {
        ConvertInput(frame);
        return Submit(frame.CaptureTimestampMicros, forceKeyframe);
    }

    EncodedAccessUnit? Submit(long captureTimestampMicros, bool forceKeyframe)
    {
        using var pool = AutoreleasePool.Push();
        var index = _submitted++;
        _timestamps[index & (TimestampRing - 1)] = captureTimestampMicros;
        _frame->pts = index;
        // The request is ORed in and cleared only by ToAccessUnit when a key output appears. If
        // the encoder lags, every picture until then is marked I.
        _keyframePending |= forceKeyframe;
        var key = _keyframePending;
        _frame->pict_type = key ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
        // _frame is reused, so the key flag is cleared explicitly or it would stay on from the
        // previous picture.
        _frame->flags = key
            ? _frame->flags | ffmpeg.AV_FRAME_FLAG_KEY
            : _frame->flags & ~ffmpeg.AV_FRAME_FLAG_KEY;

        var result = ffmpeg.avcodec_send_frame(_context, _frame);
        // When the encoder is full, queued output is drained and the send is tried once more; a
        // second refusal goes to Ff.Check.
        if (result == Ff.Again)
        {
            Drain();
            result = ffmpeg.avcodec_send_frame(_context, _frame);
        }
        Ff.Check(result, _encoderName + " avcodec_send_frame");
        Drain();
        // Only VideoToolbox gets a wait, and only when nothing is queued. Other encoders return
        // null, and that picture's output comes out on a later call.
        if (_pending.Count == 0 && WaitsForOutput(_encoderName))
            WaitForOutput(index == 0 ? FirstOutputWait : OutputWait());
        return _pending.Count > 0 ? _pending.Dequeue() : null;
    }

    static bool WaitsForOutput(string encoderName) => encoderName == "h264_videotoolbox";

    /// <summary>
    /// One frame interval, never below 10 ms: 60 fps gives about 16.7 ms, while 200 fps gives 5 ms,
    /// raised to 10 ms. Max guards against a zero frame rate.
    /// </summary>
    TimeSpan OutputWait()
    {
        var frameTime = TimeSpan.FromSeconds(1d / Math.Max(1, Options.Fps));
        return frameTime > MinOutputWait ? frameTime : MinOutputWait;
    }

    public long OutputWaitTimeouts { get; private set; }

    public Action<string>? Log { get; set; }

    /// <summary>
    /// Polls by draining: the first 20 rounds spin briefly, then each round sleeps 1 ms until
    /// output appears or the limit passes. A timeout is counted and returns with nothing queued.
    /// </summary>
    void WaitForOutput(TimeSpan limit)
    {
        var started = Stopwatch.GetTimestamp();
        var spins = 0;
        while (true)
        {
            Drain();
            if (_pending.Count > 0)
                return;
            if (Stopwatch.GetElapsedTime(started) >= limit)
                break;
            if (spins++ < 20)
                Thread.SpinWait(64);
            else
                Thread.Sleep(1);
        }

        var timeouts = ++OutputWaitTimeouts;
        // Logs on the 1st, 101st, 201st timeout, and the count in the line tells how many there
        // were.
        if (timeouts % OutputWaitTimeoutsPerLine == 1)
            Log?.Invoke(
                $"{_encoderName}: no output within {limit.TotalMilliseconds:0} ms for a picture " +
                $"({timeouts} such pictures so far: the encoder dropped them or fell behind)");
    }

    /// <summary>
    /// Three routes: the band converter, the pixel converter after optional padding, or a plain row
    /// copy for an encoder that takes BGRA itself. The elapsed time goes to LastConversionTicks.
    /// </summary>
    void ConvertInput(VideoFrame frame)
    {
        // This path copies no prepared I420 picture, so the previous copy time must not linger.
        LastI420CopyTicks = 0;
        var started = Stopwatch.GetTimestamp();
        // Gives _frame its own buffers if the encoder still references the last ones, so writing
        // this picture cannot change one already submitted.
        Ff.Check(ffmpeg.av_frame_make_writable(_frame), "av_frame_make_writable");
        fixed (byte* pixels = frame.Pixels)
        {
            if (_bandConverter is { } bandConverter)
            {
                ConvertBands(bandConverter, frame, pixels);
            }
            else
            {
                LastConvertedBands = 0;
                var source = pixels;
                var stride = frame.Stride;
                if (_padded is not null)
                {
                    PadInto(pixels, stride);
                    source = _paddedPointer;
                    stride = _paddedStride;
                }

                if (_converter is { } converter)
                {
                    converter.SetSource(0, source, stride);
                    for (var plane = 0; plane < 3; plane++)
                        converter.SetDestination(plane, _frame->data[(uint)plane], _frame->linesize[(uint)plane]);
                    converter.Run();
                }
                else
                {
                    // The encoder takes the captured layout itself: copy the rows.
                    var rowBytes = CodedWidth * 4;
                    var destination = _frame->data[0];
                    var destinationStride = _frame->linesize[0];
                    for (var row = 0; row < CodedHeight; row++)
                        Buffer.MemoryCopy(
                            source + (long)row * stride,
                            destination + (long)row * destinationStride,
                            destinationStride, rowBytes);
                }
            }
        }
        LastConversionTicks = Stopwatch.GetTimestamp() - started;
    }

    /// <summary>
    /// Bands are used only when their height matches CodedHeight. Rows are skipped only when the
    /// same bands object comes back with the Clears count recorded last time; otherwise the whole
    /// picture is converted.
    /// </summary>
    void ConvertBands(BandColorConverter converter, VideoFrame frame, byte* pixels)
    {
        var bands = frame.Bands is { } candidate && candidate.Height == CodedHeight ? candidate : null;
        // Only rows marked since the last conversion need writing, and only when
        // nobody else cleared these bands in between.
        var continues = bands is not null && ReferenceEquals(bands, _keptBands) && bands.Clears == _keptClears;
        // Cleared before converting, so a failure inside Convert leaves no chain to continue from.
        _keptBands = null;
        LastConvertedBands = converter.Convert(pixels, frame.Stride,
            _frame->data[0], _frame->linesize[0],
            _frame->data[1], _frame->linesize[1],
            _frame->data[2], _frame->linesize[2],
            continues ? bands : null);
        if (bands is null)
            return;
        // Clears is read after this clear, so on the next frame only a clear made by someone else
        // breaks the chain.
        bands.Clear();
        _keptBands = bands;
        _keptClears = bands.Clears;
    }

    /// <summary>
    /// Copies the visible Width by Height rectangle and repeats edge pixels into the padding. For
    /// 1279×719, column 1279 copies column 1278 and row 719 copies row 718.
    /// </summary>
    void PadInto(byte* source, int sourceStride)
    {
        var rowBytes = Width * 4;
        for (var row = 0; row < Height; row++)
        {
            var destination = _paddedPointer + (long)row * _paddedStride;
            Buffer.MemoryCopy(source + (long)row * sourceStride, destination, _paddedStride, rowBytes);
            if (CodedWidth != Width)
                *(uint*)(destination + rowBytes) = *(uint*)(destination + rowBytes - 4);
        }
        if (CodedHeight != Height)
            Buffer.MemoryCopy(
                _paddedPointer + (long)(Height - 1) * _paddedStride,
                _paddedPointer + (long)Height * _paddedStride,
                _paddedStride, _paddedStride);
    }

    /// <summary>
    /// Takes every ready packet until the encoder reports Again or end of stream. Each packet is
    /// unreffed even when building its unit throws.
    /// </summary>
    void Drain()
    {
        while (true)
        {
            var result = ffmpeg.avcodec_receive_packet(_context, _packet);
            if (result == Ff.Again || result == ffmpeg.AVERROR_EOF)
                return;
            Ff.Check(result, _encoderName + " avcodec_receive_packet");
            try { _pending.Enqueue(ToAccessUnit(_packet)); }
            finally { ffmpeg.av_packet_unref(_packet); }
        }
    }

    EncodedAccessUnit ToAccessUnit(AVPacket* packet)
    {
        var data = new ReadOnlySpan<byte>(packet->data, packet->size);
        var info = H264AnnexB.Inspect(data);
        var idr = info.IsIdr;
        // Either an IDR found in the bitstream or FFmpeg's key flag ends a pending keyframe
        // request.
        if (idr || (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0)
            _keyframePending = false;

        // An IDR that comes without its parameter sets gets the last ones seen.
        ReadOnlySpan<byte> prefix = default;
        if (idr && info.HasSps && info.HasPps)
            _parameterSets = H264AnnexB.ExtractParameterSets(data) ?? _parameterSets;
        else if (idr && _parameterSets is not null)
            prefix = _parameterSets;

        var pts = packet->pts;
        // A pts is trusted only if it is among the last 64 submissions; otherwise the newest
        // capture time is used. With 100 submitted, pts 97 reads slot 33, while pts 30 falls back
        // to slot 35.
        var timestamp = pts >= 0 && pts < _submitted && _submitted - pts <= TimestampRing
            ? _timestamps[pts & (TimestampRing - 1)]
            : _timestamps[(_submitted - 1) & (TimestampRing - 1)];

        // Sized for the optional parameter-set prefix plus the packet, with the prefix written
        // first.
        var unit = EncodedAccessUnit.Rent(prefix.Length + data.Length, idr, timestamp);
        var writable = unit.Writable;
        prefix.CopyTo(writable);
        data.CopyTo(writable[prefix.Length..]);
        return unit;
    }

    /// <summary>
    /// Every pointer is nulled before it is freed, so this runs safely again after a failed
    /// attempt, Dispose or the finalizer. Queued units go first, the frames pool before the device
    /// it belongs to.
    /// </summary>
    void ReleaseNative()
    {
        while (_pending is { Count: > 0 })
            _pending.Dequeue().Dispose();

        _converter?.Dispose();
        _converter = null;
        _bandConverter?.Dispose();
        _bandConverter = null;
        _keptBands = null;
        _padded = null;
        _paddedPointer = null;
        _parameterSets = null;

        var packet = _packet;
        _packet = null;
        if (packet != null)
            ffmpeg.av_packet_free(&packet);

        var frame = _frame;
        _frame = null;
        if (frame != null)
            ffmpeg.av_frame_free(&frame);

        var context = _context;
        _context = null;
        if (context != null)
        {
            if (_softwareRegistered)
            {
                // Freeing a software context is handed to OpenH264Pool.Close through its address
                // instead of being done here.
                var address = (nint)context;
                OpenH264Pool.Close(() => FreeContext(address));
                _softwareRegistered = false;
                ConfiguredSoftwareThreads = 0;
            }
            else
            {
                ffmpeg.avcodec_free_context(&context);
            }
        }

        var cardFrames = _cardFrames;
        _cardFrames = null;
        if (cardFrames != null)
            ffmpeg.av_buffer_unref(&cardFrames);

        var cardDevice = _cardDevice;
        _cardDevice = null;
        if (cardDevice != null)
            ffmpeg.av_buffer_unref(&cardDevice);

        // A texture taken from the freed pool is gone, so the next open starts with none taken.
        _textureTaken = false;
        TextureDevice = 0;
        // Resetting the count makes the next open's first picture index 0, which gets the long
        // first wait.
        _submitted = 0;
    }

    static void FreeContext(nint address)
    {
        var context = (AVCodecContext*)address;
        ffmpeg.avcodec_free_context(&context);
    }

    static bool ConvertsOnTheCard(string encoderName) => encoderName == "h264_nvenc";

    static bool TakesTextures(string encoderName) => encoderName == "h264_nvenc";

    static bool IsCapturedLayout(AVPixelFormat format) =>
        format is AVPixelFormat.AV_PIX_FMT_BGRA or AVPixelFormat.AV_PIX_FMT_BGR0;

    /// <summary>
    /// NVENC that does not scale takes BGR0 or else BGRA. Otherwise NV12 is preferred, then I420,
    /// and an encoder offering neither is refused. A failed config query assumes I420.
    /// </summary>
    static AVPixelFormat ChoosePixelFormat(AVCodec* codec, string encoderName, bool scales)
    {
        void* configs = null;
        var count = 0;
        if (ffmpeg.avcodec_get_supported_config(null, codec, AVCodecConfig.AV_CODEC_CONFIG_PIX_FORMAT, 0,
                &configs, &count) < 0 || configs == null)
            return AVPixelFormat.AV_PIX_FMT_YUV420P;

        var formats = (AVPixelFormat*)configs;
        var nv12 = false;
        var i420 = false;
        var bgr0 = false;
        var bgra = false;
        for (var i = 0; i < count; i++)
        {
            nv12 |= formats[i] == AVPixelFormat.AV_PIX_FMT_NV12;
            i420 |= formats[i] == AVPixelFormat.AV_PIX_FMT_YUV420P;
            bgr0 |= formats[i] == AVPixelFormat.AV_PIX_FMT_BGR0;
            bgra |= formats[i] == AVPixelFormat.AV_PIX_FMT_BGRA;
        }

        if (!scales && ConvertsOnTheCard(encoderName) && (bgr0 || bgra))
            return bgr0 ? AVPixelFormat.AV_PIX_FMT_BGR0 : AVPixelFormat.AV_PIX_FMT_BGRA;
        if (nv12)
            return AVPixelFormat.AV_PIX_FMT_NV12;
        if (i420)
            return AVPixelFormat.AV_PIX_FMT_YUV420P;
        throw new VideoCodecException("the encoder takes neither NV12 nor I420 input.");
    }

    // ── public surface ──────────────────────────────────────────────────────

    public VideoEncoderOptions Options { get; }
    public string EncoderName => _encoderName;
    public string? SoftwareChromaPolicy { get; private set; }
    /// <summary>The operator's just-validated setting, and FFmpeg's native control.</summary>
    public bool? BackgroundDetectionConfiguredEnabled { get; private set; }
    public bool? BackgroundDetectionNativeEnabled { get; private set; }
    public string? SoftwareChromaPolicyError { get; private set; }

    public bool IsHardware => _hardware;
    public int ConfiguredSoftwareThreads { get; private set; }

    /// <summary>Software encoders currently able to consume CPU in this process.</summary>
    public static int ActiveSoftwareEncoderCount => OpenH264Pool.ActiveCount;

    public static int DefaultSoftwareThreads => SoftwareThreads();

    public static bool TryReserveSoftwareEncoderReconfiguration(
        int expectedActiveCount, out SoftwareEncoderReconfiguration reservation) =>
        OpenH264Pool.TryReserve(expectedActiveCount, out reservation);
    public VideoRateControl RateControl { get; private set; }
    public int BitrateKbps { get; private set; }
    /// <summary>
    /// Only NVENC accepts bitrate changes here; TrySetBitrate returns false for the rest.
    /// </summary>
    public bool CanSetBitrate => !_disposed && string.Equals(_encoderName, "h264_nvenc", StringComparison.Ordinal);
    public int Width { get; }
    public int Height { get; }
    public int IntraRefreshPeriod { get; private set; }
    /// <summary>
    /// In texture mode pictures come at stream size; from memory they come at the source size.
    /// </summary>
    public int FrameWidth => TextureDevice != 0 ? Width : _frameWidth;
    public int FrameHeight => TextureDevice != 0 ? Height : _frameHeight;
    public int Speed { get; private set; }

    /// <summary>
    /// The size the converter writes into. FFmpeg wants whole 2×2 blocks, so
    /// an odd side is padded; the capture rectangle is smaller and the
    /// converter only reads that part.
    /// </summary>
    public int CodedWidth { get; }
    public int CodedHeight { get; }

    public long LastConversionTicks { get; private set; }

    /// <summary>Time spent copying a prepared I420 picture, when the source skipped BGRA.</summary>
    public long LastI420CopyTicks { get; private set; }

    public bool ConvertsBands => !_disposed && _bandConverter is not null;

    /// <summary>Rows written on the most recent frame, padding rows included.</summary>
    public int LastConvertedBands { get; private set; }

    /// <summary>
    /// The threads a frame's rows are split across.
    /// </summary>
    static int BandThreads => Environment.ProcessorCount >= 4 ? 2 : 1;

    public nint TextureDevice { get; private set; }

    /// <summary>Set when the texture path could not be opened and the pixels path was tried instead.</summary>
    public string? TextureProblem { get; private set; }

    public EncodedAccessUnit? Encode(VideoFrame frame, bool forceKeyframe)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (TextureDevice != 0)
            throw new InvalidOperationException(
                "The encoder was opened for pictures in textures: use NextTexture and EncodeTexture.");
        // Memory pictures must match the size the encoder was opened for, which is the source size
        // when scaling.
        if (frame.Width != FrameWidth || frame.Height != FrameHeight)
            throw new ArgumentException(
                $"The frame is {frame.Width}x{frame.Height} but the encoder was opened for {FrameWidth}x{FrameHeight}.",
                nameof(frame));
        try { return EncodeCore(frame, forceKeyframe); }
        catch
        {
            // Do not keep the last successful bands reference alive past a failure.
            _keptBands = null;
            throw;
        }
    }

    public EncodedAccessUnit? EncodeI420(I420VideoFrame frame, bool forceKeyframe)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!AcceptsI420)
            throw new InvalidOperationException(
                "The open encoder does not accept prepared I420 pictures.");
        if (frame.Width != Width || frame.Height != Height)
            throw new ArgumentException(
                $"The prepared picture is {frame.Width}x{frame.Height} but the stream is {Width}x{Height}.",
                nameof(frame));
        var copyStarted = Stopwatch.GetTimestamp();
        // The planes are overwritten without band tracking, so the next band conversion must not
        // continue from the kept bands.
        _keptBands = null;
        Ff.Check(ffmpeg.av_frame_make_writable(_frame), "av_frame_make_writable");
        using var source = frame.Data.Pin();
        var origin = (byte*)source.Pointer;
        // A stride may exceed the visible width but neither copy may cross a
        // row boundary. The destination planes are exactly the stream size.
        CopyPlane(origin, frame.YStride, _frame->data[0], _frame->linesize[0], Width, Height);
        CopyPlane(origin + frame.UOffset, frame.ChromaStride, _frame->data[1], _frame->linesize[1], Width / 2, Height / 2);
        CopyPlane(origin + frame.VOffset, frame.ChromaStride, _frame->data[2], _frame->linesize[2], Width / 2, Height / 2);
        LastConvertedBands = 0;
        LastConversionTicks = 0;
        LastI420CopyTicks = Stopwatch.GetTimestamp() - copyStarted;
        return Submit(frame.CaptureTimestampMicros, forceKeyframe);
    }

    /// <summary>
    /// The destination stride is the bound passed to Buffer.MemoryCopy, so a row longer than it
    /// throws instead of overrunning the plane.
    /// </summary>
    static void CopyPlane(byte* source, int sourceStride, byte* destination, int destinationStride,
        int rowBytes, int rows)
    {
        for (var row = 0; row < rows; row++)
            Buffer.MemoryCopy(
                source + (long)row * sourceStride,
                destination + (long)row * destinationStride,
                destinationStride, rowBytes);
    }

    /// <summary>
    /// Takes a pool buffer once per picture; repeated calls before EncodeTexture return the same
    /// one. For D3D11 frames FFmpeg puts the texture in data[0] and the array slice index in
    /// data[1].
    /// </summary>
    public (nint Texture, int Index) NextTexture()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (TextureDevice == 0)
            throw new InvalidOperationException("The encoder was opened for pictures from memory.");
        if (!_textureTaken)
        {
            Ff.Check(ffmpeg.av_hwframe_get_buffer(_cardFrames, _frame, 0), "av_hwframe_get_buffer");
            _textureTaken = true;
        }
        return ((nint)_frame->data[0], (int)_frame->data[1]);
    }

    public EncodedAccessUnit? EncodeTexture(long captureTimestampMicros, bool forceKeyframe)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_textureTaken)
            throw new InvalidOperationException("NextTexture was not called for this picture.");

        // The picture goes to NVENC as it was captured; tag it as
        // limited-range BT.709.
        _frame->colorspace = AVColorSpace.AVCOL_SPC_BT709;
        _frame->color_primaries = AVColorPrimaries.AVCOL_PRI_BT709;
        _frame->color_trc = AVColorTransferCharacteristic.AVCOL_TRC_BT709;
        _frame->color_range = AVColorRange.AVCOL_RANGE_MPEG;

        LastConvertedBands = 0;
        LastConversionTicks = 0;
        LastI420CopyTicks = 0;
        // The wrapper's reference is dropped here whether or not the codec
        // accepted the frame, so the pool's buffer rotates between capture
        // and encode.
        try { return Submit(captureTimestampMicros, forceKeyframe); }
        finally
        {
            // Releasing the reference returns the buffer to the pool; the next picture must call
            // NextTexture again.
            ffmpeg.av_frame_unref(_frame);
            _textureTaken = false;
        }
    }

    /// <summary>
    /// Rejects values outside 100 kbit/s to 1,000 kbit/s × 1000 and negative buffers before
    /// checking the encoder. The peak equals the target, and the buffer is taken from bufferKbits
    /// only under Ceiling; Constant uses the 150 ms default, so 8000 kbit/s gives 1,200,000 bits.
    /// </summary>
    public bool TrySetBitrate(int bitrateKbps, int bufferKbits)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (bitrateKbps is < 100 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(bitrateKbps), bitrateKbps, "Outside the bitrates an encoder takes.");
        ArgumentOutOfRangeException.ThrowIfNegative(bufferKbits);
        if (!CanSetBitrate) return false;

        _context->bit_rate = bitrateKbps * 1_000L;
        _context->rc_max_rate = bitrateKbps * 1_000L;
        _context->rc_buffer_size = BufferBits(bitrateKbps,
            RateControl == VideoRateControl.Ceiling ? bufferKbits : 0);
        BitrateKbps = bitrateKbps;
        return true;
    }

    public void Dispose()
    {
        // Set first so every public method throws from here on, even while native state is being
        // freed.
        _disposed = true;
        ReleaseNative();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Used for submission index 0 only, the verification picture, while the encoder starts up.
    /// </summary>
    static readonly TimeSpan FirstOutputWait = TimeSpan.FromSeconds(2);
    static readonly TimeSpan MinOutputWait = TimeSpan.FromMilliseconds(10);

    // ── encoder selection ───────────────────────────────────────────────────

    public static IReadOnlyList<string> WindowsOrder { get; } =
        ["h264_nvenc", "h264_amf", "h264_qsv", "h264_mf", "libopenh264"];

    public static IReadOnlyList<string> MacOrder { get; } =
        ["h264_videotoolbox", "libopenh264"];

    /// <summary>
    /// Chosen once by platform: macOS gets its list, and any other system gets the Windows list.
    /// </summary>
    public static IReadOnlyList<string> AutomaticOrder { get; } =
        OperatingSystem.IsMacOS() ? MacOrder : WindowsOrder;

    // ── opening ─────────────────────────────────────────────────────────────

    sealed class ChromaPolicyException(string message) : VideoCodecException(message);

    /// <summary>
    /// Hardware, thread count and private options for one encoder; Slices defaults to 1 and
    /// RateControl to Constant.
    /// </summary>
    readonly record struct Tuning(
        bool Hardware, int Threads, (string Name, string Value)[] Options,
        int Slices = 1, VideoRateControl RateControl = VideoRateControl.Constant);

    /// <summary>The options an encoder is opened with.</summary>
    internal static IReadOnlyList<(string Name, string Value)> TuningOptions(string encoderName) =>
        Tune(encoderName, options: null).Options;

    internal static IReadOnlyList<(string Name, string Value)> TuningOptions(
        string encoderName, VideoEncoderOptions options) =>
        Tune(encoderName, options).Options;

    /// <summary>Buffer in bits: the explicit size, or else 150 ms at the bitrate.</summary>
    internal static int BufferBits(int bitrateKbps, int bufferKbits) =>
        (int)Math.Min(int.MaxValue, bufferKbits > 0 ? bufferKbits * 1_000L : bitrateKbps * 1_000L * VbvMilliseconds / 1_000);

    /// <summary>
    /// Half the logical processors, kept between 1 and 8: 12 gives 6, 2 gives 1, 32 gives 8.
    /// </summary>
    static int SoftwareThreads() => Math.Clamp(Environment.ProcessorCount / 2, 1, 8);

    static readonly (string Name, string Value)[] SoftwareOptions =
    [
        // Bitrate mode makes the software encoder hold the configured bitrate.
        ("rc_mode", "bitrate"),
        ("allow_skip_frames", "0"),
        ("profile", "high")
    ];

    /// <summary>Offered in order, best quality first, so speed level 0 is the best quality.</summary>
    static readonly string[] NvencPresets = ["p4", "p3", "p2"];

    /// <summary>
    /// NVENC offers one level per preset, three in all; every other encoder has one.
    /// </summary>
    public static int SpeedLevels(string encoderName) =>
        string.Equals(encoderName, "h264_nvenc", StringComparison.OrdinalIgnoreCase)
            ? NvencPresets.Length : 1;

    /// <summary>
    /// An unknown name gets a software tuning with one thread and no options. libopenh264 uses the
    /// same number for threads and slices.
    /// </summary>
    static Tuning Tune(string name, VideoEncoderOptions? options) => name switch
    {
        "h264_nvenc" => TuneNvenc(options),
        "h264_amf" => new Tuning(
            Hardware: true, Threads: 1,
            Options:
            [
                ("usage", "ultralowlatency"), ("rc", "cbr"), ("forced_idr", "1"),
                ("async_depth", "1"),
                ("preanalysis", "0"), ("frame_skipping", "0"),
                ("profile", "high"),
                .. IntraRefreshAmf(options)
            ]
        ),
        "h264_qsv" => new Tuning(
            Hardware: true,
            Threads: 1,
            Options:
            [
                ("forced_idr", "1"),
                ("async_depth", "1"),
                ("look_ahead", "0"), ("profile", "high"),
                .. IntraRefreshQsv(options)
            ]
        ),
        "h264_mf" => new Tuning(
            Hardware: true, Threads: 1,
            Options: [("hw_encoding", "1"), ("rate_control", "cbr"), ("scenario", "display_remoting")]
        ),
        "libopenh264" => new Tuning(
            Hardware: false, Threads: options?.SoftwareThreads is > 0 ? options.SoftwareThreads : SoftwareThreads(),
            Options: SoftwareOptions,
            Slices: options?.SoftwareThreads is > 0 ? options.SoftwareThreads : SoftwareThreads()
        ),
        "h264_videotoolbox" => new Tuning(
            Hardware: true, Threads: 1,
            Options:
            [
                ("realtime", "1"), ("prio_speed", "1"), ("allow_sw", "0"), ("profile", "high")
            ]
        ),
        _ => new Tuning(false, 1, [])
    };

    /// <summary>
    /// Ceiling switches NVENC to VBR and, with a minimum quantizer set, bounds it between that
    /// value and 51. The speed level is clamped to the presets: 5 picks p2 and -1 picks p4. Intra
    /// refresh here is only switched on; the period is not among these options.
    /// </summary>
    static Tuning TuneNvenc(VideoEncoderOptions? options)
    {
        var ceiling = options?.RateControl == VideoRateControl.Ceiling;
        var invariant = CultureInfo.InvariantCulture;
        var level = options?.Speed ?? 0;
        var settings = new List<(string Name, string Value)>
        {
            ("preset", NvencPresets[Math.Clamp(level, 0, NvencPresets.Length - 1)]),
            ("tune", "ull"),
            ("rc", ceiling ? "vbr" : "cbr"),
            ("zerolatency", "1"),
            ("delay", "0"),
            ("rc-lookahead", "0"),
            ("forced-idr", "1"),
            ("profile", "high"),
        };
        if (ceiling && options!.MinQuantizer > 0)
        {
            settings.Add(("qmin", options.MinQuantizer.ToString(invariant)));
            settings.Add(("qmax", 51.ToString(invariant)));
        }
        if (options?.IntraRefreshPeriod > 0)
        {
            settings.Add(("intra-refresh", "1"));
            settings.Add(("single-slice-intra-refresh", "1"));
        }

        return new Tuning(Hardware: true, Threads: 1, Options: [.. settings], Slices: 1,
            RateControl: ceiling ? VideoRateControl.Ceiling : VideoRateControl.Constant);
    }
    /// <summary>
    /// Cycle size equals the refresh period in frames.
    /// </summary>
    static (string, string)[] IntraRefreshQsv(VideoEncoderOptions? options)
    {
        if (options is not { IntraRefreshPeriod: > 0 }) return [];
        return [("int_ref_type", "1"), ("int_ref_cycle_size",
            options.IntraRefreshPeriod.ToString(CultureInfo.InvariantCulture))];
    }

    /// <summary>
    /// Macroblocks per frame so that all of them are refreshed within the period. At 1920×1080
    /// there are 120×68 = 8160 blocks, and a period of 50 gives 164.
    /// </summary>
    static (string, string)[] IntraRefreshAmf(VideoEncoderOptions? options)
    {
        if (options is not { IntraRefreshPeriod: > 0 }) return [];
        var blocks = (long)((options.Width + 15) / 16) * ((options.Height + 15) / 16);
        var perCycle = Math.Max(1, (blocks + options.IntraRefreshPeriod - 1) / options.IntraRefreshPeriod);
        return [("intra_refresh_mb", perCycle.ToString(CultureInfo.InvariantCulture))];
    }
}
