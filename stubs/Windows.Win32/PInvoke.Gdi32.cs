/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the gdi32.dll functions:
 * P/Invoke declarations of the device context, DIB section, blit, object, text colour and font
 * calls, with the string overload of CreateDCW that callers use. Off Windows the DLL is absent and
 * each call throws DllNotFoundException.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    private const string Gdi32 = "GDI32.dll";

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern HDC CreateDCW(PCWSTR pwszDriver, PCWSTR pwszDevice, PCWSTR pszPort, DEVMODEW* pdm);

    /// <summary>A DC for a driver and device by name; the port and settings may be left out.</summary>
    public static HDC CreateDCW(string pwszDriver, string? pwszDevice, string? pszPort, DEVMODEW? pdm)
    {
        DEVMODEW settings = pdm.GetValueOrDefault();
        fixed (char* driver = pwszDriver)
        fixed (char* device = pwszDevice)
        fixed (char* port = pszPort)
        {
            return CreateDCW(driver, device, port, pdm.HasValue ? &settings : null);
        }
    }

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern HDC CreateCompatibleDC(HDC hdc);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern BOOL DeleteDC(HDC hdc);

    [DllImport(Gdi32, ExactSpelling = true, SetLastError = true)]
    public static extern HBITMAP CreateDIBSection(HDC hdc, BITMAPINFO* pbmi, DIB_USAGE usage, void** ppvBits, HANDLE hSection, uint offset);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern HGDIOBJ SelectObject(HDC hdc, HGDIOBJ h);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern BOOL DeleteObject(HGDIOBJ ho);

    [DllImport(Gdi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL BitBlt(HDC hdc, int x, int y, int cx, int cy, HDC hdcSrc, int x1, int y1, ROP_CODE rop);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern BOOL GdiFlush();

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern int SetBkMode(HDC hdc, BACKGROUND_MODE mode);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern COLORREF SetTextColor(HDC hdc, COLORREF color);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern HBRUSH CreateSolidBrush(COLORREF color);

    [DllImport(Gdi32, ExactSpelling = true, EntryPoint = "CreateFontW")]
    public static extern HFONT CreateFont(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight, uint bItalic, uint bUnderline, uint bStrikeOut, FONT_CHARSET iCharSet, FONT_OUTPUT_PRECISION iOutPrecision, FONT_CLIP_PRECISION iClipPrecision, FONT_QUALITY iQuality, uint iPitchAndFamily, PCWSTR pszFaceName);
}
