/*
 * Pairs a client's requested monitor layout with the host's real monitors and derives a frame rate
 * from the result. Pair sorts the client's monitors, matches them by index with the host monitors
 * in host order, and builds descriptors from host geometry under the client's ids. It then lets
 * MonitorLayout.TryCreate accept or refuse the result. Map narrows this to one client monitor and
 * one source monitor, reusing Pair. OpenRate caps a planned rate by the highest refresh rate in a
 * layout.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>Pairing the requested layout to the host's monitors — a pure decision. The client's
/// topology is mirrored onto the host's monitors, one to one; an illegal layout is refused, never
/// repaired.</summary>
public static class OpenLayout
{
    /// <summary>Pairs <paramref name="client"/>'s monitors with the host's in the host's order —
    /// one to one, the client's monitors ordered primary first, then by X, then by Y. Only as
    /// many monitors as both sides have are paired.</summary>
    /// <returns>A failure when the host has no monitor, reports an invalid monitor size or refresh
    /// rate, or the paired monitors do not form a layout.</returns>
    public static StepResult<(MonitorLayout Offered, IReadOnlyList<VirtualDisplay> Mapped)> Pair(
        MonitorLayout client, IReadOnlyList<PhysicalMonitor> pc)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(pc);
        // With no host monitor nothing can be paired, so this fails before any sorting.
        if (pc.Count == 0)
            return StepResult<(MonitorLayout Offered, IReadOnlyList<VirtualDisplay> Mapped)>.Failure(
                "the PC has no monitor");
        // Descending on the bool puts the primary monitor first. LINQ ordering is stable, so
        // monitors tied on X and Y keep the client's order.
        var order = client.Monitors
            .OrderByDescending(m => m.Primary)
            .ThenBy(m => m.X)
            .ThenBy(m => m.Y)
            .ToArray();
        // Monitors beyond the smaller side are dropped. For example, 3 client monitors and 2 host
        // monitors give 2 pairs.
        var count = Math.Min(client.Count, pc.Count);
        var monitors = new MonitorDescriptor[count];
        var mapped = new VirtualDisplay[count];
        MonitorLayout offered = default;
        for (var index = 0; index < count; index++)
        {
            var host = pc[index];
            // These ranges keep the ushort casts below from truncating. Only the host monitors
            // that get paired are checked.
            if (host.Width is < 1 or > ushort.MaxValue
                || host.Height is < 1 or > ushort.MaxValue
                || host.RefreshHz is < 1 or > ushort.MaxValue)
                return StepResult<(MonitorLayout Offered, IReadOnlyList<VirtualDisplay> Mapped)>.Failure(
                    "the PC reported an invalid monitor size or refresh rate");
            var id = order[index].Id;
            // A client rate of zero takes the host's rate. Otherwise the lower rate wins: a client
            // at 60 on a 48 Hz host gets 48.
            var refresh = order[index].RefreshHz == 0
                ? host.RefreshHz
                : Math.Min(host.RefreshHz, order[index].RefreshHz);
            // The client's id is kept, but size, position and the primary flag come from the host
            // monitor.
            monitors[index] = new MonitorDescriptor(
                id, (ushort)host.Width, (ushort)host.Height, (ushort)refresh,
                host.X, host.Y, host.Primary);
            mapped[index] = new VirtualDisplay(
                id, host.AdapterLuid, host.TargetId, host.DeviceName, Physical: true, host.Rotated);
        }
        // Legality is left entirely to TryCreate. A refused layout returns a failure unchanged.
        if (!MonitorLayout.TryCreate(monitors, out offered))
            return StepResult<(MonitorLayout Offered, IReadOnlyList<VirtualDisplay> Mapped)>.Failure(
                "the PC's monitors do not form a layout");
        return StepResult.From<(MonitorLayout Offered, IReadOnlyList<VirtualDisplay> Mapped)>(
            (offered, mapped));
    }
}

/// <summary>The hardware-truthful default rate a session advertises.</summary>
internal static class OpenRate
{
    /// <summary>A client asking the standard 60 on a 48 Hz panel runs at 48 — never above the
    /// monitor; a plan of zero takes the highest monitor rate.</summary>
    public static byte Of(byte planFps, MonitorLayout paired)
    {
        ArgumentNullException.ThrowIfNull(paired);
        // For example, a plan of 60 with a highest rate of 48 gives 48, and a plan of 0 gives 48.
        // The clamp bounds the result to 1–255, so a plan of 0 on a 300 Hz monitor gives 255.
        var highest = paired.Monitors.Max(monitor => monitor.RefreshHz);
        return (byte)Math.Clamp(
            planFps == 0 ? highest
            : Math.Min((int)planFps, highest),
            1, byte.MaxValue);
    }
}

/// <summary>The host-side mapping for one single-monitor session: the requested monitor's
/// physical mode drives the virtual display.</summary>
public static class OpenMonitorSelection
{
    /// <summary>The session's layout and the virtual display mapped from the source monitor's
    /// physical mode, made primary.</summary>
    /// <returns>A failure for any other client monitor count, or whatever
    /// <see cref="OpenLayout.Pair"/> refuses.</returns>
    public static StepResult<(MonitorLayout Offered, IReadOnlyList<VirtualDisplay> Mapped)> Map(
        MonitorLayout client, PhysicalMonitor source)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(source);
        if (client.Count != 1)
            return StepResult<(MonitorLayout Offered, IReadOnlyList<VirtualDisplay> Mapped)>.Failure(
                "one client monitor is required");
        // Passing a single host monitor limits the pairing to one. Primary is forced true whatever
        // the source's flag says.
        return OpenLayout.Pair(client, [source with { Primary = true }]);
    }
}
