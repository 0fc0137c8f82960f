using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

/// <summary>A link to the keys of a PC that keeps what it is asked for and answers with <see cref="Next"/>.</summary>
internal sealed class FakeSshKeyLink : ISshKeyLink
{
	public List<(SshKeyRequest Request, SshKey Key)> Attached { get; } = [];
	public List<(SshKeyRequest Request, string User, string PublicKey)> Detached { get; } = [];
	public List<SshKeyRequest> Flushed { get; } = [];
	/// <summary>
	/// By default every call succeeds for the same account, so a check only sets Next when it needs
	/// another answer.
	/// </summary>
	public Func<SshKeyRequest, Task<SshKeyResult>> Next { get; set; } = request => Task.FromResult(Done(request, "alice"));

	public static SshKeyResult Done(SshKeyRequest request, string user) =>
		new(SshKeyOutcome.Done, string.Empty, user, request.Pending ?? []);

	public static SshKeyResult Failed(SshKeyOutcome outcome, string text) =>
		new(outcome, text, string.Empty, []);

	public Task<SshKeyResult> AttachAsync(SshKeyRequest request, SshKey key, CancellationToken cancellationToken)
	{
		Attached.Add((request, key));
		return Next(request);
	}

	public Task<SshKeyResult> DetachAsync(SshKeyRequest request, string user, string publicKey, CancellationToken cancellationToken)
	{
		Detached.Add((request, user, publicKey));
		return Next(request);
	}

	public Task<SshKeyResult> FlushAsync(SshKeyRequest request, CancellationToken cancellationToken)
	{
		Flushed.Add(request);
		return Next(request);
	}
}
