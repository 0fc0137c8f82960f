/*
 * Captures the default playback device's output and feeds it to a sink in
 * SoundConverter.OutputFormat. A background supervisor thread looks up the default endpoint and
 * opens a loopback stream on it. It reopens or switches streams as the default changes or a stream
 * ends. Packets arrive through ActiveStream callbacks and are converted and written under
 * _pushGate, with all-zero stretches held back. Pause, Resume, hold handles and Dispose bump a
 * shared epoch under that lock, so the next packet resets the converter. Failures back off by
 * doubling; after FailAfter of failures in a row the thread stops and Failed is raised once.
 */
using Galnevia.Audio;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Captures what the default playback device plays and pushes it into a sink.
/// </summary>
/// <remarks>
/// It follows the default device - plug headphones in, out come the
/// headphones, plug them out, out comes the speakers, without anything
/// being restarted - and if there is no device at all, or opening one
/// fails, it checks again on its own, until one can be had.
/// </remarks>
public sealed class SoundCapture : IDisposable
{
    /// <summary>
    /// The most silence, in output milliseconds, that is pushed ahead of returning sound; a longer
    /// pending stretch is dropped.
    /// </summary>
    private const int FillMilliseconds = 40;
    /// <summary>
    /// Dispose waits at most this long for the supervisor thread, then logs and returns without it.
    /// </summary>
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(5);

    private readonly IPlaybackDevices _devices;
    private readonly IPcmSink _sink;
    private readonly SoundCaptureOptions _options;
    private readonly TimeProvider _clock;
    /// <summary>
    /// GapAfter in clock timestamp ticks, so packet arrival times compare without conversion: 100
    /// ms at a frequency of 10,000,000 gives 1,000,000 ticks.
    /// </summary>
    private readonly long _gapTicks;
    /// <summary>
    /// Interleaved output samples in FillMilliseconds; _silence is an all-zero buffer of that
    /// length, sliced when pending silence is pushed.
    /// </summary>
    private readonly int _fillSamples;
    private readonly short[] _silence;
    /// <summary>
    /// _pushGate serializes packet processing with pause, hold and dispose changes; _stateGate
    /// guards only Start and Dispose.
    /// </summary>
    private readonly object _pushGate = new();
    private readonly object _stateGate = new();
    /// <summary>
    /// Set by device notifications, stream ends and Dispose to cut the supervisor's wait short;
    /// _stopRequested is set only by Dispose.
    /// </summary>
    private readonly ManualResetEventSlim _wake = new(false);
    private readonly ManualResetEventSlim _stopRequested = new(false);
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not run on the supervisor thread
    /// inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _firstLook = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Touched under _pushGate.
    private bool _paused;
    /// <summary>
    /// _holds counts live Hold handles. _epoch changes on every pause, resume, hold change and
    /// dispose, and each ActiveStream compares its copy with it.
    /// </summary>
    private int _holds;
    private long _epoch;

    private Thread? _thread;
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Volatile because Current reads it from other threads while the supervisor writes it.
    /// </summary>
    private volatile PlaybackEndpoint? _followed;

    // Touched by the supervisor thread only.
    private ActiveStream? _active;
    /// <summary>
    /// Consecutive failed rounds, and the timestamp of the first of them; both reset by
    /// ClearFailures.
    /// </summary>
    private int _failures;
    private long _failingSince;
    private bool _failedReported;
    /// <summary>
    /// Once set, the supervisor loop ends and no new stream is opened.
    /// </summary>
    private volatile bool _gaveUp;

    /// <summary>
    /// Counters written with Interlocked from packet callbacks and the supervisor, read by
    /// Statistics.
    /// </summary>
    private long _packets;
    private long _silentPackets;
    private long _pushedPackets;
    private long _framesPushed;
    private long _streamsOpened;
    private long _deviceChanges;
    private long _pushErrors;
    /// <summary>
    /// -1 means nothing was pushed yet, which SinceLastPush maps to MaxValue.
    /// </summary>
    private long _lastPush = -1;
    /// <summary>
    /// Becomes 1 when the first packet error is logged; later errors are only counted.
    /// </summary>
    private int _errorLogged;

    /// <summary>Capture from these devices, into this sink. Nothing starts until <see cref="Start"/>.</summary>
    public SoundCapture(IPlaybackDevices devices, IPcmSink sink,
        SoundCaptureOptions? options = null)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        // Everything is converted to one output format, so a sink taking another format is refused
        // before anything is written.
        if (sink.Format != SoundConverter.OutputFormat)
        {
            throw new ArgumentException(
                $"The sink takes {sink.Format}, the capture pushes {SoundConverter.OutputFormat}.",
                nameof(sink));
        }

        _options = options ?? new SoundCaptureOptions();
        _clock = _options.Clock ?? TimeProvider.System;
        _gapTicks = (long)(_options.GapAfter.TotalSeconds * _clock.TimestampFrequency);
        _fillSamples = SoundConverter.OutputFormat.Samples(FillMilliseconds);
        _silence = new short[_fillSamples];
    }

    /// <summary>The device being followed; null when there is none.</summary>
    public PlaybackEndpoint? Current => _followed;

    /// <summary>Completes once the first look at the devices is done, or the capture is disposed.</summary>
    public Task FirstLook => _firstLook.Task;

    /// <summary>Whether the capture is paused.</summary>
    public bool IsPaused { get { lock (_pushGate) return _paused; } }

    /// <summary>Since the last push into the sink; <see cref="TimeSpan.MaxValue"/> when there has been none at all.</summary>
    public TimeSpan SinceLastPush
    {
        get
        {
            // Interlocked.Read, because the packet thread writes this 64-bit value and a plain
            // read could tear on 32-bit platforms.
            long at = Interlocked.Read(ref _lastPush);
            return at < 0 ? TimeSpan.MaxValue : _clock.GetElapsedTime(at);
        }
    }

    /// <summary>When the followed device changed; null when there is no device.</summary>
    public event Action<PlaybackEndpoint?>? DeviceChanged;

    /// <summary>When it gives up for good.</summary>
    public event Action<SoundCaptureFailure>? Failed;

    /// <summary>
    /// Each counter is read atomically on its own, so the snapshot is not taken at one instant;
    /// counters can advance between reads.
    /// </summary>
    public SoundCaptureStatistics Statistics() => new(
        Interlocked.Read(ref _packets),
        Interlocked.Read(ref _silentPackets),
        Interlocked.Read(ref _pushedPackets),
        Interlocked.Read(ref _framesPushed),
        Interlocked.Read(ref _streamsOpened),
        Interlocked.Read(ref _deviceChanges),
        Interlocked.Read(ref _pushErrors));

    /// <summary>
    /// Allowed once, and not after Dispose. The thread is a background thread, so it does not keep
    /// the process alive.
    /// </summary>
    public void Start()
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started)
            {
                throw new InvalidOperationException("The capture was started already.");
            }

            _started = true;
            _devices.Changed += OnDevicesChanged;
            _thread = new Thread(Supervise) { IsBackground = true, Name = "Galnevia sound capture" };
            _thread.Start();
        }
    }

    /// <summary>
    /// Stops carrying anything over to the sink until <see cref="Resume"/>.
    /// The stream underneath keeps going.
    /// </summary>
    public void Pause()
    {
        // The epoch bump makes the first packet after a pause or resume reset the converter and
        // drop pending silence.
        lock (_pushGate)
        {
            _paused = true;
            _epoch++;
        }
    }

    public void Resume()
    {
        lock (_pushGate)
        {
            _paused = false;
            _epoch++;
        }
    }

    /// <summary>
    /// Until the returned handle is disposed, nothing gets carried over
    /// to the sink. The streams flow on underneath; what arrives is
    /// thrown away. A pause is independent of it: releasing the hold
    /// does not end a pause.
    /// </summary>
    public IDisposable HoldPushes()
    {
        // Holds are counted, so they nest: pushing resumes only when every handle is released and
        // the capture is not paused.
        lock (_pushGate)
        {
            _holds++;
            _epoch++;
        }

        return new Hold(this);
    }

    /// <summary>
    /// Stops the supervisor thread, waiting for it up to a timeout; the
    /// open stream is closed as it ends.
    /// </summary>
    public void Dispose()
    {
        // Only the first call does anything; the waiting and signalling below run outside
        // _stateGate.
        Thread? thread;
        lock (_stateGate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            thread = _thread;
        }

        // The stop and wake events return a sleeping supervisor at once; completing FirstLook
        // releases anyone waiting for a first round that will not come.
        _devices.Changed -= OnDevicesChanged;
        _stopRequested.Set();
        _wake.Set();
        _firstLook.TrySetResult();

        // Set last: whatever still arrives finds this state and is not
        // carried over.
        lock (_pushGate)
        {
            _paused = true;
            _epoch++;
        }

        // No join when never started, or when Dispose runs on the supervisor thread itself, from a
        // DeviceChanged or Failed handler, since a thread cannot join itself.
        if (thread is not null && thread != Thread.CurrentThread && !thread.Join(JoinTimeout))
        {
            Log("The thread of the sound capture did not end in time and is left behind");
        }
    }

    private void OnDevicesChanged() => _wake.Set();

    /// <summary>
    /// Runs on the supervisor thread; the first round runs without waiting, later rounds wait for
    /// what Evaluate returned.
    /// </summary>
    private void Supervise()
    {
        TimeSpan wait = TimeSpan.Zero;
        try
        {
            // After a give-up, Fail returns an infinite wait, but it is never waited on: _gaveUp
            // ends the loop first.
            while (!_stopRequested.IsSet && !_gaveUp)
            {
                // A wake ends the wait early; the devices then get time
                // to settle, unless a stop comes in the meantime.
                if (wait > TimeSpan.Zero && _wake.Wait(wait) && _stopRequested.Wait(_options.SettleDelay))
                {
                    break;
                }

                // Reset before Evaluate, so a wake arriving during the round stays set and
                // shortens the next wait.
                _wake.Reset();

                // Checked once the wait ends, not only once the settle
                // ran all the way: Dispose sets both, and must not come
                // back to a device being taken afresh.
                if (_stopRequested.IsSet)
                {
                    break;
                }

                wait = Evaluate();
                _firstLook.TrySetResult();
            }
        }
        catch (Exception ex)
        {
            // An exception escaping a round ends the thread and is reported as Unknown.
            Log($"The sound capture stopped: {ex.GetType().Name}: {ex.Message}");
            Report(new SoundCaptureFailure(SoundCaptureFailureKind.Unknown, ex.GetType().Name + ": " + ex.Message));
        }
        finally
        {
            CloseActive();
            // Cleared directly, not through Follow, so DeviceChanged is not raised when the thread
            // ends.
            _followed = null;
            _firstLook.TrySetResult();
        }
    }

    /// <summary>
    /// One round: who is playing now, versus what is being captured, and
    /// whether whatever is open still works. How long to wait before the
    /// next one comes back.
    /// </summary>
    private TimeSpan Evaluate()
    {
        // Same device running past StableAfter (6 s against 5 s) clears failures and rechecks in
        // RecheckInterval. Ended after 2 s goes to Fail. Ended after 10 s is logged and reopened
        // below.
        PlaybackEndpoint? wanted;
        try
        {
            wanted = _devices.GetDefault();
        }
        catch (Exception ex)
        {
            return Fail(ex, "The default playback device cannot be looked up");
        }

        ActiveStream? active = _active;
        if (active is not null)
        {
            // Endpoints match by ordinal Id only; a changed Name does not matter.
            if (wanted is not null && string.Equals(active.Endpoint.Id, wanted.Id, StringComparison.Ordinal))
            {
                if (!active.Ended)
                {
                    if (_clock.GetElapsedTime(active.OpenedAt) >= _options.StableAfter)
                    {
                        ClearFailures();
                    }

                    return _options.RecheckInterval;
                }

                // It stopped while the device is still the right one: an
                // early end counts as a failure, a later one is opened again.
                TimeSpan lasted = _clock.GetElapsedTime(active.OpenedAt);
                Exception? reason = active.EndReason;

                CloseActive();
                if (lasted < _options.StableAfter)
                {
                    return Fail(reason ?? new InvalidOperationException("The loopback stopped"),
                        $"The capture of '{wanted.Name}' stopped");
                }

                Log($"The capture of '{wanted.Name}' stopped ({reason?.Message ?? "no reason"}) and is opened again");
            }
            else
            {
                // Another device, or none: the stream goes.
                CloseActive();
            }
        }

        // Having no device is not a failure: failures are cleared and the next look comes after
        // RecheckInterval.
        if (wanted is null)
        {
            ClearFailures();
            Follow(null);
            return _options.RecheckInterval;
        }

        try
        {
            // Follow runs only after the stream has started, so an endpoint that cannot be opened
            // is never announced.
            Open(wanted);
        }
        catch (Exception ex)
        {
            return Fail(ex, $"Capturing '{wanted.Name}' failed");
        }

        Follow(wanted);
        return _options.RecheckInterval;
    }

    /// <summary>
    /// _active is set only once Start returns. If the converter setup or Start throws, the stream
    /// is disposed and the exception reaches Evaluate's Fail. Only successful opens are counted.
    /// </summary>
    private void Open(PlaybackEndpoint endpoint)
    {
        ILoopbackStream stream = _devices.OpenLoopback(endpoint.Id);
        try
        {
            ActiveStream active = new(this, endpoint, stream, _clock.GetTimestamp());
            stream.Start(active.OnPacket, active.OnStopped);
            _active = active;
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        Interlocked.Increment(ref _streamsOpened);
    }

    private void CloseActive()
    {
        ActiveStream? active = _active;
        // _active is cleared before disposing, so a throwing Dispose still leaves no stream
        // recorded.
        _active = null;

        if (active is null)
        {
            return;
        }

        active.Dispose();
    }

    /// <summary>
    /// Changed on null to device, device to null, or a different Id. Handlers run on the supervisor
    /// thread; their exceptions are logged so they cannot end the loop.
    /// </summary>
    private void Follow(PlaybackEndpoint? endpoint)
    {
        PlaybackEndpoint? before = _followed;
        bool changed = before is null ? endpoint is not null
            : endpoint is null || !string.Equals(before.Id, endpoint.Id, StringComparison.Ordinal);
        if (!changed)
        {
            return;
        }

        _followed = endpoint;
        Interlocked.Increment(ref _deviceChanges);
        Log(endpoint is null
            ? "No playback device: the capture waits for one"
            : $"The capture follows '{endpoint.Name}'");

        try
        {
            DeviceChanged?.Invoke(endpoint);
        }
        catch (Exception ex)
        {
            Log($"A handler of the device change threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void ClearFailures()
    {
        _failures = 0;
        _failingSince = 0;
    }

    /// <summary>
    /// How long to wait before the next round: doubled with each failure,
    /// up to the most it is worth. Once nothing but failures have come in
    /// a row for long enough, it is given up on instead.
    /// </summary>
    private TimeSpan Fail(Exception error, string what)
    {
        long now = _clock.GetTimestamp();
        if (_failures == 0)
        {
            _failingSince = now;
        }

        _failures++;
        TimeSpan failingFor = _clock.GetElapsedTime(_failingSince, now);

        Log($"{what}: {error.GetType().Name}: {error.Message} " +
            $"(failure {_failures}, {failingFor.TotalSeconds:0.#} s)");

        if (failingFor >= _options.FailAfter)
        {
            _gaveUp = true;
            Report(new SoundCaptureFailure(AudioErrors.Classify(error), $"{what}: {error.Message}"));
            return Timeout.InfiniteTimeSpan;
        }

        TimeSpan wait = _options.RetryDelay * Math.Pow(2, Math.Min(_failures - 1, 16));
        return wait > _options.MaxRetryDelay ? _options.MaxRetryDelay : wait;
    }

    /// <summary>
    /// At most one report, although both Fail and Supervise's catch can call it.
    /// </summary>
    private void Report(SoundCaptureFailure failure)
    {
        if (_failedReported)
        {
            return;
        }

        _failedReported = true;
        try
        {
            Failed?.Invoke(failure);
        }
        catch (Exception ex)
        {
            Log($"A handler of the failure threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    // A log callback that throws is ignored.
    private void Log(string line)
    {
        try
        {
            _options.Log?.Invoke(line);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs on the stream's callback thread. Processing under _pushGate means that once Dispose
    /// sets paused, no later packet reaches the sink. Sink write errors are counted here too.
    /// </summary>
    private void OnPacket(ActiveStream active, ReadOnlySpan<byte> data, bool silent, bool discontinuity)
    {
        Interlocked.Increment(ref _packets);
        try
        {
            lock (_pushGate)
            {
                Process(active, data, silent, discontinuity);
            }
        }
        catch (Exception ex)
        {
            // Every error is counted; only the first one is logged.
            Interlocked.Increment(ref _pushErrors);
            if (Interlocked.Exchange(ref _errorLogged, 1) == 0)
            {
                Log($"A packet of sound could not be handled: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private void Process(ActiveStream active, ReadOnlySpan<byte> data, bool silent, bool discontinuity)
    {
        // A pause, resume or hold came since the last packet: start afresh.
        if (active.Epoch != _epoch)
        {
            active.Epoch = _epoch;
            active.StartAfresh();
        }

        // Paused or held, nothing is carried over: what arrives is
        // dropped rather than kept.
        if (_paused || _holds > 0)
        {
            return;
        }

        long now = _clock.GetTimestamp();
        // A gap needs an earlier packet on this stream: a discontinuity flag, or more than
        // _gapTicks since the last arrival, such as 150 ms against 100 ms.
        bool gapped = active.Started && (discontinuity || now - active.LastArrival > _gapTicks);
        active.Started = true;
        active.LastArrival = now;
        if (gapped)
        {
            active.StartAfresh();
        }

        // Only whole frames count; trailing bytes of a partial frame are ignored, and a packet
        // under one frame is counted silent.
        int frames = data.Length / active.Converter.Input.BlockAlign;
        if (frames <= 0)
        {
            Interlocked.Increment(ref _silentPackets);
            return;
        }

        // The buffer only grows; it is never shrunk.
        int needed = active.Converter.MaxOutputSamples(frames);
        if (active.Output.Length < needed)
        {
            active.Output = new short[needed];
        }

        // For packets flagged silent the converter is asked for silence of that many frames, and
        // data is not read.
        int samples = silent
            ? active.Converter.ConvertSilence(frames, active.Output)
            : active.Converter.Convert(data, active.Output);
        if (samples <= 0)
        {
            return;
        }

        Span<short> output = active.Output.AsSpan(0, samples);
        if (output.IndexOfAnyExcept((short)0) < 0)
        {
            // Silence stays pending, counted up to just over one fill;
            // it is only pushed once sound comes again.
            Interlocked.Increment(ref _silentPackets);
            // The cap keeps the count just over _fillSamples: a long stretch stays recognisably
            // too long to push, without the count growing further.
            active.PendingSilence = Math.Min(active.PendingSilence + samples, _fillSamples + SoundConverter.OutputFormat.Channels);
            return;
        }

        // 20 ms pending then sound pushes 20 ms of zeros first; 200 ms pending is dropped and the
        // sound is pushed straight away.
        if (active.PendingSilence > 0)
        {
            // Silence up to one fill is pushed ahead of the sound; a
            // longer stretch is dropped.
            if (active.PendingSilence <= _fillSamples)
            {
                Push(_silence.AsSpan(0, active.PendingSilence));
            }

            active.PendingSilence = 0;
        }

        Push(output);
        Interlocked.Increment(ref _pushedPackets);
    }

    /// <summary>
    /// _lastPush and the frame count change only after Write returns, so a throwing write leaves
    /// both unchanged.
    /// </summary>
    private void Push(ReadOnlySpan<short> samples)
    {
        _sink.Write(samples);
        Interlocked.Exchange(ref _lastPush, _clock.GetTimestamp());
        Interlocked.Add(ref _framesPushed, samples.Length / SoundConverter.OutputFormat.Channels);
    }

    /// <summary>One open loopback, and what it was brought to the sink with.</summary>
    private sealed class ActiveStream
    {
        private readonly SoundCapture _owner;
        private readonly ILoopbackStream _stream;
        private volatile bool _ended;
        private volatile Exception? _endReason;
        private int _disposed;

        public ActiveStream(SoundCapture owner, PlaybackEndpoint endpoint, ILoopbackStream stream, long openedAt)
        {
            _owner = owner;
            _stream = stream;
            Endpoint = endpoint;
            OpenedAt = openedAt;
            Converter = new SoundConverter(stream.Format);

            // Room for a tenth of a second of source; grown when a packet
            // needs more.
            Output = new short[Converter.MaxOutputSamples(stream.Format.SampleRate / 10)];
        }

        public PlaybackEndpoint Endpoint { get; }
        public long OpenedAt { get; }
        public bool Ended => _ended;
        public Exception? EndReason => _endReason;
        public SoundConverter Converter { get; }
        public short[] Output { get; set; }
        public long Epoch { get; set; }
        public bool Started { get; set; }
        public long LastArrival { get; set; }
        public int PendingSilence { get; set; }

        public void StartAfresh()
        {
            Converter.Reset();
            PendingSilence = 0;
        }

        public void OnPacket(ReadOnlySpan<byte> data, bool silent, bool discontinuity)
            => _owner.OnPacket(this, data, silent, discontinuity);

        /// <summary>
        /// The reason is written before the volatile _ended, so a reader that sees Ended then reads
        /// EndReason finds it.
        /// </summary>
        public void OnStopped(Exception? reason)
        {
            _endReason = reason;
            _ended = true;
            _owner._wake.Set();
        }

        /// <summary>
        /// Disposes the stream at most once; a throwing stream dispose is logged, not propagated.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                _stream.Dispose();
            }
            catch (Exception ex)
            {
                _owner.Log($"Closing the capture of '{Endpoint.Name}' failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// A handle from <see cref="SoundCapture.HoldPushes"/>: nothing is
    /// carried over while it is not disposed, and being disposed twice
    /// releases it only once.
    /// </summary>
    private sealed class Hold(SoundCapture owner) : IDisposable
    {
        /// <summary>
        /// Set to 1 on first Dispose, so a second Dispose does not decrement _holds again.
        /// </summary>
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            lock (owner._pushGate)
            {
                owner._holds--;
                owner._epoch++;
            }
        }
    }
}

/// <summary>
/// How the capture is timed.
/// </summary>
/// <param name="SettleDelay">
/// How long to let the devices settle once the default device changes,
/// before taking that one.
/// </param>
/// <param name="RetryDelay">
/// How long after a failure the first retry comes; doubled with each
/// one after.
/// </param>
/// <param name="MaxRetryDelay">
/// What the back-off stops at.
/// </param>
/// <param name="RecheckInterval">
/// How long goes between checks while everything looks fine.
/// </param>
/// <param name="FailAfter">
/// When it is given up on - once failures have gone on for that long,
/// in a row: Failed is raised once, and no new streams are opened
/// after that.
/// </param>
/// <param name="StableAfter">
/// How long a stream must have run for its ending not to count as a
/// failure; running that long also clears earlier failures.
/// </param>
/// <param name="GapAfter">
/// How long between two packets counts as a gap, after which the
/// conversion starts afresh.
/// </param>
/// <param name="Clock">For tests: what time it is, and how long has run.</param>
/// <param name="Log">
/// Nothing is logged unless this is set.
/// </param>
public sealed record SoundCaptureOptions
{
    /// <summary>
    /// With these defaults the back-off reaches its 5 s cap on the fifth failure in a row, and
    /// capture is given up 30 s after the first of them.
    /// </summary>
    public TimeSpan SettleDelay { get; init; } = TimeSpan.FromMilliseconds(100);
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan MaxRetryDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan RecheckInterval { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan FailAfter { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StableAfter { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan GapAfter { get; init; } = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// When null, TimeProvider.System is used.
    /// </summary>
    public TimeProvider? Clock { get; init; }
    /// <summary>
    /// Called from the supervisor thread and from packet callbacks; exceptions it throws are
    /// swallowed.
    /// </summary>
    public Action<string>? Log { get; init; }
}

/// <summary>Why the capture gave up.</summary>
public readonly record struct SoundCaptureFailure(SoundCaptureFailureKind Kind, string Text);
