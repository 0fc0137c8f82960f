/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.UI.HiDpi: the
 * DPI awareness context handle that SetProcessDpiAwarenessContext takes.
 */
namespace Windows.Win32.UI.HiDpi;

/// <summary>
/// A DPI awareness context (DPI_AWARENESS_CONTEXT); the predefined ones are small negative sentinel
/// values, such as -4 for per-monitor aware v2.
/// </summary>
public readonly unsafe struct DPI_AWARENESS_CONTEXT
{
    public readonly void* Value;

    public DPI_AWARENESS_CONTEXT(void* value) => Value = value;
}
