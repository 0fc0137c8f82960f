using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Tunnels;

/// <summary>
/// The authority that decides, on the target, whether an incoming tunnel is connected, and then what its
/// other end is.
/// </summary>
public interface ITunnelAcceptor
{
    /// <summary>
    /// Decides whether the tunnel asked for by <paramref name="open"/> is accepted.
    /// </summary>
    ValueTask<TunnelAcceptance> AcceptAsync(TunnelOpenMessage open, CancellationToken cancellationToken);
}
