/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.UI.Input.KeyboardAndMouse: the keyboard layout handle, the last-input record, the
 * injected-input structures and the layout and key-mapping flags, as winuser.h declares them.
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
    }
}

/// <summary>Which kind of event an INPUT carries.</summary>
public enum INPUT_TYPE : uint
{
    INPUT_MOUSE = 0,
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
}
