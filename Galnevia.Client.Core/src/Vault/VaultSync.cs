/*
 * Keeps this computer's vault store and the server in step, using a saved copy of each item's last
 * agreed state as the common base for three-way merges. Callers of SyncAsync are single-flighted
 * under _gate: one caller pumps runs back to back, and anyone asking meanwhile shares one queued
 * Round and its result. Each run works on a Run object that holds the copy and flags. OpenCache,
 * SwitchAccount and RestoreKept settle whose copy and items are in play; Pull brings server items
 * in; Plan and Breaker decide what to send; PushAsync and DeleteAsync send it. A failed local
 * write marks the run incomplete, which is reported as Failed. The copy is written only when
 * Dirty, at the end of a run or before a cancellation escapes.
 */
using System.Collections.Generic;
using System.Text.Json;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core.Vault;

/// <summary>One full reconcile run of the vault: the account's copy and this PC's copy
/// are made one again, in both directions, together.</summary>
/// <remarks>
/// <para>Single-flight. A sign-in while a run is going joins the one run queued behind
/// it, and that run starts with the account of the last sign-in that joined it.</para>
/// </remarks>
public sealed partial class VaultSync
{
    /// <summary>The most a known item is tried again after the server says the copy
    /// under it is not what the server has.</summary>
    public const int MaxRetries = 3;

    /// <summary>How many agreed items of a guarded kind must all be gone from this PC
    /// before their deletion is held back from the server in a run.</summary>
    public const int BreakerBases = 3;

    private readonly IVaultApi _api;
    private readonly IVaultLocal _local;
    private readonly VaultCache _cache;
    private readonly System.Action<string>? _warn;

    /// <summary>
    /// _gate guards _running and _next together. _running is true while one caller's PumpAsync loop
    /// owns the runs, and _next is the single round that all later askers share until that loop
    /// takes it.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private bool _running;
    private Round? _next;

    /// <param name="warn">Where the run reports what it could not do, defaults to nothing.</param>
    public VaultSync(IVaultApi api, IVaultLocal local, VaultCache cache,
        System.Action<string>? warn = null)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(cache);
        _api = api;
        _local = local;
        _cache = cache;
        _warn = warn;
    }

    /// <summary>
    /// Either starts the pump or joins the queued round. A joiner's token only ends its own wait,
    /// through WaitAsync; it does not stop the run it waits for.
    /// </summary>
    public async Task<VaultSyncResult> SyncAsync(string account, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(account);

        Round? join = null;
        lock (_gate)
            if (_running)
            {
                // The queued run starts with the account of its last asker.
                join = _next ??= new();
                // Example: while a run for account A goes, B and then C ask; both share one round,
                // that round runs for C, and B receives C's result.
                join.Account = account;
            }
            else
                _running = true;

        if (join is not null)
            return await join.Done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);

        // The caller that set _running carries on through every queued round until none is left,
        // all under its own token.
        return await PumpAsync(account, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// round is null for the first run and is then the round taken from _next. The first caller's
    /// token governs every round this loop runs.
    /// </summary>
    private async Task<VaultSyncResult> PumpAsync(string account, CancellationToken cancellationToken)
    {
        Round? round = null;
        VaultSyncResult? first = null;
        var any = false;
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var one = await RunAsync(round?.Account ?? account, cancellationToken).ConfigureAwait(false);
                // any is an OR over all runs so far, so a round's result reports a local change
                // from it or from any earlier run of this loop. Example: if run one changes
                // nothing and run two changes something, the second run's round and the first
                // caller both get true.
                any |= one.LocalChanged;
                // The first caller's outcome is that of the first run only, though its
                // LocalChanged covers every run of the loop.
                first ??= one;
                round?.Done.TrySetResult(one with { LocalChanged = any });
                // Taking _next and clearing _running under the same lock as the check in SyncAsync
                // means an asker either joins a round this loop will still run or starts its own
                // pump; no round is left with nobody to run it.
                lock (_gate)
                    if (_next is null) { _running = false; return first.Value with { LocalChanged = any }; }
                    else { round = _next; _next = null; account = round.Account; }
            }
        }
        catch (Exception ex)
        {
            Round? queued;
            // RunAsync handles most failures itself, so this is mostly cancellation. The running
            // round and any queued round end with the same exception, and _running is cleared so
            // the next SyncAsync starts a fresh pump.
            lock (_gate) { queued = _next; _next = null; _running = false; }
            Fail(round, ex);
            Fail(queued, ex);
            throw;
        }
    }

    private static void Fail(Round? round, Exception ex)
    {
        if (round is null) return;
        // A cancellation reaches waiters as a cancelled task carrying its token, not as a faulted
        // one. The TrySet calls leave a round that already has a result unchanged.
        if (ex is OperationCanceledException cancelled) round.Done.TrySetCanceled(cancelled.CancellationToken);
        else round.Done.TrySetException(ex);
    }

    /// <summary>A run queued behind the current one: the account of its last asker and
    /// the result every asker waits for.</summary>
    private sealed class Round
    {
        public string Account { get; set; } = string.Empty;
        /// <summary>
        /// RunContinuationsAsynchronously keeps waiters' continuations from running inline on the
        /// pump's thread while it still holds work to do.
        /// </summary>
        public TaskCompletionSource<VaultSyncResult> Done { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>One account's run: the copy it works on and what it has done so far.</summary>
    private sealed class Run
    {
        /// <summary>
        /// Set by Begin before anything else reads it.
        /// </summary>
        public VaultCacheState Cache { get; private set; } = null!;
        /// <summary>Whether the copy must be written.</summary>
        public bool Dirty { get; set; }
        /// <summary>Whether this computer's stored notes changed, whether or not the
        /// account's copy did too.</summary>
        public bool LocalChanged { get; set; }
        /// <summary>Whether anything in this run was not run through to the end; it goes
        /// on at the next run.</summary>
        public bool Incomplete { get; set; }
        /// <summary>The account whose items kept apart were put back in this run.</summary>
        public string? LeftAccount { get; set; }
        /// <summary>The ids written to this computer's stored notes in this run.</summary>
        public HashSet<string> Applied { get; } = new(StringComparer.Ordinal);
        /// <summary>One below the lowest server version this run could not apply.</summary>
        public long Floor { get; private set; } = long.MaxValue;

        /// <summary>
        /// Keeps Floor at the lowest value seen: Retreat(10) then Retreat(7) leaves 6, and a later
        /// Retreat(12) leaves it at 6.
        /// </summary>
        public void Retreat(long version)
        {
            if (version - 1 < Floor) Floor = version - 1;
        }

        /// <summary>
        /// Dirty is OR-ed, so a run already marked dirty stays dirty when a later Begin passes
        /// false.
        /// </summary>
        public void Begin(VaultCacheState cache, bool dirty) { Cache = cache; Dirty |= dirty; }
    }

    /// <summary>A local edit the run sends to the server: one item and what to do about it.</summary>
    private readonly record struct Step(string Id, string Kind, JsonElement Data, bool Deleting)
    {
        public static Step Push(string id, string kind, JsonElement data) => new(id, kind, data, false);
        public static Step Delete(string id, string kind) => new(id, kind, default, true);
    }

    /// <summary>
    /// Maps one reconcile to an outcome. It is Off on VaultOffException, Failed when anything was
    /// left for the next run or the copy could not be saved, and Done otherwise. Only cancellation
    /// by the caller's own token escapes.
    /// </summary>
    private async Task<VaultSyncResult> RunAsync(string account, CancellationToken cancellationToken)
    {
        var run = new Run();
        var outcome = VaultSyncOutcome.Done;

        try
        {
            await ReconcileAsync(run, account, cancellationToken).ConfigureAwait(false);
            if (run.Incomplete) outcome = VaultSyncOutcome.Failed;
        }
        catch (VaultOffException) { outcome = VaultSyncOutcome.Off; }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // What has already come back from the server is still kept.
            Save(run);
            throw;
        }
        catch (Exception ex)
        {
            Warn($"A run of the sync of the vault failed ({Describe(ex)}); the next run tries again.");
            outcome = VaultSyncOutcome.Failed;
        }

        // Runs for every outcome that did not escape. A cancellation already saved above, so
        // whatever the run learned before a failure is kept.
        if (!Save(run)) outcome = VaultSyncOutcome.Failed;
        // Kept-apart items are deleted only after a Done run, so a failed run leaves them to be
        // put back again. RestoreKept skips ids already held here, so putting them back twice adds
        // nothing.
        if (outcome == VaultSyncOutcome.Done && run.LeftAccount is { } kept)
            try { _cache.DeleteLeft(kept); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Warn($"The items kept apart for this account could not be deleted ({ex.GetType().Name}); "
                    + "they are put back again at the next run.");
            }

        return new VaultSyncResult(outcome, run.LocalChanged);
    }

    /// <summary>Whose run this is, and the copy it works on.</summary>
    /// <returns>The copy and whether the run is the first one over it; nothing when the
    /// copy cannot be used at all.</returns>
    private (VaultCacheState Cache, bool JustStarted)? OpenCache(Run run, string account)
    {
        var loaded = _cache.Load();
        switch (loaded.Status)
        {
            // A readable copy, which may still belong to another account or predate migration.
            case VaultCacheStatus.Ok:
                var shape = loaded.State!;
                if (shape.ClearPending)
                {
                    // Left from a run that stopped during a change of account: the
                    // store is cleared before anything else happens.
                    run.LocalChanged = true;
                    // The store is cleared before ClearPending is lowered and saved, so a stop
                    // between these steps repeats the clear rather than skipping it.
                    _local.Clear();
                    shape.ClearPending = false;
                    run.Begin(shape, true);
                    Save(run);
                }
                if (!string.Equals(shape.Account, account, StringComparison.Ordinal))
                    return (SwitchAccount(run, shape.Account, shape, account), false);

                if (!shape.Migrated)
                {
                    // A copy from before migration: the run starts over from a fresh
                    // copy of this account.
                    var fresh = new VaultCacheState(account);
                    run.Begin(fresh, false);
                    return (fresh, true);
                }

                // Dirty is set when _cache.ReadAccount() differs from account, so the copy is
                // saved in this run even if nothing else changes.
                run.Begin(shape, !string.Equals(_cache.ReadAccount(), account, StringComparison.Ordinal));
                return (shape, false);

            case VaultCacheStatus.Unreadable:
                var before = _cache.ReadAccount();
                if (before is null)
                {
                    // Neither the copy nor a trace of its account: the file is left
                    // where it is and the vault is not touched.
                    Warn("The cache of the vault cannot be read and nothing tells whose it was; "
                        + "the vault is left as it is until the file is removed.");
                    run.Incomplete = true;
                    return null;
                }
                if (string.Equals(before, account, StringComparison.Ordinal))
                {
                    // Same account: an empty copy, so every local item is sent again
                    // against what the server has.
                    var fallback = new VaultCacheState(account) { Migrated = true };
                    run.Begin(fallback, true);
                    return (fallback, false);
                }
                // The trace names another account, and there is no readable copy to compare
                // against, so KeptOf keeps every readable item for it.
                return (SwitchAccount(run, before, null, account), false);

            // Any other status: a fresh copy is started, unless a trace names a different account.
            default:
                var away = _cache.ReadAccount();
                if (away is not null && !string.Equals(away, account, StringComparison.Ordinal))
                    return (SwitchAccount(run, away, null, account), false);

                var started = new VaultCacheState(account);
                run.Begin(started, false);
                return (started, true);
        }
    }

    /// <summary>Another account is signed in: what the previous account held here is
    /// kept apart for it, the store is cleared, and a fresh copy is begun.</summary>
    private VaultCacheState SwitchAccount(Run run, string before, VaultCacheState? old, string account)
    {
        // The previous account's items are read and saved apart before anything is cleared, so its
        // unsent edits survive the clear.
        var kept = KeptOf(old, ReadLocal().Values);
        if (kept.Count > 0) _cache.SaveLeft(before, kept);

        // The fresh copy is saved with ClearPending set before the clear, so a stop during
        // _local.Clear() is finished by OpenCache at the next run.
        var fresh = new VaultCacheState(account) { Migrated = true, ClearPending = true };
        _cache.Save(fresh);
        run.Begin(fresh, false);
        run.LocalChanged = true;
        _local.Clear();
        // ClearPending is lowered only after the clear, and the Save below records that.
        fresh.ClearPending = false;
        run.Dirty = true;
        Save(run);
        return fresh;
    }

    /// <summary>What an account holds here that is to be kept apart when another account
    /// signs in: each readable item that differs from what was last agreed with the server.</summary>
    private static List<VaultLeftItem> KeptOf(VaultCacheState? old, IEnumerable<VaultLocalItem> locals)
    {
        var kept = new List<VaultLeftItem>();
        // Ordered by id so the same store always yields the same kept list.
        foreach (var item in locals.OrderBy(entry => entry.Id, StringComparer.Ordinal))
        {
            if (!VaultIds.IsValid(item.Id) || !VaultData.IsKnownKind(item.Kind)
                || VaultData.Read(item.Kind, item.Data) is null) continue;
            // An emptied links page holds nothing worth keeping.
            if (item.Kind == "pc-links" && VaultData.IsEmptyLinks(item.Data)) continue;

            // An item unchanged since the last match is already on the server.
            VaultBase? known = null;
            old?.Items.TryGetValue(item.Id, out known);
            // Only a migrated copy counts as agreement. With old null or not migrated, even an
            // item equal to its agreed data is kept.
            if (old is { Migrated: true } && known is { Deleted: false, Data: { } theirsData }
                && VaultData.Same(item.Kind, item.Data, theirsData)) continue;

            kept.Add(new(item.Id, item.Kind, item.Data.Clone(), known));
        }
        return kept;
    }

    /// <summary>Puts back what was kept apart for this account, for each item this
    /// computer does not hold already.</summary>
    private void RestoreKept(Run run, string account)
    {
        var loaded = _cache.LoadLeft(account);
        if (loaded.Status == VaultCacheStatus.Missing) return;
        if (loaded.Status is not VaultCacheStatus.Ok)
        {
            Warn("The items kept apart for this account cannot be read; they stay where they are.");
            return;
        }
        // LeftAccount is set as soon as the kept items are read, so RunAsync deletes them after a
        // Done run even if none was put back.
        run.LeftAccount = account;
        var pair = ReadLocal();
        foreach (var left in loaded.Items!)
        {
            // An item this computer already holds wins over the kept one under the same id.
            if (pair.ContainsKey(left.Id) || !VaultIds.IsValid(left.Id) || !VaultData.IsKnownKind(left.Kind)) continue;
            // The kept item goes in at its agreed version, or 0 when it had no agreed copy.
            if (Apply(run, new VaultItem(left.Id, left.Kind, left.Base?.Version ?? 0, false, left.Data, DateTimeOffset.UtcNow)))
            {
                // One it had no agreed copy of is new to the server, and the next push sends it.
                if (left.Base is { } known) run.Cache.Items[left.Id] = known;
                run.Dirty = true;
            }
        }
    }

    /// <summary>
    /// Brings one server item into the store and the copy, three-way against the agreed copy
    /// (ancestor) and the local item. A local write that fails lowers Floor below remote.Version
    /// and leaves the copy's record alone.
    /// </summary>
    private void Pull(Run run, VaultItem remote, IReadOnlyDictionary<string, VaultLocalItem> locals)
    {
        var cache = run.Cache;
        cache.Items.TryGetValue(remote.Id, out var ancestor);
        // A version at or below the agreed one brings nothing new: with an agreed version of 5, a
        // remote version of 5 or 4 returns here.
        if (ancestor is not null && remote.Version <= ancestor.Version) return;

        // A kind not known here is taken only for a deletion, with the kind derived from the id;
        // anything else is skipped.
        var kind = VaultData.IsKnownKind(remote.Kind) ? remote.Kind
            : remote.Deleted ? VaultData.KindOfId(remote.Id) : null;
        if (kind is null) return;

        locals.TryGetValue(remote.Id, out var local);
        // A local item of another kind under the same id is left untouched.
        if (local is not null && local.Kind != kind) return;
        // An emptied local links page counts as no local item.
        if (local is not null && local.Kind == "pc-links" && VaultData.IsEmptyLinks(local.Data)) local = null;

        // had is the agreed data; it is null when there is no agreed copy or it was deleted.
        var had = ancestor is null || ancestor.Deleted ? null : ancestor.Data;

        if (remote.Deleted)
        {
            if (local is not null)
            {
                // A links page that was never agreed: only the copy records the deletion and the
                // local page stays, so Plan can push it again as new.
                if (kind == "pc-links" && had is null)
                {
                    cache.Items[remote.Id] = new(remote.Id, kind, remote.Version, true, null);
                    run.Dirty = true;
                    return;
                }
                if (!TryLocal(run, () => _local.Remove(remote.Id, kind)))
                {
                    run.Retreat(remote.Version);
                    return;
                }
                run.LocalChanged = true;
            }
            // The deletion is recorded whether or not a local item existed.
            cache.Items[remote.Id] = new(remote.Id, kind, remote.Version, true, null);
            run.Dirty = true;
            return;
        }

        if (remote.Data is not { } data || VaultData.Read(kind, data) is null)
        {
            Warn("An item of the vault from the server has data that cannot be read; it is left alone.");
            return;
        }

        if (local is null)
        {
            // This holds only for a kind this computer can delete; for any other kind the server's
            // data is applied back.
            if (had is not null && _local.CanDelete(kind))
                return;  // deleted here since the last match
            if (Apply(run, remote)) { cache.Items[remote.Id] = BaseOf(remote.Id, kind, remote); run.Dirty = true; }
            else run.Retreat(remote.Version);
            return;
        }

        // Nothing was changed here since the match, so what the server has goes in.
        if (had is { } took && VaultData.Same(kind, local.Data, took))
        {
            // Local equals agreed, so the server's data goes in. Apply is skipped when the local
            // item already equals it.
            if (!VaultData.Same(kind, local.Data, data)
                && !Apply(run, remote))
                { run.Retreat(remote.Version); return; }
            cache.Items[remote.Id] = BaseOf(remote.Id, kind, remote);
            run.Dirty = true;
            return;
        }

        // Both sides changed: a merge of had, local and server is written only if it differs from
        // local. The copy then holds the server's record, so Plan pushes the local item if it
        // still differs.
        if (!VaultData.Same(kind, local.Data, data))
        {
            var merged = VaultData.Merge(kind, had, local.Data, data);
            if (!VaultData.Same(kind, merged, local.Data)
                && !Apply(run, remote with { Data = merged }))
            { run.Retreat(remote.Version); return; }
        }

        cache.Items[remote.Id] = BaseOf(remote.Id, kind, remote);
        run.Dirty = true;
    }

    /// <returns>The pushes and deletes this PC owes the server, without the deletes of a
    /// kind the breaker held back.</returns>
    private List<Step> Plan(Run run)
    {
        var cache = run.Cache;
        // One snapshot of the store serves both loops and the breaker.
        var locals = ReadLocal();
        var plan = new List<Step>();

        foreach (var local in locals.Values.OrderBy(entry => entry.Id, StringComparer.Ordinal))
        {
            // Items with bad ids or unknown kinds are skipped without a warning.
            if (!VaultIds.IsValid(local.Id) || !VaultData.IsKnownKind(local.Kind)) continue;
            if (VaultData.Read(local.Kind, local.Data) is null)
            {
                Warn("An item of the vault here has data that cannot be read; it is left alone.");
                continue;
            }

            cache.Items.TryGetValue(local.Id, out var ancestor);
            var had = ancestor is null || ancestor.Deleted ? null : ancestor.Data;

            if (local.Kind == "pc-links" && VaultData.IsEmptyLinks(local.Data))
            {
                // An emptied links page is taken to be a deletion.
                if (had is not null) plan.Add(Step.Delete(local.Id, local.Kind));
                continue;
            }

            // An item equal to its agreed copy has nothing to send.
            if (had is { } hadData)
            {
                if (VaultData.Same(local.Kind, local.Data, hadData)) continue;
                if (VaultData.LacksPrivatePart(local.Kind, local.Data, hadData))
                {
                    // The local copy lost a part the agreed copy holds: the agreed copy is put back.
                    Apply(run, new VaultItem(local.Id, local.Kind, ancestor!.Version, false, hadData, DateTimeOffset.UtcNow));
                    continue;
                }
            }

            // Either new to the server, or changed since the match and still holding every private
            // part.
            plan.Add(Step.Push(local.Id, local.Kind, local.Data));
        }

        // An agreed item no longer here was deleted here since the match. A kind this
        // PC cannot delete on its own is put back instead.
        foreach (var ancestor in cache.Items.Values.Where(entry => !entry.Deleted).OrderBy(entry => entry.Id, StringComparer.Ordinal))
        {
            // run.Applied covers items written to the store in this run, which the locals snapshot
            // may not show.
            if (locals.ContainsKey(ancestor.Id) || run.Applied.Contains(ancestor.Id)) continue;
            if (!_local.CanDelete(ancestor.Kind))
            {
                // An agreed deletion with no data recorded is neither put back nor sent.
                if (ancestor.Data is { } became) Apply(run, new VaultItem(ancestor.Id, ancestor.Kind, ancestor.Version, false, became, DateTimeOffset.UtcNow));
            }
            else plan.Add(Step.Delete(ancestor.Id, ancestor.Kind));
        }

        // Only deletes of a tripped kind are dropped; pushes of that kind still go out.
        var tripped = Breaker(run, locals);
        if (tripped.Count != 0)
            return plan.Where(step => !step.Deleting || !tripped.Contains(step.Kind)).ToList();
        return plan;
    }

    /// <summary>The kinds whose agreed items are all gone from this PC at once: their
    /// deletes are not sent in this run.</summary>
    private HashSet<string> Breaker(Run run, IReadOnlyDictionary<string, VaultLocalItem> locals)
    {
        var tripped = new HashSet<string>(StringComparer.Ordinal);
        // Only these two kinds are guarded, and of those only the ones this computer can delete.
        foreach (var kind in new[] { "ssh-key", "windows-login" }.Where(_local.CanDelete))
        {
            var stored = run.Cache.Items.Values.Count(entry => !entry.Deleted && entry.Kind == kind);
            var here = locals.Values.Count(item => item.Kind == kind);
            // Example: with 3 agreed ssh-key items and none here, stored is 3 ≥ BreakerBases and
            // here is 0, so deletes of that kind are held. With 2 agreed, or 1 still here, they go
            // out.
            if (stored >= BreakerBases && here == 0)
            {
                Warn($"{stored} items of the kind {kind} were agreed with the server and this PC holds "
                    + "none of them now; they are not deleted on the server in this run.");
                tripped.Add(kind);
                // Incomplete makes the run report Failed, so the deletion is decided again at the
                // next run.
                run.Incomplete = true;
            }
        }
        return tripped;
    }

    /// <summary>
    /// Sends one item against the agreed version, or 0 when there is none. On a clash it merges
    /// with the server's copy and sends again against the server's version, up to MaxRetries
    /// retries, so at most MaxRetries + 1 attempts.
    /// </summary>
    private async Task PushAsync(Run run, Step step, CancellationToken cancellationToken)
    {
        var cache = run.Cache;
        var payload = VaultData.Canonical(step.Kind, step.Data);
        for (var attempt = 0; ; attempt++)
        {
            // Read again on every attempt, because a clash replaces the record with the server's.
            cache.Items.TryGetValue(step.Id, out var ancestor);
            var result = await _api.PutVaultItemAsync(step.Id,
                new VaultPutRequest(step.Kind, ancestor?.Version ?? 0, payload), cancellationToken).ConfigureAwait(false);

            if (result.Kept)
            {
                // The data the server returns is kept when present, otherwise the payload that was
                // sent.
                cache.Items[step.Id] = BaseOf(step.Id, step.Kind, result.Item, payload);
                Advance(cache, result.Item.Version);
                run.Dirty = true;
                return;
            }

            var current = result.Item;
            // The copy changes on every clash path below, even one that then gives up.
            run.Dirty = true;

            if (current.Deleted)
            {
                // A links page the server deleted and this PC never agreed on is sent again.
                if (step.Kind == "pc-links" && (ancestor is null || ancestor.Deleted))
                {
                    // Recording the deletion's version gives the next attempt the version to send
                    // against.
                    cache.Items[step.Id] = new(step.Id, step.Kind, current.Version, true, null);
                    if (attempt < MaxRetries) continue;
                    run.Incomplete = true;
                    return;
                }
                // Any other deletion on the server wins and the local item is removed. If that
                // removal fails, the copy keeps its old record, so the next run meets the item
                // again.
                if (TryLocal(run, () => _local.Remove(step.Id, step.Kind)))
                {
                    run.LocalChanged = true;
                    cache.Items[step.Id] = new(step.Id, step.Kind, current.Version, true, null);
                }
                return;
            }

            // What the server has in its place is read and merged with what was sent.
            if (current.Data is not { } theirs || VaultData.Read(step.Kind, theirs) is null)
            {
                Warn("An item of the vault from the server has data that cannot be read; it is left alone.");
                run.Incomplete = true;
                return;
            }
            // The merge base is the agreed data, or null when there was none or it was deleted.
            var ours = ancestor is null || ancestor.Deleted ? null : ancestor.Data;
            var merged = VaultData.Merge(step.Kind, ours, payload, theirs);
            // A merge that differs from what was sent is written locally first. If that write
            // fails, the item stops here and TryLocal has already set Incomplete.
            if (!VaultData.Same(step.Kind, merged, payload)
                && !Apply(run, new VaultItem(step.Id, step.Kind, current.Version, false, merged, current.UpdatedAt)))
                return;
            // The server's version becomes the base for the next attempt.
            cache.Items[step.Id] = BaseOf(step.Id, step.Kind, current);

            payload = VaultData.Canonical(step.Kind, merged);
            // When the merge equals what the server holds, there is nothing left to send.
            if (VaultData.Same(step.Kind, payload, theirs)) return;

            // Example with MaxRetries at 3: clashes on attempts 0 through 3 make four tries before
            // this gives up.
            if (attempt >= MaxRetries)
            {
                Warn($"An item of the vault met a newer version on the server {MaxRetries + 1} "
                    + "times in one run; it goes on at the next run.");
                run.Incomplete = true;
                return;
            }
        }
    }

    private async Task DeleteAsync(Run run, Step step, CancellationToken cancellationToken)
    {
        var removed = await _api.DeleteVaultItemAsync(step.Id, cancellationToken).ConfigureAwait(false);
        // The deletion is recorded at the version the server returns.
        run.Cache.Items[step.Id] = new(step.Id, step.Kind, removed.Version, true, null);
        Advance(run.Cache, removed.Version);
        run.Dirty = true;
    }

    /// <summary>The copy's version moves up only when the write is the very next one.</summary>
    private static void Advance(VaultCacheState cache, long written)
    {
        // Example: with the copy at 7, a write returning 8 moves it to 8, while one returning 10
        // leaves it at 7.
        if (written == cache.Version + 1) cache.Version = written;
    }

    /// <summary>The copy's record of one item as the server has it.</summary>
    private static VaultBase BaseOf(string id, string kind, VaultItem item, JsonElement? data = null)
        => new(id, kind, item.Version, false,
            (item.Data ?? data)?.Clone());

    /// <summary>This computer's stored notes, keyed by id.</summary>
    /// <remarks>A duplicate id should not occur. If it ever does, the first copy is kept
    /// rather than the whole reconcile being thrown away because one item doubled up.</remarks>
    private Dictionary<string, VaultLocalItem> ReadLocal()
    {
        var locals = new Dictionary<string, VaultLocalItem>(StringComparer.Ordinal);
        foreach (var item in _local.ReadAll())
            if (item is not null) locals.TryAdd(item.Id, item);
        return locals;
    }

    private bool Apply(Run run, VaultItem item)
    {
        // An item is added to Applied only on success; Plan relies on that to avoid deleting what
        // was just written.
        if (!TryLocal(run, () => _local.Apply(item))) return false;
        run.Applied.Add(item.Id);
        run.LocalChanged = true;
        return true;
    }

    /// <summary>A failed write can throw anything the store throws, beyond cancelation.</summary>
    private bool TryLocal(Run run, Action action)
    {
        // Store failures become a warning plus Incomplete. Cancellation still propagates to the
        // caller.
        try { action(); return true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Warn($"An item of the vault could not be put in place on this PC ({ex.GetType().Name}); it is tried again at the next run.");
            run.Incomplete = true;
            return false;
        }
    }

    private bool Save(Run run)
    {
        // A run with nothing to write counts as saved.
        if (!run.Dirty) return true;
        // Dirty is cleared only after a successful save, so a later Save in the same run tries
        // again.
        try { _cache.Save(run.Cache); run.Dirty = false; return true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The on-disk copy stays as it was, and the next run reads it anew.
            Warn($"The cache of the vault could not be saved ({ex.GetType().Name}); the next run reads it anew.");
            return false;
        }
    }

    private void Warn(string text) => _warn?.Invoke(text);

    /// <summary>
    /// Only the type name and, for an API error, its numeric status code go into the warning, never
    /// the exception message.
    /// </summary>
    private static string Describe(Exception ex)
        => ex is GalneviaApiException { StatusCode: { } status }
            ? $"{ex.GetType().Name}, {(int)status}"
            : ex.GetType().Name;
}
