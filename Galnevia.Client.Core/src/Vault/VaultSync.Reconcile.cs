/*
 * One reconcile of the vault, in order: whose copy is in play (OpenCache), what the server has
 * changed since that copy (a full snapshot folded in for a copy from before migration, otherwise
 * each newer item pulled three-way), what was kept apart for this account (RestoreKept), and what
 * this PC owes the server (Plan, then PushAsync and DeleteAsync). The copy's version moves up to
 * the server's, but never past an item the run could not apply (Floor).
 */
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core.Vault;

public sealed partial class VaultSync
{
    private async Task ReconcileAsync(Run run, string account, CancellationToken cancellationToken)
    {
        if (OpenCache(run, account) is not (var cache, var justStarted))
        {
            return;
        }

        if (justStarted)
        {
            // A copy from before migration: the whole server snapshot is folded into the store,
            // and what it holds becomes the agreed copy.
            var snapshot = await _api.GetVaultAsync(0, cancellationToken).ConfigureAwait(false);
            if (!TryLocal(run, () => _local.MigrateOnto(snapshot.Items)))
            {
                return;
            }
            run.LocalChanged = true;
            foreach (var item in snapshot.Items)
            {
                if (!VaultIds.IsValid(item.Id))
                    continue;
                if (item.Deleted)
                    cache.Items[item.Id] = new(item.Id, item.Kind, item.Version, true, null);
                else if (VaultData.IsKnownKind(item.Kind))
                    cache.Items[item.Id] = BaseOf(item.Id, item.Kind, item);
            }
            cache.Version = Math.Max(cache.Version, snapshot.Version);
            cache.Migrated = true;
            run.Dirty = true;
        }
        else
        {
            var changes = await _api.GetVaultAsync(cache.Version, cancellationToken).ConfigureAwait(false);
            var locals = ReadLocal();
            foreach (var item in changes.Items.OrderBy(entry => entry.Version))
            {
                Pull(run, item, locals);
            }

            // An item that could not be applied holds the version back, so the next run pulls it
            // again.
            var reached = Math.Min(changes.Version, run.Floor);
            if (reached > cache.Version)
            {
                cache.Version = reached;
                run.Dirty = true;
            }
        }

        RestoreKept(run, account);

        foreach (var step in Plan(run))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (step.Deleting)
                await DeleteAsync(run, step, cancellationToken).ConfigureAwait(false);
            else
                await PushAsync(run, step, cancellationToken).ConfigureAwait(false);
        }
    }
}
