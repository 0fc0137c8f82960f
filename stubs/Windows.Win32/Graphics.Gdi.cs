/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Graphics.Gdi:
 * the GDI handles (device contexts, bitmaps, brushes, fonts, monitors), the DIB and paint
 * structures, the monitor information and the flag sets the GDI calls take, laid out as wingdi.h
 * and winuser.h declare them.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Gdi;

/// <summary>A device context handle (HDC).</summary>
public readonly unsafe struct HDC
{
    public readonly void* Value;

    public HDC(void* value) => Value = value;

    public static HDC Null => default;

    public bool IsNull => Value == null;
}

/// <summary>Any GDI object handle (HGDIOBJ): bitmaps, brushes and fonts are selected and deleted as one.</summary>
public readonly unsafe struct HGDIOBJ
{
    public readonly void* Value;

    public HGDIOBJ(void* value) => Value = value;

    public HGDIOBJ(nint value) => Value = (void*)value;

    public bool IsNull => Value == null;
}

/// <summary>A bitmap handle (HBITMAP), usable wherever an HGDIOBJ is.</summary>
public readonly unsafe struct HBITMAP
{
    public readonly void* Value;

    public HBITMAP(void* value) => Value = value;

    public bool IsNull => Value == null;

    public static implicit operator HGDIOBJ(HBITMAP value) => new(value.Value);
}

/// <summary>A brush handle (HBRUSH), usable wherever an HGDIOBJ is.</summary>
public readonly unsafe struct HBRUSH
{
    public readonly void* Value;

    public HBRUSH(void* value) => Value = value;

    public static HBRUSH Null => default;

    public static implicit operator nint(HBRUSH value) => (nint)value.Value;

    public static implicit operator HGDIOBJ(HBRUSH value) => new(value.Value);
}

/// <summary>A font handle (HFONT), usable wherever an HGDIOBJ is.</summary>
public readonly unsafe struct HFONT
{
    public readonly void* Value;

    public HFONT(void* value) => Value = value;

    public static implicit operator nint(HFONT value) => (nint)value.Value;

    public static implicit operator HGDIOBJ(HFONT value) => new(value.Value);
}

/// <summary>A display monitor handle (HMONITOR).</summary>
public readonly unsafe struct HMONITOR : IEquatable<HMONITOR>
{
    public readonly void* Value;

    public HMONITOR(void* value) => Value = value;

    public static bool operator ==(HMONITOR left, HMONITOR right) => left.Value == right.Value;

    public static bool operator !=(HMONITOR left, HMONITOR right) => left.Value != right.Value;

    public bool Equals(HMONITOR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HMONITOR other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}

/// <summary>The header of a device-independent bitmap.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BITMAPINFOHEADER
{
    public uint biSize;
    public int biWidth;
    /// <summary>Negative for a top-down bitmap.</summary>
    public int biHeight;
    public ushort biPlanes;
    public ushort biBitCount;
    public uint biCompression;
    public uint biSizeImage;
    public int biXPelsPerMeter;
    public int biYPelsPerMeter;
    public uint biClrUsed;
    public uint biClrImportant;
}

/// <summary>One colour-table entry of a DIB.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RGBQUAD
{
    public byte rgbBlue;
    public byte rgbGreen;
    public byte rgbRed;
    public byte rgbReserved;
}

/// <summary>A DIB's header and the first entry of its colour table.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BITMAPINFO
{
    public BITMAPINFOHEADER bmiHeader;
    public RGBQUAD bmiColors;
}

/// <summary>What BeginPaint fills in and EndPaint takes back.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct PAINTSTRUCT
{
    public HDC hdc;
    public BOOL fErase;
    public RECT rcPaint;
    public BOOL fRestore;
    public BOOL fIncUpdate;
    public fixed byte rgbReserved[32];
}

/// <summary>A monitor's bounds and work area, in virtual-screen coordinates.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MONITORINFO
{
    public uint cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    /// <summary>MONITORINFOF_PRIMARY (1) marks the primary monitor.</summary>
    public uint dwFlags;
}

/// <summary>MONITORINFO followed by the monitor's GDI device name.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MONITORINFOEXW
{
    public MONITORINFO monitorInfo;
    public CharArray32 szDevice;
}

/// <summary>
/// A device's initialization and display settings (DEVMODEW, 220 bytes). Both unions are shown by
/// their display members; the printer members share the same bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct DEVMODEW
{
    public fixed char dmDeviceName[32];
    public ushort dmSpecVersion;
    public ushort dmDriverVersion;
    public ushort dmSize;
    public ushort dmDriverExtra;
    public uint dmFields;
    public POINTL dmPosition;
    public uint dmDisplayOrientation;
    public uint dmDisplayFixedOutput;
    public short dmColor;
    public short dmDuplex;
    public short dmYResolution;
    public short dmTTOption;
    public short dmCollate;
    public fixed char dmFormName[32];
    public ushort dmLogPixels;
    public uint dmBitsPerPel;
    public uint dmPelsWidth;
    public uint dmPelsHeight;
    public uint dmDisplayFlags;
    public uint dmDisplayFrequency;
    public uint dmICMMethod;
    public uint dmICMIntent;
    public uint dmMediaType;
    public uint dmDitherType;
    public uint dmReserved1;
    public uint dmReserved2;
    public uint dmPanningWidth;
    public uint dmPanningHeight;
}

/// <summary>Whether a DIB's colour table holds RGB values or palette indexes.</summary>
public enum DIB_USAGE : uint
{
    DIB_RGB_COLORS = 0,
}

/// <summary>Raster operations for BitBlt.</summary>
[Flags]
public enum ROP_CODE : uint
{
    SRCCOPY = 0x00CC0020,
    /// <summary>Also copies windows layered on top of the source.</summary>
    CAPTUREBLT = 0x40000000,
}

/// <summary>Which monitor to answer with when the window or rectangle is on none.</summary>
public enum MONITOR_FROM_FLAGS : uint
{
    MONITOR_DEFAULTTONEAREST = 0x00000002,
}

/// <summary>How text and hatched brushes fill their background.</summary>
public enum BACKGROUND_MODE : int
{
    TRANSPARENT = 1,
    OPAQUE = 2,
}

/// <summary>DrawText's formatting options.</summary>
[Flags]
public enum DRAW_TEXT_FORMAT : uint
{
    DT_LEFT = 0x00000000,
    DT_CENTER = 0x00000001,
    DT_RIGHT = 0x00000002,
    DT_VCENTER = 0x00000004,
    DT_SINGLELINE = 0x00000020,
    DT_CALCRECT = 0x00000400,
    DT_NOPREFIX = 0x00000800,
    DT_END_ELLIPSIS = 0x00008000,
}

/// <summary>A font's character set, as CreateFont takes it.</summary>
public enum FONT_CHARSET : uint
{
    DEFAULT_CHARSET = 1,
}

/// <summary>How closely a font must match the requested size and pitch.</summary>
public enum FONT_OUTPUT_PRECISION : uint
{
    OUT_DEFAULT_PRECIS = 0,
}

/// <summary>How characters partly outside the clipping region are clipped.</summary>
public enum FONT_CLIP_PRECISION : uint
{
    CLIP_DEFAULT_PRECIS = 0,
}

/// <summary>How carefully a font's glyphs are drawn.</summary>
public enum FONT_QUALITY : uint
{
    CLEARTYPE_QUALITY = 5,
}
