/*
 * Runs caller work on its own desktop thread, lists monitors and candidate top-level windows, and
 * applies a viewer-requested placement to one window. Apply and WindowWalk share one coordinate
 * rule: placement rectangles are shifted by the primary monitor's work-area origin from
 * WorkspaceOrigin. Apply subtracts that origin and WindowWalk adds it, so a reported rectangle can
 * be sent back unchanged. The two enumeration callbacks are unmanaged-callable and expect their
 * LPARAM to be a GCHandle to a List<DesktopMonitor> or a WindowWalk. They swallow every exception
 * and always return true, so one unreadable entry never stops the walk.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Host.Platform.Sessions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// The Win32 implementation of <see cref="IDesktopWindows"/>: a window-station/desktop
/// job, <c>EnumDisplayMonitors</c>, <c>EnumWindows</c>,
/// <c>GetWindowPlacement</c>/<c>SetWindowPlacement</c>.
/// </summary>
public sealed partial class DesktopWindows : IDesktopWindows
{
    private const uint PlacementAsync = 4u;
    private const uint PlacementRestoreToMaximized = 2u;
    /// <summary>
    /// Masked against MONITORINFO.dwFlags in EnumerateMonitor to mark the primary monitor.
    /// </summary>
    private const uint MonitorPrimary = 1u;

    public Task OnDesktop(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Continuations run asynchronously, so code awaiting the task is not resumed on the
        // shepherd thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                // Each call starts a fresh thread; RunOn gets the desktop name and a lambda that
                // returns true, and any exception from RunOn or from work faults the returned task
                // instead of escaping the thread.
                InputDesktop.RunOn("Default", () => { work(); return true; });
                done.SetResult();
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        })
        {
            // A background thread never keeps the process alive while a work item is still
            // running.
            IsBackground = true,
            Name = "Galnevia window shepherd",
        }.Start();
        return done.Task;
    }

    public unsafe bool Apply(IntPtr handle, WindowPlacement placement)
    {
        var window = (HWND)handle;
        // A handle that is no longer a window, or whose placement cannot be read, yields false and
        // nothing is changed.
        if (!PInvoke.IsWindow(window))
        {
            return false;
        }
        // GetWindowPlacement needs length set to the structure size before the call.
        var current = new WINDOWPLACEMENT
        {
            length = (uint)sizeof(WINDOWPLACEMENT),
        };
        if (!PInvoke.GetWindowPlacement(window, ref current))
        {
            return false;
        }
        // Placement positions are workspace coordinates (relative to the primary
        // monitor's work area), while the viewer sends virtual-screen coordinates.
        var (originX, originY) = WorkspaceOrigin(Monitors());
        var on = placement.Normal;
        // The requested rectangle is kept in virtual-screen coordinates for the MonitorFromRect
        // comparison below; e.g. with a primary work area starting at (48, 0), a requested Left of
        // 100 is stored as 52 in rcNormalPosition.
        RECT beforeMove = new(on.Left, on.Top, on.Right, on.Bottom);
        current.rcNormalPosition = new(on.Left - originX, on.Top - originY, on.Right - originX, on.Bottom - originY);
        // Keep only the restore-to-maximized bit and apply the placement
        // asynchronously, so a window on another input queue cannot block the call.
        current.flags = (current.flags & WINDOWPLACEMENT_FLAGS.WPF_RESTORETOMAXIMIZED)
                      | WINDOWPLACEMENT_FLAGS.WPF_ASYNCWINDOWPLACEMENT;
        switch (placement.State)
        {
            // Minimized still stores the new restore rectangle, but shows the window minimized
            // without activating it.
            case WindowState.Minimized:
                current.showCmd = SHOW_WINDOW_CMD.SW_SHOWMINNOACTIVE;
                break;
            case WindowState.Maximized:
                // A window already maximized where the placement says it should be
                // needs only the un-minimize (which restores it maximized): Explorer
                // re-dock-aligns - and laggily redraws - on a maximized placement
                // whose position it reports as drifted from the work area by a frame
                // or two at each open.
                if (PInvoke.IsZoomed(window)
                    && PInvoke.MonitorFromWindow(window, MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST)
                    == PInvoke.MonitorFromRect(in beforeMove, MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST))
                {
                    current.showCmd = SHOW_WINDOW_CMD.SW_SHOWNA;
                    break;
                }
                // Move the restore rectangle first with a non-maximizing show
                // command, then maximize on the monitor it now lands in.
                current.showCmd = SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE;
                // If this first placement fails, the method returns false without trying to
                // maximize.
                if (!PInvoke.SetWindowPlacement(window, current))
                {
                    return false;
                }
                // The final SetWindowPlacement reuses the same restore rectangle and flags, so the
                // window maximizes on the monitor that now holds that rectangle.
                current.showCmd = SHOW_WINDOW_CMD.SW_SHOWMAXIMIZED;
                break;
            default:
                // Restore without activating: activating would raise the window
                // and steal focus.
                current.showCmd = SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE;
                break;
        }
        return PInvoke.SetWindowPlacement(window, current);
    }

    /// <summary>
    /// Returns the top-left of the work area of the monitor chosen by WindowPlan.PrimaryOf; an
    /// empty list gives (0, 0), so coordinates pass through unshifted.
    /// </summary>
    internal static (int X, int Y) WorkspaceOrigin(IReadOnlyList<DesktopMonitor> monitors)
    {
        if (monitors.Count == 0)
        {
            return (0, 0);
        }
        var workArea = monitors[WindowPlan.PrimaryOf(monitors)].WorkArea;
        return (workArea.Left, workArea.Top);
    }

    /// <summary>Destination monitors and each monitor's usable work area.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe BOOL EnumerateMonitor(HMONITOR monitor, HDC hdc, RECT* rect, LPARAM state)
    {
        try
        {
            // The cbSize of the extended structure makes GetMonitorInfo also fill szDevice, and
            // the pointer cast works because MONITORINFOEXW begins with MONITORINFO.
            var info = new MONITORINFOEXW
            {
                monitorInfo = new MONITORINFO { cbSize = (uint)sizeof(MONITORINFOEXW) },
            };
            // A monitor whose info cannot be read is skipped; the others are appended in
            // enumeration order with bounds, work area, primary flag and handle.
            if (PInvoke.GetMonitorInfo(monitor, (MONITORINFO*)&info))
            {
                var b = info.monitorInfo.rcMonitor;
                var w = info.monitorInfo.rcWork;
                ((List<DesktopMonitor>)GCHandle.FromIntPtr(state.Value).Target!).Add(new DesktopMonitor(
                    info.szDevice.ToString(),
                    new PixelRect(b.left, b.top, b.right, b.bottom),
                    new PixelRect(w.left, w.top, w.right, w.bottom),
                    (info.monitorInfo.dwFlags & MonitorPrimary) != 0,
                    (nint)monitor.Value));
            }
        }
        catch (Exception)
        {
            // Never let an unmanaged-callable-pointer throw into user32.
        }
        return true;
    }

    /// <summary>Top-level windows in Z-order, top-most first.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static BOOL EnumerateWindow(HWND window, LPARAM state)
    {
        try
        {
            ((WindowWalk)GCHandle.FromIntPtr(state.Value).Target!).Consider(window);
        }
        catch (Exception)
        {
            // Never let an unmanaged-callable-pointer throw into user32.
        }
        return true;
    }

    /// <summary>
    /// Candidate windows top-down. Everything that fails to read is skipped, not
    /// fatal — other processes' windows are not ours to interpret.
    /// </summary>
    private sealed class WindowWalk((int X, int Y) origin)
    {
        public List<DesktopWindow> Windows { get; } = [];

        /// <summary>
        /// Filters in order: visible, both caption style bits set, not a tool window, not cloaked,
        /// readable placement and a non-empty rectangle; anything that fails a check is dropped
        /// silently.
        /// </summary>
        public unsafe void Consider(HWND window)
        {
            if (!PInvoke.IsWindowVisible(window))
            {
                return;
            }
            // IsWindowVisible is not enough: Explorer's always-running
            // NotifyIconOverflowWindow (the tray's hidden-icons pane) is visible,
            // owner-less, unowned, non-tool and never shown - indistinguishable
            // from a real window unless the composition cloak is asked.
            if (((WINDOW_STYLE)(uint)PInvoke.GetWindowLong(window, WINDOW_LONG_PTR_INDEX.GWL_STYLE)
                    & WINDOW_STYLE.WS_CAPTION) != WINDOW_STYLE.WS_CAPTION
                || ((WINDOW_EX_STYLE)(uint)PInvoke.GetWindowLong(window, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE))
                    .HasFlag(WINDOW_EX_STYLE.WS_EX_TOOLWINDOW)
                || IsCloaked(window))
            {
                return;
            }
            var placement = new WINDOWPLACEMENT { length = (uint)sizeof(WINDOWPLACEMENT) };
            if (!PInvoke.GetWindowPlacement(window, ref placement))
            {
                return;
            }
            // Deliberately not GetWindowRect: the normal (restored) position is what
            // SetWindowPlacement takes back, so reports and moves use the same space.
            var pr = placement.rcNormalPosition;
            // Adds the workspace origin back, the inverse of Apply's subtraction, so the reported
            // rectangle is in virtual-screen coordinates.
            var rect = new PixelRect(pr.left + origin.X, pr.top + origin.Y, pr.right + origin.X, pr.bottom + origin.Y);
            if (rect.IsEmpty)
            {
                return;
            }
            // Iconic is checked first, so a minimized window reports Minimized even if it would
            // restore maximized.
            var state = PInvoke.IsIconic(window) ? WindowState.Minimized
                      : PInvoke.IsZoomed(window) ? WindowState.Maximized
                      : WindowState.Normal;
            // Only the process id from the out parameter is kept; the thread id returned is
            // ignored.
            PInvoke.GetWindowThreadProcessId(window, out var pid);
            Windows.Add(new DesktopWindow((nint)window.Value, pid, ClassOf(window), TitleOf(window),
                new WindowPlacement(state, rect)));
        }

        private static unsafe bool IsCloaked(HWND window)
        {
            uint cloaked = 0;
            // A failed DWM query counts as not cloaked, so the window is kept.
            return PInvoke.DwmGetWindowAttribute(window, DWMWINDOWATTRIBUTE.DWMWA_CLOAKED,
                &cloaked, sizeof(uint)).Succeeded && cloaked != 0;
        }

        private static unsafe string ClassOf(HWND window)
        {
            const int capacity = 128;
            char* buffer = stackalloc char[capacity];
            // Class names longer than the 128-character buffer come back truncated; a zero or
            // failed length gives an empty string.
            var length = PInvoke.GetClassName(window, new PWSTR(buffer), capacity);
            return length <= 0 ? "" : new string(buffer, 0, length);
        }

        private static unsafe string TitleOf(HWND window)
        {
            const int capacity = 256;
            char* buffer = stackalloc char[capacity];
            // InternalGetWindowText reads the stored title without messaging the owning thread, so
            // a hung window cannot stall the walk; titles are cut to 256 characters and a failure
            // gives an empty string.
            var length = PInvoke.InternalGetWindowText(window, new PWSTR(buffer), capacity);
            return length <= 0 ? "" : new string(buffer, 0, length);
        }
    }
}
