/*
 * Three asynchronous host calls share a request and a cancellation token and each return an
 * SshKeyResult. Attach takes a whole key, detach takes a user and a public key, and flush takes
 * neither.
 */
using Galnevia.Client.Sessions;

namespace Galnevia.Client;

/// <summary>
/// Adds, removes and flushes the holder's SSH keys on the host.
/// </summary>
internal interface ISshKeyLink
{
    Task<SshKeyResult> AttachAsync(SshKeyRequest request,
        Galnevia.Client.Core.Ssh.SshKey key, CancellationToken cancellationToken);

    Task<SshKeyResult> DetachAsync(SshKeyRequest request,
        string? user, string publicKey, CancellationToken cancellationToken);

    Task<SshKeyResult> FlushAsync(SshKeyRequest request, CancellationToken cancellationToken);
}
