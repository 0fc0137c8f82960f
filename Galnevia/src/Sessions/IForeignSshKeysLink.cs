/*
 * The link a screen lists and takes away the SSH keys of a PC's other accounts through.
 * ForeignSshKeysController is the program's one, over a link session; it is disposed when the
 * screen closes.
 */
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>The SSH keys held under a remote PC's other accounts.</summary>
internal interface IForeignSshKeysLink : IAsyncDisposable
{
    /// <summary>Lists the keys.</summary>
    Task<SshKeyListResult> ListAsync(CancellationToken cancellationToken);

    /// <summary>Takes one key away.</summary>
    Task<SshKeysResult> TakeAwayAsync(SshKeyListEntry entry, CancellationToken cancellationToken);
}
