/*
 * The seam the window shepherd moves windows through: running work on the shown desktop, listing
 * its monitors and windows, and placing one window; and the states a window is recorded in.
 * DesktopWindows is the Windows side.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>How a window is shown.</summary>
public enum WindowState
{
    Normal,
    Minimized,
    Maximized,
}

/// <summary>The monitors and top-level windows of the shown desktop.</summary>
public interface IDesktopWindows
{
    /// <summary>Runs <paramref name="work"/> on a thread attached to the shown desktop.</summary>
    Task OnDesktop(Action work);

    /// <summary>The monitors, in the order Windows lists them.</summary>
    IReadOnlyList<DesktopMonitor> Monitors();

    /// <summary>The windows a person can move, top-most first.</summary>
    IReadOnlyList<DesktopWindow> Windows();

    /// <summary>Places one window; false when it is gone or could not be placed.</summary>
    bool Apply(IntPtr handle, WindowPlacement placement);
}
