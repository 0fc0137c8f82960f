using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// Reconnects on the ticket the host renews to an established session at the motion's end.
/// </summary>
public static partial class SessionReturn
{
	/// <summary>
	/// The delay between two reconnection attempts, while the old tunnel still holds.
	/// </summary>
	public static readonly TimeSpan RetryPause = TimeSpan.FromMilliseconds(400);

	/// <summary>
	/// The time added to the deadline given by the host (<see cref="SessionMove.ReturnBy"/>),
	/// for the drop grace on the host and the clocks of the two sides.
	/// </summary>
	public static readonly TimeSpan Margin = TimeSpan.FromSeconds(5);
}
