using Galnevia.Crypto.Tickets;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Host.Runtime.Trust;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Everything a production host runtime is built from, as one options object rather
/// than many constructor parameters.
/// </summary>
public sealed record HostRuntimeOptions
{
    /// <summary>The session pipeline's options (pacer, policies, cadence).</summary>
    public HostSessionOptions Session { get; init; } = new();

    /// <summary>The signalling layer's options (version, heartbeat, buffers).</summary>
    public HostSignalingOptions Signaling { get; init; } = new();

    /// <summary>The remote-session layer's options (veto, awake, asker timeouts).</summary>
    public RemoteSessionOptions Remote { get; init; } = new();

    /// <summary>The stream pair's options (capture, pacer, veto, log).</summary>
    public StreamControllerOptions Streams { get; init; } = new();

    /// <summary>The device redirector's limits and tuning constants.</summary>
    public DeviceRedirectorOptions Devices { get; init; } = new();

    /// <summary>The tunnel service's limits.</summary>
    public TunnelServiceOptions Tunnels { get; init; } = new();

    /// <summary>The host's clock, or null.</summary>
    public TimeProvider? TimeProvider { get; init; }

    /// <summary>
    /// The trust store's access to the host configuration directory, or null.
    /// Internal because the access type is the trust store's own.
    /// </summary>
    internal TrustFile.Access? TrustAccess { get; init; }

    /// <summary>
    /// The viewer-ticket verifier the listener applies ahead of the grant, or null for a
    /// listener that has none to verify with.
    /// </summary>
    public TicketVerifier? Tickets { get; init; }
}
