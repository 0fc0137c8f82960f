/*
 * Carries the server's answer to a store or refresh request.
 */
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core.Vault;

/// <summary>The outcome of a request to store or refresh a vault item.</summary>
/// <param name="Kept">True when the server now holds this item; false when it was already covered by a newer record.</param>
/// <param name="Item">The item as the server holds it, with its server-issued version.</param>
public sealed record VaultPutResult(bool Kept, VaultItem Item)
{
    /// <summary>
    /// The text shows only the item's id, version and deleted flag, leaving out its data.
    /// </summary>
    public override string ToString() =>
        $"{nameof(VaultPutResult)} {{ Kept = {Kept}, Id = {Item.Id}, Version = {Item.Version}, Deleted = {Item.Deleted} }}";
}
