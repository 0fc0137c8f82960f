/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the user32.dll functions:
 * P/Invoke declarations of the window, message, cursor, keyboard layout, input, painting, monitor,
 * desktop and display configuration calls, with the friendly overloads (out, ref, in and nullable
 * arguments) that callers use, and the window class, window creation, timer and message loop
 * calls. Off Windows the DLL is absent and each call throws DllNotFoundException.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Devices.Display;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.StationsAndDesktops;
using Windows.Win32.UI.HiDpi;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    /// <summary>
    /// Unlike the generated declarations, these externs have no
    /// DefaultDllImportSearchPaths(DllImportSearchPath.System32) attribute, so USER32.dll is found
    /// by the default DLL search order rather than only from the system folder.
    /// </summary>
    private const string User32 = "USER32.dll";

    public const uint WM_DESTROY = 0x0002;
    public const uint WM_PAINT = 0x000F;
    public const uint WM_CLOSE = 0x0010;
    public const uint WM_ERASEBKGND = 0x0014;
    public const uint WM_MOUSEACTIVATE = 0x0021;
    public const uint WM_INPUTLANGCHANGEREQUEST = 0x0050;
    public const uint WM_TIMER = 0x0113;

    // Windows and messages

    [DllImport(User32, ExactSpelling = true)]
    public static extern HWND GetForegroundWindow();

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL IsWindow(HWND hWnd);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL IsWindowVisible(HWND hWnd);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL IsIconic(HWND hWnd);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL IsZoomed(HWND hWnd);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL IsHungAppWindow(HWND hwnd);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(HWND hWnd, uint* lpdwProcessId);

    public static uint GetWindowThreadProcessId(HWND hWnd, out uint lpdwProcessId)
    {
        lpdwProcessId = 0;
        fixed (uint* processId = &lpdwProcessId)
        {
            return GetWindowThreadProcessId(hWnd, processId);
        }
    }

    [DllImport(User32, ExactSpelling = true, EntryPoint = "GetClassNameW", SetLastError = true)]
    public static extern int GetClassName(HWND hWnd, PWSTR lpClassName, int nMaxCount);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern int InternalGetWindowText(HWND hWnd, PWSTR pString, int cchMaxCount);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "GetWindowLongW", SetLastError = true)]
    public static extern int GetWindowLong(HWND hWnd, WINDOW_LONG_PTR_INDEX nIndex);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetWindowRect(HWND hWnd, RECT* lpRect);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetClientRect(HWND hWnd, RECT* lpRect);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetWindowPlacement(HWND hWnd, WINDOWPLACEMENT* lpwndpl);

    public static BOOL GetWindowPlacement(HWND hWnd, ref WINDOWPLACEMENT lpwndpl)
    {
        fixed (WINDOWPLACEMENT* placement = &lpwndpl)
        {
            return GetWindowPlacement(hWnd, placement);
        }
    }

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetWindowPlacement(HWND hWnd, WINDOWPLACEMENT* lpwndpl);

    public static BOOL SetWindowPlacement(HWND hWnd, in WINDOWPLACEMENT lpwndpl)
    {
        fixed (WINDOWPLACEMENT* placement = &lpwndpl)
        {
            return SetWindowPlacement(hWnd, placement);
        }
    }

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetWindowPos(HWND hWnd, HWND hWndInsertAfter, int X, int Y, int cx, int cy, SET_WINDOW_POS_FLAGS uFlags);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL DestroyWindow(HWND hWnd);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "PostMessageW", SetLastError = true)]
    public static extern BOOL PostMessage(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport(User32, ExactSpelling = true)]
    public static extern void PostQuitMessage(int nExitCode);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "DefWindowProcW")]
    public static extern LRESULT DefWindowProc(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL KillTimer(HWND hWnd, nuint uIDEvent);

    [DllImport(User32, ExactSpelling = true)]
    public static extern uint GetDpiForWindow(HWND hwnd);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT value);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern int GetSystemMetrics(SYSTEM_METRICS_INDEX nIndex);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern BOOL SystemParametersInfo(SYSTEM_PARAMETERS_INFO_ACTION uiAction, uint uiParam, void* pvParam, SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS fWinIni);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetGUIThreadInfo(uint idThread, GUITHREADINFO* pgui);

    // Cursor and input

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetCursorInfo(CURSORINFO* pci);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetIconInfo(HICON hIcon, ICONINFO* piconinfo);

    public static BOOL GetIconInfo(HICON hIcon, out ICONINFO piconinfo)
    {
        piconinfo = default;
        fixed (ICONINFO* info = &piconinfo)
        {
            return GetIconInfo(hIcon, info);
        }
    }

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL DrawIconEx(HDC hdc, int xLeft, int yTop, HICON hIcon, int cxWidth, int cyWidth, uint istepIfAniCur, HBRUSH hbrFlickerFreeDraw, DI_FLAGS diFlags);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetClipCursor(RECT* lpRect);

    public static BOOL GetClipCursor(out RECT lpRect)
    {
        lpRect = default;
        fixed (RECT* rect = &lpRect)
        {
            return GetClipCursor(rect);
        }
    }

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL ClipCursor(RECT* lpRect);

    /// <summary>Confines the cursor to the rectangle, or frees it when there is none.</summary>
    public static BOOL ClipCursor(RECT? lpRect)
    {
        RECT rect = lpRect.GetValueOrDefault();
        return ClipCursor(lpRect.HasValue ? &rect : null);
    }

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetLastInputInfo(LASTINPUTINFO* plii);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern uint SendInput(uint cInputs, INPUT* pInputs, int cbSize);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL LockWorkStation();

    [DllImport(User32, ExactSpelling = true)]
    public static extern short GetKeyState(int nVirtKey);

    [DllImport(User32, ExactSpelling = true)]
    public static extern short GetAsyncKeyState(int vKey);

    // Keyboard layouts

    [DllImport(User32, ExactSpelling = true, EntryPoint = "LoadKeyboardLayoutW", SetLastError = true)]
    public static extern HKL LoadKeyboardLayout(PCWSTR pwszKLID, ACTIVATE_KEYBOARD_LAYOUT_FLAGS Flags);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL UnloadKeyboardLayout(HKL hkl);

    [DllImport(User32, ExactSpelling = true)]
    public static extern HKL GetKeyboardLayout(uint idThread);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern int GetKeyboardLayoutList(int nBuff, HKL* lpList);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "GetKeyboardLayoutNameW", SetLastError = true)]
    public static extern BOOL GetKeyboardLayoutName(PWSTR pwszKLID);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "MapVirtualKeyExW")]
    public static extern uint MapVirtualKeyEx(uint uCode, MAP_VIRTUAL_KEY_TYPE uMapType, HKL dwhkl);

    [DllImport(User32, ExactSpelling = true)]
    public static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte* lpKeyState, PWSTR pwszBuff, int cchBuff, uint wFlags, HKL dwhkl);

    // Painting

    [DllImport(User32, ExactSpelling = true)]
    public static extern HDC GetDC(HWND hWnd);

    [DllImport(User32, ExactSpelling = true)]
    public static extern int ReleaseDC(HWND hWnd, HDC hDC);

    [DllImport(User32, ExactSpelling = true)]
    public static extern HDC BeginPaint(HWND hWnd, PAINTSTRUCT* lpPaint);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL EndPaint(HWND hWnd, PAINTSTRUCT* lpPaint);

    /// <summary>
    /// In the generated code this pointer form is public. Here it is private, so code outside this
    /// class can only reach the nullable RECT overload below.
    /// </summary>
    [DllImport(User32, ExactSpelling = true)]
    private static extern BOOL InvalidateRect(HWND hWnd, RECT* lpRect, BOOL bErase);

    /// <summary>Adds the rectangle, or the whole client area when there is none, to the update region.</summary>
    public static BOOL InvalidateRect(HWND hWnd, RECT? lpRect, BOOL bErase)
    {
        RECT rect = lpRect.GetValueOrDefault();
        return InvalidateRect(hWnd, lpRect.HasValue ? &rect : null, bErase);
    }

    [DllImport(User32, ExactSpelling = true)]
    public static extern int FillRect(HDC hDC, RECT* lprc, HBRUSH hbr);

    [DllImport(User32, ExactSpelling = true)]
    public static extern int FrameRect(HDC hDC, RECT* lprc, HBRUSH hbr);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "DrawTextW")]
    public static extern int DrawText(HDC hdc, PWSTR lpchText, int cchText, RECT* lprc, DRAW_TEXT_FORMAT format);

    // Monitors

    [DllImport(User32, ExactSpelling = true)]
    public static extern HMONITOR MonitorFromWindow(HWND hwnd, MONITOR_FROM_FLAGS dwFlags);

    [DllImport(User32, ExactSpelling = true)]
    public static extern HMONITOR MonitorFromRect(RECT* lprc, MONITOR_FROM_FLAGS dwFlags);

    public static HMONITOR MonitorFromRect(in RECT lprc, MONITOR_FROM_FLAGS dwFlags)
    {
        fixed (RECT* rect = &lprc)
        {
            return MonitorFromRect(rect, dwFlags);
        }
    }

    [DllImport(User32, ExactSpelling = true, EntryPoint = "GetMonitorInfoW")]
    public static extern BOOL GetMonitorInfo(HMONITOR hMonitor, MONITORINFO* lpmi);

    // Desktops

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern HDESK OpenInputDesktop(uint dwFlags, BOOL fInherit, DESKTOP_ACCESS_FLAGS dwDesiredAccess);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "OpenDesktopW", SetLastError = true)]
    public static extern HDESK OpenDesktop(PCWSTR lpszDesktop, uint dwFlags, BOOL fInherit, uint dwDesiredAccess);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL CloseDesktop(HDESK hDesktop);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern HDESK GetThreadDesktop(uint dwThreadId);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetThreadDesktop(HDESK hDesktop);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "GetUserObjectInformationW", SetLastError = true)]
    public static extern BOOL GetUserObjectInformation(HANDLE hObj, USER_OBJECT_INFORMATION_INDEX nIndex, void* pvInfo, uint nLength, uint* lpnLengthNeeded);

    // Display configuration: the packet's header carries its kind and size; the result is a
    // WIN32_ERROR code.

    [DllImport(User32, ExactSpelling = true)]
    public static extern int DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER* requestPacket);

    [DllImport(User32, ExactSpelling = true)]
    public static extern int DisplayConfigSetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER* setPacket);

    // Window and monitor walks. The callbacks are [UnmanagedCallersOnly] methods passed by address,
    // as the generator declares WNDENUMPROC and MONITORENUMPROC in unsafe mode.

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL EnumWindows(delegate* unmanaged[Stdcall]<HWND, LPARAM, BOOL> lpEnumFunc, LPARAM lParam);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL EnumDesktopWindows(HDESK hDesktop, delegate* unmanaged[Stdcall]<HWND, LPARAM, BOOL> lpfn, LPARAM lParam);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL EnumDisplayMonitors(HDC hdc, RECT* lprcClip, delegate* unmanaged[Stdcall]<HMONITOR, HDC, RECT*, LPARAM, BOOL> lpfnEnum, LPARAM dwData);

    // Display configuration: the sizes of the path and mode arrays, then the arrays themselves.

    [DllImport(User32, ExactSpelling = true)]
    public static extern WIN32_ERROR GetDisplayConfigBufferSizes(QUERY_DISPLAY_CONFIG_FLAGS flags, uint* numPathArrayElements, uint* numModeInfoArrayElements);

    [DllImport(User32, ExactSpelling = true)]
    public static extern WIN32_ERROR QueryDisplayConfig(QUERY_DISPLAY_CONFIG_FLAGS flags, uint* numPathArrayElements, DISPLAYCONFIG_PATH_INFO* pathArray, uint* numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO* modeInfoArray, DISPLAYCONFIG_TOPOLOGY_ID* currentTopologyId);

    /// <summary>Applies a display configuration: the given paths and modes, or a topology or the database (SDC_* flags).</summary>
    [DllImport(User32, ExactSpelling = true)]
    public static extern int SetDisplayConfig(uint numPathArrayElements, DISPLAYCONFIG_PATH_INFO* pathArray, uint numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO* modeInfoArray, uint flags);

    // A window of one's own: its class, the window and the message loop of its thread.

    [DllImport(User32, ExactSpelling = true, EntryPoint = "RegisterClassExW", SetLastError = true)]
    public static extern ushort RegisterClassEx(WNDCLASSEXW* param0);

    /// <summary>
    /// The generator types hMenu as HMENU. This stub takes a plain nint, so callers pass zero or a
    /// raw handle value instead of an HMENU.
    /// </summary>
    [DllImport(User32, ExactSpelling = true, EntryPoint = "CreateWindowExW", SetLastError = true)]
    public static extern HWND CreateWindowEx(WINDOW_EX_STYLE dwExStyle, PCWSTR lpClassName, PCWSTR lpWindowName, WINDOW_STYLE dwStyle, int X, int Y, int nWidth, int nHeight, HWND hWndParent, nint hMenu, HINSTANCE hInstance, void* lpParam);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern nuint SetTimer(HWND hWnd, nuint nIDEvent, uint uElapse, delegate* unmanaged[Stdcall]<HWND, uint, nuint, uint, void> lpTimerFunc);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "GetMessageW", SetLastError = true)]
    public static extern BOOL GetMessage(MSG* lpMsg, HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL TranslateMessage(MSG* lpMsg);

    [DllImport(User32, ExactSpelling = true, EntryPoint = "DispatchMessageW")]
    public static extern LRESULT DispatchMessage(MSG* lpMsg);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern HWND GetWindow(HWND hWnd, GET_WINDOW_CMD uCmd);
}
