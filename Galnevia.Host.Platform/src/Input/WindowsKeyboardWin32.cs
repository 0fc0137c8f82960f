/*
 * Wraps user32 and ntdll calls behind IKeyboardWin32 so callers can load and unload layouts, find
 * the focused window and its thread, read that thread's layout and post it a change request.
 * TopLevelWindows hands one WindowWalk to a native callback through a GCHandle, so a single budget
 * caps the windows gathered across both desktops. Static helpers read thread-local input settings
 * and code-integrity state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Input;

public sealed partial class WindowsKeyboardWin32 : IKeyboardWin32
{
    private const uint ReadAndEnumerateDesktop = 0x0001 | 0x0040;

    public nint Load(string klid, out int error)
    {
        unsafe
        {
            fixed (char* text = klid)
            {
                var hkl = PInvoke.LoadKeyboardLayout(
                    new PCWSTR(text),
                    (ACTIVATE_KEYBOARD_LAYOUT_FLAGS)0);
                // The last error is read straight after the failing call, before any other
                // P/Invoke can overwrite it; on success error is zero.
                error = hkl == default ? Marshal.GetLastPInvokeError() : 0;
                return (nint)hkl;
            }
        }
    }

    public bool Unload(nint hkl)
    {
        return PInvoke.UnloadKeyboardLayout(new HKL(hkl)).Value != 0;
    }

    public IReadOnlyList<nint> Loaded()
    {
        return WindowsLayoutReader.GetLoadedLayouts();
    }

    /// <summary>
    /// Prefers the focused window, then the active window, then the foreground window, and returns
    /// null when none is found or its owner thread id is zero.
    /// </summary>
    public unsafe (nint Window, uint Thread)? Focus()
    {
        // cbSize must be set before the call or GetGUIThreadInfo fails; thread id 0 asks about the
        // foreground thread.
        var info = new GUITHREADINFO { cbSize = (uint)sizeof(GUITHREADINFO) };
        var window = new HWND();
        if (PInvoke.GetGUIThreadInfo(0, &info))
        {
            window = info.hwndFocus.IsNull ? info.hwndActive : info.hwndFocus;
        }

        if (window.IsNull)
        {
            window = PInvoke.GetForegroundWindow();
        }

        var thread = window.IsNull ? 0u : PInvoke.GetWindowThreadProcessId(window, null);
        return thread != 0 ? ((nint)window.Value, thread) : null;
    }

    public nint LayoutOf(uint thread)
    {
        return (nint)PInvoke.GetKeyboardLayout(thread);
    }

    /// <summary>
    /// The message is posted, not sent, so true only means it was queued; whether the layout
    /// changed shows later, for example through LayoutOf.
    /// </summary>
    public bool Request(nint window, nint hkl)
    {
        return PInvoke.PostMessage(
            new HWND(window),
            PInvoke.WM_INPUTLANGCHANGEREQUEST,
            new WPARAM(),
            new LPARAM(hkl)).Value != 0;
    }

    public bool Exists(nint window)
    {
        return PInvoke.IsWindow(new HWND(window)).Value != 0;
    }

    public IReadOnlyList<(nint Window, uint Thread)> TopLevelWindows(int max)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(max);
        var walk = new WindowWalk(max);
        // The handle keeps walk reachable and lets the static callback recover it from its LPARAM;
        // finally frees it even if enumeration throws.
        var handle = GCHandle.Alloc(walk);
        try
        {
            // Both desktops share one walk, so max caps the total rather than each desktop.
            EnumerateDesktop("Default", walk, handle);
            EnumerateDesktop("Winlogon", walk, handle);
            return walk.Windows;
        }
        finally
        {
            handle.Free();
        }
    }

    private sealed class WindowWalk(int max)
    {
        public List<(nint Window, uint Thread)> Windows { get; } = new(max);
        public int Remaining = max;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe BOOL VisitWindow(HWND window, LPARAM data)
    {
        var walk = (WindowWalk)GCHandle.FromIntPtr(data.Value).Target!;
        var thread = PInvoke.GetWindowThreadProcessId(window, null);
        if (thread != 0)
        {
            walk.Windows.Add(((nint)window.Value, thread));
        }

        // Returning false stops enumeration; with max 3 the third visit leaves Remaining at 0 and
        // ends the walk, and windows skipped for a zero thread still use up budget.
        return --walk.Remaining > 0;
    }

    public unsafe string? ProcessNameOf(nint window)
    {
        var process = 0u;
        if (PInvoke.GetWindowThreadProcessId(new HWND(window), &process) == 0)
        {
            return null;
        }

        try
        {
            // An exited process, an invalid id or denied access is caught below and reported as
            // null.
            using var owner = Process.GetProcessById((int)process);
            return owner.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException
            or Win32Exception)
        {
            return null;
        }
    }

    public string? InputDesktop
    {
        get
        {
            // Only the two desktop names that TopLevelWindows also enumerates pass through; any
            // other name maps to null.
            return Sessions.InputDesktop.CurrentThreadDesktopName() switch
            {
                "Default" => "Default",
                "Winlogon" => "Winlogon",
                _ => null
            };
        }
    }

    public long NowMs => Environment.TickCount64;

    public void Sleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    public static string LocaleName(ushort langId)
    {
        return KeyboardLanguage.LocaleName(langId);
    }

    /// <summary>
    /// Null when the query fails, otherwise whether input settings are scoped per thread rather
    /// than globally.
    /// </summary>
    internal static unsafe bool? ThreadLocalInputSettings()
    {
        var value = new BOOL();
        if (!PInvoke.SystemParametersInfo(
                SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETTHREADLOCALINPUTSETTINGS,
                0,
                &value,
                (SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS)0))
        {
            return null;
        }

        return value;
    }

    private const int SystemCodeIntegrityInformation = 103;

    [StructLayout(LayoutKind.Sequential)]
    private struct CodeIntegrityInformation
    {
        public uint Length;
        public uint Options;
    }

    [DllImport("ntdll.dll", ExactSpelling = true)]
    private static extern unsafe int NtQuerySystemInformation(
        int informationClass,
        CodeIntegrityInformation* information,
        uint informationLength,
        uint* returnLength);

    public static unsafe (int? Policy, uint? Options) ReadCodeIntegrity()
    {
        int? policy = null;
        try
        {
            // The 64-bit view is read even from a 32-bit process; I/O, access or security failures
            // leave policy null.
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = hive.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\CI\Policy");
            // as int? yields null when the key or value is missing or the value is not a DWORD.
            policy = key?.GetValue("VerifiedAndReputablePolicyState") as int?;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
        }

        var information = new CodeIntegrityInformation
        {
            Length = (uint)sizeof(CodeIntegrityInformation)
        };
        var result = NtQuerySystemInformation(
            SystemCodeIntegrityInformation,
            &information,
            information.Length,
            null);
        // An NTSTATUS of zero or more means success; on failure Options is reported as null rather
        // than zero.
        return (policy, result >= 0 ? information.Options : null);
    }
}
