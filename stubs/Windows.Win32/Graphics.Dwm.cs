/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Graphics.Dwm:
 * the window attributes DwmGetWindowAttribute reads, as dwmapi.h numbers them.
 */
namespace Windows.Win32.Graphics.Dwm;

/// <summary>A window attribute the desktop window manager keeps.</summary>
public enum DWMWINDOWATTRIBUTE : int
{
    /// <summary>Non-zero while the window is cloaked (present but never shown).</summary>
    DWMWA_CLOAKED = 14,
}
