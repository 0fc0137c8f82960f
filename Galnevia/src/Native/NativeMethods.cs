/*
 * The program's calls into Windows itself: user32, kernel32, dwmapi and uxtheme. The windows use
 * them for what Windows Forms does not offer (dark scroll bars and title bars, the cue text of a
 * box, raw mouse movement, the keyboard's translation and dead keys, the layout switch), the
 * renderer for its waits and window state, and the console modes to write to the console of the
 * program that started them. Off Windows there is no such DLL; only UseParentConsoleWhenNoStreams
 * is reached there, and it does nothing.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Galnevia.Client.Native;

/// <summary>Declarations of the Windows functions, messages and structures the program calls.</summary>
internal static class NativeMethods
{
    public const int WM_SETCURSOR = 0x0020;
    public const int WM_INPUTLANGCHANGE = 0x0051;
    public const int WM_INPUT = 0x00FF;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_CHAR = 0x0102;
    public const int WM_DEADCHAR = 0x0103;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    public const int WM_SYSCHAR = 0x0106;
    public const int WM_SYSDEADCHAR = 0x0107;
    public const int WM_MOUSEHWHEEL = 0x020E;

    /// <summary>The hit-test code of the client area, the low word of WM_SETCURSOR's LParam.</summary>
    public const int HtClient = 1;

    public const int VK_MENU = 0x12;
    public const int VK_CAPITAL = 0x14;
    public const int VK_SPACE = 0x20;
    public const int VK_NUMLOCK = 0x90;
    public const int VK_SCROLL = 0x91;

    /// <summary>GetAncestor: the root window of a child window.</summary>
    public const uint GA_ROOT = 2;

    /// <summary>The layout handles that ask Windows for the next or the previous keyboard layout.</summary>
    public static readonly IntPtr HKL_PREV = 0;
    public static readonly IntPtr HKL_NEXT = 1;

    public const int WH_KEYBOARD_LL = 13;

    private const int ATTACH_PARENT_PROCESS = -1;
    private const int STD_OUTPUT_HANDLE = -11;
    private const int STD_ERROR_HANDLE = -12;
    private const uint PM_NOREMOVE = 0x0000;
    private const uint PM_REMOVE = 0x0001;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIM_TYPEMOUSE = 0;
    private const int EM_SETCUEBANNER = 0x1501;
    private const int EM_GETCUEBANNER = 0x1502;
    private const int PBM_SETBARCOLOR = 0x0409;
    private const int PBM_SETBKCOLOR = 0x2001;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public static RECT From(Rectangle r) => new() { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>What the low-level keyboard hook is given for one key event.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint VkCode;
        public uint ScanCode;
        /// <summary>LLKHF_EXTENDED 0x01, LLKHF_INJECTED 0x10, LLKHF_ALTDOWN 0x20, LLKHF_UP 0x80.</summary>
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public IntPtr Hwnd;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public POINT Point;
        public uint Private;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWMOUSE
    {
        public ushort Flags;
        public ushort Padding;
        public ushort ButtonFlags;
        public ushort ButtonData;
        public uint RawButtons;
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    /// <summary>What a low-level hook (keyboard or mouse) is called with.</summary>
    public delegate IntPtr LowLevelHookProc(int code, IntPtr wParam, IntPtr lParam);
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")] public static extern short GetKeyState(int virtualKey);
    [DllImport("user32.dll")] public static extern int GetMessageTime();
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern IntPtr SetCursor(IntPtr cursor);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool PostMessage(IntPtr window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern IntPtr ActivateKeyboardLayout(IntPtr layout, uint flags);
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] public static extern bool ClipCursor(ref RECT area);
    [DllImport("user32.dll", EntryPoint = "ClipCursor")] private static extern bool ClipCursorOff(IntPtr none);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] devices, uint count, uint size);
    [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int hook, LowLevelHookProc procedure, IntPtr module, uint threadId);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string? module);
    [DllImport("kernel32.dll")] public static extern uint WaitForSingleObject(IntPtr handle, int milliseconds);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PeekMessage(out MSG message, IntPtr window, uint first, uint last, uint remove);
    [DllImport("user32.dll")] private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);
    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint mapType);
    [DllImport("user32.dll")] private static extern IntPtr GetKeyboardLayout(uint threadId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState, [Out] char[] buffer, int bufferSize, uint flags, IntPtr layout);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, [Out] char[] lParam);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int max);
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int which);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(IntPtr window, string? subApp, string? idList);

    /// <summary>
    /// A console mode started from a console writes to that console: a program built for windows has
    /// none of its own, so when neither standard output nor standard error leads anywhere the parent's
    /// console is attached. Streams that were redirected are left as they are.
    /// </summary>
    public static void UseParentConsoleWhenNoStreams()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        if (HasStream(GetStdHandle(STD_OUTPUT_HANDLE)) || HasStream(GetStdHandle(STD_ERROR_HANDLE)))
        {
            return;
        }

        AttachConsole(ATTACH_PARENT_PROCESS);

        static bool HasStream(IntPtr handle) => handle != IntPtr.Zero && handle != new IntPtr(-1);
    }

    /// <summary>The native scroll bars of the control in the dark theme of Windows.</summary>
    public static void UseDarkScrollBars(IntPtr window) => SetWindowTheme(window, "DarkMode_Explorer", null);

    /// <summary>The native button and list of a combo box in the dark theme of Windows.</summary>
    public static void UseDarkComboBox(IntPtr window) => SetWindowTheme(window, "DarkMode_CFD", null);

    /// <summary>A dark title bar in the given caption and text colours (the colours need Windows 11; older ones only go dark).</summary>
    public static void UseDarkTitleBar(IntPtr window, Color caption, Color text)
    {
        var on = 1;
        DwmSetWindowAttribute(window, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
        var captionRef = ColorRef(caption);
        DwmSetWindowAttribute(window, DWMWA_CAPTION_COLOR, ref captionRef, sizeof(int));
        var textRef = ColorRef(text);
        DwmSetWindowAttribute(window, DWMWA_TEXT_COLOR, ref textRef, sizeof(int));
    }

    /// <summary>
    /// A progress bar in its own colours: the visual style is taken off, since a themed bar ignores
    /// the colours it is given.
    /// </summary>
    public static void ColourProgressBar(IntPtr window, Color bar, Color background)
    {
        SetWindowTheme(window, string.Empty, string.Empty);
        SendMessage(window, PBM_SETBARCOLOR, IntPtr.Zero, ColorRef(bar));
        SendMessage(window, PBM_SETBKCOLOR, IntPtr.Zero, ColorRef(background));
    }

    /// <summary>The grey text an edit box shows while it is empty, kept while it has the focus.</summary>
    public static void SetCueBanner(IntPtr edit, string text) => SendMessage(edit, EM_SETCUEBANNER, 1, text);

    public static string GetCueBanner(IntPtr edit)
    {
        var buffer = new char[256];
        SendMessage(edit, EM_GETCUEBANNER, buffer.Length, buffer);
        var end = Array.IndexOf(buffer, '\0');
        return new string(buffer, 0, end < 0 ? buffer.Length : end);
    }

    /// <summary>
    /// Lets Windows translate a key message with the active layout and hands each character message it
    /// made (WM_CHAR, WM_DEADCHAR and their system forms) to <paramref name="onCharacter"/>, taking them
    /// off the queue so the window does not see them twice.
    /// </summary>
    public static void TranslateKeyMessage(Message message, Action<int, char> onCharacter)
    {
        var msg = new MSG
        {
            Hwnd = message.HWnd,
            Message = (uint)message.Msg,
            WParam = message.WParam,
            LParam = message.LParam,
            Time = (uint)GetMessageTime(),
        };
        TranslateMessage(ref msg);
        while (PeekMessage(out var made, message.HWnd, WM_CHAR, WM_SYSDEADCHAR, PM_REMOVE))
        {
            onCharacter((int)made.Message, (char)(ushort)(nuint)made.WParam);
        }
    }

    /// <summary>
    /// Whether the next key message waiting is Right Alt (VK_MENU, extended) going the same way at the same
    /// message time: the Left Control Windows makes up for AltGr comes right before it.
    /// </summary>
    public static bool RightAltIsNext(bool up, int time)
    {
        if (!PeekMessage(out var next, IntPtr.Zero, WM_KEYDOWN, WM_SYSDEADCHAR, PM_NOREMOVE))
        {
            return false;
        }

        var direction = up
            ? next.Message is WM_KEYUP or WM_SYSKEYUP
            : next.Message is WM_KEYDOWN or WM_SYSKEYDOWN;
        return direction
            && (int)(nint)next.WParam == VK_MENU
            && ((long)next.LParam & 0x01000000) != 0
            && unchecked((int)next.Time) == time;
    }

    /// <summary>
    /// Clears a dead key the layout of this thread still holds: Space is translated until the pending
    /// accent has come out, so the next key is read plainly.
    /// </summary>
    public static void ClearDeadKey()
    {
        var state = new byte[256];
        var buffer = new char[8];
        var layout = GetKeyboardLayout(0);
        var scan = MapVirtualKey(VK_SPACE, 0);
        // A negative count means a dead key is (still) stored; at most a few rounds are ever needed.
        for (var i = 0; i < 4 && ToUnicodeEx(VK_SPACE, scan, state, buffer, buffer.Length, 0, layout) < 0; i++)
        {
        }
    }

    /// <summary>Reads the mouse movement of a WM_INPUT message; false for any other device or a read that fails.</summary>
    public static unsafe bool TryReadRawMouse(IntPtr rawInput, out ushort flags, out int dx, out int dy)
    {
        flags = 0;
        dx = 0;
        dy = 0;
        var headerSize = (uint)sizeof(RAWINPUTHEADER);
        var size = headerSize + (uint)sizeof(RAWMOUSE);
        var buffer = stackalloc byte[(int)size + 16];
        if (GetRawInputData(rawInput, RID_INPUT, (IntPtr)buffer, ref size, headerSize) == unchecked((uint)-1))
        {
            return false;
        }

        var header = (RAWINPUTHEADER*)buffer;
        if (header->Type != RIM_TYPEMOUSE)
        {
            return false;
        }

        var mouse = (RAWMOUSE*)(buffer + headerSize);
        flags = mouse->Flags;
        dx = mouse->LastX;
        dy = mouse->LastY;
        return true;
    }

    /// <summary>Whether another WM_INPUT is already waiting in this thread's queue.</summary>
    public static bool RawInputIsWaiting() => PeekMessage(out _, IntPtr.Zero, WM_INPUT, WM_INPUT, PM_NOREMOVE);

    /// <summary>Raw mouse input for the window: its movement arrives as WM_INPUT, also while the window is not in front.</summary>
    public static bool RegisterRawMouse(IntPtr window)
        => RegisterRawInputDevices([new RAWINPUTDEVICE { UsagePage = 0x01, Usage = 0x02, Flags = 0, Target = window }],
            1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());

    /// <summary>Keeps the pointer inside the area, or lets it go with null.</summary>
    public static bool ClipPointer(Rectangle? area)
    {
        if (area is not { } clip)
        {
            return ClipCursorOff(IntPtr.Zero);
        }

        var rect = RECT.From(clip);
        return ClipCursor(ref rect);
    }

    /// <summary>The places of this PC's screens, the primary screen first.</summary>
    public static IReadOnlyList<Rectangle> ScreenAreas()
        => Screen.AllScreens.OrderByDescending(screen => screen.Primary).Select(screen => screen.Bounds).ToList();

    /// <summary>The title (or, without one, the class) of each visible top-level window of this process.</summary>
    public static IReadOnlyList<string> VisibleWindowsOfThisProcess()
    {
        var own = (uint)Environment.ProcessId;
        var shown = new List<string>();
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var process);
            if (process == own && IsWindowVisible(window))
            {
                var text = new StringBuilder(256);
                if (GetWindowText(window, text, text.Capacity) == 0)
                {
                    GetClassName(window, text, text.Capacity);
                }
                shown.Add(text.ToString());
            }
            return true;
        }, IntPtr.Zero);
        return shown;
    }

    private static int ColorRef(Color colour) => colour.R | (colour.G << 8) | (colour.B << 16);
    private static IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, int lParam) => SendMessage(window, message, wParam, (IntPtr)lParam);
}
