/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.UI.WindowsAndMessaging: the cursor and icon handles, the cursor, icon, GUI-thread
 * and placement structures, the window class, message and instance handle, and the window styles,
 * metrics, show commands and flags that the user32 window calls take, with the values winuser.h
 * gives them.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>An icon handle (HICON).</summary>
public readonly unsafe struct HICON
{
    public readonly void* Value;

    public HICON(void* value) => Value = value;

    public HICON(nint value) => Value = (void*)value;
}

/// <summary>A cursor handle (HCURSOR); a cursor is drawn as an icon, so one makes an HICON.</summary>
public readonly unsafe struct HCURSOR
{
    public readonly void* Value;

    public HCURSOR(void* value) => Value = value;

    public bool IsNull => Value == null;

    public static implicit operator nint(HCURSOR value) => (nint)value.Value;
}

/// <summary>The global cursor: whether it shows, its image and its screen position.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct CURSORINFO
{
    public uint cbSize;
    public CURSORINFO_FLAGS flags;
    public HCURSOR hCursor;
    public Point ptScreenPos;
}

/// <summary>CURSORINFO.flags.</summary>
[Flags]
public enum CURSORINFO_FLAGS : uint
{
    CURSOR_SHOWING = 0x00000001,
}

/// <summary>An icon's or cursor's hotspot and bitmaps; the caller deletes both bitmaps.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ICONINFO
{
    public BOOL fIcon;
    public uint xHotspot;
    public uint yHotspot;
    public HBITMAP hbmMask;
    public HBITMAP hbmColor;
}

/// <summary>DrawIconEx's drawing options.</summary>
[Flags]
public enum DI_FLAGS : uint
{
    /// <summary>DI_IMAGE | DI_MASK.</summary>
    DI_NORMAL = 0x0003,
}

/// <summary>The active, focus and capture windows of a GUI thread.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct GUITHREADINFO
{
    public uint cbSize;
    public uint flags;
    public HWND hwndActive;
    public HWND hwndFocus;
    public HWND hwndCapture;
    public HWND hwndMenuOwner;
    public HWND hwndMoveSize;
    public HWND hwndCaret;
    public RECT rcCaret;
}

/// <summary>A window's show state and its restored, minimized and maximized positions.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WINDOWPLACEMENT
{
    public uint length;
    public WINDOWPLACEMENT_FLAGS flags;
    public SHOW_WINDOW_CMD showCmd;
    public Point ptMinPosition;
    public Point ptMaxPosition;
    /// <summary>The restored rectangle, in workspace coordinates.</summary>
    public RECT rcNormalPosition;
}

/// <summary>WINDOWPLACEMENT.flags.</summary>
[Flags]
public enum WINDOWPLACEMENT_FLAGS : uint
{
    WPF_RESTORETOMAXIMIZED = 0x0002,
    WPF_ASYNCWINDOWPLACEMENT = 0x0004,
}

/// <summary>How a window is to be shown.</summary>
public enum SHOW_WINDOW_CMD : int
{
    SW_SHOWMAXIMIZED = 3,
    SW_SHOWNOACTIVATE = 4,
    SW_SHOWMINNOACTIVE = 7,
    SW_SHOWNA = 8,
}

/// <summary>Window styles.</summary>
[Flags]
public enum WINDOW_STYLE : uint
{
    WS_POPUP = 0x80000000,
    /// <summary>WS_BORDER | WS_DLGFRAME.</summary>
    WS_CAPTION = 0x00C00000,
}

/// <summary>Extended window styles.</summary>
[Flags]
public enum WINDOW_EX_STYLE : uint
{
    WS_EX_TOPMOST = 0x00000008,
    WS_EX_TOOLWINDOW = 0x00000080,
    WS_EX_NOACTIVATE = 0x08000000,
}

/// <summary>Which window value GetWindowLong reads.</summary>
public enum WINDOW_LONG_PTR_INDEX : int
{
    GWL_EXSTYLE = -20,
    GWL_STYLE = -16,
}

/// <summary>SetWindowPos options.</summary>
[Flags]
public enum SET_WINDOW_POS_FLAGS : uint
{
    SWP_NOSIZE = 0x0001,
    SWP_NOMOVE = 0x0002,
    SWP_NOZORDER = 0x0004,
    SWP_NOACTIVATE = 0x0010,
    SWP_SHOWWINDOW = 0x0040,
}

/// <summary>What GetSystemMetrics reads.</summary>
public enum SYSTEM_METRICS_INDEX : int
{
    SM_CXSCREEN = 0,
    SM_CYSCREEN = 1,
    SM_MOUSEPRESENT = 19,
    SM_XVIRTUALSCREEN = 76,
    SM_YVIRTUALSCREEN = 77,
    SM_CXVIRTUALSCREEN = 78,
    SM_CYVIRTUALSCREEN = 79,
}

/// <summary>What SystemParametersInfo reads or sets.</summary>
public enum SYSTEM_PARAMETERS_INFO_ACTION : uint
{
    SPI_GETTHREADLOCALINPUTSETTINGS = 0x104E,
}

/// <summary>Whether SystemParametersInfo saves and broadcasts a change.</summary>
[Flags]
public enum SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS : uint
{
    SPIF_UPDATEINIFILE = 0x0001,
    SPIF_SENDCHANGE = 0x0002,
}

/// <summary>A window class: its procedure, instance and name, as RegisterClassEx takes it.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct WNDCLASSEXW
{
    public uint cbSize;
    public WNDCLASS_STYLES style;
    public delegate* unmanaged[Stdcall]<HWND, uint, WPARAM, LPARAM, LRESULT> lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public HINSTANCE hInstance;
    public HICON hIcon;
    public HCURSOR hCursor;
    public HBRUSH hbrBackground;
    public PCWSTR lpszMenuName;
    public PCWSTR lpszClassName;
    public HICON hIconSm;
}

/// <summary>The class styles of a window class.</summary>
[Flags]
public enum WNDCLASS_STYLES : uint
{
    CS_VREDRAW = 0x0001,
    CS_HREDRAW = 0x0002,
}

/// <summary>A message taken from a thread's queue.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MSG
{
    public HWND hwnd;
    public uint message;
    public WPARAM wParam;
    public LPARAM lParam;
    public uint time;
    public global::System.Drawing.Point pt;
}

/// <summary>A module instance handle (HINSTANCE), as GetModuleHandle returns it.</summary>
public readonly unsafe struct HINSTANCE
{
    public readonly void* Value;

    public HINSTANCE(void* value) => Value = value;
}

/// <summary>Which window GetWindow answers with, relative to the one given.</summary>
public enum GET_WINDOW_CMD : uint
{
    /// <summary>The window above it in the z-order.</summary>
    GW_HWNDPREV = 3,
}
