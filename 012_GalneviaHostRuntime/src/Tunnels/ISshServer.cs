/*
 * Abstracts the host's SSH server: its info, each user's administrator status, an account's
 * requested source address, and installing, removing and listing public keys, either plain or
 * marked with an SshKeyMark. A marked key is removed by account key rather than by its mark.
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
}
