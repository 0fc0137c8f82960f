/*
 * Decodes H.264 access units through FFmpeg's VideoToolbox hardware device and hands out the
 * newest completed picture of each call. The constructor creates the hardware device and opens the
 * codec, and frees whatever it already made if a step fails. Each Decode inspects the unit, may
 * skip it while a keyframe is awaited, then sends it and drains every picture the codec has ready.
 * A refused keyframe or two refusals in a row start a wait for a keyframe. The wait ends when a
 * keyframe arrives, or after 120 units or two seconds.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galnevia.Media.Apple;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>
/// Decodes H.264 on the GPU through FFmpeg's VideoToolbox, the decoder engine of the operating system.
/// </summary>
public sealed partial class VideoToolboxH264Decoder : IHardwareH264Decoder
{
    /// <remarks>
    /// How many access units may be skipped at most while waiting for a keyframe after a refused picture.
    /// </remarks>
    internal const int KeyframeWaitUnits = 120;

    /// <remarks>
    /// How long the decoder waits at most for a keyframe after a refused picture.
    /// </remarks>
    internal static readonly TimeSpan KeyframeWaitTime = TimeSpan.FromSeconds(2);

    private readonly string _adapterName;
    private unsafe AVBufferRef* _deviceRef;
    private unsafe AVCodecContext* _context;
    private unsafe AVPacket* _packet;
    private unsafe AVFrame* _frame;
    private GCHandle _self;
    private bool _disposed;
    /// <summary>
    /// While set, every rejection also marks the stream Unsupported; new stream parameters and
    /// Reset clear it.
    /// </summary>
    private bool _noVideoToolboxFormat;
    /// <summary>
    /// Refusals since the last decoded picture; two in a row start the keyframe wait.
    /// </summary>
    private int _refusedInRow;
    private bool _awaitingKeyframe;
    /// <summary>
    /// A Stopwatch timestamp taken when the wait began, measured against KeyframeWaitTime.
    /// </summary>
    private long _awaitingSince;
    private int _skippedWhileAwaiting;
    /// <summary>
    /// Slice count of the last keyframe that produced a picture. It is zero while unknown, which
    /// keeps LastKeyframeIncomplete false.
    /// </summary>
    private int _wholeKeyframeSlices;
    private int _streamWidth;
    private int _streamHeight;

    /// <param name="device">An <c>MTLDevice</c> borrowed from the desktop's Metal layer.</param>
    /// <param name="adapterName">Named after where the decoding takes place.</param>
    public unsafe VideoToolboxH264Decoder(nint device, string? adapterName = null)
    {
        FfmpegLoader.Load();

        if (device == 0)
            throw new VideoCodecException("there is no Metal device to draw the pictures of VideoToolbox with.");

        Device = device;
        _adapterName = string.IsNullOrWhiteSpace(adapterName) ? AppleChip.Name ?? "the graphics card" : adapterName.Trim();

        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec == null)
            throw new VideoCodecException("this FFmpeg build does not contain an H.264 decoder.");

        // The log position before opening, so error messages carry only the FFmpeg log lines
        // written since.
        var mark = FfmpegLog.Mark();
        try
        {
            OpenDevice(mark);
            Open(codec, mark);
        }
        catch
        {
            // Frees the native state created before the failure. ReleaseNative nulls each field it
            // frees, so the finalizer's later call does nothing.
            ReleaseNative();
            throw;
        }
    }

    ~VideoToolboxH264Decoder() => ReleaseNative();

    /// <summary>The device the pictures are drawn into.</summary>
    public nint Device { get; }

    /// <inheritdoc/>
    public long FailedAccessUnits { get; private set; }

    /// <inheritdoc/>
    public long FramesDecoded { get; private set; }

    /// <inheritdoc/>
    public string Description => "h264 on " + _adapterName + " (VideoToolbox)";

    /// <inheritdoc/>
    public bool IsHardware => true;

    /// <inheritdoc/>
    public bool Unsupported { get; private set; }

    /// <inheritdoc/>
    public string? LastError { get; private set; }

    /// <summary>Whether the last access unit was a refused keyframe with fewer slices than the last whole keyframe.</summary>
    internal bool LastKeyframeIncomplete { get; private set; }

    /// <summary>How many times waiting for a keyframe was given up.</summary>
    internal int KeyframeWaitsGivenUp { get; private set; }

    /// <summary>
    /// Whether this FFmpeg build knows VideoToolbox.
    /// </summary>
    internal static unsafe bool FfmpegHasVideoToolbox()
    {
        // av_hwdevice_iterate_types walks the device types built into FFmpeg, starting from and
        // ending at AV_HWDEVICE_TYPE_NONE.
        for (var type = ffmpeg.av_hwdevice_iterate_types(AVHWDeviceType.AV_HWDEVICE_TYPE_NONE);
             type != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
             type = ffmpeg.av_hwdevice_iterate_types(type))
        {
            if (type == AVHWDeviceType.AV_HWDEVICE_TYPE_VIDEOTOOLBOX)
                return true;
        }

        return false;
    }

    private unsafe void OpenDevice(long mark)
    {
        if (!FfmpegHasVideoToolbox())
            throw new VideoCodecException("this FFmpeg build has no VideoToolbox.");

        AVBufferRef* reference = null;
        var result = ffmpeg.av_hwdevice_ctx_create(&reference, AVHWDeviceType.AV_HWDEVICE_TYPE_VIDEOTOOLBOX, null, null, 0);
        if (result < 0)
            throw new VideoCodecException("VideoToolbox did not open: " + Ff.Describe(result) + "." + FfmpegLog.Describe(mark));

        _deviceRef = reference;
    }

    /// <summary>
    /// Sends one access unit and returns the newest picture it completed, or <c>null</c> when none was completed;
    /// <paramref name="captureTimestampMicros"/> travels with the picture.
    /// </summary>
    public unsafe VideoFrame? Decode(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (accessUnit.IsEmpty)
            return null;

        var unit = StreamDump.Inspect(accessUnit);
        // Cleared on every call, so it describes only the unit just given.
        LastKeyframeIncomplete = false;

        // An access unit that carries a resolution announces new stream parameters.
        if (unit.Width != 0)
            NewParameters(unit);

        Galnevia.Media.Apple.AutoreleasePool pool = default;
        try
        {
            // After a refused picture, pictures that are not keyframes are skipped until a keyframe arrives,
            // for a limited number of access units and a limited time.
            if (_awaitingKeyframe && !unit.IsKeyframe)
            {
                // The counter is pre-incremented, so at most 119 units are skipped. The 120th
                // non-keyframe, or any unit after two seconds, ends the wait and is decoded.
                if (++_skippedWhileAwaiting < KeyframeWaitUnits && Stopwatch.GetElapsedTime(_awaitingSince) < KeyframeWaitTime)
                {
                    FailedAccessUnits++;
                    LastError = "waiting for a keyframe: VideoToolbox lost its reference pictures with the picture it refused";
                    return null;
                }

                // The wait is given up and decoding goes on with the pictures as they come.
                KeyframeWaitsGivenUp++;
                // Cleared so that one more refusal after giving up does not restart the wait at
                // once; that again needs a refused keyframe or two refusals in a row.
                _refusedInRow = 0;
            }

            // Reached by a keyframe or by giving up, and either one ends the wait.
            _awaitingKeyframe = false;

            // Collects Objective-C objects autoreleased during this call; the finally disposes it
            // on every exit path.
            pool = Galnevia.Media.Apple.AutoreleasePool.Push();

            // Compared after draining, to tell a receive error apart from a unit that completed no
            // picture yet.
            var failedBefore = FailedAccessUnits;
            var mark = FfmpegLog.Mark();

            var result = ffmpeg.av_new_packet(_packet, accessUnit.Length);
            Ff.Check(result, "av_new_packet");
            accessUnit.CopyTo(new Span<byte>(_packet->data, accessUnit.Length));
            // The capture timestamp goes in as both pts and dts, so it stays attached to the
            // picture this unit completes.
            _packet->pts = captureTimestampMicros;
            _packet->dts = captureTimestampMicros;

            result = ffmpeg.avcodec_send_packet(_context, _packet);
            // The packet's data is released right after sending, whether or not the send
            // succeeded.
            ffmpeg.av_packet_unref(_packet);

            // An Again result is not counted as a refusal, and the pictures already waiting are
            // still drained below.
            if (result < 0 && result != Ff.Again)
            {
                Reject(result, mark);
                Refused(unit);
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
                        // A receive error counts as a failure but keeps any picture already
                        // drained. If none was drained, the check after the loop treats the unit
                        // as refused.
                        Reject(result, mark);
                        break;
                    }

                    // Only the newest picture is handed out; an earlier one of the same call is released.
                    newest?.Dispose();
                    newest = ToTexture(_frame, captureTimestampMicros);
                    // Unreferencing readies _frame for the next receive.
                    ffmpeg.av_frame_unref(_frame);
                }
            }
            catch
            {
                // A throw while converting releases this call's picture and frame before it
                // propagates.
                newest?.Dispose();
                ffmpeg.av_frame_unref(_frame);
                throw;
            }

            if (newest is not null)
            {
                FramesDecoded++;
                // Any picture ends a run of refusals and clears Unsupported.
                _refusedInRow = 0;
                Unsupported = false;

                if (unit.IsKeyframe)
                    _wholeKeyframeSlices = unit.Slices;
            }
            else if (FailedAccessUnits > failedBefore)
            {
                Refused(unit);
            }

            return newest;
        }
        finally
        {
            pool.Dispose();
        }
    }

    public unsafe void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Drops the codec's buffered pictures; FailedAccessUnits, FramesDecoded and the stream
        // size are kept.
        ffmpeg.avcodec_flush_buffers(_context);
        _refusedInRow = 0;
        _awaitingKeyframe = false;
        _wholeKeyframeSlices = 0;
        _noVideoToolboxFormat = false;
        Unsupported = false;
    }

    /// <summary>
    /// New stream parameters: a new resolution forgets the slice count of the last whole keyframe.
    /// </summary>
    private void NewParameters(AccessUnitSummary unit)
    {
        _noVideoToolboxFormat = false;

        // Units that repeat the current size keep the known slice count; only a change of
        // resolution forgets it.
        if (unit.Width == _streamWidth && unit.Height == _streamHeight)
            return;

        _streamWidth = unit.Width;
        _streamHeight = unit.Height;
        _wholeKeyframeSlices = 0;
    }

    /// <summary>
    /// A refused picture: a refused keyframe or two refusals in a row start the wait for a keyframe.
    /// </summary>
    private void Refused(AccessUnitSummary unit)
    {
        _refusedInRow++;
        // A first refusal of a non-keyframe is tolerated, while the second in a row, or any
        // refused keyframe, starts the wait. A wait already running keeps its start time and skip
        // count.
        if (unit.IsKeyframe || _refusedInRow >= 2)
        {
            if (!_awaitingKeyframe)
            {
                _awaitingKeyframe = true;
                _awaitingSince = Stopwatch.GetTimestamp();
                _skippedWhileAwaiting = 0;
            }
        }

        // With the last whole keyframe at 4 slices, a refused keyframe with 3 sets this. While the
        // whole count is zero it stays false.
        LastKeyframeIncomplete = unit.IsKeyframe && unit.Slices < _wholeKeyframeSlices;
    }

    public void Dispose()
    {
        // Set before freeing, so Decode and Reset throw ObjectDisposedException from then on.
        _disposed = true;
        ReleaseNative();
        GC.SuppressFinalize(this);
    }

    private void Reject(int result, long mark)
    {
        FailedAccessUnits++;
        LastError = Ff.Describe(result) + FfmpegLog.Describe(mark);

        // Without a usable VideoToolbox format the stream cannot be decoded here at all.
        if (_noVideoToolboxFormat)
        {
            Unsupported = true;
            LastError = "VideoToolbox offers no decoding of this stream: " + LastError;
        }
    }

    /// <summary>
    /// Each pointer is copied and its field nulled before freeing, so a second call from Dispose or
    /// the finalizer frees nothing twice. The packet, frame and codec context are freed before the
    /// device reference.
    /// </summary>
    private unsafe void ReleaseNative()
    {
        var packet = _packet;
        _packet = null;
        if (packet != null)
        {
            ffmpeg.av_packet_free(&packet);
        }

        var frame = _frame;
        _frame = null;
        if (frame != null)
        {
            ffmpeg.av_frame_free(&frame);
        }

        var context = _context;
        _context = null;
        if (context != null)
        {
            ffmpeg.avcodec_free_context(&context);
        }

        var deviceRef = _deviceRef;
        _deviceRef = null;
        if (deviceRef != null)
        {
            ffmpeg.av_buffer_unref(&deviceRef);
        }

        // Freed only when allocated, which also keeps repeated calls harmless.
        if (_self.IsAllocated)
            _self.Free();
    }
}
