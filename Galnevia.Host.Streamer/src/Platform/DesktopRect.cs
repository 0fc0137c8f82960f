/*
 * Converts a client's monitor layout, step by step, into the values the display driver and the
 * desktop topology need. ToDriverRequests numbers the requests by position in the layout.
 * ToVirtualDisplays checks that the driver's monitors come back with those same positions as ids,
 * and tags each with the layout's monitor id. ToTopologyEntries looks those displays up by monitor
 * id through Find, to give each its size, refresh rate and the leaf's coordinates. ExpectedRect
 * stands apart from that chain and shifts a monitor's coordinates so the primary monitor sits at
 * 0,0. Every method is stateless and builds a fresh array, so entries always follow the layout's
 * order of monitors.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>A rectangle of the desktop, relative to the primary display's origin.</summary>
/// <param name="X">Its left edge.</param>
/// <param name="Y">Its top edge.</param>
/// <param name="Width">Its width, in pixels.</param>
/// <param name="Height">Its height, in pixels.</param>
internal readonly record struct DesktopRect(int X, int Y, int Width, int Height);

/// <summary>
/// Turns a monitor layout sent by the leaf into the driver's requests, the virtual displays the
/// driver created, the topology entries that place them, and the rectangles they should have.
/// </summary>
internal static class LayoutMapping
{
    /// <summary>Turns a session layout into the driver's request types.</summary>
    /// <param name="layout">The layout the client sent.</param>
    public static IReadOnlyList<VirtualMonitorRequest> ToDriverRequests(MonitorLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Sized by layout.Count and filled from layout.Monitors by index; an empty layout yields
        // an empty list.
        var requests = new VirtualMonitorRequest[layout.Count];

        for (var index = 0; index < requests.Length; index++)
        {
            var monitor = layout.Monitors[index];

            // The position in the layout becomes the request id, so the third monitor is asked for
            // as 2; ToVirtualDisplays later requires the driver to hand back these same ids in
            // this same order.
            requests[index] =
                new VirtualMonitorRequest(index, monitor.Width, monitor.Height, monitor.RefreshHz);
        }

        return requests;
    }

    /// <summary>Pairs the driver's connectors with the leaf's monitors, by index.</summary>
    /// <param name="layout">The layout the client sent.</param>
    /// <param name="created">What the driver reported, in the order monitors were asked for.</param>
    /// <param name="deviceName">How the connector appears as a desktop display device.</param>
    public static IReadOnlyList<VirtualDisplay> ToVirtualDisplays(
        MonitorLayout layout,
        IReadOnlyList<VirtualMonitor> created,
        Func<VirtualMonitor, string?> deviceName)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(created);
        ArgumentNullException.ThrowIfNull(deviceName);

        // A count mismatch fails before any pairing, so a short or long driver reply never leaves
        // monitors unpaired or connectors left over.
        if (created.Count != layout.Count)
        {
            throw new InvalidOperationException(
                $"the driver returned {created.Count} monitors for a layout of {layout.Count}");
        }

        // The driver numbers its connectors exactly as they were asked for, and the rest of the
        // pipeline numbers them by position in this list; if those ever came apart, every device
        // would be configured the wrong way round, so the assumption is checked rather than used.
        var displays = new VirtualDisplay[layout.Count];

        for (var index = 0; index < displays.Length; index++)
        {
            var monitor = created[index];

            // Example: if the driver returned ids 1,0 for a two-monitor layout, the first entry
            // fails here instead of handing monitor 0 the other connector.
            if (monitor.Id != index)
            {
                throw new InvalidOperationException($"the driver returned monitor {monitor.Id} where monitor {index} was asked for");
            }

            // The display is keyed by the leaf's monitor id, not by index, and is not a physical
            // one; deviceName may yield null, which is stored as it is.
            displays[index] = new VirtualDisplay(
                layout.Monitors[index].Id,
                monitor.AdapterLuid,
                monitor.TargetId,
                deviceName(monitor),
                Physical: false);
        }

        return displays;
    }

    /// <summary>
    /// The leaf's layout as topology entries for the virtual displays. Coordinates are the leaf's
    /// own, so the topology keeps its arrangement.
    /// </summary>
    /// <param name="layout">The layout the client sent.</param>
    /// <param name="displays">What the driver reported.</param>
    public static IReadOnlyList<VirtualOnlyEntry> ToTopologyEntries(
        MonitorLayout layout,
        IReadOnlyList<VirtualDisplay> displays)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(displays);

        var entries = new VirtualOnlyEntry[layout.Count];

        for (var index = 0; index < entries.Length; index++)
        {
            var monitor = layout.Monitors[index];
            // Looked up by monitor id rather than by index, so displays in any order are accepted;
            // one layout monitor without a display stops the whole conversion.
            var display = Find(displays, monitor.Id)
                ?? throw new InvalidOperationException($"no virtual display for monitor {monitor.Id}");

            // Size and refresh rate come from the layout and the connector's identity from the
            // driver's display, so each entry joins the two sources.
            entries[index] = new VirtualOnlyEntry(
                display.AdapterLuid,
                display.TargetId,
                monitor.Width,
                monitor.Height,
                monitor.RefreshHz,
                monitor.X,
                monitor.Y,
                monitor.Primary);
        }

        return entries;
    }

    /// <summary>The rectangle a monitor should have, relative to the primary display.</summary>
    /// <param name="layout">The layout the leaf sent.</param>
    /// <param name="monitor">Whose rectangle is wanted.</param>
    public static DesktopRect ExpectedRect(MonitorLayout layout, MonitorDescriptor monitor)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Example: with the primary at (1920, 0), a 1920x1080 monitor at (0, 0) gets X -1920, Y 0
        // and keeps its size; the primary itself always maps to 0,0.
        var origin = layout.Primary;

        return new DesktopRect(monitor.X - origin.X, monitor.Y - origin.Y, monitor.Width, monitor.Height);
    }

    /// <summary>The virtual display of a monitor, or <see langword="null"/> when there is none.</summary>
    /// <param name="displays">The displays this streamer added.</param>
    /// <param name="monitorId">The monitor whose display is wanted.</param>
    public static VirtualDisplay? Find(IReadOnlyList<VirtualDisplay> displays, byte monitorId)
    {
        // A linear scan that returns the first match, so if two displays shared a monitor id, the
        // later one would never be returned.
        foreach (var display in displays)
        {
            if (display.MonitorId == monitorId)
            {
                return display;
            }
        }

        return null;
    }
}
