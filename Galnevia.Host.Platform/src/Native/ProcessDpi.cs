/*
 * Switches the process to per-monitor V2 DPI awareness with one system call.
 */
using Windows.Win32;
using Windows.Win32.UI.HiDpi;

namespace Galnevia.Host.Platform.Native;

/// <summary>
/// Declares the process DPI-aware (<c>SetProcessDpiAwarenessContext</c> with
/// <c>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2</c>).
/// </summary>
/// <remarks>
/// Without it Windows scales the windows and bitmaps of a DPI-unaware process on high-DPI monitors
/// and reports scaled metrics. The declaration must be applied before any window or graphics object
/// is created.
/// </remarks>
public static class ProcessDpi
{
    /// <summary>
    /// Declares the process <c>PER_MONITOR_AWARE_V2</c>. Returns False when the process context was
    /// already set (it can be set only once).
    /// </summary>
    public static unsafe bool EnablePerMonitorV2()
    {
        // The handle is the sentinel value -4 cast to a pointer, not an address. A refused call
        // returns false instead of throwing.
        return PInvoke.SetProcessDpiAwarenessContext(
            new DPI_AWARENESS_CONTEXT((void*)(nint)(-4)));
    }
}
