using System.Net;

namespace Galnevia.Transport;

/// <summary>Configuration of the session sockets.</summary>
public sealed class SessionSocketOptions
{
    /// <summary>Cadence of re-announcing to the registrar.</summary>
    public TimeSpan RegisterInterval { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Cadence of hole-punch probe packets to each remote candidate.</summary>
    public TimeSpan PunchInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>How long hole punching is tried.</summary>
    public TimeSpan PunchTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Delay applied to server-sourced punch candidates.</summary>
    public TimeSpan? ServerSideCandidateDelay { get; init; } = TimeSpan.FromMilliseconds(300);

    /// <summary>Private addresses offered as punch candidates.</summary>
    public IReadOnlyList<IPAddress>? LocalAddresses { get; init; }

    /// <summary>Cadence of relay BIND requests.</summary>
    public TimeSpan RelayBindInterval { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>How long a direct connect is tried before relaying.</summary>
    public TimeSpan DirectConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Total time a connect waits for LiteNetLib to accept.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Total time a disconnect waits before the sockets are closed.</summary>
    public TimeSpan DisconnectTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Keep-alive cadence.</summary>
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Poll cadence for the network loops.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(1);

    /// <summary>Capacity of the bounded bulk receive queue.</summary>
    public int BulkQueueLimit { get; init; } = 2048;

    /// <summary>Address to bind; null for the default.</summary>
    public IPAddress? BindAddress { get; init; }

    /// <summary>Port to bind; 0 lets the OS choose.</summary>
    public int Port { get; init; }

    /// <summary>Simulated network impairment for the sockets; null for none.</summary>
    public LinkImpairment? Impairment { get; init; }

    /// <summary>Always relay.</summary>
    public bool ForceRelay { get; init; }

    /// <summary>Never use the relay.</summary>
    public bool DisableRelay { get; init; }
}
