/*
 * Renders numbered test frames for one monitor into pooled frames and copies every drawn frame
 * into a private still buffer. WaitForFrame draws a fresh frame unless the source is static and
 * has a still. In that case it sleeps up to one refresh interval and then returns null for short
 * timeouts, or a pooled copy of the still marked unchanged. Resize, Fail, the IsStatic setter and
 * Dispose run on other threads: they set volatile fields and signal one wake event, and the
 * waiting thread rechecks them through ThrowIfBroken and FollowAsked after every wake.
 */
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Frames;

/// <summary>
/// The last resort of capture: renders the numbered diagnostic frame in
/// software when the real capture cannot — the fake codec pipe's default
/// and the hardware daemon's shared-memory stream's fallback until it is
/// built (src/db/13, src/db/architecture.md →) Daemon protocol). Frames count up so a test can
/// prove every monitor streams, and so the daemon's copy can be told from
/// ours, but carry no information about the host screen: the daemon path
/// generates the same pattern deterministically on both sides instead of
/// moving it through shared memory (src/db/architecture.md →) Daemon
/// protocol). Never wired into <see cref="CaptureRegistry"/>:
/// its success and its failure must both stay invisible behind the real
/// capture, hence the stubbed/real switch.
/// </summary>
public sealed class SyntheticFrameSource : IFrameSource, IDiagnosticFrameSource
{
    /// <summary>
    /// Starts unsignalled; the IsStatic setter, Fail, Resize and Dispose set it so that a static
    /// wait ends before its interval runs out.
    /// </summary>
    private readonly System.Threading.ManualResetEventSlim _wake = new(initialState: false);
    /// <summary>
    /// Supplies the leases for both freshly drawn frames and repeated stills; Dispose clears it.
    /// </summary>
    private readonly VideoFramePool _pool = new(maxRetained: 4);
    /// <summary>
    /// One frame period from refreshHz, e.g. 60 Hz gives about 16.67 ms; it caps how long a static
    /// wait sleeps.
    /// </summary>
    private readonly TimeSpan _refreshInterval;

    // The last frame drawn, by timestamp. Cached outside the pool so it
    // stays readable across the pool's recycling.
    private byte[]? _still;
    /// <summary>
    /// Capture time of the cached still, stamped on every repeat instead of the time it is served.
    /// </summary>
    private long _stillTimestamp;
    /// <summary>
    /// Ordinal passed to the renderer and bumped after each draw; as a uint it wraps after 2^32
    /// frames.
    /// </summary>
    private uint _counter;
    private volatile bool _static;
    /// <summary>
    /// Once set to a message, every later wait throws FrameSourceException carrying it.
    /// </summary>
    private volatile string? _failure;
    private volatile bool _disposed;

    // Resize request from the display layer (src/db/10) — through an atomic
    // swap, like the daemon source's shm region, not a shared lock: the
    // display lock is never held across a frame wait or a WaitForFrame
    // (src/db/13). Capture-side work notices on its next wake and re-renders
    // after a timeout (design.md → Video delivery AR Data flow, Output AR Virtual display); delivery realigns its
    // trace geometry on the first COPYING lease of the new shape, which also
    // flushed the decoder as src/db/10 requires.
    private volatile int _width;
    private volatile int _height;
    /// <summary>
    /// The requested shape, packed by Pack. Resize writes it from any thread and FollowAsked copies
    /// it into _width and _height on the capture side.
    /// </summary>
    private long _asked;

    public SyntheticFrameSource(byte monitorId, int width, int height, int refreshHz = 60, bool isStatic = false)
    {
        // Both the constructor and Resize reject shapes below 16 by 12 and refresh rates below 1
        // Hz.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 16, nameof(width));
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 12, nameof(height));
        ArgumentOutOfRangeException.ThrowIfLessThan(refreshHz, 1, nameof(refreshHz));

        MonitorId = monitorId;
        _width = width;
        _height = height;
        // Seeded with the same packing as the current shape, so the first FollowAsked sees no
        // change and keeps the shape.
        _asked = Pack(width, height);
        _refreshInterval = TimeSpan.FromSeconds(1.0 / refreshHz);
        _static = isStatic;
    }

    public byte MonitorId { get; }

    public int Width => _width;

    public int Height => _height;

    /// <summary>
    /// True once this capture has been torn down by <see cref="Dispose"/> (e.g. when its session
    /// leaves and set default geometry for a following session, src/db/12). Its captured frame, if
    /// any, may still be served but its geometry is no longer maintained — redefinition treats it
    /// as vacant so a new client can resume on it (src/db/14, design.md →) Intervention load AS Last
    /// client, first come first served).
    /// </summary>
    public bool IsDisposed => _disposed;

    /// <summary>
    /// Answers null once disposed, which is how the diagnostics side treats a finished source as
    /// gone.
    /// </summary>
    public DiagnosticSourceIdentity? DiagnosticSource =>
        _disposed ? null : new DiagnosticSourceIdentity(this, 0, 0);

    /// <summary>
    /// Frames drawn so far — the tests' proof that a monitor is streaming at its own pace (src/db/15).
    /// </summary>
    public uint FramesDrawn => System.Threading.Volatile.Read(in _counter);

    /// <summary>
    /// A still client's overlay reads one frame repeatedly (src/db/15). A static source serves its
    /// last frame until the flag clears; dynamic sources ignore it.
    /// </summary>
    public bool IsStatic
    {
        get => _static;
        set
        {
            _static = value;
            // Wakes a wait in progress so that switching to motion takes effect at once instead of
            // after the refresh interval.
            _wake.Set();
        }
    }

    /// <summary>
    /// Failure injection for tests: the next wait throws, like the daemon's
    /// source after revocation.
    /// </summary>
    public void Fail(string message)
    {
        // A null or empty message is replaced, so _failure always becomes non-null and the failure
        // always fires.
        _failure = string.IsNullOrEmpty(message) ? "simulated failure" : message;
        _wake.Set();
    }

    /// <summary>
    /// Asks for a new logical shape, effective on the next frame (src/db/10): the pattern switches
    /// at the next loop iteration and the first frame of the new shape carries the next ordinal,
    /// which is how the engine test sees exactly where old shapes end. Thread-safe against capture.
    /// </summary>
    public void Resize(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 16, nameof(width));
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 12, nameof(height));

        // Width and height travel in one 64-bit volatile write, so the capture side never pairs
        // the width of one request with the height of another.
        System.Threading.Volatile.Write(ref _asked, Pack(width, height));
        _wake.Set();
    }

    public CapturedFrame? WaitForFrame(TimeSpan timeout)
    {
        // The failure is checked before disposal, so a source that has both failed and been
        // disposed throws FrameSourceException.
        ThrowIfBroken();
        FollowAsked();

        // A moving frame is never cached (design.md → Video delivery → Frame rhythm): it is
        // drawn as the wait happens, and the pool recycles it once the caller
        // stops holding it — the synthetic counterpart of a DXGI lease.
        if (!_static || _still is null)
        {
            // A dynamic source, or a static one that has not drawn yet, always draws. Draw also
            // refreshes the still that later repeats copy.
            return new CapturedFrame(Draw(), Changed: true);
        }

        // A repeat frame must return EMPTY within the timeout rather than drawing a fresh copy:
        // monitors ticking on the same short cadence handed each other last generation's bytes,
        // indistinguishable while the generation space was 8-bit, and the clients kept two
        // shuffled sub-rates (src/db/15). Sleep toward one refresh interval, woken early by the
        // controls — a when-due guest arms its overlay only after the supply has gone still
        // (src/db/15), and awaiting a wake up to a whole delivery period late landed it mid-motion.
        var wait = timeout < _refreshInterval ? timeout : _refreshInterval;
        if (wait > TimeSpan.Zero)
        {
            // Resetting before the flags are rechecked means a signal that arrives after the reset
            // still ends the wait. The recheck catches flag changes that arrived before the reset.
            _wake.Reset();
            if (_static && _failure is null && !_disposed)
            {
                _wake.Wait(wait);
            }
        }

        // The source may have failed, been disposed, resized or gone dynamic during the sleep, so
        // every check runs again.
        ThrowIfBroken();
        FollowAsked();
        if (!_static || _still is null)
        {
            // A controls wake (overlay still arrived, design.md → Overlay), resize or failure
            // mid-wait changed what is owed. Nothing is lost by drawing fresh: the guest severs its
            // old stream on the same cue, and a dynamic host never holds still.
            return new CapturedFrame(Draw(), Changed: true);
        }

        // Only a positive timeout shorter than one interval gets null. For example, 10 ms at 60 Hz
        // returns null, while a zero timeout or one of at least the interval falls through to the
        // still.
        if (timeout < _refreshInterval && timeout > TimeSpan.Zero)
        {
            // A caller with a repeat still pending (src/db/23): it must learn how long it has
            // been asked to wait — returning empty at its full 1/fps timeout — not receive a
            // stretched copy of the old frame whose timestamp is the cue to freeze against. A
            // zero-timeout drain is answered from the still below, like the guest's overlay.
            return null;
        }

        // The still is moved through the pool like a real lease: the delivery
        // copies it and drops the pixels, a second caller would find it recycling
        // (src/db/registry.md). Its timestamp is when it was captured, not when served.
        var repeat = _pool.Rent(Width, Height, _stillTimestamp);
        _still.AsSpan().CopyTo(repeat.Pixels);
        return new CapturedFrame(repeat, Changed: false);
    }

    public void Dispose()
    {
        // The flag is set before the wake, so a waiting static call wakes, rechecks and throws
        // ObjectDisposedException.
        _disposed = true;
        _wake.Set();
        // Dormant captures recycle their pool on every wait (src/db/14). The registry clears the
        // pool instead of disposing the frames: a session can still hold one it was served.
        _pool.Clear();
    }

    private VideoFrame Draw()
    {
        // The timestamp is in microseconds; the renderer receives it in milliseconds.
        var timestamp = HostClock.NowMicros;
        var frame = _pool.Rent(Width, Height, timestamp);
        SyntheticFrame.Render(frame, new SyntheticFrameInfo(MonitorId, _counter, timestamp / 1000));
        // The volatile write publishes the new count to FramesDrawn readers on other threads.
        System.Threading.Volatile.Write(ref _counter, _counter + 1);
        // Cache the still before this lease can be recycled: the pool clears
        // reused frames, and under sustained load it may hand this one straight
        // back while the test is still reading it.
        var pixels = frame.Pixels;
        // The buffer is reallocated only when the byte length changes, as after a resize;
        // otherwise it is overwritten in place.
        if (_still is null || _still.Length != pixels.Length)
        {
            _still = new byte[pixels.Length];
        }

        pixels.CopyTo(_still);
        _stillTimestamp = timestamp;
        return frame;
    }

    /// <summary>
    /// Width goes in the high 32 bits and height in the low 32 bits. Casting height to uint stops
    /// its sign from spilling into the width half. For example, 1920 by 1080 packs to (1920
    /// &lt;&lt; 32) | 1080.
    /// </summary>
    private static long Pack(int width, int height) => ((long)width << 32) | (uint)height;

    private void FollowAsked()
    {
        var asked = System.Threading.Volatile.Read(in _asked);
        if (asked == Pack(_width, _height))
        {
            return;
        }

        // Unpacks the inverse of Pack: shift for width, low-word mask for height.
        _width = (int)(asked >> 32);
        _height = (int)(asked & uint.MaxValue);
        // The cached still has the old shape; the next lease re-renders.
        _still = null;
    }

    private void ThrowIfBroken()
    {
        // Reads the volatile field once, so the null check and the thrown message see the same
        // value.
        var failure = _failure;
        if (failure is not null)
        {
            throw new FrameSourceException(failure);
        }

        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
