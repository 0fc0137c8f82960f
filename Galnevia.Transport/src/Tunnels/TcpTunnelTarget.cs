/*
 * Checks the target, builds a TCP client that is bound to the chosen local address when one is
 * given, and connects it under a token that fires on either the caller's cancellation or the
 * timeout. A cancellation caused only by the timer becomes a TimeoutException, while the caller's
 * own cancellation passes through unchanged. On every failure the client is disposed before the
 * exception is rethrown. On success the caller receives the client's network stream.
 */
using System.Net;
using System.Net.Sockets;

namespace Galnevia.Transport.Tunnels;

/// <summary>
/// The host-side half of a TCP port-forwarding tunnel: opens the ordinary TCP
/// connection that the tunnelled traffic is carried over to.
/// </summary>
public static class TcpTunnelTarget
{
    /// <summary>
    /// Connects to <paramref name="host"/>:<paramref name="port"/> from this
    /// host, within <paramref name="timeout"/>, optionally from
    /// <paramref name="localAddress"/>'s interface.
    /// </summary>
    /// <param name="host">A hostname or an address.</param>
    /// <param name="port">The TCP port of the target.</param>
    /// <param name="timeout">The budget for establishing the connection.</param>
    /// <param name="cancellationToken">Cancels the attempt: caller cancellation surfaces as the transport's own cancellation, not a timeout.</param>
    /// <param name="localAddress">
    /// The interface the connection leaves through - the socket is bound to
    /// that address before the connect - or <c>null</c> for the OS default.
    /// Its address family must match the target's; binding a v4 socket to a v6
    /// address, or the reverse, is the OS's refusal and surfaces as it is.
    /// </param>
    /// <returns>The connected stream, owning its socket.</returns>
    /// <exception cref="TimeoutException">The connection was not established within <paramref name="timeout"/>.</exception>
    /// <exception cref="SocketException">The target refused, or could not be reached at all.</exception>
    public static async Task<Stream> ConnectAsync(string host, int port, TimeSpan timeout,
        CancellationToken cancellationToken, IPAddress? localAddress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        // Valid ports run from 1 to 65535, so 0 or 65536 throws here, before any socket exists.
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);

        // The family-specific constructor creates the socket in the local address's family, so the
        // Bind below targets a socket of that family.
        var client = localAddress is null ? new TcpClient() : new TcpClient(localAddress.AddressFamily);
        try
        {
            // Disabling Nagle batching sends small tunnelled writes at once instead of holding
            // them back to coalesce.
            client.NoDelay = true;
            if (localAddress is not null)
            {
                // Port 0 leaves the ephemeral choice to the OS - the caller is naming
                // the route, not the socket.
                client.Client.Bind(new IPEndPoint(localAddress, 0));
            }

            // The linked source is cancelled by whichever comes first, the caller's token or the
            // timer set below; with a 5 s timeout and an uncancelled caller, limit.Token fires
            // after 5 s.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(timeout);
            try
            {
                // An address is connected by address; a name is left to the resolver.
                if (IPAddress.TryParse(host, out var address))
                {
                    await client.ConnectAsync(address, port, limit.Token).ConfigureAwait(false);
                }
                else
                {
                    await client.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates the two causes: if the caller's token is not cancelled,
                // only the timer can have fired; the format 0.# prints 2.5 s as "2.5" and 10 s as
                // "10".
                throw new TimeoutException(
                    $"No connection to {host}:{port} within {timeout.TotalSeconds:0.#} s.");
            }

            return client.GetStream();
        }
        catch
        {
            // The stream holds the socket only once a result is returned, so every
            // path that does not return one must free it here.
            client.Dispose();
            // A bare throw keeps the original exception and its stack after the client is freed.
            throw;
        }
    }
}
