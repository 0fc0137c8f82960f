/*
 * Simulated microphone that writes a generated tone into the sink given to Start. Frames come from
 * Pump, which is either called directly or, in real-time mode, run by a PacedThread created on
 * Start. Stop and Dispose clear the sink and dispose that thread. The start and stop counts and
 * the generator position can be read to check what happened.
 */
using Galnevia.Audio;
using Galnevia.Audio.Testing;

namespace Galnevia.Client.Core.Devices.Simulation;

public sealed class ToneMicrophone : IMicrophoneDevice
{
    private static readonly PcmFormat DeviceFormat = AudioStreamProfile.Voice.Format;

    private readonly object _gate = new();
    private readonly ToneGenerator _generator;
    private readonly bool _realTime;
    private IPcmSink? _sink;
    private PacedThread? _thread;
    private int _startCount;
    private int _stopCount;
    private bool _disposed;

    public ToneMicrophone(
        string displayName = "Tone microphone",
        double frequencyHz = 440,
        double levelDbfs = -10.0,
        bool realTime = false)
    {
        DisplayName = displayName;
        _realTime = realTime;
        _generator = new ToneGenerator(DeviceFormat, frequencyHz, levelDbfs);
    }

    public string DisplayName { get; }
    public PcmFormat Format => DeviceFormat;
    public event Action<string>? Failed;

    public double FrequencyHz
    {
        get { lock (_gate) return _generator.FrequencyHz; }
        set { lock (_gate) _generator.FrequencyHz = value; }
    }

    public bool IsCapturing { get { lock (_gate) return _sink is not null; } }
    public int StartCount => Volatile.Read(ref _startCount);
    public int StopCount => Volatile.Read(ref _stopCount);
    public bool IsDisposed { get { lock (_gate) return _disposed; } }
    public long SamplesPushed { get { lock (_gate) return _generator.Position; } }

    public void Start(IPcmSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _sink = sink;
            _startCount++;
            // Only one pump thread is created; a repeated Start just swaps the sink.
            if (_realTime && _thread is null)
                _thread = new PacedThread("Tone microphone", TimeSpan.FromMilliseconds(20), () => Pump(1));
        }
    }

    public void Stop() => StopCapture(countAsStop: true);

    /// <summary>
    /// Writes up to frames frames of FrameSamples samples each. Returns false as soon as no sink is
    /// set, including when Stop runs partway through the loop.
    /// </summary>
    public bool Pump(int frames = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(frames, 1);
        var scratch = new short[AudioStreamProfile.Voice.FrameSamples];
        for (int i = 0; i < frames; i++)
        {
            IPcmSink? sink;
            lock (_gate)
            {
                sink = _sink;
                if (sink is null) return false;
                // The shared scratch array is filled under the lock so the generator never runs
                // alongside a frequency change, but Write is called outside the lock.
                _generator.Fill(scratch);
            }
            sink.Write(scratch);
        }
        return true;
    }

    public void Fail(string text) => Failed?.Invoke(text);
    /// <summary>
    /// Stops capture without counting it in StopCount.
    /// </summary>
    public void Dispose() { StopCapture(false); lock (_gate) _disposed = true; }

    private void StopCapture(bool countAsStop)
    {
        PacedThread? thread;
        lock (_gate)
        {
            _sink = null;
            if (countAsStop) _stopCount++;
            thread = _thread;
            _thread = null;
        }
        // Disposed after leaving _gate, because the thread's Pump callback takes _gate too.
        thread?.Dispose();
    }
}
