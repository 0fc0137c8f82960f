/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.UI.Input.KeyboardAndMouse: the keyboard layout handle, the last-input record, the
 * injected-input structures (mouse and keyboard) and their flags, and the layout and key-mapping
 * flags, as winuser.h declares them.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Input.KeyboardAndMouse;

/// <summary>
/// A keyboard layout handle (HKL): the language in the low word and the device or layout
/// identifier in the high word.
/// </summary>
public readonly unsafe struct HKL : IEquatable<HKL>
{
    public readonly void* Value;

    public HKL(void* value) => Value = value;

    public HKL(nint value) => Value = (void*)value;

    public static explicit operator nint(HKL value) => (nint)value.Value;

    public static explicit operator HKL(nint value) => new(value);

    public static bool operator ==(HKL left, HKL right) => left.Value == right.Value;

    public static bool operator !=(HKL left, HKL right) => left.Value != right.Value;

    public bool Equals(HKL other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HKL other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}

/// <summary>LoadKeyboardLayout's options.</summary>
[Flags]
public enum ACTIVATE_KEYBOARD_LAYOUT_FLAGS : uint
{
    /// <summary>The shell is not told that the layout was loaded.</summary>
    KLF_NOTELLSHELL = 0x00000080,
}

/// <summary>How MapVirtualKeyEx translates its code.</summary>
public enum MAP_VIRTUAL_KEY_TYPE : uint
{
    /// <summary>A scan code, extended ones included, to a virtual key that tells left from right.</summary>
    MAPVK_VSC_TO_VK_EX = 3,
}

/// <summary>The tick count of the last input event.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct LASTINPUTINFO
{
    public uint cbSize;
    public uint dwTime;
}

/// <summary>One injected input event.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct INPUT
{
    public INPUT_TYPE type;
    public InputUnion Anonymous;

    /// <summary>
    /// The event itself. The mouse event is the union's largest member, so the union has the
    /// size SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)]
        public MOUSEINPUT mi;

        [FieldOffset(0)]
        public KEYBDINPUT ki;
    }
}

/// <summary>Which kind of event an INPUT carries.</summary>
public enum INPUT_TYPE : uint
{
    INPUT_MOUSE = 0,
    INPUT_KEYBOARD = 1,
}

/// <summary>A mouse movement or button event.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MOUSEINPUT
{
    public int dx;
    public int dy;
    public uint mouseData;
    public MOUSE_EVENT_FLAGS dwFlags;
    public uint time;
    public nuint dwExtraInfo;
}

/// <summary>MOUSEINPUT.dwFlags.</summary>
[Flags]
public enum MOUSE_EVENT_FLAGS : uint
{
    /// <summary>dx and dy are a relative movement.</summary>
    MOUSEEVENTF_MOVE = 0x0001,
    MOUSEEVENTF_LEFTDOWN = 0x0002,
    MOUSEEVENTF_LEFTUP = 0x0004,
    MOUSEEVENTF_RIGHTDOWN = 0x0008,
    MOUSEEVENTF_RIGHTUP = 0x0010,
    MOUSEEVENTF_MIDDLEDOWN = 0x0020,
    MOUSEEVENTF_MIDDLEUP = 0x0040,
    MOUSEEVENTF_XDOWN = 0x0080,
    MOUSEEVENTF_XUP = 0x0100,
    MOUSEEVENTF_WHEEL = 0x0800,
    MOUSEEVENTF_HWHEEL = 0x1000,
    MOUSEEVENTF_VIRTUALDESK = 0x4000,

    /// <summary>dx and dy are normalized absolute coordinates, 0 to 65535.</summary>
    MOUSEEVENTF_ABSOLUTE = 0x8000,
}

/// <summary>A key event.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct KEYBDINPUT
{
    public VIRTUAL_KEY wVk;
    public ushort wScan;
    public KEYBD_EVENT_FLAGS dwFlags;
    public uint time;
    public nuint dwExtraInfo;
}

/// <summary>KEYBDINPUT.dwFlags.</summary>
[Flags]
public enum KEYBD_EVENT_FLAGS : uint
{
    KEYEVENTF_EXTENDEDKEY = 0x0001,
    KEYEVENTF_KEYUP = 0x0002,

    /// <summary>wScan is a UTF-16 unit to type, not a key.</summary>
    KEYEVENTF_UNICODE = 0x0004,

    /// <summary>wScan names the key; wVk is ignored.</summary>
    KEYEVENTF_SCANCODE = 0x0008,
}

/// <summary>The virtual keys that are asked about by their state.</summary>
public enum VIRTUAL_KEY : ushort
{
    VK_CONTROL = 0x11,
    VK_CAPITAL = 0x14,
    VK_NUMLOCK = 0x90,
    VK_SCROLL = 0x91,
}
