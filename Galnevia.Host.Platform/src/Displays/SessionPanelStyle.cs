/*
 * Gathers the styles and SetWindowPos flags that keep the session panel a topmost popup which
 * never takes activation. It is a tool window, is shown without activating and refuses activation
 * on click. In secure mode, placing keeps its z-order and neither call adds SWP_SHOWWINDOW;
 * otherwise both calls show it.
 */
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

/// <summary>The facts about the panel window that must hold on every card.</summary>
internal static class SessionPanelStyle
{
    public static WINDOW_EX_STYLE ExtendedStyle =>
        WINDOW_EX_STYLE.WS_EX_TOPMOST
        | WINDOW_EX_STYLE.WS_EX_TOOLWINDOW
        | WINDOW_EX_STYLE.WS_EX_NOACTIVATE;
    public static WINDOW_STYLE Style => WINDOW_STYLE.WS_POPUP;
    public static SHOW_WINDOW_CMD ShowCommand => SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE;
    /// <summary>
    /// Returned from WM_MOUSEACTIVATE, the same value PlacardWindow uses, so clicks never activate
    /// the panel.
    /// </summary>
    public static int MouseActivate => 3; // MA_NOACTIVATE

    /// <summary>
    /// The flags for placing the panel: kept in its own z-order when <paramref name="secure"/>, shown otherwise.
    /// </summary>
    public static SET_WINDOW_POS_FLAGS PlaceFlags(bool secure)
    {
        return (secure
                ? SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOZORDER
                : SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
    }

    /// <summary>
    /// The flags for raising the panel without moving or sizing it; also shown unless <paramref name="secure"/>.
    /// </summary>
    public static SET_WINDOW_POS_FLAGS RaiseFlags(bool secure)
    {
        // Unlike PlaceFlags, this never includes SWP_NOZORDER, because changing the z-order is
        // what raising does.
        return secure
            ? SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE
            : SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW;
    }
}
