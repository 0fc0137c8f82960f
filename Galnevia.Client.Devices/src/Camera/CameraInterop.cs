/*
 * Wraps the two native steps the camera code takes by hand. EnterMultithreadedApartment calls
 * CoInitializeEx on the current thread and returns a ComApartment that remembers whether a
 * matching CoUninitialize is owed. ReadSourceClassId opens a device interface's registry key
 * through the configuration manager and wraps the raw handle so that it gets closed. It then reads
 * the value named by GalneviaCameraRecognizer.SourceValueName, first from the interface key and
 * then from its Device Parameters subkey.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// The few native calls the camera code makes by hand: entering a COM apartment and reading a device interface's registry key.
/// </summary>
internal static partial class CameraInterop
{
    /// <summary>
    /// COINIT_MULTITHREADED, CoInitializeEx's multithreaded apartment.
    /// </summary>
    private const uint CoInitMultithreaded = 0x0;

    /// <summary>
    /// RPC_E_CHANGED_MODE: the calling thread is already in the other kind of apartment, which must not be balanced with a CoUninitialize that was never asked for.
    /// </summary>
    private const int RpcEChangedMode = unchecked((int)0x80010106);

    /// <summary>
    /// KEY_READ, the registry rights that reading a class id out of a device interface takes.
    /// </summary>
    private const uint KeyRead = 0x20019;

    /// <summary>
    /// RegDisposition_OpenExisting: the key is opened only when it is already there.
    /// </summary>
    private const uint OpenExisting = 0x1;

    /// <summary>
    /// The flags CM_Open_Device_Interface_KeyW is called with, of which it takes none.
    /// </summary>
    private const uint RegistrySoftware = 0x0;

    /// <summary>
    /// Begins a multithreaded COM apartment on this thread, so that the Media Foundation objects created there have one.
    /// </summary>
    /// <returns>A handle whose disposal gives back what this call acquired, and nothing when the thread kept the apartment it already had.</returns>
    public static ComApartment EnterMultithreadedApartment()
    {
        // COM apartments are Windows' own; elsewhere a thread has none to enter, and owes nothing.
        if (!OperatingSystem.IsWindows())
        {
            return default;
        }

        var result = CoInitializeEx(0, CoInitMultithreaded);
        // Every CoInitializeEx call that returns a non-negative result, including S_FALSE for a
        // thread already in a multithreaded apartment, needs its own CoUninitialize, so such a
        // result makes the handle owning. A failure, RPC_E_CHANGED_MODE among them, leaves the
        // thread as it was and owes nothing.
        return new ComApartment(result >= 0 && result != RpcEChangedMode);
    }

    /// <summary>
    /// Reads the class identifier of the Media Foundation source that a device interface was registered under.
    /// </summary>
    /// <param name="interfacePath">The symbolic link name of the device interface, as it is reported.</param>
    /// <returns>The class identifier as it is registered, or nothing when the registration could not be read or is not a string.</returns>
    /// <remarks>
    /// The value is looked for in the device interface's own key first and then under its Device Parameters subkey.
    /// </remarks>
    public static string? ReadSourceClassId(string interfacePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(interfacePath);

        int result = CM_Open_Device_Interface_Key(interfacePath, KeyRead, OpenExisting,
            out nint key, RegistrySoftware);
        // Any CONFIGRET other than zero, or a zero handle, means the key could not be opened, and
        // the method answers null rather than throwing.
        if (result != 0 || key == 0)
        {
            return null;
        }

        // The SafeRegistryHandle owns the raw key from this point, so the key is closed even if
        // wrapping it in a RegistryKey throws.
        using var handle = new Microsoft.Win32.SafeHandles.SafeRegistryHandle(key, ownsHandle: true);
        using var interfaceKey = Microsoft.Win32.RegistryKey.FromHandle(handle);
        // A value of another registry type, such as a DWORD, is passed over here, and the Device
        // Parameters subkey is tried instead.
        if (interfaceKey.GetValue(GalneviaCameraRecognizer.SourceValueName) is string value)
        {
            return value;
        }

        using var parametersKey = interfaceKey.OpenSubKey("Device Parameters");
        // OpenSubKey answers null when the subkey is absent, and the null-conditional turns that
        // into a null result.
        return parametersKey?.GetValue(GalneviaCameraRecognizer.SourceValueName) as string;
    }

    /// <summary>
    /// Undoes <see cref="EnterMultithreadedApartment"/>, only when that call is what entered the apartment.
    /// </summary>
    public readonly struct ComApartment : IDisposable
    {
        private readonly bool _owned;

        internal ComApartment(bool owned) => _owned = owned;

        /// <summary>
        /// Must run on the thread that entered the apartment, because COM apartments belong to
        /// threads. Every copy of this struct carries the same flag, so only one copy may be
        /// disposed. A default ComApartment owns nothing and does nothing here.
        /// </summary>
        public void Dispose()
        {
            if (_owned)
            {
                CoUninitialize();
            }
        }
    }

    [DllImport("ole32.dll", EntryPoint = "CoInitializeEx", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CoInitializeEx(nint reserved, uint coInit);

    [DllImport("ole32.dll", EntryPoint = "CoUninitialize", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void CoUninitialize();

    /// <summary>
    /// CM_Open_Device_Interface_KeyW, which opens the registry key of a device interface.
    /// </summary>
    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Open_Device_Interface_KeyW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int CM_Open_Device_Interface_Key(
        string deviceInterface,
        uint desiredAccess,
        uint disposition,
        out nint key,
        uint flags);
}
