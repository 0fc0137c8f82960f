/*
 * Takes frames from a local camera, thins them to the rate the host configured, encodes them as
 * H.264 on a dedicated worker thread and sends each coded picture in chunks over the session. The
 * constructor filters the camera's modes and builds the offer. TryConfigure must then accept the
 * host's answer, which sets the sent mode, the capture mode, the bitrate and the keyframe
 * interval, before Run starts capture. Frames pass from the capture callback through a three-slot
 * queue to EncodeLoop, and whichever side holds a frame disposes it. A keyframe flag shared across
 * threads lets requests, a closed gate and refused sends force the next picture to be a keyframe.
 */
namespace Galnevia.Client.Core.Devices;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galnevia.Media;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Video;
using VideoFrame = Galnevia.Media.VideoFrame;

/// <summary>The picture of one camera going to the host.</summary>
internal sealed class CameraRedirection : RedirectedDevice
{
    /// <summary>The largest number of pictures held while the encoder works.</summary>
    private const int QueuedPictures = 3;

    /// <summary>The lowest rate the host may ask of the encoder.</summary>
    private const int MinBitrateKbps = 100;

    /// <summary>The highest rate the host may ask of the encoder.</summary>
    private const int MaxBitrateKbps = 16_000;

    /// <summary>The lowest rate a mode gets when the host states none.</summary>
    private const int MinDefaultBitrateKbps = 300;

    /// <summary>The highest rate a mode gets when the host states none.</summary>
    private const int MaxDefaultBitrateKbps = 4_000;

    /// <summary>The shortest time between two keyframes the host may ask for.</summary>
    private const int MinKeyframeIntervalMs = 500;

    /// <summary>The largest coded picture, in bytes, the client may send out.</summary>
    private const int MaxFrameBytes = 1024 * 1024;

    private readonly ICameraDevice _camera;
    private readonly IDeviceSession _session;
    private readonly DeviceCounters _counters;
    private readonly RemoteSessionOptions _options;

    // What the host chose, from the configuration it sent.
    private CameraMode _mode;
    private CameraMode _captureMode;
    private bool _hostTellsDemand;

    private int _bitrateKbps;
    private int _keyframeIntervalMs;

    // Pictures cross one way, from the capture thread to the encoder thread.
    private Channel<QueuedPicture> _queue;

    // When the encoder last gave a keyframe.
    private long _lastKeyframeAt;

    // The taking of the pictures. The interval is zero when the capture mode is the mode,
    // and then every captured frame is taken.
    private long _pictureInterval;
    private long _pictureSlack;
    /// <summary>
    /// The starting value lies far in the past, so the first frame checked by TakesPicture is
    /// always taken and starts the beat.
    /// </summary>
    private long _pictureDue = long.MinValue / 2;

    // The picture crossing the wire now. The epochs separate a picture from the one before.
    private int _pictureEpoch;
    /// <summary>
    /// A ushort, so after 65535 pictures it wraps to 0.
    /// </summary>
    private ushort _pictureChange;
    private int _chunksInPicture;
    private bool _pictureAborted;
    private bool _pictureRefused;

    /// <summary>The working thread.</summary>
    private Task _worker = Task.CompletedTask;

    /// <summary>Whether the encoder is to be asked for a keyframe with the next picture.</summary>
    private int _keyframeWanted = 1;

    /// <summary>When a keyframe request was last honoured; minimum for none yet.</summary>
    private long _lastHonoured = long.MinValue;

    private readonly CameraMode[] _modes = [];

    public CameraRedirection(
        byte redirectId, ICameraDevice camera, IDeviceSession session,
        DeviceCounters counters, RemoteSessionOptions options)
        : base(redirectId, DeviceKind.Camera, camera)
    {
        _camera = camera;
        _session = session;
        _counters = counters;
        _options = options;

        try
        {
            // A null mode list counts as empty; unusable modes are filtered out first, then at
            // most 32 of the rest are kept.
            _modes = (camera.Modes ?? [])
                .Where(IsUsable)
                .Take(32)
                .ToArray();
            if (_modes.Length == 0)
            {
                throw new ArgumentException("it offers no mode that can be encoded");
            }

            var parameters = new CameraOfferParameters(_modes, VideoCodecMask.H264);
            Offer = new DeviceOfferMessage(
                redirectId, DeviceKind.Camera, DeviceOfferFlags.OnDemand, Name, parameters.ToArray());
        }
        catch (Exception exception)
        {
            // Any failure here, including the no-mode case above, leaves Offer unset and records
            // the reason in BuildError instead of throwing.
            BuildError = "the camera cannot be offered: " + DeviceText.Clean(exception.Message);
        }
    }

    public override bool OnDemand => true;

    public override bool HostTellsDemand => _hostTellsDemand;

    public override bool TryConfigure(ReadOnlySpan<byte> block, out string error)
    {
        error = string.Empty;
        if (!CameraAnswerParameters.TryRead(block, out var answer))
        {
            error = "the configuration cannot be read";
            return false;
        }

        // Recorded before the codec and mode are checked, so a rejected answer still sets it.
        _hostTellsDemand = answer.OnDemand;

        // The host must name a width and height the camera offers at a rate no higher than some
        // offered mode's rate.
        if (answer.Codec != VideoCodec.H264 || !TryFindCaptureMode(answer, out var capture))
        {
            error = "the codec or the mode is not one of those offered";
            return false;
        }

        var chosen = new CameraMode(answer.Width, answer.Height, answer.Fps);
        _mode = chosen;
        _captureMode = capture;
        // Example: capture at 30 fps and a chosen 15 fps give an interval of 66666 µs and a slack
        // of 16666 µs; at equal rates the interval is 0 and every frame is taken.
        _pictureInterval = capture.Fps > chosen.Fps ? 1000000 / chosen.Fps : 0;
        _pictureSlack = 500000 / capture.Fps;

        // Example of the default: 1280x720 at 30 fps is 27,648,000 pixels per second, giving 1728
        // kbps; a stated rate outside 100 to 16000 is clamped.
        _bitrateKbps = (int)(answer.BitrateKbps == 0
            ? (uint)DefaultBitrateKbps(chosen)
            : Math.Clamp(answer.BitrateKbps, MinBitrateKbps, MaxBitrateKbps));
        // Zero means no periodic keyframes; any other value is raised to at least 500 ms, so 200
        // becomes 500.
        _keyframeIntervalMs = answer.KeyframeIntervalMs == 0
            ? 0
            : Math.Max((int)answer.KeyframeIntervalMs, MinKeyframeIntervalMs);
        return true;
    }

    public void RequestKeyframe(TimeSpan minimumGap)
    {
        var now = _session.NowMicros();
        // TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds to match NowMicros; one
        // second becomes 1,000,000.
        var gap = minimumGap.Ticks / 10;

        // One before there is a picture going out asks of nothing, and one too soon is
        // set aside too.
        if (!Flowing || (_lastHonoured != long.MinValue && now - _lastHonoured < gap))
        {
            Interlocked.Increment(ref _counters.KeyframeRequestsIgnored);
            return;
        }

        _lastHonoured = now;
        // The encoder thread reads and clears this flag with Interlocked.Exchange before the next
        // encode.
        Volatile.Write(ref _keyframeWanted, 1);
        Interlocked.Increment(ref _counters.KeyframeRequestsHonoured);
    }

    public override void Run()
    {
        // The queue and the worker are made only on the first Run; a later Run after Halt just
        // restarts the camera.
        if (_queue == null)
        {
            // Bounded to three pictures; when full, the oldest is pushed out to OnPictureDropped,
            // which disposes its frame.
            var queue = Channel.CreateBounded<QueuedPicture>(
                new BoundedChannelOptions(QueuedPictures)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = false,
                    SingleWriter = false,
                },
                OnPictureDropped);
            _queue = queue;
            _worker = OwnThread.Start(
                $"Galnevia camera {RedirectId} encoder", () => EncodeLoop(queue));
        }

        // Capture runs in the capture mode chosen in TryConfigure, not the sent mode, which may
        // have a lower rate.
        _camera.Start(_captureMode, OnDeviceFrame);
        Interlocked.Increment(ref _counters.CameraStarts);
    }

    public override void Halt()
    {
        Interlocked.Increment(ref _counters.CameraStops);
        // Only capture stops; the queue and the encoder thread stay alive for a later Run.
        _camera.Stop();
    }

    public override void Release()
    {
        var queue = _queue;
        // Completing the writer makes WaitToReadAsync return false once the queue is empty, which
        // ends EncodeLoop.
        queue?.Writer.TryComplete();

        // The release waits a while for the encoder to finish the picture it holds.
        _worker.Wait(WorkerStopTimeout);

        if (queue != null)
        {
            // Whatever the encoder had not taken still holds its surface.
            while (queue.Reader.TryRead(out var pending))
            {
                pending.Frame.Dispose();
            }
        }

        // Runs even when the worker has not stopped within the 750 ms wait.
        DisposeDevice();
    }

    protected override void OnGateClosed()
    {
        // Once the gate opens again the stream begins anew from a keyframe.
        Volatile.Write(ref _keyframeWanted, 1);
    }

    /// <summary>
    /// Runs on the camera's callback; every path that does not queue the frame disposes it, and a
    /// queued frame belongs to the queue, then to the encoder.
    /// </summary>
    private void OnDeviceFrame(VideoFrame frame)
    {
        try
        {
            if (!Flowing)
            {
                Interlocked.Increment(ref _counters.CameraFramesDropped);
                frame.Dispose();
                return;
            }

            if (frame.Width != _mode.Width || frame.Height != _mode.Height)
            {
                // The mode in force is the only one that crosses; a picture of another size
                // is not crossing.
                Interlocked.Increment(ref _counters.CameraFramesRefused);
                frame.Dispose();
                return;
            }

            var now = _session.NowMicros();
            if (_pictureInterval > 0 && !TakesPicture(now))
            {
                // The clock runs by itself, whatever is agreed; the host gets the mode in
                // force, not a better one.
                Interlocked.Increment(ref _counters.CameraFramesDropped);
                frame.Dispose();
                return;
            }

            // The session clock replaces the camera's own stamp; the encoder uses it for the
            // keyframe interval and as the packet timestamp.
            frame.CaptureTimestampMicros = now;
            var queue = _queue;
            // The queue is null before the first Run; TryWrite fails only once Release has
            // completed the writer.
            if (queue == null || !queue.Writer.TryWrite(new QueuedPicture(frame, Epoch)))
            {
                Interlocked.Increment(ref _counters.CameraFramesDropped);
                frame.Dispose();
            }
        }
        catch (Exception)
        {
            // A failure here is a picture to drop.
            try
            {
                frame.Dispose();
            }
            catch (Exception)
            {
                // Already released. Nothing to do about it.
            }
        }
    }

    /// <summary>Whether the frame just captured is one of those that cross.</summary>
    private bool TakesPicture(long now)
    {
        var due = Volatile.Read(ref _pictureDue);
        // Using the figures above, with a beat due at 66666 a frame at 33333 falls before 50000
        // and is dropped, while one at 66666 is taken.
        if (now < due - _pictureSlack)
        {
            return false;
        }

        // The clock keeps a steady beat; a frame too late for it starts the beat anew.
        Volatile.Write(ref _pictureDue, now - due <= _pictureSlack
            ? due + _pictureInterval
            : now + _pictureInterval);

        return true;
    }

    private void OnPictureDropped(QueuedPicture picture)
    {
        Interlocked.Increment(ref _counters.CameraFramesDropped);
        picture.Frame.Dispose();
    }

    private void EncodeLoop(Channel<QueuedPicture> queue)
    {
        IVideoEncoder encoder = null;
        try
        {
            // A factory from the options takes precedence over the FFmpeg encoder; either way the
            // encoder is built here, on the worker thread.
            var factory = _options.CameraEncoderFactory ?? CreateFfmpegEncoder;
            encoder = factory(new VideoEncoderOptions(
                _mode.Width, _mode.Height, _mode.Fps, _bitrateKbps));

            var packetizer = new VideoPacketizer(RedirectId);
            var reader = queue.Reader;
            // Blocking on the wait is acceptable because this loop owns its own thread.
            while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
            {
                while (reader.TryRead(out var picture))
                {
                    try
                    {
                        EncodeAndSend(encoder, packetizer, picture);
                    }
                    finally
                    {
                        // Disposes the frame even when encoding or sending throws.
                        picture.Frame.Dispose();
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception ends the loop for good; frames still queued are disposed later by
            // Release.
            ReportFailure(
                "the picture of the camera cannot be coded: " + DeviceText.Clean(exception.Message),
                "the picture of the camera could not be coded",
                "encode",
                exception);
        }
        finally
        {
            encoder?.Dispose();
        }
    }

    private void EncodeAndSend(
        IVideoEncoder encoder, VideoPacketizer packetizer, QueuedPicture picture)
    {
        // A picture captured before the host's configuration, or before a pause, is of no use.
        if (!Flowing || picture.Epoch != Epoch)
        {
            Interlocked.Increment(ref _counters.CameraFramesDropped);
            return;
        }

        // Counts every picture that reaches the encoder, including ones that are dropped
        // afterwards.
        _pictureChange++;
        var now = picture.Frame.CaptureTimestampMicros;

        // The request flag is cleared even if no keyframe results. Example of the timed case: an
        // interval of 2000 ms forces one 2,000,000 µs after the last keyframe.
        var wantKeyframe = Interlocked.Exchange(ref _keyframeWanted, 0) != 0 ||
                           (_keyframeIntervalMs > 0 &&
                            now - _lastKeyframeAt >= _keyframeIntervalMs * 1000L);

        using var encoded = encoder.Encode(picture.Frame, wantKeyframe);
        if (encoded == null)
        {
            if (wantKeyframe)
            {
                // The encoder gave nothing, so a keyframe request is restored for the next
                // picture.
                Volatile.Write(ref _keyframeWanted, 1);
            }
            Interlocked.Increment(ref _counters.CameraFramesDropped);
            return;
        }

        if (encoded.IsKeyframe)
        {
            // Any keyframe, requested or not, restarts the periodic interval, even one dropped
            // below as too large.
            _lastKeyframeAt = now;
        }

        // An empty or oversized picture is dropped, and the next one is asked to be a keyframe so
        // the stream can be decoded again.
        if (encoded.Length < 1 || encoded.Length > MaxFrameBytes)
        {
            Volatile.Write(ref _keyframeWanted, 1);
            Interlocked.Increment(ref _counters.CameraFramesDropped);
            return;
        }

        // Resets the per-picture state that SendChunk reads and sets while Packetize runs.
        _pictureEpoch = picture.Epoch;
        _chunksInPicture = 0;
        _pictureAborted = false;
        _pictureRefused = false;

        // The timestamp is floored at zero and the rate clamped to 1..255 to fit a byte; the
        // static lambda receives the instance as state and so captures nothing.
        packetizer.Packetize(
            encoded.Span,
            encoded.IsKeyframe,
            (ulong)Math.Max(0, picture.Frame.CaptureTimestampMicros),
            (byte)Math.Clamp((int)_mode.Fps, 1, 255),
            RateReason.None,
            _pictureChange,
            this,
            static (self, chunk) => self.SendChunk(chunk));

        // Only a refusal by the transport forces a keyframe; a picture abandoned because the flow
        // stopped or the epoch changed does not.
        if (_pictureRefused)
        {
            Volatile.Write(ref _keyframeWanted, 1);
        }

        if (_pictureRefused || _pictureAborted)
        {
            Interlocked.Increment(ref _counters.CameraFramesDropped);
            return;
        }

        Interlocked.Increment(ref _counters.CameraFramesSent);
        if (encoded.IsKeyframe)
        {
            Interlocked.Increment(ref _counters.CameraKeyframesSent);
        }
    }

    private void SendChunk(ReadOnlySpan<byte> chunk)
    {
        // After one chunk fails or is abandoned, the rest of that picture is skipped.
        if (_pictureAborted || _pictureRefused)
        {
            return;
        }

        // Nothing crosses once the host has stopped or set the picture aside.
        if (!Flowing || Epoch != _pictureEpoch)
        {
            _pictureAborted = true;
            return;
        }

        if (!_session.SendMedia(chunk))
        {
            // A picture the transport will not take one part of cannot be said at all, and
            // the next one must begin from one that can be decoded on its own.
            _pictureRefused = true;
            return;
        }

        Interlocked.Increment(ref _counters.CameraChunksSent);

        // Example: with 8 chunks per burst, the thread sleeps after chunks 8, 16 and so on of each
        // picture.
        if (++_chunksInPicture % _options.CameraChunksPerBurst == 0)
        {
            // A short pause after each burst of chunks leaves room for the rest of the session.
            Interlocked.Increment(ref _counters.CameraPacingWaits);
            Thread.Sleep(1);
        }
    }

    private bool TryFindCaptureMode(CameraAnswerParameters answer, out CameraMode capture)
    {
        capture = default;
        var found = false;
        foreach (var mode in _modes)
        {
            // Example: with 1280x720 offered at 30 and 60 fps, a request for 1280x720 at 25 fps
            // selects the 30 fps mode.
            if (mode.Width != answer.Width || mode.Height != answer.Height || mode.Fps < answer.Fps)
            {
                continue;
            }
            // The lowest capture rate the client has that is at least what the host chose.
            if (!found || mode.Fps < capture.Fps)
            {
                capture = mode;
                found = true;
            }
        }
        return found;
    }

    private static bool IsUsable(CameraMode mode)
        => mode.Width is >= 16 and <= 8192 && mode.Height is >= 16 and <= 8192 && mode.Fps >= 1;

    private static int DefaultBitrateKbps(CameraMode mode)
    {
        // A sixteenth of a bit per pixel per frame at the rate of the mode; clamped to what
        // is worth offering on either side.
        var pixelRate = (long)mode.Width * mode.Height * mode.Fps;
        // Example: 640x480 at 15 fps gives 288, which is raised to 300.
        return (int)Math.Clamp(pixelRate / 16000, MinDefaultBitrateKbps, MaxDefaultBitrateKbps);
    }

    private static IVideoEncoder CreateFfmpegEncoder(VideoEncoderOptions options)
        => new FfmpegH264Encoder(options);

    /// <summary>How long the release waits for the encoder.</summary>
    private static readonly TimeSpan WorkerStopTimeout = TimeSpan.FromMilliseconds(750);

    /// <summary>One picture waiting for the encoder, stamped with the run in force then.</summary>
    private readonly record struct QueuedPicture(VideoFrame Frame, int Epoch);
}
