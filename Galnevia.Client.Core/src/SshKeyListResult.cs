using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// The client-facing view of the host's `ssh_key_list_result` reply to an `ssh_key_list`
/// request — the user's authorized ed25519 keys, one per line, labelled with the computer
/// each authorizes.
/// </summary>
/// <param name="Status">Listed, or why not.</param>
/// <param name="Text">The host's human-readable status line.</param>
/// <param name="Entries">The listed keys; empty on an error reply or when the account has none.</param>
public sealed record SshKeyListResult(
    SshKeysStatus Status,
    string Text,
    IReadOnlyList<SshKeyListEntry> Entries)
{
    /// <summary>True when the listing happened — <see cref="Entries"/> is the account's keys.</summary>
    public bool IsDone => Status == SshKeysStatus.Done;
}
