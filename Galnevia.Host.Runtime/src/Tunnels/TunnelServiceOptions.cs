/*
 * The compiled settings of the tunnel service: whether it serves at all, whether a client may ask
 * for any address, whether administrators are reached by an asked SSH connection, and the limits
 * handed to each session's multiplexer. HostConfigOptions.ApplyTo narrows them from the host's
 * configuration; the limits default to the multiplexer's own.
 */
using Galnevia.Transport.Tunnels;

namespace Galnevia.Host.Runtime.Tunnels;

/// <summary>The tunnel service's switches and limits.</summary>
public sealed record TunnelServiceOptions
{
    /// <summary>The multiplexer's defaults, which the limits below start from.</summary>
    private static readonly TunnelMultiplexerOptions Multiplexer = new();

    /// <summary>Whether tunnels and SSH by number are served at all.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Whether a client may open tunnels to any address rather than only the PC's own services.</summary>
    public bool AllowAddresses { get; init; }

    /// <summary>Whether an asked SSH connection or key may lead to an administrator of the PC.</summary>
    public bool AskedAdmins { get; init; }

    /// <summary>The most tunnels one session may hold open at once, from 1 through 256.</summary>
    public int MaxTunnels { get; init; } = Multiplexer.MaxTunnels;

    /// <summary>The most unacknowledged bytes the peer may have in flight per tunnel.</summary>
    public int MaxOutstandingBytes { get; init; } = Multiplexer.MaxOutstandingBytes;
}
