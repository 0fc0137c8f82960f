/*
 * The two walks DesktopWindows reads the desktop with: EnumDisplayMonitors into a list of
 * monitors, and EnumWindows into a WindowWalk that keeps the windows a person can move, each
 * through the GCHandle the callbacks expect in their LPARAM.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;

namespace Galnevia.Host.Platform.Displays;

public sealed partial class DesktopWindows
{
    public unsafe IReadOnlyList<DesktopMonitor> Monitors()
    {
        var monitors = new List<DesktopMonitor>();
        var handle = GCHandle.Alloc(monitors);
        try
        {
            // No DC and no clip: every monitor of the virtual screen is visited.
            PInvoke.EnumDisplayMonitors(default(HDC), null, &EnumerateMonitor, GCHandle.ToIntPtr(handle));
        }
        finally
        {
            handle.Free();
        }
        return monitors;
    }

    public unsafe IReadOnlyList<DesktopWindow> Windows()
    {
        // The walk reports rectangles in virtual-screen coordinates, as Apply takes them back.
        var walk = new WindowWalk(WorkspaceOrigin(Monitors()));
        var handle = GCHandle.Alloc(walk);
        try
        {
            PInvoke.EnumWindows(&EnumerateWindow, GCHandle.ToIntPtr(handle));
        }
        finally
        {
            handle.Free();
        }
        return walk.Windows;
    }
}
