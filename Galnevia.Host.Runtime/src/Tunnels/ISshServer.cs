/*
 * Abstracts the host's SSH server: its info, each user's administrator status, an account's
 * requested source address, and installing, removing and listing public keys, either plain or
 * marked with an SshKeyMark. A marked key is removed by account key rather than by its mark.
 * OpenAsync connects a tunnel's far end, by default over TCP.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Host.Runtime.Tunnels;

public interface ISshServer
{
    SshServerInfo Query();

    IPAddress AskedSourceAddressOf(string accountKey);

    /// <summary>
    /// Null gives a third answer beside true and false.
    /// </summary>
    bool? IsAdministrator(string user);

    ValueTask<SshKeyInstallResult> InstallKeyAsync(string user, string publicKey, CancellationToken cancellationToken);

    ValueTask<SshKeyRemoveResult> RemoveKeyAsync(string user, string publicKey, CancellationToken cancellationToken);

    ValueTask<SshKeyInstallResult> InstallMarkedKeyAsync(string user, string publicKey, SshKeyMark mark, CancellationToken ct);

    ValueTask<SshKeyRemoveResult> RemoveMarkedKeyAsync(string user, string publicKey, string accountKey, CancellationToken ct);

    ValueTask<int> RemoveTrustKeysAsync(string accountKey, string trustScope, string clientKey, CancellationToken ct);

    ValueTask<IReadOnlyList<SshMarkedKey>> ListMarkedKeysAsync(CancellationToken ct);

    /// <summary>
    /// Opens the far end of a tunnel: the SSH server of this PC, asked for as port 22 of the
    /// loopback address, is reached at the port it really listens on; any other destination is
    /// connected as asked.
    /// </summary>
    async ValueTask<System.IO.Stream> OpenAsync(string host, int port, CancellationToken cancellationToken)
    {
        if (port == 22 && IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address)
            && Query() is { Port: > 0 } info)
            port = info.Port;
        var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
