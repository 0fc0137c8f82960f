/*
 * Builds one Console session line from link telemetry and an optional frame rate, and flags
 * whether the connection path is relayed.
 */
namespace Galnevia.Host.Runtime;

// A receiver's link telemetry rendered for the Console's Session metrics.

using Galnevia.Host.Core;
using Galnevia.Transport;

/// <summary>
///   Shapes received <see cref="LinkView"/> telemetry into Console session lines.
/// </summary>
internal static class SessionLinkLines
{
    /// <summary>
    ///   Returns the receiver link line, or none while telemetry is stale.
    /// </summary>
    public static SessionLinkLine? Of(ConnectionPath? path, LinkView link, int? fps)
    {
        // A line needs all three conditions: a known path, a fresh report and a positive round
        // trip. Stale telemetry, no path, or a round trip of zero or less all yield null.
        if (path is { } connectionPath && link.Fresh && link.RoundTripMs > 0)
        {
            return new SessionLinkLine(
                connectionPath is ConnectionPath.Relay,
                fps,
                link.RoundTripMs);
        }
        return null;
    }
}
