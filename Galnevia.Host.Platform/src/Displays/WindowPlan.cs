/*
 * Plans window moves when the set of monitors changes, and flags windows the remote side can no
 * longer reach, all as pure functions on value records. Across pairs old monitors with new through
 * MapMonitors and finds each window's monitor with HomeOf. It scales the position with Transfer
 * when the monitor changes, then clamps it with Within, and emits a WindowMove only when the
 * rectangle really changes. OutOfReach stands apart: it checks whether a window's top strip still
 * lands on a reachable work area. No state is shared between calls.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>One desktop monitor: its name, full bounds, work area and whether it is the primary.</summary>
public readonly record struct DesktopMonitor(
    string Name,                        // "\\.\DISPLAY2"
    PixelRect Bounds,                   // full rectangle, desktop coordinates
    PixelRect WorkArea,                 // Bounds minus the taskbar
    bool Primary,
    nint Handle = 0)
{
    /// <summary>Same monitor, same place. <c>Handle</c> may differ between lookups.</summary>
    public bool SameAs(DesktopMonitor other) => Name == other.Name && Bounds == other.Bounds;

    public override string ToString() => $"{Name} {Bounds}{(Primary ? " primary" : "")}";
}

/// <summary>Where a window sits and how it is dressed. Minimize/maximize are recorded but not
/// altered, so a window returns to exactly the state it was in.</summary>
public readonly record struct WindowPlacement(
    WindowState State,                  // what we know it to be
    PixelRect Normal)                   // from where it was placed
{
    /// <summary>
    /// Normal windows print only the rectangle; any other state is appended in lower case.
    /// </summary>
    public override string ToString() =>
        State == WindowState.Normal ? $"{Normal}" : $"{Normal} {State.ToString().ToLowerInvariant()}";
}

/// <summary>One desktop window, by value.</summary>
public sealed record DesktopWindow(
    nint Handle,
    uint ProcessId,
    string ClassName,
    string Title,
    WindowPlacement Placement)
{
    // Titles can be secret (email subjects, credentials tabs): shortened in logs.
    public string Describe() =>
        $"'{(Title.Length > 48 ? Title[..47] + "…" : Title)}' ({ClassName}, pid {ProcessId})";
}

/// <summary>One move, and why. <see cref="Why"/> is what the log says about it.</summary>
public sealed record WindowMove(DesktopWindow Window, WindowPlacement Placement, string Why);

/// <summary>Which monitor matches which (host ID → guest ID), where the windows go and what is
/// unreachable. A pure function on values, so it is fixed by the tests rather than by running
/// two monitors.</summary>
public static class WindowPlan
{
    private const int TitleBar = 32;    // kept on a working area: always grabbable
    private const int GripWidth = 100;  // or else this much of it
    private const int GripHeight = 8;
    /// <summary>
    /// A window whose Left or Top is at least this far from zero, in either direction, counts as
    /// parked and is never reported out of reach.
    /// </summary>
    private const int Parked = 16000;   // everything Windows parks (-32000) or hides (nothing)

    /// <summary>True when no part of the arrangement lets the window be reached: off the
    /// monitor it is born on (a display lost in Takeover).</summary>
    /// <remarks>The window's own monitor is <c>reachable</c> too - losing the one display the
    /// viewer is on is the ordinary case this exists for, and it must see it happen.</remarks>
    public static bool OutOfReach(
        WindowPlacement placement,
        IReadOnlyList<DesktopMonitor> monitors,
        IReadOnlyList<DesktopMonitor> reachable)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        ArgumentNullException.ThrowIfNull(reachable);

        var normal = placement.Normal;
        // Minimized, empty and parked windows are never reported, and neither is anything when the
        // reachable list is empty.
        if (placement.State == WindowState.Minimized || normal.IsEmpty
            || reachable.Count == 0 || Math.Abs(normal.Left) >= Parked || Math.Abs(normal.Top) >= Parked)
            return false;

        if (placement.State == WindowState.Maximized)
        {
            // Maximized it has no head of its own: it is its monitor. The work area is the
            // whole monitor less the taskbar, so no test on `reachable` would ever say "off
            // the monitor it is born on". Only that monitor losing its guest path says so.
            int home = HomeOf(normal, monitors);
            // HomeOf returns -1 only for an empty monitor list, and then the maximized window is
            // not reported.
            return home >= 0 && !reachable.Any(m => m.SameAs(monitors[home]));
        }

        // A title bar on any guest working area keeps it.
        var head = new PixelRect(normal.Left, normal.Top, normal.Right,
            normal.Top + Math.Min(TitleBar, normal.Height));
        foreach (var monitor in reachable)
        {
            var area = monitor.WorkArea;
            int width = Math.Min(head.Right, area.Right) - Math.Max(head.Left, area.Left);
            int height = Math.Min(head.Bottom, area.Bottom) - Math.Max(head.Top, area.Top);
            // A work area counts when it overlaps the strip by at least 100 by 8 pixels, or by the
            // whole strip when that is smaller. For example, an 800-wide window at Left 1900
            // against a work area ending at 1920 overlaps by 20 and fails. With no overlap the
            // width or height goes negative and fails as well.
            if (width >= Math.Min(GripWidth, head.Width) && height >= Math.Min(GripHeight, head.Height))
                return false;
        }
        return true;
    }

    /// <summary>Every window that has to move: monitor n to monitor m, then that monitor's
    /// work area keeps it. The primary to the primary, so nothing moves when nothing changed.</summary>
    public static IReadOnlyList<WindowMove> Across(
        IReadOnlyList<DesktopWindow> windows,
        IReadOnlyList<DesktopMonitor> from,
        IReadOnlyList<DesktopMonitor> to)
    {
        ArgumentNullException.ThrowIfNull(windows);
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);

        if (to.Count == 0)
            return Array.Empty<WindowMove>();

        var map = MapMonitors(from, to);
        var primary = PrimaryOf(to);

        var moves = new List<WindowMove>();
        foreach (var window in windows)
        {
            var placement = window.Placement;
            var normal = placement.Normal;
            if (normal.IsEmpty)
                continue;

            // With no source monitor at all, the window goes to the target's primary.
            int home = HomeOf(normal, from);
            PixelRect moved;
            string why;
            // HomeOf gives -1 only when from is empty, because otherwise it falls back to the
            // nearest monitor.
            if (home < 0)
            {
                moved = Within(normal, to[primary].WorkArea);
                why = $"on no monitor -> {to[primary].Name}";
            }
            else
            {
                var source = from[home];
                var target = to[map[home]];
                // On the same monitor the window is only clamped. On another, its offset is scaled
                // from the source work area to the target's and then clamped, because Transfer
                // keeps the size and can push the window past the edge.
                moved = source.SameAs(target)
                    ? Within(normal, target.WorkArea)
                    : Within(Transfer(normal, source.WorkArea, target.WorkArea), target.WorkArea);
                why = source.SameAs(target) ? $"within {target.Name}" : $"{source.Name} -> {target.Name}";
            }

            // A window already inside its target keeps an equal rectangle and yields no move, so
            // an unchanged layout yields an empty list.
            if (moved == normal)
                continue;

            // The with expression keeps State, so a minimized or maximized window gets a new
            // normal rectangle but no change of state.
            moves.Add(new WindowMove(window, placement with { Normal = moved }, why));
        }
        return moves;
    }

    /// <summary>Primary to primary, and the rest in left-to-right order; any left over go to
    /// the target's primary.</summary>
    public static int[] MapMonitors(IReadOnlyList<DesktopMonitor> from, IReadOnlyList<DesktopMonitor> to)
    {
        var map = new int[from.Count];
        if (from.Count == 0 || to.Count == 0)
            return map;

        int fromPrimary = PrimaryOf(from), toPrimary = PrimaryOf(to);
        map[fromPrimary] = toPrimary;

        var rest = ByPosition(from, except: fromPrimary);
        var targets = ByPosition(to, except: toPrimary);
        for (int index = 0; index < rest.Count; index++)
            map[rest[index]] = index < targets.Count ? targets[index] : toPrimary;
        return map;
    }

    /// <summary>Index of the monitor holding most of the rectangle, the nearest one when none
    /// holds any of it (parked or off everything), or -1 with no monitors at all.</summary>
    public static int HomeOf(PixelRect normal, IReadOnlyList<DesktopMonitor> monitors)
    {
        int home = -1;
        long best = 0;
        for (int index = 0; index < monitors.Count; index++)
        {
            long area = normal.Overlap(monitors[index].Bounds);
            // The strict comparison keeps the lowest index on ties, and zero overlap everywhere
            // leaves home at -1 for the nearest-monitor pass.
            if (area > best)
            {
                home = index;
                best = area;
            }
        }
        if (home >= 0 || monitors.Count == 0)
            return home;

        long nearest = long.MaxValue;
        for (int index = 0; index < monitors.Count; index++)
        {
            long distance = normal.Distance(monitors[index].Bounds);
            if (distance < nearest)
            {
                home = index;
                nearest = distance;
            }
        }
        return home;
    }

    /// <summary>The rectangle kept whole inside the area: shrunk to the area when it is larger,
    /// moved inside, and left alone when the area is empty.</summary>
    public static PixelRect Within(PixelRect rect, PixelRect area)
    {
        if (area.IsEmpty)
            return rect;
        // Size shrinks first, so the lower clamp bound does not exceed the upper. For example, a
        // 2000x500 rectangle at (100,100) placed into a 1920x1040 area at the origin becomes 1920
        // wide at Left 0, and Top stays 100.
        int width = Math.Min(rect.Width, area.Width), height = Math.Min(rect.Height, area.Height);
        int left = Math.Clamp(rect.Left, area.Left, area.Right - width);
        int top = Math.Clamp(rect.Top, area.Top, area.Bottom - height);
        return PixelRect.FromSize(left, top, width, height);
    }

    /// <summary>Position scaled from one area to the other; the size is kept.</summary>
    public static PixelRect Transfer(PixelRect rect, PixelRect fromArea, PixelRect toArea)
    {
        // A source area of zero width or height keeps scale 1 instead of dividing by zero.
        double scaleX = fromArea.Width > 0 ? (double)toArea.Width / fromArea.Width : 1;
        double scaleY = fromArea.Height > 0 ? (double)toArea.Height / fromArea.Height : 1;
        // If the source area is 1920 wide and the target is 2560 wide from the same Left, scaleX
        // is 4/3, so Left 960 becomes 1280. Math.Round rounds exact halves to even.
        int left = toArea.Left + (int)Math.Round((rect.Left - fromArea.Left) * scaleX);
        int top = toArea.Top + (int)Math.Round((rect.Top - fromArea.Top) * scaleY);
        return PixelRect.FromSize(left, top, rect.Width, rect.Height);
    }

    /// <summary>The flagged one, or the first.</summary>
    public static int PrimaryOf(IReadOnlyList<DesktopMonitor> monitors)
    {
        for (int index = 0; index < monitors.Count; index++)
            if (monitors[index].Primary)
                return index;
        // This is also 0 for an empty list, so callers check Count before indexing with it.
        return 0;
    }

    private static List<int> ByPosition(IReadOnlyList<DesktopMonitor> monitors, int except)
    {
        var order = new List<int>();
        for (int index = 0; index < monitors.Count; index++)
            if (index != except)
                order.Add(index);
        // Monitors sort left to right, then top to bottom when they share a Left edge; the
        // excluded primary is paired separately by MapMonitors.
        order.Sort((first, second) =>
        {
            int left = monitors[first].Bounds.Left.CompareTo(monitors[second].Bounds.Left);
            return left != 0 ? left : monitors[first].Bounds.Top.CompareTo(monitors[second].Bounds.Top);
        });
        return order;
    }
}
