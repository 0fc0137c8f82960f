using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Sessions;
using Galnevia.Client.ThisPc;

namespace Galnevia.Client;

/// <summary>
/// The production link, routed to SshKeyController.
/// </summary>
internal sealed class SshKeyControllerLink : ISshKeyLink
{
	/// <inheritdoc />
	public Task<SshKeyResult> AttachAsync(SshKeyRequest request, SshKey key, CancellationToken cancellationToken = default) =>
		SshKeyController.AttachAsync(request, key, cancellationToken);

	/// <inheritdoc />
	public Task<SshKeyResult> DetachAsync(SshKeyRequest request, string user, string publicKey,
		CancellationToken cancellationToken = default) =>
		SshKeyController.DetachAsync(request, user, publicKey, cancellationToken);

	/// <inheritdoc />
	public Task<SshKeyResult> FlushAsync(SshKeyRequest request, CancellationToken cancellationToken = default) =>
		SshKeyController.FlushAsync(request, cancellationToken);
}
