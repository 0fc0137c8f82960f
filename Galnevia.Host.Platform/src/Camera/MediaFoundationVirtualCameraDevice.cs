/*
 * The Media Foundation side of the controller's device thread: MFStartup, MFCreateVirtualCamera
 * for the registered source, IMFVirtualCamera's Start, Remove and Shutdown, and the release of the
 * camera and the platform on Dispose. The camera object is driven through its vtable: its methods
 * follow the thirty of IMFAttributes, which this code never calls.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Camera;

/// <summary>A Media Foundation virtual camera whose source is the registered Galnevia source.</summary>
internal sealed unsafe class MediaFoundationVirtualCameraDevice : IVirtualCameraDevice
{
    // MFVirtualCameraType_SoftwareCameraSource, MFVirtualCameraLifetime_Session,
    // MFVirtualCameraAccess_CurrentUser.
    private const int SoftwareCameraSource = 0;
    private const int SessionLifetime = 0;
    private const int CurrentUserAccess = 0;

    // IMFVirtualCamera's methods, after IUnknown's 3 and IMFAttributes' 30.
    private const int SlotStart = 36;
    private const int SlotRemove = 38;
    private const int SlotShutdown = 43;

    private nint _camera;
    private bool _started;

    /// <summary>Whether the virtual-camera API exists on this Windows, and the loader's words when not.</summary>
    public static (bool Available, string Detail) ProbeApi()
    {
        if (!NativeLibrary.TryLoad(MediaFoundationNative.MfSensorGroup, out var library))
        {
            return (false, $"{MediaFoundationNative.MfSensorGroup} cannot be loaded");
        }

        return NativeLibrary.TryGetExport(library, nameof(MediaFoundationNative.MFCreateVirtualCamera), out _)
            ? (true, "available")
            : (false, $"{MediaFoundationNative.MfSensorGroup} has no {nameof(MediaFoundationNative.MFCreateVirtualCamera)}");
    }

    /// <summary>
    /// No API, or a source that is not registered for the camera service to load, is answered
    /// before anything is created.
    /// </summary>
    public VirtualCameraStartResult? Precheck()
    {
        var (available, detail) = ProbeApi();
        if (!available)
        {
            return new VirtualCameraStartResult(VirtualCameraOutcome.UnsupportedSystem,
                VirtualCameraOutcomes.FromWin32(127), "this Windows has no virtual cameras: " + detail);
        }

        var registration = VirtualCameraRegistration.Inspect();
        return registration.IsUsable
            ? null
            : new VirtualCameraStartResult(VirtualCameraOutcome.SourceNotRegistered,
                VirtualCameraOutcomes.RegDbClassNotRegistered,
                "the media source of the camera is not usable: " + registration.Detail);
    }

    public int Startup()
    {
        var hr = MediaFoundationNative.MFStartup(MediaFoundationNative.Version, 0);
        _started = hr >= 0;
        return hr;
    }

    public int Create(string friendlyName, string sourceClassId)
    {
        var hr = MediaFoundationNative.MFCreateVirtualCamera(
            SoftwareCameraSource, SessionLifetime, CurrentUserAccess,
            friendlyName, sourceClassId, null, 0, out var camera);
        if (hr >= 0)
        {
            _camera = camera;
        }
        return hr;
    }

    /// <summary>Starts the camera without a callback: the call returns once it is started.</summary>
    public int Start() => Call(SlotStart, 0);

    public int Remove() => Call(SlotRemove);

    public int Shutdown() => Call(SlotShutdown);

    public void Dispose()
    {
        if (_camera != 0)
        {
            Marshal.Release(_camera);
            _camera = 0;
        }

        if (_started)
        {
            _started = false;
            MediaFoundationNative.MFShutdown();
        }
    }

    private int Call(int slot)
    {
        ObjectDisposedException.ThrowIf(_camera == 0, this);
        var method = (delegate* unmanaged[Stdcall]<nint, int>)(*(nint**)_camera)[slot];
        return method(_camera);
    }

    private int Call(int slot, nint argument)
    {
        ObjectDisposedException.ThrowIf(_camera == 0, this);
        var method = (delegate* unmanaged[Stdcall]<nint, nint, int>)(*(nint**)_camera)[slot];
        return method(_camera, argument);
    }
}
