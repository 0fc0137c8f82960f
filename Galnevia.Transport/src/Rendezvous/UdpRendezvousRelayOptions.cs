/*
 * Holds the timing settings and a counters snapshot for a UDP rendezvous relay; the settings are
 * init-only and the counters are a readonly value struct.
 */
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Galnevia.Transport.Rendezvous;

/// <summary>Cadence and timer source for a rendezvous relay.</summary>
public sealed class UdpRendezvousRelayOptions
{
    /// <summary>
    /// Null unless it is set, because it has no default initializer.
    /// </summary>
    public TimeProvider? TimeProvider { get; init; }
    public TimeSpan RelayIdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan SweepInterval { get; init; } = TimeSpan.FromSeconds(1);
}

/// <summary>Dependency-free relay observation counters (no token or peer-address labels).</summary>
public readonly record struct UdpRendezvousRelayCounters(
    int Sessions,
    int RegisteredPeers,
    int ActiveRelays,
    long RelayedDatagrams,
    long RelayedBytes);
