/*
 * Maps a client's monitor-relative pointer coordinates to desktop coordinates and back. Build
 * fixes a rectangle for each monitor id once, taken from the OS when the matching virtual display
 * is active and otherwise from the layout. A map never changes after that, so a new layout needs a
 * new map. TryMap goes from monitor to desktop with clamping, and Locate goes from desktop to the
 * nearest monitor.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Everything a pointer test needs to know about where a client's monitors are.
///
/// A layout is expressed in the client's own coordinates, which only coincide with these when its monitors start
/// at the origin, so a pointer inside a monitor's span belongs on the virtual display at the offset it occupies here.
/// </summary>
internal sealed class PointerMap
{
    /// <summary>
    /// Keyed by the client's monitor id. It is filled once by Build and never changed afterwards,
    /// so reads take no lock.
    /// </summary>
    private readonly Dictionary<byte, Entry> _monitors;

    private PointerMap(Dictionary<byte, Entry> monitors)
    {
        _monitors = monitors;
    }

    /// <summary>
    /// A shared empty map, on which TryMap and Locate always fail.
    /// </summary>
    public static PointerMap Empty { get; } = new(new());

    /// <summary>How many monitors the mapping covers.</summary>
    public int Count => _monitors.Count;

    /// <summary>
    /// Where each monitor the client describes sits on this host.
    ///
    /// The OS's own answer wins for a monitor that is active with a size; otherwise the place on screen is the
    /// one the layout expects (<see cref="LayoutMapping.ExpectedRect"/>).
    /// </summary>
    public static PointerMap Build(
        MonitorLayout layout,
        IReadOnlyList<VirtualDisplay> displays,
        IReadOnlyList<DisplayTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(displays);
        ArgumentNullException.ThrowIfNull(targets);

        var monitors = new Dictionary<byte, Entry>(layout.Count);
        foreach (MonitorDescriptor descriptor in layout.Monitors)
        {
            // The layout's expected place is the fallback, and it is replaced below when the OS
            // reports the display.
            DesktopRect rect = LayoutMapping.ExpectedRect(layout, descriptor);

            VirtualDisplay? display = LayoutMapping.Find(displays, descriptor.Id);
            if (display is not null)
            {
                // The first target that matches the display's adapter and target id and is also
                // active with a size wins. A match that is inactive leaves the layout's rectangle
                // in place.
                foreach (DisplayTarget target in targets)
                {
                    if (target.AdapterLuid == display.AdapterLuid
                        && target.TargetId == display.TargetId
                        && target.Active
                        && target.Width > 0
                        && target.Height > 0)
                    {
                        rect = new DesktopRect(target.X, target.Y, target.Width, target.Height);
                        break;
                    }
                }
            }

            // An id that repeats in the layout overwrites the earlier entry.
            monitors[descriptor.Id] = new Entry(rect);
        }

        return new PointerMap(monitors);
    }

    public DesktopRect? RectOf(byte monitorId)
        => _monitors.TryGetValue(monitorId, out Entry value) ? value.Rect : null;

    public bool TryMap(byte monitorId, ushort x, ushort y, out int desktopX, out int desktopY)
    {
        if (!_monitors.TryGetValue(monitorId, out Entry value))
        {
            desktopX = desktopY = 0;
            return false;
        }

        // Coordinates past the edge stop on the last pixel: on a monitor at X 1920 that is 1280
        // wide, x 1500 maps to 3199. A zero width maps every x to the monitor's left edge.
        desktopX = value.Rect.X + Math.Min(x, Math.Max(value.Rect.Width - 1, 0));
        desktopY = value.Rect.Y + Math.Min(y, Math.Max(value.Rect.Height - 1, 0));
        return true;
    }

    public bool Locate(int desktopX, int desktopY, out byte monitorId, out ushort x, out ushort y)
    {
        monitorId = 0;
        x = y = 0;

        var found = false;
        var best = double.PositiveInfinity;
        // Monitors are tried in id order, and only a strictly smaller distance replaces the best
        // one. On a tie, the lowest id wins.
        foreach ((byte id, Entry entry) in _monitors.OrderBy(pair => pair.Key))
        {
            DesktopRect rect = entry.Rect;
            // Empty monitors are skipped, so a point never lands on one.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            // Clamped rather than required, so a pointer outside every monitor is read as on the nearest one.
            int cx = Math.Clamp(desktopX, rect.X, rect.X + rect.Width - 1);
            int cy = Math.Clamp(desktopY, rect.Y, rect.Y + rect.Height - 1);

            double dx = desktopX - cx;
            double dy = desktopY - cy;
            // The squared distance is enough for comparing. It is zero inside a monitor, so the
            // first monitor in id order that contains the point is kept. For monitors at X 0 and X
            // 1920, both 1920 by 1080, a point at (-50, 500) is 2500 from the first and goes there
            // as (0, 500).
            double distance = dx * dx + dy * dy;
            if (distance >= best)
            {
                continue;
            }

            best = distance;
            found = true;
            monitorId = id;
            // Offsets beyond the range of a ushort are capped before the cast.
            x = (ushort)Math.Min(cx - rect.X, ushort.MaxValue);
            y = (ushort)Math.Min(cy - rect.Y, ushort.MaxValue);
        }

        // False only when no monitor has a size, and the out values are then all zero.
        return found;
    }

    private readonly record struct Entry(DesktopRect Rect);
}
