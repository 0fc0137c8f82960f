/*
 * Records the pictures a remote-desktop client actually presented, plus the played system audio,
 * into a diagnostic media recording. OnPresented runs on the presentation path. Under _gate it
 * rejects unknown or resized monitors, keeps one picture per 100 ms per monitor, caps the total
 * bytes held, then copies or retains the picture into a bounded channel. RunAsync is the single
 * reader: it waits for a display receipt to confirm and timestamp each picture, scales it, encodes
 * it per monitor and hands the unit to the sink. OnSystemAudio cycles a fixed pool of eight sample
 * blocks through two channels, which AudioAsync drains. Close stores the first stop reason once
 * and completes both channels; RunAsync then drains leftovers, waits for audio, disposes encoders
 * and stops the sink.
 */
using System.Threading.Channels;
using Galnevia.Audio;
using Galnevia.Media;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Diagnostics;

internal sealed class PresentedFrameRecorder : IDiagnosticClientCapture
{
    /// <summary>
    /// At most four pictures wait between OnPresented and RunAsync; a full queue stops the
    /// recording instead of blocking the caller.
    /// </summary>
    internal const int MaximumQueuedPictures      = 4;
    /// <summary>
    /// Cap of 64 MiB on bytes held across queued and in-flight pictures, checked against _held
    /// under _gate.
    /// </summary>
    internal const long MaximumHeldPictureBytes   = 64L << 20;
    /// <summary>
    /// Per-monitor thinning, in microseconds. After a picture is accepted at 1,000,000, one
    /// observed at 1,050,000 is silently dropped and one at 1,100,000 is accepted.
    /// </summary>
    internal const long PictureIntervalMicros     = 100_000;
    private const int SamplesPerBlock = 1920;
    private readonly bool _sound;
    private readonly Dictionary<byte, StartedMonitor> _monitors;
    private readonly IPresentedRecordingSink _sink;
    private readonly Func<long> _clock;
    /// <summary>
    /// Several presentation threads may write, while RunAsync is the only reader; writers use
    /// TryWrite, so a full channel fails instead of waiting.
    /// </summary>
    private readonly Channel<Picture> _pictures = Channel.CreateBounded<Picture>(
        new BoundedChannelOptions(MaximumQueuedPictures)
        {
            SingleReader           = true,
            SingleWriter           = false,
            AllowSynchronousContinuations = false,
        });
    private readonly Task _completion;
    private readonly Task _audioWorker;
    private readonly Dictionary<byte, IVideoEncoder> _encoders = new();
    /// <summary>
    /// Holds the last accepted observation time for each byte monitor id; long.MinValue means none
    /// yet, so a monitor's first picture always passes the interval check.
    /// </summary>
    private readonly long[] _last = new long[256];
    /// <summary>
    /// _free and _played form a pool. OnSystemAudio moves blocks from _free to _played, and
    /// AudioAsync returns them after the sink call, so no sample arrays are allocated per callback.
    /// </summary>
    private readonly System.Threading.Channels.Channel<AudioBlock> _free =
        System.Threading.Channels.Channel.CreateBounded<AudioBlock>(8);
    private readonly System.Threading.Channels.Channel<AudioBlock> _played =
        System.Threading.Channels.Channel.CreateBounded<AudioBlock>(8);
    private readonly object _gate = new();
    /// <summary>
    /// Counts consecutive null encoder outputs per monitor; any produced unit resets the count.
    /// </summary>
    private readonly int[] _nullOutputs = new int[256];
    private readonly long _duration;
    private readonly long _origin;
    private long _held;
    private uint _audioSequence;
    /// <summary>
    /// Zero while running. The first Close stores a DiagnosticStopReason here by CompareExchange,
    /// and later reasons are ignored.
    /// </summary>
    private int _reason;

    /// <summary>
    /// Production wiring: the real media sink, plus one H.264 encoder per monitor stream, using
    /// "h264_videotoolbox" on macOS and "libopenh264" elsewhere.
    /// </summary>
    public PresentedFrameRecorder(DiagnosticClientContext context)
        : this(
            context,
            new MediaSink(context),
            stream => new FfmpegH264Encoder(
                new VideoEncoderOptions(stream.Width, stream.Height, 10, 1_800, null) { SoftwareThreads = 1, RateControl = VideoRateControl.Ceiling },
                OperatingSystem.IsMacOS() ? "h264_videotoolbox" : "libopenh264"))
    {
    }

    internal PresentedFrameRecorder(
        DiagnosticClientContext context,
        IPresentedRecordingSink sink,
        Func<DiagnosticVideoStream, IVideoEncoder> encoder,
        Func<long>? clock = null)
    {
        _sink = sink;
        // An injected clock takes precedence over the context clock, which takes precedence over
        // AudioClock.
        _clock = clock ?? context.Clock ?? (() => AudioClock.NowMicros());
        _sound = context.SystemAudio;
        _origin = context.ClockOriginMicros;
        // TimeSpan ticks are 100 ns each, so dividing by 10 gives microseconds, the unit of every
        // other timestamp here.
        _duration = context.Duration.Ticks / 10;
        // The audio pool is filled only when system audio is enabled; otherwise OnSystemAudio
        // returns at once.
        if (_sound)
            for (var block = 0; block < 8; block++)
                _free.Writer.TryWrite(new AudioBlock());
        _monitors = context.Monitors.ToDictionary(m => m.Id);
        Array.Fill(_last, long.MinValue);
        // If any encoder factory throws, the encoders already made are disposed and the sink is
        // stopped with Error before rethrowing, because no worker exists yet to do that cleanup.
        try
        {
            foreach (var monitor in context.Monitors)
            {
                var (width, height) = VideoFrameSnapshot.Size(monitor.Width, monitor.Height);
                _encoders.Add(monitor.Id, encoder(new DiagnosticVideoStream(monitor.Id, width, height)));
            }
        }
        catch
        {
            foreach (var e in _encoders.Values) e.Dispose();
            sink.Stop(DiagnosticStopReason.Error);
            throw;
        }
        // The audio worker must exist before RunAsync starts, since RunAsync's finally awaits it.
        _audioWorker = AudioAsync();
        _completion = RunAsync();
        // When the sink completes first, capture closes with the sink's own reason.
        _ = WatchSinkAsync();
    }

    public Task Completion => _completion;
    /// <summary>
    /// Returns this recorder's reason if one is set, otherwise the sink's.
    /// </summary>
    public DiagnosticStopReason StopReason => Volatile.Read(ref _reason) == 0 ? _sink.StopReason : (DiagnosticStopReason)Volatile.Read(ref _reason);

    /// <summary>Called once per presentation. The picture is copied or retained without writing to codec or disk inside this call.</summary>
    public void OnPresented(
        in RemoteFrame frame,
        long observedMicros,
        Func<DiagnosticDisplayReceipt?>? receipt = null)
    {
        // Bytes charged against the cap. For CPU pictures this is the default stride times the
        // height; for textures it is texture width × height × 4.
        var bytes = frame.Picture is { IsTexture: false } picture
            ? (long)VideoFrame.DefaultStride(picture.Width) * picture.Height
            : (long)frame.Picture.Texture.TextureWidth * frame.Picture.Texture.TextureHeight * 4;
        lock (_gate)
        {
            if (_reason != 0) return;
            // A monitor missing from the starting layout, or one whose size has changed, ends the
            // recording with ProducerProfile, because the encoders were sized at construction.
            if (!_monitors.TryGetValue(frame.MonitorId, out var known) ||
                frame.MonitorWidth != known.Width || frame.MonitorHeight != known.Height)
            {
                Close(DiagnosticStopReason.ProducerProfile);
                return;
            }
            var last = _last[frame.MonitorId];
            if (last != long.MinValue && observedMicros - last < PictureIntervalMicros) return;
            // A size of zero or less, or one that would exceed the cap, stops the recording with
            // PendingQueue. For example, with 60 MiB held, an 8 MiB picture would reach 68 MiB and
            // stops it.
            if (bytes <= 0 || _held + bytes > MaximumHeldPictureBytes)
            {
                Close(DiagnosticStopReason.PendingQueue);
                return;
            }
            // The reservation and the last-time update share one lock, so two concurrent callers
            // cannot both pass the checks on stale values.
            _held += bytes;
            _last[frame.MonitorId] = observedMicros;
        }

        VideoFrame? copy = null;
        try
        {
            // Textures are retained by reference. CPU pictures are copied row by row into a new
            // frame, so nothing refers to the caller's buffer after return.
            copy = frame.Picture.IsTexture
                ? frame.Picture.Retain()
                : VideoFrame.Create(frame.Picture.Width, frame.Picture.Height, frame.CaptureMicros);
            if (!frame.Picture.IsTexture)
                for (var y = 0; y < copy.Height; y++) frame.Picture.GetRow(y).CopyTo(copy.GetRow(y));
            if (_pictures.Writer.TryWrite(new Picture(frame with { Picture = copy }, observedMicros, bytes, receipt)))
            {
                // Ownership passes to the channel; clearing copy keeps the finally block from
                // disposing it.
                copy = null;
                return;
            }
            // If the channel is full or completed, the reservation is returned and the recording
            // stops with PendingQueue.
            lock (_gate) _held -= bytes;
            Close(DiagnosticStopReason.PendingQueue);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failure while copying also releases the reservation; OutOfMemoryException is left
            // to propagate.
            lock (_gate) _held -= bytes;
            Close(DiagnosticStopReason.Error);
        }
        finally
        {
            copy?.Dispose();
        }
    }

    private sealed record Picture(RemoteFrame Frame, long Observed, long Bytes,
                                  Func<DiagnosticDisplayReceipt?>? Receipt);
    /// <summary>
    /// A reusable sample buffer together with its observation time.
    /// </summary>
    private sealed class AudioBlock
    {
        public readonly short[] Samples = new short[SamplesPerBlock];
        public long Observed;
    }

    public void OnSystemAudio(ReadOnlySpan<short> samples, long observedMicros)
    {
        if (!_sound || Volatile.Read(ref _reason) != 0) return;
        // Only blocks of exactly SamplesPerBlock samples are accepted; any other length stops the
        // recording with Error.
        if (samples.Length != SamplesPerBlock) { Close(DiagnosticStopReason.Error); return; }
        // An empty pool means all eight blocks are still waiting on or inside AudioAsync, so the
        // recording stops with PendingQueue.
        if (!_free.Reader.TryRead(out var block)) { Close(DiagnosticStopReason.PendingQueue); return; }
        samples.CopyTo(block.Samples); block.Observed = observedMicros;
        if (!_played.Writer.TryWrite(block)) { Array.Clear(block.Samples); Close(DiagnosticStopReason.PendingQueue); }
    }

    private async Task AudioAsync()
    {
        try
        {
            await foreach (var block in _played.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    // Sequence numbers rise by one per block handed to the sink; a refusal closes
                    // with the sink's own reason.
                    if (!_sink.Audio(_audioSequence++, block.Observed, block.Samples.AsSpan(0, SamplesPerBlock)))
                        Close(_sink.StopReason);
                }
                finally
                {
                    // Blocks are zeroed and returned to the pool even when the sink call throws.
                    Array.Clear(block.Samples);
                    _free.Writer.TryWrite(block);
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException) { Close(DiagnosticStopReason.Error); }
    }

    /// <summary>
    /// Turns an observation into a presentation time. Without a receipt delegate, the observation
    /// time is used. Otherwise it polls up to 50 times, about 3 ms apart, until a receipt appears.
    /// A picture reported as not shown yields null and is skipped, and so does one whose receipt
    /// never arrives.
    /// </summary>
    private async Task<long?> ConfirmAsync(Picture picture)
    {
        if (picture.Receipt is null) return picture.Observed;
        for (var attempt = 0; attempt < 50 && Volatile.Read(ref _reason) == 0; attempt++)
        {
            if (picture.Receipt() is { } receipt)
            {
                if (!receipt.Shown || Volatile.Read(ref _reason) != 0) return null;
                var now = _clock();
                // A clock reading behind the observation, or one at or past the recording duration
                // from the origin, ends the recording as complete.
                if (now < picture.Observed || now - _origin >= _duration) { Close(DiagnosticStopReason.RecordingComplete); return null; }
                // The presented time is now minus the receipt's age, used only when the age is
                // non-negative and no larger than now − origin. With now 5,000,000, origin
                // 1,000,000 and age 20,000, the result is 4,980,000; an age of 4,500,000 yields
                // null.
                return receipt.AgeMicros is >= 0 and var age && age <= now - _origin ? now - age : null;
            }
            await Task.Delay(3).ConfigureAwait(false);
        }
        return null;
    }

    private async Task RunAsync()
    {
        try
        {
            try
            {
                await foreach (var picture in _pictures.Reader.ReadAllAsync().ConfigureAwait(false))
                try
                {
                    if (await ConfirmAsync(picture).ConfigureAwait(false) is not long presented) continue;
                    var monitor = picture.Frame.MonitorId;
                    var encoder = _encoders[monitor];
                    // Each picture is scaled to its encoder's size, which was derived from the
                    // monitor size through VideoFrameSnapshot.Size.
                    using var snapshot = VideoFrameSnapshot.Copy(picture.Frame.Picture, encoder.Width, encoder.Height);
                    // Stamping the presented time lets the check below tie the output unit to this
                    // input.
                    snapshot.CaptureTimestampMicros = presented;
                    using var unit = encoder.Encode(snapshot, forceKeyframe: false);
                    if (unit is null)
                    {
                        // Three null outputs in a row on one monitor stop the recording with
                        // PendingQueue.
                        if (++_nullOutputs[monitor] >= 3) Close(DiagnosticStopReason.PendingQueue);
                        continue;
                    }
                    _nullOutputs[monitor] = 0;
                    // A unit carrying a different timestamp does not belong to this picture, so
                    // the recording stops with Error.
                    if (unit.CaptureTimestampMicros != presented) { Close(DiagnosticStopReason.Error); continue; }
                    if (!_sink.Video(monitor, picture.Frame.FrameId, picture.Frame.CaptureMicros, presented, unit, encoder.Width, encoder.Height))
                        Close(_sink.StopReason);
                }
                finally { picture.Frame.Picture.Dispose(); lock (_gate) _held -= picture.Bytes; }
            }
            catch (Exception error) when (error is not OutOfMemoryException) { Close(DiagnosticStopReason.Error); }
        }
        finally
        {
            // Once the channel completes, any pictures still queued are disposed and their bytes
            // released.
            while (_pictures.Reader.TryRead(out var picture))
            { picture.Frame.Picture.Dispose(); lock (_gate) _held -= picture.Bytes; }
            // Audio must finish before the sink is stopped.
            await _audioWorker.ConfigureAwait(false);
            foreach (var e in _encoders.Values)
                try { e.Dispose(); } catch (Exception error) when (error is not OutOfMemoryException) { Interlocked.CompareExchange(ref _reason, (int)DiagnosticStopReason.Error, 0); }
            // StopReason at this point gives the first Close reason, or the sink's reason if none
            // was set.
            await _sink.Stop(StopReason).ConfigureAwait(false);
        }
    }

    private async Task WatchSinkAsync()
    {
        await _sink.Completion.ConfigureAwait(false);
        Close(_sink.StopReason);
    }

    private void Close(DiagnosticStopReason reason)
    {
        // Values not defined in the enum collapse to Error.
        if (!Enum.IsDefined(reason)) reason = DiagnosticStopReason.Error;
        // Only the first caller completes the channels; every later call returns here.
        if (Interlocked.CompareExchange(ref _reason, (int)reason, 0) != 0) return;
        _pictures.Writer.TryComplete();
        _played.Writer.TryComplete();
    }

    /// <summary>
    /// The returned task ends only after encoders are disposed and the sink is stopped.
    /// </summary>
    public Task Stop(DiagnosticStopReason reason)
    {
        Close(reason);
        return _completion;
    }

    void IDiagnosticClientCapture.OnPresented(
        in RemoteFrame frame,
        long observedMicros,
        Func<DiagnosticDisplayReceipt?>? receipt) =>
        OnPresented(frame, observedMicros, receipt);
    /// <summary>
    /// Adapts DiagnosticMediaRecorder to the sink interface, with streams sized like the encoders
    /// and a presentation-feedback timeline.
    /// </summary>
    private sealed class MediaSink : IPresentedRecordingSink
    {
        private readonly DiagnosticMediaRecorder _media;
        public MediaSink(DiagnosticClientContext context)
        {
            _media = DiagnosticMediaRecorder.Create(new DiagnosticRecordingOptions
            {
                Directory = context.Directory, PairId = context.PairId,
                Side = DiagnosticRecordingSide.Client,
                ClockOriginMicros = context.ClockOriginMicros,
                StartedUtc = context.StartedUtc, Duration = context.Duration,
                Streams = context.Monitors.Select(m =>
                {
                    var (w, h) = VideoFrameSnapshot.Size(m.Width, m.Height);
                    return new DiagnosticVideoStream(m.Id, w, h);
                }).ToArray(),
                RequireContiguousFrameIds = false,
                VideoTimeline = DiagnosticVideoTimeline.Observed,
                SystemAudio = context.SystemAudio
            });
            // Passes two sets of handshake timestamps from the context to the media recorder's
            // clock notes.
            _media.TryNoteClock(context.HostReadyMicros, context.PrepareSentMicros, context.ReadyReceivedMicros);
            _media.TryNoteClock(context.HostRecordingMicros, context.ClockOriginMicros, context.RecordingReceivedMicros);
        }

        public Task Completion => _media.Completion;
        /// <summary>
        /// Any state other than successful completion, including still running, reads as Error.
        /// </summary>
        public DiagnosticStopReason StopReason => _media.Completion.IsCompletedSuccessfully ? FromMedia(_media.Completion.Result.Reason) : DiagnosticStopReason.Error;
        /// <summary>
        /// Video is written only after the presentation note is accepted.
        /// </summary>
        public bool Video(byte stream, uint frame, long capture, long observed, EncodedAccessUnit unit, int width, int height) =>
            _media.TryNotePresentation(stream, frame, observed) && _media.TryWriteVideo(stream, frame, capture, observed, unit.IsKeyframe, width, height, unit.Span);
        public bool Audio(uint sequence, long observed, ReadOnlySpan<short> samples) => _media.TryWriteSystemAudio(sequence, observed, samples);
        public Task Stop(DiagnosticStopReason reason) => _media.Stop(ToMedia(reason));

        /// <summary>
        /// Maps each reason to the one with the same name; anything unmatched becomes Error.
        /// </summary>
        private static DiagnosticMediaStopReason ToMedia(DiagnosticStopReason reason) => reason switch
        {
            DiagnosticStopReason.RecordingComplete => DiagnosticMediaStopReason.RecordingComplete,
            DiagnosticStopReason.EncoderDeadline => DiagnosticMediaStopReason.EncoderDeadline,
            DiagnosticStopReason.SystemAudioDeadline => DiagnosticMediaStopReason.SystemAudioDeadline,
            DiagnosticStopReason.PendingQueue => DiagnosticMediaStopReason.PendingQueue,
            DiagnosticStopReason.ProducerLayout => DiagnosticMediaStopReason.ProducerLayout,
            DiagnosticStopReason.ProducerProfile => DiagnosticMediaStopReason.ProducerProfile,
            _ => DiagnosticMediaStopReason.Error
        };
        private static DiagnosticStopReason FromMedia(DiagnosticMediaStopReason reason) => reason switch
        {
            DiagnosticMediaStopReason.RecordingComplete => DiagnosticStopReason.RecordingComplete,
            DiagnosticMediaStopReason.EncoderDeadline => DiagnosticStopReason.EncoderDeadline,
            DiagnosticMediaStopReason.SystemAudioDeadline => DiagnosticStopReason.SystemAudioDeadline,
            DiagnosticMediaStopReason.PendingQueue => DiagnosticStopReason.PendingQueue,
            DiagnosticMediaStopReason.ProducerLayout => DiagnosticStopReason.ProducerLayout,
            DiagnosticMediaStopReason.ProducerProfile => DiagnosticStopReason.ProducerProfile,
            _ => DiagnosticStopReason.Error
        };
    }
}
