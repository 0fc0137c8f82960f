/*
 * Walks the top-level windows of one named desktop for TopLevelWindows: the desktop is opened with
 * the right to read and enumerate it, its windows are handed to VisitWindow with the shared walk's
 * GCHandle, and it is closed again. A desktop that cannot be opened adds nothing.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Galnevia.Host.Platform.Input;

public sealed partial class WindowsKeyboardWin32
{
    private static unsafe void EnumerateDesktop(string name, WindowWalk walk, GCHandle handle)
    {
        // The budget may already be spent on the desktop walked before.
        if (walk.Remaining <= 0)
        {
            return;
        }

        Windows.Win32.System.StationsAndDesktops.HDESK desktop;
        fixed (char* text = name)
        {
            desktop = PInvoke.OpenDesktop(new PCWSTR(text), 0, false, ReadAndEnumerateDesktop);
        }
        if (desktop.IsNull)
        {
            return;
        }

        try
        {
            PInvoke.EnumDesktopWindows(desktop, &VisitWindow, GCHandle.ToIntPtr(handle));
        }
        finally
        {
            PInvoke.CloseDesktop(desktop);
        }
    }
}
