/*
 * Reads the monitors a PC reported for Shown: Error says why a list cannot be planned on, and
 * Ordered puts it in the order the planner pairs it with this PC's screens, the primary first and
 * then by left and top edge, as LayoutPlanner.OrderScreens orders the local ones.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>The monitors a PC reports, as the Shown plan uses them.</summary>
internal static class HostMonitors
{
    /// <summary>
    /// Why the reported monitors cannot be used, or null: one to 16 of them, each of a size a
    /// session can carry, a refresh rate of 0 (unknown) up to the highest a session takes, and at
    /// most one primary.
    /// </summary>
    public static string? Error(IReadOnlyList<HostMonitor> monitors)
    {
        if (monitors is null)
        {
            return "The list of monitors is missing.";
        }

        if (monitors.Count is < 1 or > MonitorLayout.MaxMonitors)
        {
            return $"A PC reports 1 to {MonitorLayout.MaxMonitors} monitors.";
        }

        foreach (var monitor in monitors)
        {
            if (monitor is null)
            {
                return "A monitor is missing.";
            }

            if (monitor.Width is < LayoutPlanner.MinDimension or > LayoutPlanner.MaxDimension
                || monitor.Height is < LayoutPlanner.MinDimension or > LayoutPlanner.MaxDimension)
            {
                return $"A monitor is {LayoutPlanner.MinDimension} to {LayoutPlanner.MaxDimension} pixels wide and high.";
            }

            if (monitor.RefreshHz is < 0 or > LayoutPlanner.MaxRefreshHz)
            {
                return $"A monitor refreshes 0 to {LayoutPlanner.MaxRefreshHz} times a second.";
            }
        }

        return monitors.Count(monitor => monitor.Primary) > 1 ? "A PC has one primary monitor." : null;
    }

    /// <summary>The monitors with the primary first, then by left edge, then by top edge.</summary>
    public static IReadOnlyList<HostMonitor> Ordered(IReadOnlyList<HostMonitor> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        return monitors.OrderByDescending(monitor => monitor.Primary)
            .ThenBy(monitor => monitor.X)
            .ThenBy(monitor => monitor.Y)
            .ToArray();
    }
}
