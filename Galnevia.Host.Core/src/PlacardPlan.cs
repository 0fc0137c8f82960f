/*
 * Plans an extra text-only monitor under the reserved id 255, sized like a measured active display
 * and placed flush against the right edge of the layout. Choose returns null when no placard
 * should be added. Extend appends the one it returns. WithoutPlacard and Find tell the placard
 * apart from the other virtual displays by that id alone.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>
/// Placarden er ren tekst udenfor billedet. Den må ikke flytte den registrerede
/// virtuelle skærm, frigøre den rigtige skærm eller låne rigtige afstemninger.
/// </summary>
public static class PlacardPlan
{
    /// <summary>
    /// Choose refuses to add a second monitor with this id, and Find and WithoutPlacard match on
    /// it.
    /// </summary>
    public const byte MonitorId = 255;
    public const ushort RefreshHz = 60;

    /// <summary>Vælger den aktive skærms målte størrelse til placarden til højre for alt.</summary>
    public static MonitorDescriptor? Choose(
        MonitorLayout layout, IReadOnlyList<DisplayPath> paths)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(paths);
        if (layout.Count >= 16)
            return null;
        foreach (var monitor in layout.Monitors)
            if (monitor.Id == MonitorId)
                return null; // allerede oprettet

        // Prioritér primærflaget med vilje: to kloner kan stå aktive samtidigt,
        // og den i hjelmen bærbares måling ville skæve pladsen for hele sessionen.
        DisplayPath? reference = null;
        foreach (var path in paths)
        {
            // Kun aktive GDI-stier med en målt størrelse tæller.
            if (path.Kind != DisplayPathKind.Physical || !path.Active || path.Width <= 0 || path.Height <= 0)
                continue;
            // The first eligible path wins unless a later one is primary and the current choice is
            // not. With [A, B primary] the result is B; with [A primary, B primary] it stays A.
            if (reference is null || path.Primary && !reference.Primary)
                reference = path;
        }
        // The size must fit the ushort fields the descriptor is built with below.
        if (reference is null || reference.Width > ushort.MaxValue || reference.Height > ushort.MaxValue)
            return null;

        // Picks the monitor whose right edge X+Width lies furthest right, and on a tie keeps the
        // earlier one. For monitors at X=0, W=1920 and X=1920, W=2560, the placard goes at X=4480,
        // with the Y of the second.
        var right = layout.Monitors[0];
        foreach (var monitor in layout.Monitors)
            if (monitor.X + monitor.Width > right.X + right.Width)
                right = monitor;

        return new MonitorDescriptor(
            MonitorId,
            (ushort)reference.Width,
            (ushort)reference.Height,
            RefreshHz,
            right.X + right.Width,
            right.Y,
            false);
    }

    /// <summary>Returnerer layoutet med placarden tilføjet sidst.</summary>
    public static MonitorLayout Extend(MonitorLayout layout, MonitorDescriptor placard)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var monitors = layout.Monitors;
        // Makes a new array one longer, so existing monitors keep their order and the input layout
        // is not modified.
        var all = new MonitorDescriptor[monitors.Count + 1];
        var index = 0;
        foreach (var monitor in monitors)
            all[index++] = monitor;
        all[index] = placard;
        return new MonitorLayout(all);
    }

    /// <summary>Filtrér placarden fra før ressourcenavnene slås op: den har ingen.</summary>
    public static IReadOnlyList<VirtualDisplay> WithoutPlacard(IReadOnlyList<VirtualDisplay> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);
        // Always returns a new list, even when no placard is present.
        var result = new List<VirtualDisplay>(displays.Count);
        foreach (var display in displays)
            if (display.MonitorId != MonitorId)
                result.Add(display);
        return result;
    }

    /// <summary>Finder placarden blandt de virtuelle skærme.</summary>
    public static VirtualDisplay? Find(IReadOnlyList<VirtualDisplay> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);
        // Returns the first display carrying the id.
        foreach (var display in displays)
            if (display.MonitorId == MonitorId)
                return display;
        return null;
    }
}
