/*
 * Simulates a camera that produces synthetic frames stamped with a marker id, a running counter
 * and the wall-clock time in milliseconds. Start checks that the mode is one the camera offers and
 * stores the handler; frames then come from Pump on the caller's thread or, in real time, from a
 * PacedThread ticking at the mode's frame rate. A frame is rented and rendered under the lock, but
 * the handler is called outside it, so the handler may call Stop. PacedThread paces ticks against
 * a monotonic clock and makes up a bounded number of missed ticks.
 */
using System.Diagnostics;
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices.Simulation;

/// <summary>
/// A fake camera for tests and the VM simulation, with its modes chosen by the caller, each frame carrying a
/// marker so a receiving test can match capture time to arrival, and a testing lever for the size-mismatch path.
///
/// Two modes. With <c>realTime</c> clear, nothing runs until <see cref="Pump"/> is called, so a test that
/// drives it is deterministic. Set, delivery begins with <see cref="Start"/> and runs off the clock.
/// </summary>
public sealed class MarkerCamera : ICameraDevice, IDisposable
{
    readonly CameraMode[] _modes;
    readonly bool _realTime;
    readonly byte _markerId;
    readonly object _gate = new();
    Action<VideoFrame>? _onFrame;
    CameraMode _mode;
    PacedThread? _thread;
    uint _counter;
    int _startCount, _stopCount;
    bool _disposed;

    /// <summary>The default modes: 320×240 at 15 frames a second and 640×480 at 30.</summary>
    public static IReadOnlyList<CameraMode> DefaultModes { get; } =
    [
        new CameraMode(320, 240, 15),
        new CameraMode(640, 480, 30)
    ];

    public MarkerCamera(string displayName = "Marker camera",
        IReadOnlyList<CameraMode>? modes = null, bool realTime = false, byte markerId = 193)
    {
        DisplayName = displayName;
        // Copied, so later changes to the caller's list do not alter the offered modes.
        _modes = (modes ?? DefaultModes).ToArray();
        _realTime = realTime;
        _markerId = markerId;
    }

    public string DisplayName { get; }
    public IReadOnlyList<CameraMode> Modes => _modes;

    /// <summary>The started mode, or null while stopped.</summary>
    public CameraMode? StartedMode { get { lock (_gate) return _onFrame != null ? _mode : null; } }

    public int StartCount => Volatile.Read(ref _startCount);
    public int StopCount => Volatile.Read(ref _stopCount);
    public bool IsDisposed { get { lock (_gate) return _disposed; } }
    public uint FramesProduced { get { lock (_gate) return _counter; } }

    public event Action<string>? Failed;

    public void Start(CameraMode mode, Action<VideoFrame> onFrame)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A mode is accepted only if it equals one of the offered modes.
            if (Array.IndexOf(_modes, mode) < 0)
                throw new ArgumentException("The camera does not offer this mode.", nameof(mode));
            _mode = mode;
            _onFrame = onFrame;
            _startCount++;
            // The thread is created once; a second Start without Stop changes the mode and handler
            // but keeps the old period, e.g. a restart from 15 to 30 fps still ticks about every
            // 66.7 ms.
            if (_realTime && _thread == null)
                _thread = new PacedThread("Marker camera",
                    TimeSpan.FromSeconds(1.0 / mode.Fps), () => Pump());
        }
    }

    public void Stop() => StopCapture(countAsStop: true);

    /// <summary>Produces <paramref name="frames"/> frames in exactly the started size on the calling thread.</summary>
    public bool Pump(int frames = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(frames, 1);
        for (var i = 0; i < frames; i++)
            if (!Deliver(null)) return false;
        return true;
    }

    /// <summary>Produces one frame at a size the started mode does not name, for testing the mismatch path.</summary>
    public bool PumpWrongSize(int width, int height) => Deliver((width, height));

    public void Fail(string text) => Failed?.Invoke(text);

    bool Deliver((int Width, int Height)? sizeOverride)
    {
        Action<VideoFrame>? onFrame;
        VideoFrame frame;
        int width, height;
        lock (_gate)
        {
            onFrame = _onFrame;
            // With no handler nothing is rendered and the counter does not advance.
            if (onFrame == null) return false;
            (width, height) = sizeOverride ?? (_mode.Width, _mode.Height);
            frame = VideoFramePool.Shared.Rent(width, height);
            SyntheticFrame.Render(frame,
                new SyntheticFrameInfo(_markerId, _counter++, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }
        // Called outside the lock so the handler can call Stop or Pump without deadlocking.
        onFrame(frame);
        return true;
    }

    /// <summary>Forgets the frame handler and silences delivery. Safe from inside a delivery callback: it
    /// never joins the thread running that callback, and a pump already inside the callback finishes a frame
    /// that may still reach it.</summary>
    void StopCapture(bool countAsStop)
    {
        PacedThread? thread;
        lock (_gate)
        {
            _onFrame = null;
            if (countAsStop) _stopCount++;
            thread = _thread;
            _thread = null;
        }
        // Disposed outside the lock: joining a tick that is waiting on _gate while holding it
        // would deadlock.
        thread?.Dispose();
    }

    public void Dispose()
    {
        StopCapture(countAsStop: false);
        // Dispose stops delivery without counting a stop.
        lock (_gate) _disposed = true;
    }
}

/// <summary>
/// A thread that calls <c>tick</c> at a fixed real-time period until disposed, by comparing the period
/// number the monotonic clock has reached against the number of ticks produced and repeating the tick while
/// behind (at most <see cref="MaxCatchUp"/> at once). A tick longer than a period therefore does not stretch
/// the period: the missed ticks are made up, up to that limit.
/// Dispose stops after the current tick; it does not cancel one already in flight.
/// </summary>
sealed class PacedThread : IDisposable
{
    const int MaxCatchUp = 5;

    readonly Thread _thread;
    volatile bool _stop;

    public PacedThread(string name, TimeSpan period, Action tick)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(period, TimeSpan.Zero);
        _thread = new Thread(() => Run(period, tick)) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public void Dispose()
    {
        _stop = true;
        // A thread stopping its own pacing must not wait for itself.
        if (Thread.CurrentThread != _thread) _thread.Join();
    }

    void Run(TimeSpan period, Action tick)
    {
        var origin = Stopwatch.GetTimestamp();
        long produced = 0;
        while (!_stop)
        {
            // The number of whole periods elapsed since the loop began; with a 33.3 ms period and
            // 100 ms elapsed, due is 3.
            var due = Stopwatch.GetElapsedTime(origin).Ticks / period.Ticks;
            // If more than five ticks behind, the extra ones are skipped: due 20 with produced 2
            // sets produced to 15, so five ticks run.
            if (due - produced > MaxCatchUp) produced = due - MaxCatchUp;
            if (produced < due)
            {
                produced++;
                try { tick(); } catch { }   // a failing device must not kill the pacing
            }
            else
            {
                // Polls at about 1 ms, so tick times have that much jitter.
                Thread.Sleep(1);
            }
        }
    }
}
