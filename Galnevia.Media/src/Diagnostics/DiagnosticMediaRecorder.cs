/*
 * Records diagnostic media in two stages. Capture threads call the TryWrite and TryNote methods,
 * which check each input, reserve its bytes and queue a copy on a bounded channel. A single
 * background WriteAsync task drains that channel into one Matroska file per stream, an optional
 * wave file and an NDJSON timeline. All of it shares a stop reason that is zero while recording, a
 * queued-byte counter and a failure code where the first one set wins. Stop completes the channel.
 * The writer then closes every file, hashes the folder into manifest.json and renames the folder
 * from its .partial name to the final name.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Galnevia.Media.Diagnostics;

public sealed class DiagnosticMediaRecorder : IAsyncDisposable
{
    private readonly DiagnosticRecordingOptions _options;
    private readonly Dictionary<byte, VideoState> _streams;
    private readonly Channel<Item> _queue;
    private readonly Func<string, Stream> _open;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Stopped never runs inline inside Stop,
    /// which may be called from a producer thread or the timer callback.
    /// </summary>
    private readonly TaskCompletionSource<DiagnosticMediaStopReason> _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _partial, _final;
    private readonly long _started;
    private readonly Task<DiagnosticRecordingResult> _completion;
    private ITimer? _timer;
    private long _queuedBytes, _durationMicros;
    /// <summary>
    /// Stays zero while recording; the first successful Stop stores the reason's integer value
    /// here, and every later Stop sees it as nonzero.
    /// </summary>
    private int _stopReason;
    private string? _failure;
    private DiagnosticMediaRecorder(DiagnosticRecordingOptions options, Func<string, Stream> open)
    {
        // The streams are copied into a new array, so later changes to the caller's collection
        // cannot change which stream ids are accepted.
        _options = options with { Streams = options.Streams.ToArray() };
        // One budget instance wraps every stream this recorder opens; when it throws LimitReached,
        // WriterFailed turns that into an Overloaded stop.
        var budget = new DiagnosticFileBudget(options.MaximumFileBytes);
        _open = path => budget.Open(open(path));
        // Duplicate stream ids would make ToDictionary throw here.
        _streams = _options.Streams.ToDictionary(s => s.Id, s => new VideoState(s));
        // The folder name is the pair id in N format (32 hex digits, no hyphens) plus the
        // lower-cased side, for example "<32 hex>-host".
        var id = $"{options.PairId:N}-{options.Side.ToString().ToLowerInvariant()}";
        var root = Path.GetFullPath(options.Directory);
        _partial = Path.Combine(root, id + ".partial");
        _final = Path.Combine(root, id);
        // An existing partial or final folder for the same pair and side is refused, so earlier
        // captures are not mixed into this one.
        if (Directory.Exists(_partial) || Directory.Exists(_final))
            throw new IOException("A recording with this pair id and side already exists.");
        Directory.CreateDirectory(_partial);
        // The channel limits the item count and Reserve limits the bytes. Producers use TryWrite,
        // which returns false at once when the channel is full instead of waiting, so a full queue
        // stops the recording as overloaded.
        _queue = Channel.CreateBounded<Item>(new BoundedChannelOptions(options.QueueItems)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false,
        });
        // If the caller supplies an earlier start timestamp, the duration limit is counted from
        // that moment rather than from construction.
        _started = options.StartTimestamp ?? options.TimeProvider.GetTimestamp();
        // The writer task starts before the timer, so even an immediate Stop leads to files being
        // finalized and a Completion result.
        _completion = Task.Run(WriteAsync);
        try
        {
            var remaining = options.Duration - options.TimeProvider.GetElapsedTime(_started);
            if (remaining <= TimeSpan.Zero)
            {
                // The duration already ran out before construction finished, so the recording
                // stops before any input is accepted.
                Stop(DiagnosticMediaStopReason.Duration);
                return;
            }
            // This is a one-shot timer; an infinite period means it fires only once, when the
            // remaining time has passed.
            _timer = options.TimeProvider.CreateTimer(
                static state => ((DiagnosticMediaRecorder)state!).Stop(DiagnosticMediaStopReason.Duration),
                this,
                remaining,
                Timeout.InfiniteTimeSpan);
            // A Stop that ran before _timer was assigned could not dispose it, so it is disposed
            // here once the recording is no longer active.
            if (!IsRecording) _timer.Dispose();
        }
        catch
        {
            // If the timer cannot be created, the recording ends as an error with code
            // "timer-failure".
            Fail("timer-failure", DiagnosticMediaStopReason.Error);
        }
    }

    public static DiagnosticMediaRecorder Create(DiagnosticRecordingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // CreateNew makes opening fail rather than overwrite a file that already exists in the new
        // folder.
        return new(options, path => new FileStream(
            path, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.Read, 64 * 1024, FileOptions.SequentialScan));
    }
    /// <summary>
    /// Callers inside the assembly can supply their own stream factory; its streams are still
    /// wrapped by the file budget.
    /// </summary>
    internal static DiagnosticMediaRecorder Create(DiagnosticRecordingOptions options, Func<string, Stream> open)
    {
        options.Validate();
        return new(options, open);
    }

    public Guid PairId => _options.PairId;
    public bool IsRecording => Volatile.Read(ref _stopReason) == 0;
    public Task<DiagnosticMediaStopReason> Stopped => _stopped.Task;
    public Task<DiagnosticRecordingResult> Completion => _completion;
    public string PendingDirectory => _partial;
    /// <summary>
    /// Counts payload bytes reserved by producers and not yet released by the writer loop or the
    /// drain.
    /// </summary>
    internal long QueuedBytes => Interlocked.Read(ref _queuedBytes);

    public bool TryWriteVideo(byte streamId, uint frameId, long captureMicros, long observedMicros,
        bool isKeyframe, int width, int height, ReadOnlySpan<byte> annexB)
    {
        // Each check below either drops the frame quietly by returning false or calls Fail, which
        // also stops the whole recording.
        if (!Admitting())
            return false;
        // On the host side, frames captured before the clock origin are dropped without stopping
        // the recording.
        if (_options.Side == DiagnosticRecordingSide.Host && captureMicros < _options.ClockOriginMicros)
            return false;
        if (!_streams.TryGetValue(streamId, out var state))
            return Fail("unknown-stream", DiagnosticMediaStopReason.Error);
        // A size change stops the recording as Reconfigured, because each stream's container is
        // created with its declared width and height.
        if (state.Description.Width != width || state.Description.Height != height)
            return Fail("stream-reconfigured", DiagnosticMediaStopReason.Reconfigured);
        if (captureMicros < 0 || observedMicros < _options.ClockOriginMicros)
            return Fail("invalid-timestamp", DiagnosticMediaStopReason.Error);
        // Access units shorter than 5 bytes or longer than 8 MiB stop the recording.
        if (annexB.Length is < 5 or > DiagnosticRecordingOptions.MaximumAccessUnitBytes)
            return Fail("invalid-access-unit-size", DiagnosticMediaStopReason.Error);
        // Bytes are reserved before the copy, so the queue budget is checked without allocating;
        // every path that returns false afterwards gives the reservation back.
        if (!Reserve(annexB.Length))
            return false;
        byte[] bytes;
        // The span cannot be stored in the channel, so the access unit is copied into an array the
        // writer owns until it clears it.
        try { bytes = annexB.ToArray(); }
        catch
        {
            Interlocked.Add(ref _queuedBytes, -annexB.Length);
            Fail("allocation-failed", DiagnosticMediaStopReason.Error);
            return false;
        }
        return Enqueue(new(Kind.Video, streamId, frameId, captureMicros, observedMicros, isKeyframe, bytes, 0));
    }

    public bool TryWriteSystemAudio(uint sequence, long observedMicros, ReadOnlySpan<short> pcm48000Stereo)
    {
        // When system audio is disabled, frames are refused without stopping the recording.
        if (!Admitting() || !_options.SystemAudio) return false;
        // Exactly 20 ms of interleaved stereo.
        if (pcm48000Stereo.Length != 1920 || observedMicros < _options.ClockOriginMicros)
            return Fail("invalid-system-audio", DiagnosticMediaStopReason.Error);
        var byteLength = pcm48000Stereo.Length * sizeof(short);
        if (!Reserve(byteLength)) return false;
        byte[] bytes;
        try { bytes = MemoryMarshal.AsBytes(pcm48000Stereo).ToArray(); }
        catch
        {
            Interlocked.Add(ref _queuedBytes, -byteLength);
            Fail("allocation-failed", DiagnosticMediaStopReason.Error);
            return false;
        }
        return Enqueue(new(Kind.SystemAudio, 0, sequence, 0, observedMicros, false, bytes));
    }

    public bool TryNotePresentation(byte streamId, uint frameId, long presentedMicros)
    {
        if (!Admitting()) return false;
        if (!_streams.ContainsKey(streamId) || presentedMicros < _options.ClockOriginMicros)
            return Fail("invalid-presentation", DiagnosticMediaStopReason.Error);
        // Presentation notes carry no payload, so nothing is reserved and the empty array releases
        // zero bytes.
        return Enqueue(new(Kind.Presented, streamId, frameId, 0, presentedMicros, false, [], 0));
    }

    public bool TryNoteClock(long peerOriginMicros, long requestSentMicros, long responseReceivedMicros)
    {
        if (!Admitting()) return false;
        if (peerOriginMicros < 0 || requestSentMicros < 0 || responseReceivedMicros < requestSentMicros)
            return Fail("invalid-clock-correlation", DiagnosticMediaStopReason.Error);
        // The clock fields are stored in CaptureMicros, ObservedMicros and ExtraMicros; the writer
        // reads them back from those slots for the timeline.
        return Enqueue(new(Kind.Clock, 0, 0, peerOriginMicros, requestSentMicros, false, [], responseReceivedMicros));
    }

    public Task<DiagnosticRecordingResult> Stop(DiagnosticMediaStopReason reason = DiagnosticMediaStopReason.User)
    {
        // Undefined enum values are recorded as Error, so the manifest always names a defined
        // reason.
        if (!Enum.IsDefined(reason))
            reason = DiagnosticMediaStopReason.Error;
        // Only the first caller gets past this exchange; every later call just returns the same
        // Completion task.
        if (Interlocked.CompareExchange(ref _stopReason, (int)reason, 0) == 0)
        {
            // Ticks are 100 ns, so dividing by 10 gives microseconds. With a 30 s limit, 30.5 s
            // elapsed is clamped to 30,000,000.
            Interlocked.Exchange(ref _durationMicros,
                Math.Clamp(_options.TimeProvider.GetElapsedTime(_started).Ticks / 10, 0, _options.Duration.Ticks / 10));
            _timer?.Dispose();
            // Completing the channel lets ReadAllAsync finish the items already queued and then
            // end the writer loop.
            _queue.Writer.TryComplete();
            _stopped.TrySetResult(reason);
        }
        return _completion;
    }

    /// <summary>
    /// Disposal waits for the full result, including the manifest and the folder rename.
    /// </summary>
    public async ValueTask DisposeAsync() => await Stop(DiagnosticMediaStopReason.SessionEnded).ConfigureAwait(false);

    /// <summary>
    /// The duration is also checked on every call, so input after the limit stops the recording
    /// even if the timer fires late.
    /// </summary>
    private bool Admitting()
    {
        if (!IsRecording) return false;
        if (_options.TimeProvider.GetElapsedTime(_started) < _options.Duration) return true;
        Stop(DiagnosticMediaStopReason.Duration);
        return false;
    }

    /// <summary>
    /// The reservation uses a compare-exchange loop so that concurrent producers never push the
    /// total past QueueBytes. For example, with a 1,000,000 limit, 999,000 queued and 3,840
    /// requested, the recording stops as Overloaded.
    /// </summary>
    private bool Reserve(int bytes)
    {
        while (true)
        {
            var before = Interlocked.Read(ref _queuedBytes);
            if (bytes > _options.QueueBytes - before) return Fail("queue-overflow", DiagnosticMediaStopReason.Overloaded);
            if (Interlocked.CompareExchange(ref _queuedBytes, before + bytes, before) == before) return true;
        }
    }
    private bool Enqueue(Item item)
    {
        // On failure the reservation is returned and the copy cleared, because the writer will
        // never see this item.
        if (IsRecording && _queue.Writer.TryWrite(item)) return true;
        Interlocked.Add(ref _queuedBytes, -item.Data.Length);
        Array.Clear(item.Data);
        // If the recording has already stopped, the item is refused quietly; an overflow is
        // reported only when a full queue rejects it during recording.
        return IsRecording && Fail("queue-overflow", DiagnosticMediaStopReason.Overloaded);
    }
    /// <summary>
    /// The first failure code is kept and later ones are ignored. The method always returns false,
    /// so callers can return its result directly.
    /// </summary>
    private bool Fail(string failure, DiagnosticMediaStopReason reason)
    {
        Interlocked.CompareExchange(ref _failure, failure, null);
        Stop(reason);
        return false;
    }

    private async Task<DiagnosticRecordingResult> WriteAsync()
    {
        DiagnosticWaveWriter? wave = null;
        StreamWriter? timeline = null;
        var exportPath = _partial;
        List<DiagnosticRecordedFile> manifestFiles = [];
        try
        {
            var timelineStream = _open(Path.Combine(_partial, "frames.ndjson"));
            // If the StreamWriter cannot be built, the raw stream is disposed here because nothing
            // else owns it yet.
            try { timeline = new StreamWriter(timelineStream, new UTF8Encoding(false), 16 * 1024); }
            catch { timelineStream.Dispose(); throw; }
            if (_options.SystemAudio)
            {
                var waveStream = _open(Path.Combine(_partial, "system-audio.wav"));
                try
                {
                    wave = new DiagnosticWaveWriter(waveStream, _options.ClockOriginMicros, _options.Duration);
                }
                catch { waveStream.Dispose(); throw; }
            }
            await foreach (var item in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    // Media is persisted only while CanPersistMedia allows it. A null delegate
                    // never pauses, and a pause ends the loop and leaves any remaining items to
                    // the drain in finally.
                    if (item.Kind is Kind.Video or Kind.SystemAudio &&
                        _options.CanPersistMedia?.Invoke() == false)
                    {
                        Stop(DiagnosticMediaStopReason.Paused);
                        break;
                    }
                    if (item.Kind == Kind.Video)
                        WriteVideo(item, timeline);
                    else if (item.Kind == Kind.SystemAudio)
                    {
                        // wave is non-null here because audio items are only queued when
                        // SystemAudio is on, which is also when the wave writer is created.
                        var wrote = wave!.WriteFrame(item.FrameId, item.ObservedMicros,
                            MemoryMarshal.Cast<byte, short>(item.Data));
                        timeline.WriteLine(JsonSerializer.Serialize(new
                        {
                            kind = "system-audio", sequence = item.FrameId,
                            observedMicros = item.ObservedMicros, written = wrote, samplesPerChannel = 960,
                        }));
                    }
                    else if (item.Kind == Kind.Clock)
                        timeline.WriteLine(JsonSerializer.Serialize(new
                        {
                            kind = "clock-correlation", peerOriginMicros = item.CaptureMicros,
                            requestSentMicros = item.ObservedMicros, responseReceivedMicros = item.ExtraMicros,
                        }));
                    else
                        timeline.WriteLine(JsonSerializer.Serialize(new
                        {
                            kind = "presented", streamId = item.StreamId,
                            frameId = item.FrameId, presentedMicros = item.ObservedMicros,
                        }));
                }
                finally
                {
                    // Each item's buffer is cleared and its bytes released even when writing it
                    // throws.
                    Array.Clear(item.Data);
                    Interlocked.Add(ref _queuedBytes, -item.Data.Length);
                }
            }
        }
        catch (Exception exception) { WriterFailed(exception); }
        finally
        {
            // Items still queued after a pause or a writer exception are cleared and their
            // reservations released, so QueuedBytes returns to zero.
            while (_queue.Reader.TryRead(out var skippedWork))
            {
                Array.Clear(skippedWork.Data);
                Interlocked.Add(ref _queuedBytes, -skippedWork.Data.Length);
            }
            // Every way out of the loop has gone through Stop, so this is the clamped duration
            // that Stop recorded.
            var complete = Interlocked.Read(ref _durationMicros);
            foreach (var state in _streams.Values)
            {
                if (state.Writer is not null)
                {
                    // Each close step has its own try, so one failing file still lets the others
                    // be completed and disposed.
                    try { state.Writer.Complete(complete); }
                    catch (Exception exception) { WriterFailed(exception); }
                    try { state.Writer.Dispose(); }
                    catch (Exception exception) { WriterFailed(exception); }
                }
            }
            try { wave?.Complete(complete); } catch (Exception exception) { WriterFailed(exception); }
            try { wave?.Dispose(); } catch (Exception exception) { WriterFailed(exception); }
            try { timeline?.Dispose(); } catch (Exception exception) { WriterFailed(exception); }
            _timer?.Dispose();
        }
        // Each stream must start with a keyframe, so a stream with no written frames marks the
        // recording "missing-keyframe" unless an earlier failure was already recorded.
        if (_streams.Values.Any(s => s.Frames == 0))
            Interlocked.CompareExchange(ref _failure, "missing-keyframe", null);
        try
        {
            // Files are listed in ordinal order so the manifest order does not depend on the file
            // system; the manifest itself is not written yet, so it is not among the hashed files.
            foreach (var path in Directory.EnumerateFiles(_partial).OrderBy(p => p, StringComparer.Ordinal))
            {
                using var file = File.OpenRead(path);
                manifestFiles.Add(new(Path.GetFileName(path), file.Length,
                    Convert.ToHexStringLower(SHA256.HashData(file))));
            }
            var manifest = new
            {
                schemaVersion = 1, pairId = _options.PairId, side = _options.Side.ToString(),
                startedUtc = _options.StartedUtc, clockOriginMicros = _options.ClockOriginMicros,
                durationMicros = Interlocked.Read(ref _durationMicros),
                durationLimitMicros = _options.Duration.Ticks / 10,
                reason = ((DiagnosticMediaStopReason)Volatile.Read(ref _stopReason)).ToString(),
                failure = _failure,
                source = _options.Side == DiagnosticRecordingSide.Host ? "session-before-network" : "presented-session-frame",
                videoTimeline = _options.VideoTimeline.ToString(), microphone = false,
                audio = _options.SystemAudio ? "session-system-sound-pcm-48000-stereo" : "disabled",
                audioFrames = wave?.Frames ?? 0,
                audioSilenceSamplesPerChannel = wave?.SilenceSamplesPerChannel ?? 0,
                streams = _streams.Values.Select(s => s.Snapshot()).ToArray(), files = manifestFiles,
            };
            // The manifest is written to a temporary name, flushed to disk and then renamed, so
            // manifest.json only appears complete.
            var pending = Path.Combine(_partial, "manifest.json.tmp");
            File.WriteAllText(pending, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            using (var stream = new FileStream(pending, FileMode.Open, FileAccess.Write, FileShare.Read))
                stream.Flush(true);
            File.Move(pending, Path.Combine(_partial, "manifest.json"));
            // The folder gets its final name only after the manifest exists; if any step fails,
            // the result points to the .partial folder.
            Directory.Move(_partial, _final);
            exportPath = _final;
        }
        catch (Exception exception)
        {
            // A failure while hashing or publishing is recorded only if no earlier failure code
            // was set.
            Interlocked.CompareExchange(ref _failure, FailureCode(exception), null);
        }
        return new(
            _options.PairId, _options.Side, exportPath,
            (DiagnosticMediaStopReason)Volatile.Read(ref _stopReason), _failure,
            Interlocked.Read(ref _durationMicros),
            _streams.Values.Select(s => s.Snapshot()).ToArray(), wave?.Frames ?? 0,
            wave?.SilenceSamplesPerChannel ?? 0, manifestFiles);
    }

    private void WriteVideo(Item item, StreamWriter timeline)
    {
        var state = _streams[item.StreamId];
        // A missing frame id counts as a gap and makes the stream wait for the next keyframe
        // before writing again.
        if (_options.RequireContiguousFrameIds
            && state.LastFrameId is { } previous && previous + 1 != item.FrameId)
        {
            state.Gaps++;
            state.NeedsKeyframe = true;
        }
        state.LastFrameId = item.FrameId;
        // The timestamp is taken from the chosen timeline, measured from the clock origin and
        // floored at zero. For example, capture 5,000,000 with origin 4,000,000 gives 1,000,000.
        var presented = Math.Max(0, (_options.VideoTimeline == DiagnosticVideoTimeline.Capture
            ? item.CaptureMicros : item.ObservedMicros) - _options.ClockOriginMicros);
        // Frames past the duration limit, or not strictly later than the last written frame, are
        // skipped, and the stream then waits for a keyframe.
        if (presented > _options.Duration.Ticks / TimeSpan.TicksPerMicrosecond
            || state.Writer is not null && presented <= state.Writer.LastTimestampMicros)
        {
            state.Invalid++;
            state.NeedsKeyframe = true;
            NoteSkipped(item, state, timeline, "timestamp");
            return;
        }
        if (state.NeedsKeyframe && !item.Keyframe)
        {
            NoteSkipped(item, state, timeline, "awaiting-idr");
            return;
        }
        try
        {
            // In H.264, NAL unit type 5 is an IDR slice; the keyframe flag must match whether one
            // is present, or the frame is rejected as invalid-avc.
            if (DiagnosticMatroskaWriter.ParseAnnexB(item.Data).Any(n => (n[0] & 0x1f) == 5) != item.Keyframe)
                throw new InvalidDataException("AVC keyframe metadata mismatch.");
            // The container is created on the first accepted keyframe and given that access unit.
            // If creation fails, its file is deleted so it is not hashed into the manifest.
            if (state.Writer is null)
            {
                var path = Path.Combine(_partial, $"stream-{item.StreamId}.mkv");
                var output = _open(path);
                try { state.Writer = new(output, state.Description.Width, state.Description.Height, item.Data); }
                catch { output.Dispose(); if (File.Exists(path)) File.Delete(path); throw; }
            }
            state.Writer.WriteFrame(item.Data, item.Keyframe, presented);
        }
        catch (InvalidDataException)
        {
            state.Invalid++;
            state.NeedsKeyframe = true;
            NoteSkipped(item, state, timeline, "invalid-avc");
            return;
        }
        // A written frame clears the keyframe wait and updates the first and last timestamps
        // reported in the stream snapshot.
        state.NeedsKeyframe = false;
        state.Frames++;
        state.FirstCapture ??= item.CaptureMicros;
        state.FirstObserved ??= item.ObservedMicros;
        state.LastCapture = item.CaptureMicros;
        state.LastObserved = item.ObservedMicros;
        timeline.WriteLine(JsonSerializer.Serialize(new
        {
            kind = "video", streamId = item.StreamId, frameId = item.FrameId,
            captureMicros = item.CaptureMicros, observedMicros = item.ObservedMicros,
            ptsMicros = presented, keyframe = item.Keyframe, bytes = item.Data.Length, written = true,
        }));

    }

    private static void NoteSkipped(Item item, VideoState state, StreamWriter timeline, string reason)
    {
        state.Skipped++;
        timeline.WriteLine(JsonSerializer.Serialize(new
        {
            kind = "video", streamId = item.StreamId, frameId = item.FrameId,
            captureMicros = item.CaptureMicros, observedMicros = item.ObservedMicros,
            keyframe = item.Keyframe, bytes = item.Data.Length, written = false, reason,
        }));
    }

    private void WriterFailed(Exception exception)
    {
        // Hitting the file budget counts as Overloaded; every other writer exception counts as
        // Error with a code from FailureCode.
        if (exception is DiagnosticFileBudget.LimitReached)
            Fail("file-size-limit", DiagnosticMediaStopReason.Overloaded);
        else
            Fail(FailureCode(exception), DiagnosticMediaStopReason.Error);
    }
    /// <summary>
    /// The first matching arm wins; exception types that match none of them map to
    /// "writer-failure".
    /// </summary>
    private static string FailureCode(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "access-denied",
        IOException => "io-failure",
        InvalidDataException => "invalid-media",
        _ => "writer-failure",
    };

    private enum Kind { Video, SystemAudio, Presented, Clock }
    /// <summary>
    /// The fields are shared across kinds: clock items use CaptureMicros and ExtraMicros for other
    /// timestamps, and only video and audio items carry payload bytes.
    /// </summary>
    private sealed record Item(Kind Kind, byte StreamId, uint FrameId, long CaptureMicros,
        long ObservedMicros, bool Keyframe, byte[] Data, long ExtraMicros = 0);
    /// <summary>
    /// Only the writer task changes this state; Snapshot is read after the loop and its cleanup
    /// have finished.
    /// </summary>
    private sealed class VideoState(DiagnosticVideoStream description)
    {
        public DiagnosticVideoStream Description = description;
        public DiagnosticMatroskaWriter? Writer;
        public uint? LastFrameId;
        /// <summary>
        /// Starts true, so a stream's first written frame must always be a keyframe.
        /// </summary>
        public bool NeedsKeyframe = true;
        public long Frames, Skipped, Gaps, Invalid;
        public long? FirstCapture, FirstObserved, LastCapture, LastObserved;
        public DiagnosticRecordedStream Snapshot() => new(
            Description.Id, Description.Width, Description.Height, Frames, Skipped, Gaps, Invalid,
            FirstCapture, FirstObserved, LastCapture, LastObserved);
    }
}
