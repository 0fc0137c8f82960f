/*
 * Reports one scale per connected monitor, where list position is the client-local display index.
 * Equality and hashing are overridden to compare list contents rather than the list reference.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Client to server (swarm only): the client's scale for each monitor it is connected to,
/// keyed by monitor index. Kept distinct from the start-time <see cref="StartSessionMessage"/>
/// preference.
/// </summary>
/// <param name="Monitors">The client's scale for each connected monitor, in connection order; a positional index within it is that monitor's client-local display index. At most the unsigned 8-bit count the frame header allows. Equality compares the list element by element.</param>
public sealed record MonitorScaleMessage(IReadOnlyList<MonitorScale> Monitors) : SessionMessage(SessionMessageType.MonitorScale)
{
	/// <summary>
	/// Compares element by element in order, so the same scales in a different order are unequal;
	/// the generated record equality would compare only the list reference.
	/// </summary>
	public bool Equals(MonitorScaleMessage? other) => other is not null && Monitors.SequenceEqual(other.Monitors);

	/// <summary>
	/// Adds the elements in order, so sequences equal under Equals hash the same.
	/// </summary>
	public override int GetHashCode()
	{
		var hash = new HashCode();
		foreach (var pair in Monitors)
		{
			hash.Add(pair);
		}

		return hash.ToHashCode();
	}

	/// <summary>
	/// The copy refers to the same list instance as the original.
	/// </summary>
	public override MonitorScaleMessage Copy() => this with { };
}
