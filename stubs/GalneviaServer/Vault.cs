/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the vault of each account,
 * which Galnevia.Client.Core's VaultSync keeps in step with a PC over GalneviaApi. Every write to an account's
 * vault takes the next version of that vault; a read since a version gives the newest version and
 * every item written after it, a deleted item as a tombstone (kept, so that another PC learns of
 * the deletion). A put names the version it was made from, 0 for a new id, and one that is not the
 * version kept is refused with a VaultConflict holding the item as kept, which the client merges
 * with; the other refusals are Galnevia.Protocol's VaultErrors. The data are the client's own and are only
 * checked to be JSON objects. Kept in vault.json in the data directory, written whole through
 * Galnevia.Crypto's AtomicFile as devices.json is.
 */
using System.Text.Json;
using Galnevia.Protocol.Rest;

namespace GalneviaServer;

internal sealed class Vault
{
    /// <summary>The items an account's vault holds at most, tombstones not counted (Galnevia.Protocol's VaultErrors.Full).</summary>
    private const int MaxItems = 500;

    private readonly object _gate = new();
    private readonly string _path;

    /// <summary>Each account's items by their id.</summary>
    private readonly Dictionary<string, Dictionary<string, VaultItem>> _vaults;

    public Vault(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "vault.json");
        _vaults = DataFile.Read<Dictionary<string, Dictionary<string, VaultItem>>>(_path) ?? [];
    }

    public void Map(WebApplication app, Accounts accounts)
    {
        const string item = RestRoutes.Vault + "/items/{id}";

        app.MapGet(RestRoutes.Vault, (HttpRequest request, long since = 0) =>
            accounts.Bearer(request) is { } account ? Results.Ok(Since(account, since)) : Api.NotSignedIn());

        app.MapPut(item, (string id, VaultPutRequest body, HttpRequest request) =>
            accounts.Bearer(request) is not { } account ? Api.NotSignedIn()
            : !VaultIds.IsValid(id) ? Api.Refuse(StatusCodes.Status400BadRequest, VaultErrors.BadId)
            : body.Kind is not (VaultKinds.SshKey or VaultKinds.WindowsLogin or VaultKinds.PcLinks) ? Api.Refuse(StatusCodes.Status400BadRequest, VaultErrors.BadKind)
            : body.Data.ValueKind != JsonValueKind.Object ? Api.Refuse(StatusCodes.Status400BadRequest, VaultErrors.BadData)
            : Put(account, id, body));

        app.MapDelete(item, (string id, HttpRequest request) =>
            accounts.Bearer(request) is not { } account ? Api.NotSignedIn()
            : !VaultIds.IsValid(id) ? Api.Refuse(StatusCodes.Status400BadRequest, VaultErrors.BadId)
            : Delete(account, id));
    }

    /// <summary>The newest version of the account's vault and its items written after <paramref name="since"/>.</summary>
    private VaultResponse Since(string account, long since)
    {
        lock (_gate)
        {
            var items = (_vaults.GetValueOrDefault(account) ?? []).Values;
            return new VaultResponse(Newest(items), [.. items.Where(kept => kept.Version > since).OrderBy(kept => kept.Version)]);
        }
    }

    private IResult Put(string account, string id, VaultPutRequest body)
    {
        lock (_gate)
        {
            var items = _vaults.GetValueOrDefault(account) ?? [];
            items.TryGetValue(id, out var current);
            if (current is { Deleted: false } && current.Kind != body.Kind)
                return Api.Refuse(StatusCodes.Status400BadRequest, VaultErrors.BadKind);
            // Without an item to give back, a version that is not 0 is refused as a plain error.
            if (body.Expected != (current?.Version ?? 0))
                return current is null
                    ? Api.Refuse(StatusCodes.Status412PreconditionFailed, VaultErrors.Stale)
                    : Results.Conflict(new VaultConflict(VaultErrors.Stale, current));
            if (current is not { Deleted: false } && items.Values.Count(kept => !kept.Deleted) >= MaxItems)
                return Api.Refuse(StatusCodes.Status403Forbidden, VaultErrors.Full);
            return Results.Ok(Keep(account, items, new VaultItem(id, body.Kind, 0, false, body.Data.Clone(), DateTimeOffset.UtcNow)));
        }
    }

    private IResult Delete(string account, string id)
    {
        lock (_gate)
        {
            if (_vaults.GetValueOrDefault(account) is not { } items || !items.TryGetValue(id, out var current))
                return Api.Refuse(StatusCodes.Status404NotFound, "The vault holds no such item.");
            return Results.Ok(current.Deleted ? current
                : Keep(account, items, current with { Deleted = true, Data = null, UpdatedAt = DateTimeOffset.UtcNow }));
        }
    }

    /// <summary>Keeps the item at the vault's next version, under the lock, and writes the vaults.</summary>
    private VaultItem Keep(string account, Dictionary<string, VaultItem> items, VaultItem item)
    {
        item = item with { Version = Newest(items.Values) + 1 };
        items[item.Id] = item;
        _vaults[account] = items;
        DataFile.Write(_path, _vaults);
        return item;
    }

    /// <summary>The version of the latest write: every write stays in the vault, a deletion as its tombstone.</summary>
    private static long Newest(IEnumerable<VaultItem> items) => items.Select(kept => kept.Version).DefaultIfEmpty(0).Max();
}
