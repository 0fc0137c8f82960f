using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// The client-facing view of the host's `ssh_keys_result` reply to a `ssh_keys` request.
/// The public key is not a secret, so it comes back to the client in full: the caller
/// reads <see cref="Keys"/>.
/// </summary>
/// <param name="Status">Done, unchanged, not-yet-generated, or failed — and why.</param>
/// <param name="User">
/// The Windows account the keys belong to. Empty on an error reply sent before the host
/// knew it.
/// </param>
/// <param name="Text">The host's human-readable explanation.</param>
/// <param name="Keys">The user's authorized public ed25519 keys; empty on a failed reply.</param>
public sealed record SshKeysResult(
    SshKeysStatus Status,
    string User,
    string Text,
    IReadOnlyList<string> Keys)
{
    /// <summary>True when <see cref="Keys"/> is the user's full, trusted key list.</summary>
    public bool IsDone => Status == SshKeysStatus.Done;

    /// <summary>
    /// True when the host is too old to support `ssh_keys`, and <see cref="Text"/> holds the
    /// client's own explanation rather than anything the host said.
    /// </summary>
    public bool HostTooOld { get; init; }
}
