/*
 * The link a trust screen talks through: a short session to the remote PC that reads its trust
 * list and adds or removes trusted accounts. TrustedAccountsController.StartAsync builds the real
 * one over a signalling connection; it is disposed when the screen closes.
 */
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>The trust list of one remote PC, reached over a link session.</summary>
internal interface ITrustLink : IAsyncDisposable
{
    /// <summary>Reads the PC's trust list and its signed-in user.</summary>
    Task<TrustListResult> ListAsync(CancellationToken cancellationToken);

    /// <summary>Trusts an account, for its account or for one of its devices.</summary>
    Task<TrustChangeResult> AddAsync(string accountKey, string windowsUser,
        TrustScope scope, string clientKey, CancellationToken cancellationToken);

    /// <summary>Takes a trust away again.</summary>
    Task<TrustChangeResult> RemoveAsync(string accountKey, TrustScope scope,
        string clientKey, CancellationToken cancellationToken);
}
