/*
 * Announces an opened session with its monitor list. Messages are compared by the list's elements
 * in order rather than by list reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevia.Protocol.Session;

/// <summary>
/// host → viewer: the session is open. Also announces the monitors it covers.
/// </summary>
public sealed record SessionStartedMessage(IReadOnlyList<StartedMonitor> Monitors)
    : SessionMessage(SessionMessageType.SessionStarted)
{
    /// <summary>Structural equality over the monitor list — see <see cref="SessionMovedMessage.Equals"/>.</summary>
    public bool Equals(SessionStartedMessage? other)
        => other is not null && Monitors.SequenceEqual(other.Monitors);

    /// <summary>
    /// Mixes each monitor in list order, matching SequenceEqual, so order matters here just as it
    /// does in Equals. An empty list still yields a hash.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        foreach (StartedMonitor monitor in Monitors)
            hash.Add(monitor);
        return hash.ToHashCode();
    }

    public override SessionStartedMessage Copy() => this with { };
}
