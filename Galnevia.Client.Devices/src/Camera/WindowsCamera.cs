/*
 * A camera of this PC lent to a session. Start opens the camera on a thread of its own, in a
 * multithreaded apartment, choosing the native mode nearest the mode asked for once the camera
 * has said what it offers (which ModesRead passes on, to be remembered for the next session).
 * Each picture is stamped by PictureClock, thinned by FrameRateLimiter when the camera runs faster
 * than the mode, converted to BGRA by PixelConversion and, when the camera's size is not the
 * mode's, scaled to it. Stop aborts the read and waits for the thread; a failure of the camera
 * while it is wanted is raised once through Failed, in CameraFailureText's words.
 */
using System.Diagnostics;
using Galnevia.Client.Core.Devices;
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Camera;

/// <summary>A Windows camera, delivering frames in the mode a session asked for.</summary>
public sealed class WindowsCamera : ICameraDevice
{
    /// <summary>How long Stop waits for the reading thread between two aborts.</summary>
    private static readonly TimeSpan AbortWait = TimeSpan.FromMilliseconds(500);

    /// <summary>How many aborts Stop tries before leaving the thread to end by itself.</summary>
    private const int MaxAborts = 6;

    private readonly ICameraBackend _backend;
    private readonly string _id;
    private readonly object _gate = new();

    private Thread? _thread;
    private ICameraSource? _source;
    /// <summary>Raised for the run that is being stopped, so its end is not taken for a failure.</summary>
    private volatile bool _stopping;
    private int _failed;
    private bool _disposed;

    internal WindowsCamera(ICameraBackend backend, string id, string name, IReadOnlyList<NativeCameraMode>? knownModes)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentException.ThrowIfNullOrEmpty(id);

        _backend = backend;
        _id = id;
        DisplayName = string.IsNullOrWhiteSpace(name) ? "Camera" : name;
        // Modes learned in an earlier session are offered as they are; a camera never read yet
        // offers the common sizes, and the nearest native mode is opened for them.
        Modes = knownModes is { Count: > 0 } ? CameraModeSelector.Choose(knownModes) : CameraModeSelector.StandInModes;
    }

    /// <summary>The camera <paramref name="id"/>, offering the modes learned before, if any.</summary>
    public static WindowsCamera ForCamera(string id, string name, IReadOnlyList<NativeCameraMode>? knownModes) =>
        new(MediaFoundationCameraBackend.Instance, id, name, knownModes);

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public IReadOnlyList<CameraMode> Modes { get; }

    /// <inheritdoc />
    public event Action<string>? Failed;

    /// <summary>What the camera said it produces, each time it is opened; raised on the reading thread.</summary>
    public event Action<IReadOnlyList<NativeCameraMode>>? ModesRead;

    /// <inheritdoc />
    public void Start(CameraMode mode, Action<VideoFrame> onFrame)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        Stop();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _stopping = false;
            _thread = new Thread(() => Capture(mode, onFrame)) { IsBackground = true, Name = "Galnevia camera" };
            _thread.Start();
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            thread = _thread;
            _thread = null;
            _stopping = true;
        }

        // A frame handler that stops the camera runs on the reading thread, which cannot wait for itself.
        if (thread is null || thread == Thread.CurrentThread)
        {
            return;
        }

        // Each abort takes the other of the source's two ways of failing the read.
        for (var abort = 0; abort < MaxAborts; abort++)
        {
            lock (_gate)
            {
                _source?.Abort();
            }

            if (thread.Join(AbortWait))
            {
                return;
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        Stop();
    }

    /// <summary>The reading thread: opens the camera, then converts and hands on pictures until stopped.</summary>
    private void Capture(CameraMode mode, Action<VideoFrame> onFrame)
    {
        ICameraSource? source = null;
        try
        {
            using var apartment = CameraInterop.EnterMultithreadedApartment();
            NativeCameraMode native = default;
            source = _backend.Open(_id, modes =>
            {
                ModesRead?.Invoke(modes);
                native = CameraModeSelector.PickForOpen(modes, mode)
                    ?? throw new CameraHasNoModeException($"the camera offers nothing near {mode.Width}x{mode.Height}");
                return native;
            });

            lock (_gate)
            {
                if (_stopping)
                {
                    return;
                }

                _source = source;
            }

            var clock = new PictureClock();
            var limiter = CameraModeSelector.NeedsThinning(native.FramesPerSecond, mode.Fps)
                ? new FrameRateLimiter(mode.Fps, native.FramesPerSecond)
                : null;
            byte[]? scratch = null;
            while (!_stopping)
            {
                using var picture = source.ReadPicture();
                // A stream event, or a picture whose buffer could not be read, has nothing to show.
                if (picture is null || !CameraPixelFormats.IsConverted(picture.Layout.Format))
                {
                    continue;
                }

                var arrival = Stopwatch.GetTimestamp() * FrameRateLimiter.TicksPerSecond / Stopwatch.Frequency;
                var stamp = clock.Time(picture.TimestampTicks, arrival);
                if (limiter is not null && !limiter.Accept(stamp))
                {
                    continue;
                }

                var frame = VideoFramePool.Shared.Rent(mode.Width, mode.Height, stamp / 10);
                try
                {
                    Convert(picture, frame, ref scratch);
                }
                catch
                {
                    frame.Dispose();
                    throw;
                }

                onFrame(frame);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The read that Stop aborted ends in an exception of its own, which is no failure.
            if (!_stopping && Interlocked.Exchange(ref _failed, 1) == 0)
            {
                Failed?.Invoke(CameraFailureText.Describe(exception));
            }
        }
        finally
        {
            lock (_gate)
            {
                _source = null;
            }

            source?.Dispose();
        }
    }

    /// <summary>Writes a picture into a frame, scaled by nearest neighbour when their sizes differ.</summary>
    internal static void Convert(ICameraPicture picture, VideoFrame frame, ref byte[]? scratch)
    {
        var layout = picture.Layout;
        if (layout.Width == frame.Width && layout.Height == frame.Height)
        {
            PixelConversion.ToBgra(in layout, picture.Data, frame);
            return;
        }

        var stride = layout.Width * 4;
        var length = stride * layout.Height;
        if (scratch is null || scratch.Length != length)
        {
            scratch = new byte[length];
        }

        PixelConversion.ToBgra(in layout, picture.Data, scratch, stride);
        var pixels = frame.Pixels;
        for (var y = 0; y < frame.Height; y++)
        {
            var from = scratch.AsSpan((int)((2L * y + 1) * layout.Height / (2L * frame.Height)) * stride, stride);
            var to = pixels.Slice(y * frame.Stride, frame.Width * 4);
            for (var x = 0; x < frame.Width; x++)
            {
                var column = (int)((2L * x + 1) * layout.Width / (2L * frame.Width));
                from.Slice(column * 4, 4).CopyTo(to.Slice(x * 4, 4));
            }
        }
    }
}
