/*
 * Result of a vault sync (Done, Off or Failed) and the remote calls: GetVaultAsync reads from a
 * since value, PutVaultItemAsync stores an item by id, and DeleteVaultItemAsync returns a nullable
 * item.
 */
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core.Vault;

public enum VaultSyncOutcome
{
    Done,

    Off,

    Failed,
}

public interface IVaultApi
{
    Task<VaultResponse> GetVaultAsync(long since, CancellationToken cancellationToken = default);

    Task<VaultPutResult> PutVaultItemAsync(
        string id, VaultPutRequest request, CancellationToken cancellationToken = default);

    Task<VaultItem?> DeleteVaultItemAsync(string id, CancellationToken cancellationToken = default);
}
