using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core.Vault;

/// <summary>One locally stored vault item: its id and kind plus the raw sealed JSON of the item.</summary>
public sealed record VaultLocalItem(string Id, string Kind, System.Text.Json.JsonElement Data)
{
    /// <summary>Leaves the sealed data out of the text.</summary>
    public override string ToString() => $"{nameof(VaultLocalItem)} {{ Id = {Id}, Kind = {Kind} }}";
}

/// <summary>
/// The local cache of the vault, one per server.
/// </summary>
/// <remarks>
/// <para>Only sealed data is ever handed to this interface.</para>
/// <para>A stored item keeps the id and version the server issued.</para>
/// </remarks>
public interface IVaultLocal
{
    /// <summary>Every stored item, items and tombstones alike.</summary>
    IReadOnlyList<VaultLocalItem> ReadAll();

    /// <summary>Applies one live item: a new one is stored, a newer version replaces, an older one is ignored.</summary>
    void Apply(VaultItem live);

    /// <summary>Forgets one item.</summary>
    void Remove(string id, string kind);

    /// <summary>Forgets everything.</summary>
    void Clear();

    /// <summary>Folds a server snapshot into the cache during migration.</summary>
    void MigrateOnto(IReadOnlyList<VaultItem> remote);

    /// <summary>Whether a delete of that kind may be pushed to the server; by default every kind may.</summary>
    bool CanDelete(string kind) => true;
}
