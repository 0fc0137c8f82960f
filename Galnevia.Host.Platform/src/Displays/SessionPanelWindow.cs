/*
 * What the panel windows share about being seen and pressed: how long after it comes up a press
 * on the panel counts, and whether a window is uncovered, judged by walking the windows above it
 * in the z-order and looking for a visible, uncloaked one that overlaps it.
 */
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

/// <summary>The Disconnect panel's window.</summary>
public sealed partial class SessionPanelWindow
{
    /// <summary>How long after the panel comes up its button is armed: a press before then is refused.</summary>
    public static TimeSpan ArmAfter { get; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Whether nothing covers <paramref name="window"/>: it is visible, and no visible window that
    /// is not cloaked lies above it and overlaps it.
    /// </summary>
    public static unsafe bool Unobscured(HWND window)
    {
        RECT mine;
        if (!PInvoke.IsWindowVisible(window) || !PInvoke.GetWindowRect(window, &mine))
        {
            return false;
        }

        for (var above = PInvoke.GetWindow(window, GET_WINDOW_CMD.GW_HWNDPREV);
             !above.IsNull;
             above = PInvoke.GetWindow(above, GET_WINDOW_CMD.GW_HWNDPREV))
        {
            RECT theirs;
            if (!PInvoke.IsWindowVisible(above) || IsCloaked(above) || !PInvoke.GetWindowRect(above, &theirs))
            {
                continue;
            }

            // Edges are exclusive on the right and at the bottom, so windows that only touch do not overlap.
            if (theirs.left < mine.right && mine.left < theirs.right && theirs.top < mine.bottom && mine.top < theirs.bottom)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A window the compositor hides counts as not there; a failed question counts as not cloaked.</summary>
    private static unsafe bool IsCloaked(HWND window)
    {
        uint cloaked = 0;
        return PInvoke.DwmGetWindowAttribute(window, DWMWINDOWATTRIBUTE.DWMWA_CLOAKED, &cloaked, sizeof(uint)).Succeeded && cloaked != 0;
    }
}
