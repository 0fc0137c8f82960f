/*
 * The Media Foundation entry points the camera code calls: starting and shutting down the
 * platform (mfplat.dll), and creating virtual cameras, asking whether they are supported and
 * watching sensor activity (mfsensorgroup.dll, Windows 11). Declared from the documented
 * signatures; off Windows, or on a Windows without them, a call throws DllNotFoundException or
 * EntryPointNotFoundException.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Camera;

internal static unsafe class MediaFoundationNative
{
    private const string MfPlat = "mfplat.dll";
    internal const string MfSensorGroup = "mfsensorgroup.dll";

    /// <summary>MF_VERSION for the SDK the platform is asked for.</summary>
    public const uint Version = 0x20070;

    [DllImport(MfPlat, ExactSpelling = true)]
    public static extern int MFStartup(uint version, uint flags);

    [DllImport(MfPlat, ExactSpelling = true)]
    public static extern int MFShutdown();

    /// <summary>Whether virtual cameras of a type may be created here; the type 0 is a software camera source.</summary>
    [DllImport(MfSensorGroup, ExactSpelling = true)]
    public static extern int MFIsVirtualCameraTypeSupported(int type, out int supported);

    /// <summary>
    /// Creates a virtual camera (MFVirtualCameraType, MFVirtualCameraLifetime, MFVirtualCameraAccess,
    /// friendly name, source CLSID, categories); the result is an IMFVirtualCamera.
    /// </summary>
    [DllImport(MfSensorGroup, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int MFCreateVirtualCamera(
        int type,
        int lifetime,
        int access,
        string friendlyName,
        string sourceId,
        Guid* categories,
        uint categoryCount,
        out nint virtualCamera);

    [DllImport(MfSensorGroup, ExactSpelling = true)]
    public static extern int MFCreateSensorActivityMonitor(
        IMFSensorActivitiesReportCallback callback,
        out IMFSensorActivityMonitor monitor);
}

/// <summary>Starts and stops a sensor activity monitor.</summary>
[ComImport, Guid("d0cef145-b3f4-4340-a2e5-7a5080ca05cb"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSensorActivityMonitor
{
    [PreserveSig] int Start();

    [PreserveSig] int Stop();
}

/// <summary>Receives the sensor activity reports.</summary>
[ComImport, Guid("de5072ee-dbe3-46dc-8a87-b6f631194751"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSensorActivitiesReportCallback
{
    [PreserveSig] int OnActivitiesReport(IMFSensorActivitiesReport report);
}

/// <summary>The activity of every sensor, one report per device.</summary>
[ComImport, Guid("683f7a5e-4a19-43cd-b1a9-dbf4ab3f7777"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSensorActivitiesReport
{
    [PreserveSig] int GetCount(out uint count);

    [PreserveSig] int GetActivityReport(uint index, out IMFSensorActivityReport report);

    [PreserveSig] int GetActivityReportByDeviceName([MarshalAs(UnmanagedType.LPWStr)] string symbolicName, out IMFSensorActivityReport report);
}

/// <summary>The activity of one sensor device.</summary>
[ComImport, Guid("3e8c4be1-a8c2-4528-90de-2851bde5fead"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface IMFSensorActivityReport
{
    [PreserveSig] int GetFriendlyName(char* name, uint capacity, out uint written);

    [PreserveSig] int GetSymbolicLink(char* link, uint capacity, out uint written);

    [PreserveSig] int GetProcessCount(out uint count);

    [PreserveSig] int GetProcessActivity(uint index, out IMFSensorProcessActivity activity);
}

/// <summary>One process's use of a sensor.</summary>
[ComImport, Guid("39dc7f4a-b141-4719-813c-a7f46162a2b8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSensorProcessActivity
{
    [PreserveSig] int GetProcessId(out uint processId);

    [PreserveSig] int GetStreamingState(out int streaming);

    [PreserveSig] int GetStreamingMode(out int mode);

    [PreserveSig] int GetReportTime(out long reportTime);
}
