/*
 * Takes one H.264 access unit per call, copies it into an FFmpeg packet, and sends it to a
 * software decoder that runs on one thread with low delay. It then drains every picture the
 * decoder produces and keeps only the last one, converted to BGRA. When a picture limit is set,
 * H264StreamPolicy screens each unit before the decoder sees it. The codec context, packet and
 * frame are allocated once in the constructor and reused on every call, and ReleaseNative frees
 * them from Dispose or the finalizer. Refusals and decode errors never throw; they raise counters
 * and set LastError, and a log mark taken before each send lets a max-pixel failure be told apart
 * from other errors.
 */
using System;
using System.Linq;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace Galnevia.Media;

/// <summary>
/// Decodes H.264 bytes into BGRA frames in process, with the FFmpeg libraries inside it.
/// </summary>
public sealed unsafe partial class FfmpegH264Decoder : IVideoDecoder
{
    private readonly VideoFramePool _pool;
    private readonly int _maxWidth;
    private readonly int _maxHeight;

    private AVCodecContext* _context;
    private AVPacket* _packet;
    private AVFrame* _frame;
    private PixelConverter? _converter;
    private ConverterKey _converterKey;
    private bool _disposed;

    /// <summary>
    /// Opens the software H.264 decoder.
    /// </summary>
    /// <param name="maxWidth">The picture width the host accepts, in pixels.</param>
    /// <param name="maxHeight">The picture height the host accepts, in pixels.</param>
    /// <param name="pool">The pool to take frames from, null takes the shared one.</param>
    /// <exception cref="ArgumentOutOfRangeException">The picture limit is not the 0..16384 both or none as one pair.</exception>
    /// <exception cref="VideoCodecException">This FFmpeg build holds no H.264 decoder, or FFmpeg will not start one.</exception>
    public FfmpegH264Decoder(VideoFramePool? pool = null, int maxWidth = 0, int maxHeight = 0)
    {
        // Zero on both sides means no limit. A single zero side, a negative side or a side over
        // 16384 is refused, so 0x720 throws while 0x0 and 1280x720 pass.
        if (maxWidth < 0 || maxWidth > 16384 || maxHeight < 0 || maxHeight > 16384
            || (maxWidth == 0) != (maxHeight == 0))
        {
            throw new ArgumentOutOfRangeException(nameof(maxWidth), maxWidth,
                $"The picture limit is both sides 1..{16384}, or both 0 for none (got {maxWidth}x{maxHeight}).");
        }

        FfmpegLoader.Load(null);
        _pool = pool ?? VideoFramePool.Shared;
        // Odd limits round up to the next even number, so 1081 becomes 1082 and 1080 stays 1080;
        // MaxWidth and MaxHeight report the rounded values.
        _maxWidth = (maxWidth + 1) & ~1;
        _maxHeight = (maxHeight + 1) & ~1;

        AVCodec* codec = avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec == null)
        {
            throw new VideoCodecException("this FFmpeg build does not contain an H.264 decoder.");
        }

        // Because the mark is taken before allocation and open, an open failure carries only the
        // log lines FFmpeg wrote since then.
        long mark = FfmpegLog.Mark();
        AVCodecContext* context = avcodec_alloc_context3(codec);
        if (context == null)
        {
            throw new VideoCodecException("could not allocate a decoder context.");
        }

        // With one slice thread and low delay, each packet gives its picture back right away, so
        // Decode can return the picture of the unit it was given.
        context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
        context->thread_count = 1;
        context->thread_type = ffmpeg.FF_THREAD_SLICE;
        if (_maxWidth > 0)
        {
            // Rounding to whole 16-pixel macroblocks and adding 32 to each side leaves headroom
            // over the limit. For 1920x1080 the frame is 1920x1088 and max_pixels is 1952 * 1120 =
            // 2,186,240, so larger streams fail inside the decoder.
            int frameWidth = (_maxWidth + 15) & ~15;
            int frameHeight = (_maxHeight + 15) & ~15;
            context->max_pixels = (long)(frameWidth + 32) * (frameHeight + 32);
        }

        int opened = avcodec_open2(context, codec, null);
        if (opened < 0)
        {
            // The context is freed here because it is not yet stored in _context, where
            // ReleaseNative would find it.
            avcodec_free_context(&context);
            throw new VideoCodecException(
                "could not open the H.264 decoder: " + Ff.Describe(opened) + "." + FfmpegLog.Describe(mark));
        }

        _context = context;
        _packet = av_packet_alloc();
        _frame = av_frame_alloc();
        if (_packet == null || _frame == null)
        {
            // _context is already set at this point, so ReleaseNative frees it along with
            // whichever of the packet and frame was allocated.
            ReleaseNative();
            throw new VideoCodecException("out of memory allocating the decoder packet and frame.");
        }
    }

    ~FfmpegH264Decoder()
    {
        ReleaseNative();
    }

    /// <summary>The number of access units that would not decode.</summary>
    public long FailedAccessUnits { get; private set; }

    /// <summary>The number of pictures handed out.</summary>
    public long FramesDecoded { get; private set; }

    /// <inheritdoc />
    public string Description => "h264 in software";

    /// <inheritdoc />
    public bool IsHardware => false;

    /// <inheritdoc />
    public long PicturesRefused { get; private set; }

    /// <inheritdoc />
    public long StreamsRefused { get; private set; }

    /// <inheritdoc />
    public int MaxWidth => _maxWidth;

    /// <inheritdoc />
    public int MaxHeight => _maxHeight;

    /// <inheritdoc />
    public string? LastError { get; private set; }

    /// <inheritdoc />
    public VideoFrame? Decode(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An empty unit returns null without touching the decoder or any counter.
        if (accessUnit.IsEmpty)
        {
            return null;
        }

        // With a picture limit set, a stream outside the accepted profiles is refused before the
        // decoder sees it.
        if (_maxWidth > 0 && !H264StreamPolicy.TryCheck(accessUnit, out string? policyReason))
        {
            Refuse(policyReason!);
            return null;
        }

        // Only Reject reads the mark, and it searches the log only when a limit is set, so the
        // mark is skipped otherwise.
        long mark = _maxWidth > 0 ? FfmpegLog.Mark() : 0;

        int packed = av_new_packet(_packet, accessUnit.Length);
        Ff.Check(packed, "av_new_packet");
        // The bytes are copied into packet memory owned by FFmpeg, so the caller's span need not
        // outlive this call.
        accessUnit.CopyTo(new System.Span<byte>(_packet->data, accessUnit.Length));
        _packet->pts = captureTimestampMicros;
        _packet->dts = captureTimestampMicros;

        int sent = avcodec_send_packet(_context, _packet);
        // The packet is unreferenced right after sending, so the next call can fill it again with
        // av_new_packet.
        av_packet_unref(_packet);

        // Any other negative result counts as a failed unit, skips the receive loop and returns no
        // picture.
        if (sent < 0 && sent != Ff.Again)
        {
            Reject(sent, mark);
            return null;
        }

        VideoFrame? picture = null;
        try
        {
            while (true)
            {
                int received = avcodec_receive_frame(_context, _frame);
                // Either code means no further picture is ready for now, which ends the drain
                // without counting a failure.
                if (received == Ff.Again || received == AVERROR_EOF)
                {
                    break;
                }

                if (received < 0)
                {
                    // A receive error is counted, but a picture already converted earlier in this
                    // loop is still returned.
                    Reject(received, mark);
                    break;
                }

                // One packet normally yields one picture. When a stream yields more, the last is
                // current, the earlier ones are released.
                picture?.Dispose();
                picture = ToBgra(_frame, captureTimestampMicros);
                av_frame_unref(_frame);
            }
        }
        catch
        {
            // If conversion throws, the picture in hand and the frame's buffers are released
            // before the exception goes on.
            picture?.Dispose();
            av_frame_unref(_frame);
            throw;
        }

        if (picture != null)
        {
            // FramesDecoded counts the calls that return a picture, which is at most one per call,
            // not every picture the decoder produced.
            FramesDecoded++;
        }

        return picture;
    }

    /// <inheritdoc />
    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Drops the stream state FFmpeg holds while keeping the context open, so decoding can go
        // on without opening the decoder again.
        avcodec_flush_buffers(_context);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag is set first, so any later Decode or Reset throws rather than reaching the
        // native pointers, which are null after this.
        _disposed = true;
        ReleaseNative();
        GC.SuppressFinalize(this);
    }

    private void Refuse(string reason)
    {
        // A policy refusal counts both as a failed unit and as a refused stream, and the decoder
        // is never called.
        FailedAccessUnits++;
        StreamsRefused++;
        LastError = "the stream is refused: " + reason;
    }

    private void Reject(int result, long mark)
    {
        FailedAccessUnits++;
        LastError = Ff.Describe(result);
        // The log lines written since the mark are searched for the decoder's max pixel message.
        // Only when it is found is the failure also counted as a refused picture, with LastError
        // rewritten to name the limit, for example "...larger picture than the 1920x1080 allowed:
        // ...".
        if (_maxWidth > 0 && FfmpegLog.Since(mark)
            .Any(line => line.Contains("max pixel count", StringComparison.Ordinal)))
        {
            PicturesRefused++;
            LastError = $"the stream announces a larger picture than the {_maxWidth}x{_maxHeight} allowed: {LastError}";
        }
    }

    /// <summary>
    /// Holds the picture size, pixel format, colour matrix and range that a pixel converter depends
    /// on.
    /// </summary>
    private readonly record struct ConverterKey(int Width, int Height, AVPixelFormat Format, int Matrix, bool FullRange);

    private void ReleaseNative()
    {
        _converter?.Dispose();
        _converter = null;

        // Each pointer is copied out and its field nulled before freeing, so a later call from
        // Dispose, the finalizer or a failed constructor finds nothing to free twice.
        AVPacket* packet = _packet;
        _packet = null;
        if (packet != null)
        {
            av_packet_free(&packet);
        }

        AVFrame* frame = _frame;
        _frame = null;
        if (frame != null)
        {
            av_frame_free(&frame);
        }

        AVCodecContext* context = _context;
        _context = null;
        if (context != null)
        {
            avcodec_free_context(&context);
        }
    }
}
