/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Foundation:
 * the Win32 BOOL, the generic handles, the string pointers, the message parameters, LUID, RECT,
 * POINTL, COLORREF, HRESULT, HLOCAL and the error and wait codes, laid out as the Windows headers declare
 * them so that they pass to the Windows DLLs unchanged.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

/// <summary>The Win32 BOOL: a 32-bit integer that is false when zero.</summary>
public readonly struct BOOL
{
    public readonly int Value;

    public BOOL(int value) => Value = value;

    public BOOL(bool value) => Value = value ? 1 : 0;

    public static implicit operator bool(BOOL value) => value.Value != 0;

    public static implicit operator BOOL(bool value) => new(value);
}

/// <summary>A kernel object handle (HANDLE); -1 is INVALID_HANDLE_VALUE for some calls.</summary>
public readonly struct HANDLE : IEquatable<HANDLE>
{
    public readonly nint Value;

    public HANDLE(nint value) => Value = value;

    public static HANDLE Null => default;

    public bool IsNull => Value == 0;

    public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

    public static bool operator !=(HANDLE left, HANDLE right) => left.Value != right.Value;

    public bool Equals(HANDLE other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HANDLE other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();
}

/// <summary>A window handle (HWND).</summary>
public readonly unsafe struct HWND : IEquatable<HWND>
{
    public readonly void* Value;

    public HWND(void* value) => Value = value;

    public HWND(nint value) => Value = (void*)value;

    public bool IsNull => Value == null;

    public static explicit operator HWND(nint value) => new(value);

    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

    public static bool operator !=(HWND left, HWND right) => left.Value != right.Value;

    public bool Equals(HWND other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HWND other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}

/// <summary>A pointer to a null-terminated UTF-16 string that the callee may write (LPWSTR).</summary>
public readonly unsafe struct PWSTR
{
    public readonly char* Value;

    public PWSTR(char* value) => Value = value;

    public static implicit operator PWSTR(char* value) => new(value);
}

/// <summary>A pointer to a null-terminated UTF-16 string that the callee only reads (LPCWSTR).</summary>
public readonly unsafe struct PCWSTR
{
    public readonly char* Value;

    public PCWSTR(char* value) => Value = value;

    public static implicit operator PCWSTR(char* value) => new(value);
}

/// <summary>A pointer to a list of null-terminated UTF-16 strings ended by an empty one (PZZWSTR).</summary>
public readonly unsafe struct PZZWSTR
{
    public readonly char* Value;

    public PZZWSTR(char* value) => Value = value;
}

/// <summary>The first message parameter (WPARAM), pointer-sized and unsigned.</summary>
public readonly struct WPARAM
{
    public readonly nuint Value;

    public WPARAM(nuint value) => Value = value;

    public static implicit operator WPARAM(nuint value) => new(value);
}

/// <summary>The second message parameter (LPARAM), pointer-sized and signed.</summary>
public readonly struct LPARAM
{
    public readonly nint Value;

    public LPARAM(nint value) => Value = value;

    public static implicit operator LPARAM(nint value) => new(value);
}

/// <summary>A window procedure's result (LRESULT).</summary>
public readonly struct LRESULT
{
    public readonly nint Value;

    public LRESULT(nint value) => Value = value;
}

/// <summary>A COM-style result code: negative values are failures.</summary>
public readonly struct HRESULT
{
    public readonly int Value;

    public HRESULT(int value) => Value = value;

    public bool Succeeded => Value >= 0;
}

/// <summary>A GDI colour: red in the low byte, then green, then blue (0x00BBGGRR).</summary>
public readonly struct COLORREF
{
    public readonly uint Value;

    public COLORREF(uint value) => Value = value;
}

/// <summary>A locally unique identifier, such as a display adapter's.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct LUID
{
    public uint LowPart;
    public int HighPart;
}

/// <summary>A rectangle by its edges; right and bottom are exclusive.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;

    public RECT(int left, int top, int right, int bottom)
    {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
    }
}

/// <summary>A point of two 32-bit coordinates.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINTL
{
    public int x;
    public int y;
}

/// <summary>The system error codes (winerror.h) that callers compare with.</summary>
public enum WIN32_ERROR : uint
{
    ERROR_SUCCESS = 0,
    ERROR_INVALID_HANDLE = 6,
    ERROR_NOT_READY = 21,
    ERROR_GEN_FAILURE = 31,
    ERROR_DEV_NOT_EXIST = 55,
    ERROR_NO_SUCH_DEVICE = 433,
    ERROR_DEVICE_NOT_CONNECTED = 1167,
}

/// <summary>What WaitForSingleObject returns.</summary>
public enum WAIT_EVENT : uint
{
    WAIT_OBJECT_0 = 0x00000000,
    WAIT_ABANDONED = 0x00000080,
    WAIT_TIMEOUT = 0x00000102,
    WAIT_FAILED = 0xFFFFFFFF,
}

/// <summary>A local memory handle (HLOCAL), as LocalFree takes it.</summary>
public readonly unsafe struct HLOCAL
{
    public readonly void* Value;

    public HLOCAL(void* value) => Value = value;
}
