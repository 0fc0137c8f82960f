/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the dwmapi.dll functions: the
 * P/Invoke declaration of DwmGetWindowAttribute. Off Windows the DLL is absent and the call throws
 * DllNotFoundException.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    private const string Dwmapi = "dwmapi.dll";

    [DllImport(Dwmapi, ExactSpelling = true)]
    public static extern HRESULT DwmGetWindowAttribute(HWND hwnd, DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute);
}
