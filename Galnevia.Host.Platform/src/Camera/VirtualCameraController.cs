/*
 * Holds the controller's settings, its device factory and the state shared by the start,
 * presentation, reader and stop paths. The public constructor picks a DirectShow device when the
 * options ask for it and a Media Foundation device otherwise. The internal constructor accepts any
 * factory. Separate lock objects guard the lifecycle, the running state, the reader timer and
 * frame presentation. The frame counters are changed only through Interlocked, so any thread may
 * present.
 */
using Galnevia.Media;
using Galnevia.Media.Camera;

namespace Galnevia.Host.Platform.Camera;

/// <summary>
/// A snapshot built by Statistics: the frame counts come from Present, and the heartbeat values
/// come from the current section.
/// </summary>
public sealed record VirtualCameraStatistics(
    long FramesOffered, long FramesPublished, long FramesDropped, long FramesFailed,
    double AveragePresentMilliseconds, double LongestPresentMilliseconds,
    long HeartbeatTicks, double LongestHeartbeatGapMilliseconds, string? LastError);

/// <summary>
/// The device lifetime of the camera: the MTA thread that creates it, keeps it alive and removes it.
/// </summary>
public sealed partial class VirtualCameraController : IDisposable
{
    public const string FriendlyName = "Galnevia Camera";

    private const int HResultFail = unchecked((int)0x80004005);
    private const int HResultAccessDenied = unchecked((int)0x80070005);
    private const int ErrorTimeout = 1460;

    /// <summary>
    /// Never null; a missing options object becomes a default one in the constructor.
    /// </summary>
    private readonly VirtualCameraOptions _options;
    private readonly Func<IVirtualCameraDevice> _deviceFactory;

    // The device thread does the Media Foundation calls only, and only on this thread, in this order:
    // startup, creation, start, removal, shutdown, release.
    private readonly object _lifecycle = new();
    /// <summary>
    /// Guards _state, _paused and the _section reference, so Present, Pause, Standby and Stop see
    /// one consistent picture.
    /// </summary>
    private readonly object _gate = new();
    // The last registered reader, rechecked every few seconds.
    private readonly object _readerGate = new();
    /// <summary>
    /// Serialises Present and guards _converters and _canvases; whenever both are needed it is
    /// taken before _gate.
    /// </summary>
    private readonly object _presentGate = new();
    /// <summary>
    /// Set by Stop, by Release or by a start timeout; the device thread waits on it before removing
    /// the camera.
    /// </summary>
    private readonly ManualResetEventSlim _stopRequested = new(false);
    /// <summary>
    /// Set only at the very end of the device thread, after the device has been released.
    /// </summary>
    private readonly ManualResetEventSlim _threadFinished = new(false);

    private State _state = State.Created;
    private VirtualCameraStartResult _startResult;
    private bool _paused;
    private bool _removed;
    private Thread? _thread;
    // The take-over section stays created while the camera is running.
    private VirtualCameraSection? _section;
    private CameraFrameConverter[]? _converters;
    private byte[][]? _canvases;
    // The last signed-in account that was written to the section's access list.
    private string? _reader;
    private ITimer? _readerTimer;

    /// <summary>
    /// Each frame offered ends as published, dropped or failed unless Present throws from a
    /// publication call.
    /// </summary>
    private long _offered, _published, _dropped, _failed;

    private long _presentTicks, _longestPresentTicks;
    private volatile string? _lastError;

    /// <summary>
    /// With no options the kind is Media Foundation.
    /// </summary>
    public VirtualCameraController(VirtualCameraOptions? options = null)
        : this(options, DeviceFactoryFor(options?.Kind ?? VirtualCameraKind.MediaFoundation))
    {
    }

    /// <summary>
    /// Every kind other than DirectShow yields the Media Foundation device.
    /// </summary>
    private static Func<IVirtualCameraDevice> DeviceFactoryFor(VirtualCameraKind kind) =>
        kind == VirtualCameraKind.DirectShow
            ? () => new DirectShowCameraDevice()
            : () => new MediaFoundationVirtualCameraDevice();

    /// <summary>For a test: the device is produced by the test.</summary>
    internal VirtualCameraController(VirtualCameraOptions? options, Func<IVirtualCameraDevice> deviceFactory)
    {
        _options = options ?? new VirtualCameraOptions();
        _deviceFactory = deviceFactory ?? throw new ArgumentNullException(nameof(deviceFactory));
    }

    /// <summary>
    /// Does nothing when the options carry no log callback.
    /// </summary>
    private void Log(string line) => _options.Log?.Invoke("virtual camera " + line);

    /// <summary>
    /// Start moves Created to Running or Failed; Stop moves any state to Stopped, and no state ever
    /// returns to Created.
    /// </summary>
    private enum State
    {
        Created,
        Running,
        Failed,
        Stopped
    }
}
