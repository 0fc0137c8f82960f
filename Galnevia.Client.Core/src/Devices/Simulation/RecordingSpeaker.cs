/*
 * Stands in for a speaker by pulling PCM from the source it is started with and writing it into a
 * NullSpeaker that records each 100 ms window, gaps and tone. Start builds a new NullSpeaker and a
 * pull buffer only when the format changes, so recordings carry across a stop and restart in the
 * same format. Each pull reads one buffer from the source and writes it on, all under the lock. In
 * real time a PacedThread pulls every 20 ms. Stop forgets the source but keeps what was recorded.
 */
using Galnevia.Audio;
using Galnevia.Audio.Testing;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices.Simulation;

/// <summary>
/// A speaker for tests: nothing is played, but what the device core hands it is recorded per 100 ms window.
/// Pulling is done on demand through <see cref="Pump"/>, or off the clock in real time when the VM simulation
/// calls for it.
/// </summary>
public sealed class RecordingSpeaker : ISpeakerDevice, IDisposable
{
    const int WindowMilliseconds = 100;

    readonly bool _realTime;
    readonly object _gate = new();
    short[] _buffer = [];
    IPcmSource? _source;
    NullSpeaker? _speaker;
    PcmFormat _format;
    PacedThread? _thread;
    int _startCount, _stopCount;
    long _framesPulled;
    bool _disposed;

    public RecordingSpeaker(string displayName = "Recording speaker", bool realTime = false)
    {
        DisplayName = displayName;
        _realTime = realTime;
    }

    public string DisplayName { get; }
    public event Action<string>? Failed;

    public bool IsPlaying { get { lock (_gate) return _source != null; } }
    public PcmFormat? Format { get { lock (_gate) return _speaker != null ? _format : null; } }
    public int StartCount => Volatile.Read(ref _startCount);
    public int StopCount => Volatile.Read(ref _stopCount);
    public bool IsDisposed { get { lock (_gate) return _disposed; } }

    /// <summary>How many pulls the sink has served, whether or not the source had real audio to give.</summary>
    public long FramesPulled { get { lock (_gate) return _framesPulled; } }
    public bool HasHeardSound { get { lock (_gate) return _speaker?.HasHeardSound ?? false; } }
    public IReadOnlyList<SpeakerWindow> Windows
    {
        // Returns a copy, so the caller can enumerate it while pulls continue.
        get { lock (_gate) return _speaker != null ? [.. _speaker.Windows] : []; }
    }
    public IReadOnlyList<SpeakerGap> Gaps
    {
        get { lock (_gate) return _speaker != null ? [.. _speaker.Gaps] : []; }
    }

    /// <summary>The frequency of the most recent window with measurable tone content, or null.</summary>
    public double? LastToneHz
    {
        get
        {
            lock (_gate)
            {
                if (_speaker == null) return null;
                var windows = _speaker.Windows;
                for (var i = windows.Count - 1; i >= 0; i--)
                    if (windows[i].ToneFraction > 0.5) return windows[i].FrequencyHz;
                return null;
            }
        }
    }

    public void Start(PcmFormat format, IPcmSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        format.Validate();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_speaker == null || _format != format)
            {
                _speaker = new NullSpeaker(format, windowMilliseconds: WindowMilliseconds,
                    minGapMilliseconds: 2, silenceThreshold: 2,
                    maxRecords: 100000, analyseEvery: 1);
                _format = format;
                // The buffer is sized for 20 ms, matching the real-time pull period.
                _buffer = new short[format.Samples(20)];
            }
            _source = source;
            _startCount++;
            // The thread is created once; a later Start reuses it with the new source.
            if (_realTime && _thread == null)
                _thread = new PacedThread("Recording speaker",
                    TimeSpan.FromMilliseconds(20), () => Pump());
        }
    }

    public void Stop() => StopPlaying(countAsStop: true);

    public bool Pump(int frames = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(frames, 1);
        lock (_gate)
        {
            // Returns false before any start or after Stop.
            if (_source == null || _speaker == null) return false;
            for (var i = 0; i < frames; i++)
            {
                _source.Read(_buffer);
                _speaker.Write(_buffer);
                // Counted per pull even when the source had only silence to give.
                _framesPulled++;
            }
        }
        return true;
    }

    public void Fail(string text) => Failed?.Invoke(text);

    void StopPlaying(bool countAsStop)
    {
        PacedThread? thread;
        lock (_gate)
        {
            _source = null;
            if (countAsStop) _stopCount++;
            thread = _thread;
            _thread = null;
        }
        // Disposed outside the lock, because a tick in progress needs the lock to finish and Join
        // waits for it.
        thread?.Dispose();
    }

    public void Dispose()
    {
        StopPlaying(countAsStop: false);
        // Dispose ends playback without counting a stop.
        lock (_gate) _disposed = true;
    }
}
