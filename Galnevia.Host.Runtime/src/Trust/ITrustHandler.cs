/*
 * Handles trust list requests: listing the entries, and adding or removing one, each returning a
 * protocol result message asynchronously. Adding takes an account key, Windows user, scope and
 * client key; removing takes the same values without the user.
 */
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Trust;

public interface ITrustHandler
{
    ValueTask<TrustListResultMessage> ListAsync(CancellationToken cancellationToken);

    ValueTask<TrustResultMessage> AddAsync(
        string accountKey,
        string windowsUser,
        TrustScope scope,
        string clientKey,
        CancellationToken cancellationToken);

    ValueTask<TrustResultMessage> RemoveAsync(
        string accountKey,
        TrustScope scope,
        string clientKey,
        CancellationToken cancellationToken);
}
