/*
 * Carries the host's monitor list as a session message. It replaces the record's generated
 * equality, which would compare the Monitors lists by reference, with a comparison of the lists
 * element by element.
 */
namespace Galnevia.Protocol.Session;

/// <summary>One pane the host could drive — its id, name, and size.</summary>
public readonly record struct SessionMonitor(byte Id, string Name, ushort Width, ushort Height);

/// <summary>
/// The host's list of physical monitors a session could use.
/// </summary>
/// <param name="Revision">The revision of the host's monitor set.</param>
/// <param name="Selected">The id of the selected monitor.</param>
/// <param name="Monitors">Every pane the host could drive, in the order it reports them.</param>
public sealed record PhysicalMonitorsMessage(
    uint Revision,
    byte Selected,
    IReadOnlyList<SessionMonitor> Monitors)
    : SessionMessage(SessionMessageType.PhysicalMonitors), IEquatable<PhysicalMonitorsMessage>
{
    /// <inheritdoc/>
    public bool Equals(PhysicalMonitorsMessage? other) =>
        other is not null &&
        Revision == other.Revision &&
        Selected == other.Selected &&
        Monitors.SequenceEqual(other.Monitors);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Hashes Revision, then Selected, then each monitor in order, matching Equals so that
        // equal lists in the same order hash alike. Each SessionMonitor compares its Name by
        // string value.
        var hash = new HashCode();
        hash.Add(Revision);
        hash.Add(Selected);
        foreach (var monitor in Monitors)
        {
            hash.Add(monitor);
        }

        return hash.ToHashCode();
    }

    public override PhysicalMonitorsMessage Copy() => this with { };
}
