/*
 * Creates the system's default Metal device and hands its pointer out as a VideoDevice, or
 * explains why there is none. Shared is one process-wide instance whose Dispose does nothing. An
 * instance made with the public constructor owns its pointer and releases it once on Dispose,
 * after which TryGetDevice fails with the released-device message.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Media.Apple;

/// <summary>
/// The video device on the Mac: the system's default MTLDevice.
/// </summary>
public sealed partial class MetalVideoDevice : IVideoDeviceSource, IDisposable
{
    public MetalVideoDevice() : this(false)
    {
    }

    /// <summary>
    /// Built on first use and never released.
    /// </summary>
    public static MetalVideoDevice Shared => s_shared.Value;

    public nint Pointer => Volatile.Read(ref _device);

    public string AdapterName { get; }

    public bool TryGetDevice(out VideoDevice device, out string reason)
    {
        nint pointer = Pointer;

        // Zero covers both a device that was never created and one released by Dispose;
        // _unavailable carries the matching reason.
        if (pointer == 0)
        {
            device = default;
            reason = _unavailable;

            return false;
        }

        device = new VideoDevice(pointer, AdapterName, 1);
        reason = string.Empty;

        return true;
    }

    /// <summary>
    /// Whether the device a handle belongs to was lost — never, for the Metal device.
    /// </summary>
    public bool IsLost(VideoDevice device)
    {
        return false;
    }

    public void Dispose()
    {
        if (_shared)
        {
            return;
        }

        // The exchange hands the pointer to exactly one caller, so concurrent or repeated calls
        // release it only once.
        nint device = Interlocked.Exchange(ref _device, 0);

        if (device != 0)
        {
            CFRelease(device);
        }
    }

    private MetalVideoDevice(bool shared)
    {
        _shared = shared;
        // The adapter name falls back to a fixed phrase when the chip name cannot be read.
        AdapterName = AppleChip.Name ?? "the graphics card";

        if (!OperatingSystem.IsMacOS())
        {
            _unavailable = "Metal is only on macOS";

            return;
        }

        try
        {
            _device = MTLCreateSystemDefaultDevice();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _unavailable = "Metal could not be loaded: " + ex.Message;

            return;
        }

        if (_device == 0)
        {
            _unavailable = "this Mac has no Metal device";
        }
    }

    [LibraryImport(MetalLibrary)]
    private static partial nint MTLCreateSystemDefaultDevice();

    [LibraryImport(CoreFoundationLibrary)]
    private static partial void CFRelease(nint value);

    private const string MetalLibrary = "/System/Library/Frameworks/Metal.framework/Metal";

    private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private static readonly Lazy<MetalVideoDevice> s_shared = new(() => new MetalVideoDevice(true));

    private readonly bool _shared;

    // Read volatile because Dispose takes it with an exchange while another
    // thread may be reading it.
    private nint _device;

    /// <summary>
    /// Left at this text only when the constructor got a device, so it is the reason reported after
    /// Dispose.
    /// </summary>
    private readonly string _unavailable = "the Metal device was let go";
}
