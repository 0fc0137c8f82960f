/*
 * Rules over a host's list of physical monitors, as it is reported to the signalling server.
 */
namespace Galnevia.Protocol;

/// <summary>What can be said about a list of <see cref="HostMonitor"/>s.</summary>
public static partial class HostMonitors
{
    /// <summary>
    /// Whether two lists hold the same monitors in the same order; two missing lists are the same,
    /// and a missing list differs from any list.
    /// </summary>
    public static bool Same(IReadOnlyList<HostMonitor>? first, IReadOnlyList<HostMonitor>? second)
        => first is null || second is null ? first is null && second is null : first.SequenceEqual(second);
}
