using System.Diagnostics;
using Galnevia.Audio;
using Galnevia.Audio.Testing;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Simulation;

public sealed class SimulatedMicrophoneDevice : SimulatedDevice, IMicrophoneDevice
{
    /// <summary>
    /// Audio moves in pieces of this length, so Pull(25) reads three pieces, or 30 ms, and Pull(0)
    /// reads nothing.
    /// </summary>
    private const int PieceMilliseconds = 10;
    private readonly IPcmSource _source;
    private readonly NullSpeaker _recorder;
    private readonly Thread? _thread;
    private readonly object _gate = new();
    private volatile bool _stop;
    private long _samples;
    private long _nonSilent;
    /// <summary>
    /// Baseline taken by ResetHeard. NonSilentSamples reports the count gathered since then, while
    /// the recorded windows are never cleared.
    /// </summary>
    private long _nonSilentMark;
    private int _flushes;

    /// <summary>
    /// With autoPull false no thread starts, and audio advances only through explicit Pull calls.
    /// </summary>
    internal SimulatedMicrophoneDevice(MicrophoneRequest request, bool autoPull)
        : base(request.DisplayName)
    {
        Format = request.Format;
        _source = request.Source;
        _recorder = new NullSpeaker(request.Format);
        if (autoPull)
        {
            _thread = new Thread(PullLoop) { IsBackground = true, Name = "Simulated microphone" };
            _thread.Start();
        }
    }

    public PcmFormat Format { get; }

    public long SamplesPulled { get { lock (_gate) { return _samples; } } }

    /// <summary>
    /// Counts every nonzero value across all channels, whereas SamplesPulled counts samples per
    /// channel.
    /// </summary>
    public long NonSilentSamples { get { lock (_gate) { return _nonSilent - _nonSilentMark; } } }

    public int Flushes => Volatile.Read(ref _flushes);

    public IReadOnlyList<SpeakerWindow> Windows
    {
        get { lock (_gate) { return [.. _recorder.Windows]; } }
    }

    /// <summary>
    /// A window matches only if its frequency is within the tolerance, at least the given fraction
    /// of it is tone, and it is louder than -60 dBFS. One such window anywhere in the recording is
    /// enough.
    /// </summary>
    public bool HeardTone(double frequencyHz, double toleranceHz = 15, double minimumFraction = 0.5)
    {
        lock (_gate)
        {
            return _recorder.Windows.Any(w =>
                Math.Abs(w.FrequencyHz - frequencyHz) <= toleranceHz &&
                w.ToneFraction >= minimumFraction && w.RmsDbfs > -60);
        }
    }

    /// <summary>
    /// Affects only NonSilentSamples. HeardTone still sees tones recorded before the reset.
    /// </summary>
    public void ResetHeard()
    {
        lock (_gate) { _nonSilentMark = _nonSilent; }
    }

    public void Pull(int milliseconds)
    {
        for (var done = 0; done < milliseconds; done += PieceMilliseconds)
            PullPiece();
    }

    public void Flush() => Interlocked.Increment(ref _flushes);

    /// <summary>
    /// Sets the stop flag and waits at most two seconds for the pull thread. The wait is skipped
    /// when disposal runs on that thread, which could not wait for itself.
    /// </summary>
    protected override void OnDisposed()
    {
        _stop = true;
        if (_thread is not null && _thread != Thread.CurrentThread)
            _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void PullPiece()
    {
        var buffer = new short[Format.Samples(PieceMilliseconds)];
        // The source is read outside the lock, so readers of the counters are not held up while it
        // fills the buffer.
        _source.Read(buffer);
        lock (_gate)
        {
            foreach (var sample in buffer)
                if (sample != 0) _nonSilent++;
            _samples += buffer.Length / Format.Channels;
            _recorder.Write(buffer);
        }
    }

    /// <summary>
    /// Pulls a piece whenever the elapsed time covers more samples than have already been pulled.
    /// For example, at 48000 Hz a piece is 480 samples per channel; after 25 ms, 1200 samples are
    /// due, so two pieces are pulled and 240 wait for the next pass. A late wake-up catches up with
    /// several pieces instead of drifting behind.
    /// </summary>
    private void PullLoop()
    {
        var clock = Stopwatch.StartNew();
        long owed = 0;
        var samplesPerPiece = Format.SamplesPerChannel(PieceMilliseconds);
        while (!_stop)
        {
            var due = (long)(clock.Elapsed.TotalSeconds * Format.SampleRate) - owed;
            while (due >= samplesPerPiece && !_stop)
            {
                PullPiece();
                owed += samplesPerPiece;
                due -= samplesPerPiece;
            }
            Thread.Sleep(2);
        }
    }
}

public sealed class SimulatedSpeakerBackend : SimulatedBackend<SimulatedSpeakerDevice>, ISpeakerBackend
{
    public async ValueTask<ISpeakerDevice> OpenAsync(SpeakerRequest request, CancellationToken cancellationToken)
        => await CreateAsync(() => new SimulatedSpeakerDevice(request), cancellationToken).ConfigureAwait(false);
}

/// <summary>
/// Sends audio to the request's sink and counts it. Audio comes from direct Push calls, from
/// PushTone, or from a background tone thread that honours pause.
/// </summary>
public sealed class SimulatedSpeakerDevice : SimulatedDevice, ISpeakerDevice
{
    private const int PieceMilliseconds = 10;
    private readonly IPcmSink _sink;
    private readonly object _gate = new();
    private Thread? _thread;
    private CancellationTokenSource? _tone;
    private long _pushed;
    private int _pauses;
    private int _resumes;

    internal SimulatedSpeakerDevice(SpeakerRequest request)
        : base(request.DisplayName)
    {
        Format = request.Format;
        _sink = request.Sink;
    }

    public PcmFormat Format { get; }

    public bool IsPaused { get; private set; }

    /// <summary>
    /// When true, the tone thread keeps pushing while paused. Direct Push and PushTone ignore pause
    /// either way.
    /// </summary>
    public bool PushWhilePaused { get; set; }

    public int Pauses => Volatile.Read(ref _pauses);

    public int Resumes => Volatile.Read(ref _resumes);

    public long SamplesPushed => Interlocked.Read(ref _pushed);

    /// <summary>
    /// Any running tone is stopped and joined first, so one tone thread runs at a time. Each thread
    /// gets its own token source, so a later StopTone cancels only the current one.
    /// </summary>
    public void StartTone(double frequencyHz, double levelDbfs = -20)
    {
        StopTone();
        var tone = new CancellationTokenSource();
        lock (_gate) { _tone = tone; }
        _thread = new Thread(() => ToneLoop(frequencyHz, levelDbfs, tone.Token))
        {
            IsBackground = true,
            Name = "Simulated speaker",
        };
        _thread.Start();
    }

    /// <summary>
    /// The token is swapped out under the lock and cancelled, then the thread is joined for at most
    /// two seconds. The join is skipped on the tone thread itself. Calling this with no tone
    /// running does nothing.
    /// </summary>
    public void StopTone()
    {
        CancellationTokenSource? tone;
        lock (_gate) { tone = _tone; _tone = null; }
        tone?.Cancel();
        var thread = _thread;
        _thread = null;
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join(TimeSpan.FromSeconds(2));
    }

    public void Push(ReadOnlySpan<short> samples)
    {
        _sink.Write(samples);
        // Counts samples per channel, so a 960-value stereo buffer adds 480.
        Interlocked.Add(ref _pushed, samples.Length / Format.Channels);
    }

    /// <summary>
    /// Pushes all pieces at once without pacing, rounding the length up to whole 10 ms pieces as
    /// Pull does.
    /// </summary>
    public void PushTone(double frequencyHz, int milliseconds, double levelDbfs = -20)
    {
        var tone = new ToneGenerator(Format, frequencyHz, levelDbfs);
        var buffer = new short[Format.Samples(PieceMilliseconds)];
        for (var made = 0; made < milliseconds; made += PieceMilliseconds)
        {
            tone.Fill(buffer);
            Push(buffer);
        }
    }

    public void Pause()
    {
        IsPaused = true;
        Interlocked.Increment(ref _pauses);
    }

    public void Resume()
    {
        IsPaused = false;
        Interlocked.Increment(ref _resumes);
    }

    protected override void OnDisposed() => StopTone();

    private void ToneLoop(double frequencyHz, double levelDbfs, CancellationToken token)
    {
        var tone = new ToneGenerator(Format, frequencyHz, levelDbfs);
        var buffer = new short[Format.Samples(PieceMilliseconds)];
        var samplesPerPiece = Format.SamplesPerChannel(PieceMilliseconds);
        var clock = Stopwatch.StartNew();
        long owed = 0;
        while (!token.IsCancellationRequested)
        {
            var due = (long)(clock.Elapsed.TotalSeconds * Format.SampleRate) - owed;
            // Pieces that fall due while paused are still taken off the owed count. Paused audio
            // is dropped rather than held back, and playback resumes in step with the clock.
            while (due >= samplesPerPiece && !token.IsCancellationRequested)
            {
                tone.Fill(buffer);
                owed += samplesPerPiece;
                due -= samplesPerPiece;
                if (!IsPaused || PushWhilePaused)
                    Push(buffer);
            }
            Thread.Sleep(2);
        }
    }
}

public sealed class SimulatedCameraBackend : SimulatedBackend<SimulatedCameraDevice>, ICameraBackend
{
    public SimulatedGate? PausedCardGate { get; set; }

    /// <summary>Whether this backend's cameras can tell a program's use.</summary>
    public bool TellsUse { get; set; } = true;

    /// <summary>The use a newly opened camera starts from.</summary>
    public CameraUse InitialUse { get; set; } = new CameraUse(true, "Simulated program");

    /// <summary>
    /// The gate is handed over as a lambda, so a PausedCardGate set after a camera opens still
    /// applies to it.
    /// </summary>
    public async ValueTask<ICameraDevice> OpenAsync(CameraRequest request, CancellationToken cancellationToken)
        => await CreateAsync(() => new SimulatedCameraDevice(request, () => PausedCardGate, InitialUse), cancellationToken)
            .ConfigureAwait(false);
}

/// <summary>One picture the simulated camera showed, kept without its pixels.</summary>
public sealed record PresentedPicture(
    long Number,
    int Width,
    int Height,
    SyntheticFrameInfo? Marker,
    long CaptureTimestampMicros);

public sealed class SimulatedCameraDevice : SimulatedDevice, ICameraDevice
{
    /// <summary>
    /// Pixel copies are kept for only the last four pictures, while picture metadata is kept for up
    /// to 2000.
    /// </summary>
    private const int KeptPictures = 4;
    private const int KeptMarkers = 2000;
    private readonly Func<SimulatedGate?> _pausedCardGate;
    private readonly object _gate = new();
    private readonly List<PresentedPicture> _pictures = new();
    private readonly List<VideoFrame> _frames = new();
    /// <summary>
    /// Number of Present, ShowPaused and ShowIdle calls currently in progress. Enter and Leave
    /// maintain it.
    /// </summary>
    private int _busy;
    private int _overlaps;
    private long _presented;
    private int _pausedCards;
    private bool _showingPaused;
    private CameraUse _use;

    internal SimulatedCameraDevice(CameraRequest request, Func<SimulatedGate?> pausedCardGate, CameraUse initialUse = default)
        : base(request.DisplayName)
    {
        Width = request.Width;
        Height = request.Height;
        Fps = request.Fps;
        OnDemand = request.OnDemand;
        _pausedCardGate = pausedCardGate;
        // A missing program name becomes an empty string, so Use never carries null.
        _use = new CameraUse(initialUse.InUse, initialUse.By ?? string.Empty);
    }

    public int Width { get; }

    public int Height { get; }

    public int Fps { get; }

    public bool OnDemand { get; }

    public CameraUse Use { get { lock (_gate) return _use; } }

    public event Action<CameraUse>? UseChanged;

    /// <summary>
    /// The name is dropped when the camera is not in use, so SetUse(false, "x") equals
    /// SetUse(false). An unchanged use raises no event, and the event is raised outside the lock.
    /// </summary>
    public void SetUse(bool inUse, string by = "")
    {
        var now = new CameraUse(inUse, inUse ? by : string.Empty);
        lock (_gate)
        {
            if (_use == now) return;
            _use = now;
        }
        UseChanged?.Invoke(now);
    }
    private int _idleShown;
    private int _picturesExpected;
    private bool _showingIdle;
    private bool _expectingPictures;

    /// <summary>
    /// Present, ShowPaused, ShowIdle and ExpectPictures each leave at most one of the
    /// showing-paused, showing-idle and expecting-pictures flags set.
    /// </summary>
    public int IdleShown { get { lock (_gate) return _idleShown; } }

    public int PicturesExpected { get { lock (_gate) return _picturesExpected; } }

    public bool ShowingIdle { get { lock (_gate) return _showingIdle; } }

    public bool ExpectingPictures { get { lock (_gate) return _expectingPictures; } }

    /// <summary>
    /// Picture numbers come from this counter, so the first picture is numbered 1.
    /// </summary>
    public long PicturesShown => Interlocked.Read(ref _presented);

    public int PausedCards { get { lock (_gate) return _pausedCards; } }

    public bool ShowingPaused { get { lock (_gate) return _showingPaused; } }

    /// <summary>Overlapping calls on one camera. Any value above zero is a bug in
    /// the code that drives it.</summary>
    public int Overlaps => Volatile.Read(ref _overlaps);

    public IReadOnlyList<PresentedPicture> Pictures
    {
        get { lock (_gate) return [.. _pictures]; }
    }

    /// <summary>A copy of the most recent picture, or null when none has been shown. The
    /// copy belongs to the caller and stays valid after the device is disposed.</summary>
    public VideoFrame? CopyOfLastPicture()
    {
        // The copy is made under the lock, so it cannot see a kept frame being disposed by Present
        // or disposal.
        lock (_gate)
            return _frames.Count == 0 ? null : Copy(_frames[^1]);
    }

    public void Present(VideoFrame frame)
    {
        Enter();
        try
        {
            // The marker is first read from the part of the frame that fits the camera's size,
            // then from the whole frame. When neither read finds one, the picture is kept without
            // a marker.
            var marker = SyntheticFrame.TryRead(frame, Math.Min(Width, frame.Width), Math.Min(Height, frame.Height), out var info) ||
                         SyntheticFrame.TryRead(frame, out info)
                ? (SyntheticFrameInfo?)info
                : null;
            // The pixels are copied before the lock is taken, so other callers wait only for the
            // list updates.
            var kept = Copy(frame);
            lock (_gate)
            {
                _showingPaused = false;
                _showingIdle = false;
                _expectingPictures = false;
                _pictures.Add(new PresentedPicture(
                    Interlocked.Increment(ref _presented),
                    frame.Width,
                    frame.Height,
                    marker,
                    frame.CaptureTimestampMicros));
                // A long run presents thousands of pictures, so only recent ones
                // and recent markers are kept.
                if (_pictures.Count > KeptMarkers) _pictures.RemoveAt(0);
                _frames.Add(kept);
                // Kept frames own their pixels, so the oldest are disposed as they leave the list.
                while (_frames.Count > KeptPictures)
                {
                    _frames[0].Dispose();
                    _frames.RemoveAt(0);
                }
            }
        }
        finally
        {
            Leave();
        }
    }

    public void ShowPaused()
    {
        Enter();
        try
        {
            // The wait happens inside Enter, so a test holding the gate keeps the camera busy. Any
            // Present or ShowIdle arriving meanwhile counts as an overlap, and the state changes
            // only after the gate opens.
            _pausedCardGate()?.Wait();
            lock (_gate)
            {
                _showingPaused = true;
                _showingIdle = false;
                _expectingPictures = false;
                _pausedCards++;
            }
        }
        finally
        {
            Leave();
        }
    }

    public void ShowIdle()
    {
        Enter();
        try
        {
            lock (_gate)
            {
                _showingPaused = false;
                _showingIdle = true;
                _expectingPictures = false;
                _idleShown++;
            }
        }
        finally { Leave(); }
    }

    /// <summary>
    /// Not wrapped in Enter and Leave, so it never counts as an overlap.
    /// </summary>
    public void ExpectPictures()
    {
        lock (_gate)
        {
            _showingPaused = false;
            _showingIdle = false;
            _expectingPictures = true;
            _picturesExpected++;
        }
    }

    protected override void OnDisposed()
    {
        lock (_gate)
        {
            foreach (var kept in _frames) kept.Dispose();
            _frames.Clear();
        }
    }

    /// <summary>
    /// A count above one means another call was already inside, so it is recorded as an overlap.
    /// </summary>
    private void Enter()
    {
        if (Interlocked.Increment(ref _busy) > 1)
            Interlocked.Increment(ref _overlaps);
    }

    private void Leave() => Interlocked.Decrement(ref _busy);

    private static VideoFrame Copy(VideoFrame frame)
    {
        // The copy keeps the source stride, so the pixel buffers match in size.
        var copy = VideoFrame.Create(frame.Width, frame.Height, frame.Stride, frame.CaptureTimestampMicros);
        frame.Pixels.CopyTo(copy.Pixels);
        return copy;
    }
}

public sealed class SimulatedPrinterBackend : SimulatedBackend<SimulatedPrinterDevice>, IPrinterBackend
{
    /// <summary>
    /// Lazy creates one uniquely named temporary directory on first use, and every printer of this
    /// backend spools into it.
    /// </summary>
    private readonly Lazy<string> _spoolDirectory = new(() =>
    {
        var directory = Path.Combine(Path.GetTempPath(), "galnevia-simulated-spool-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    });

    public string SpoolDirectory => _spoolDirectory.Value;

    public async ValueTask<IPrinterDevice> AddPrinterAsync(PrinterRequest request, CancellationToken cancellationToken)
        => await CreateAsync(() => new SimulatedPrinterDevice(request, this), cancellationToken).ConfigureAwait(false);
}

public sealed class SimulatedSubmittedJob
{
    private int _released;

    internal SimulatedSubmittedJob(string path, long length, byte[] sha256, string title, int copies)
    {
        Path = path;
        Length = length;
        Sha256 = sha256;
        Title = title;
        Copies = copies;
    }

    public string Path { get; }

    public long Length { get; }

    public byte[] Sha256 { get; }

    public string Title { get; }

    public int Copies { get; }

    public bool Released => Volatile.Read(ref _released) != 0;

    /// <summary>
    /// Deletes the file only on the first call; later calls do nothing. An IOException from the
    /// delete is ignored, and the job still counts as released.
    /// </summary>
    internal void MarkReleased()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            try { File.Delete(Path); } catch (IOException) { }
        }
    }
}

public sealed class SimulatedPrinterDevice : SimulatedDevice, IPrinterDevice
{
    private readonly SimulatedPrinterBackend _backend;
    private readonly object _gate = new();
    private readonly List<SimulatedSubmittedJob> _jobs = new();
    private bool _accepting = true;
    private int _acceptChanges;

    internal SimulatedPrinterDevice(PrinterRequest request, SimulatedPrinterBackend backend)
        : base(request.DisplayName)
    {
        Offer = request.Offer;
        _backend = backend;
    }

    public event Action<SpooledPrintJob>? JobSpooled;

    public PrinterOfferParameters Offer { get; }

    public bool AcceptingJobs { get { lock (_gate) return _accepting; } }

    public int AcceptChanges => Volatile.Read(ref _acceptChanges);

    public IReadOnlyList<SimulatedSubmittedJob> Jobs
    {
        get { lock (_gate) return [.. _jobs]; }
    }

    public void SetAcceptingJobs(bool accepting)
    {
        lock (_gate) { _accepting = accepting; }
        Interlocked.Increment(ref _acceptChanges);
    }

    /// <summary>Writes a job to the spool directory and raises its spooled notice; returns
    /// null when jobs are refused and <paramref name="whenRefusing"/> is false.</summary>
    public SimulatedSubmittedJob? Submit(
        int length,
        string title = "document.pdf",
        int copies = 1,
        PrintJobParameters? settings = null,
        byte seed = 7,
        bool whenRefusing = false)
    {
        lock (_gate)
        {
            // The accept flag is read once under the lock. A job that passes this check is written
            // even if acceptance is turned off while it is being spooled.
            if (!_accepting && !whenRefusing) return null;
        }
        var content = Content(length, seed);
        var path = Path.Combine(_backend.SpoolDirectory, $"job-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, content);
        // The hash is taken from the bytes written, so a scenario can compare it with what the
        // host received.
        var job = new SimulatedSubmittedJob(path, length, System.Security.Cryptography.SHA256.HashData(content), title, copies);
        lock (_gate) { _jobs.Add(job); }
        // The notice is raised on the submitting thread after the job is in Jobs. The job's
        // MarkReleased travels with the notice, so whoever releases the spooled job deletes its
        // file and sets Released.
        JobSpooled?.Invoke(new SpooledPrintJob(path, title, copies, settings ?? default, job.MarkReleased));
        return job;
    }

    /// <summary>Raises the spooled notice for a file that is not there.</summary>
    public SimulatedSubmittedJob SubmitMissingFile(string title = "missing.pdf")
    {
        var path = Path.Combine(_backend.SpoolDirectory, $"missing-{Guid.NewGuid():N}.pdf");
        // Nothing is written, so the job records length zero and an empty hash. Releasing it later
        // deletes nothing.
        var job = new SimulatedSubmittedJob(path, 0, [], title, 1);
        lock (_gate) { _jobs.Add(job); }
        JobSpooled?.Invoke(new SpooledPrintJob(path, title, 1, default, job.MarkReleased));
        return job;
    }

    /// <summary>Deterministic content a scenario can wait to see arrive.</summary>
    public static byte[] Content(int length, byte seed = 7)
    {
        var bytes = new byte[length];
        // The first nine bytes are this header, and a length under nine keeps only part of it.
        ReadOnlySpan<byte> pdf = "%PDF-1.7\n"u8;
        for (var index = 0; index < length; index++)
            bytes[index] = index < pdf.Length ? pdf[index] : (byte)(seed + index * 31 + (index >> 8));
        return bytes;
    }
}

/// <summary>A program as the simulation sees it.</summary>
public sealed class SimulatedProgram
{
    /// <summary>
    /// Whether the program is running and how many close or end requests it has had are asked of
    /// this owner, and Exit is handed to it.
    /// </summary>
    private readonly SimulatedOccupants _owner;

    internal SimulatedProgram(SimulatedOccupants owner, OccupantId id, string image, string name)
    {
        _owner = owner;
        Id = id;
        Image = image;
        Name = name;
    }

    public OccupantId Id { get; }

    public string Image { get; }

    public string Name { get; }

    /// <summary>
    /// These flags are plain settable properties that the owner can read to decide how the program
    /// responds to requests.
    /// </summary>
    public bool Playing { get; set; } = true;

    public bool Protected { get; set; }

    public bool NoWindow { get; set; }

    public bool IgnoresClose { get; set; }

    public bool DeniesEnding { get; set; }

    public bool Running => _owner.IsRunning(this);

    public int CloseRequests => _owner.CountOf(this, ending: false);

    public int EndRequests => _owner.CountOf(this, ending: true);

    public void Exit() => _owner.Exit(this);
}
