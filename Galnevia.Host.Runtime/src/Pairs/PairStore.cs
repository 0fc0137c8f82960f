/*
 * Keeps the pairs between registrations and Windows accounts in a record file managed through
 * PairFile. Reads go through PairFile.Load, and every write goes through PairFile.Change. Change
 * takes a fallback result and a callback that returns the changed snapshot together with an
 * outcome. Record renews an existing pair or adds a new one, with limits of 50 pairs in all and 5
 * per SID. The removal methods filter by SID alone, or by key and SID. A record that cannot be
 * read counts as holding no pairs, and warnings about it are throttled by a timestamp kept under a
 * lock.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Trust;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Galnevia.Host.Runtime.Pairs;

/// <summary>What the host remembers about its pairs: a small record on disk, so
/// the word outlives a restart. A record that cannot be read holds no pairs.</summary>
public sealed class PairStore
{
    private readonly string _directory;
    private readonly string _deviceId;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Always null when built through the public constructor; it is only passed on to PairFile.
    /// </summary>
    private readonly ProtectedRecordFile.Access? _access;
    /// <summary>
    /// Passed to Read and to every Change, but AccountsOf always passes false instead.
    /// </summary>
    private readonly bool _throwOnAccessDenied;
    private static readonly TimeSpan WarnEvery = TimeSpan.FromMinutes(1);
    private readonly object _gate = new();
    /// <summary>
    /// Time of the last warning from LogProblem, read and written only under _gate.
    /// </summary>
    private DateTimeOffset? _lastWarning;

    /// <param name="dataDirectory">The machine data directory the record is kept
    /// in.</param>
    /// <param name="deviceId">The device identifier the protection scope is
    /// derived from.</param>
    public PairStore(string dataDirectory, string deviceId, ILogger logger, TimeProvider time, bool throwOnAccessDenied = false)
        : this(dataDirectory, deviceId, logger, time, null, throwOnAccessDenied) { }

    internal PairStore(string dataDirectory, string deviceId, ILogger logger, TimeProvider time, ProtectedRecordFile.Access? access, bool throwOnAccessDenied = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        // Resolved once here, so a relative path is fixed against the current directory at
        // construction.
        _directory = Path.GetFullPath(dataDirectory);
        _deviceId = deviceId;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _access = access;
        _throwOnAccessDenied = throwOnAccessDenied;
    }

    /// <summary>The stored accounts of a registration, in the record's order, each with
    /// the instant its word ended where it no longer stands.</summary>
    /// <remarks>
    /// Nothing is deleted here. When the record cannot be read, a warning is logged and
    /// nothing is returned.
    /// </remarks>
    public IReadOnlyList<ClientAccount> AccountsOf(string accountKey)
    {
        try
        {
            var now = _time.GetUtcNow();
            // Always false here, so access-denied is handled by PairFile rather than thrown; any
            // other exception falls to the catch below.
            var state = PairFile.Load(_directory, _deviceId, _access, false);
            LogProblem(state);
            var accounts = new List<ClientAccount>();
            accounts.AddRange(state.Snapshot.Pairs
                .Where(pair => string.Equals(pair.AccountKey, accountKey, StringComparison.Ordinal))
                .Select(pair => new ClientAccount(pair.Account, pair.StandsAt(now) ? null : pair.ExpiresOn)));
            return accounts;
        }
        catch (Exception error)
        {
            // Only the exception's type name is logged, and this warning is not throttled by
            // LogProblem.
            _logger.LogWarning("The record of pairs could not be read ({Error}): no pairs", error.GetType().Name);
            return [];
        }
    }

    /// <summary>The whole record — for reporting the host back to its user. The string
    /// is a reason this could not be read at all; distinct from the file holding
    /// nothing, which reads as an empty snapshot with no reason.</summary>
    public PairSnapshot Read(out string? problem)
    {
        // Nothing is logged here; the caller gets the reason through problem instead.
        var state = PairFile.Load(_directory, _deviceId, _access, _throwOnAccessDenied);
        problem = state.Error;
        return state.Snapshot;
    }

    /// <summary>Records or renews <paramref name="accountKey"/> — the registration's
    /// public identity — against an account Windows vouched for. A pair already held
    /// for the same key and SID is renewed; past the limits nothing changes.</summary>
    public PairRecordOutcome Record(string accountKey, WindowsAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // An invalid key or a SID that is not a user SID fails before the file is touched.
        if (!PairRules.IsAccountKey(accountKey) || !PairRules.IsUserSid(account.Sid))
            return PairRecordOutcome.Failed;
        // Taken once, so a new pair gets the same instant for Given and Renewed.
        var now = _time.GetUtcNow();
        var change = PairFile.Change(_directory, _deviceId, _access, PairRecordOutcome.Failed, snapshot =>
        {
            var pairs = snapshot.Pairs;
            // Same compares only key and SID, so the dates of this probe pair play no part in the
            // search.
            var index = pairs.ToList().FindIndex(pair => Same(pair, new WindowsPair(accountKey, account, now, now)));
            if (index >= 0)
            {
                // Works on a copy, so the snapshot handed in is not modified. The other account
                // fields come from the new account, but the stored SID keeps its casing because
                // the match ignores case.
                var updated = pairs.ToArray();
                // The stored SID stays; Renewed never falls before Given (a clock stepped back).
                updated[index] = pairs[index] with { Account = account with { Sid = pairs[index].Account.Sid }, Renewed = now < pairs[index].Given ? pairs[index].Given : now };
                return (snapshot with { Pairs = updated.AsReadOnly() }, PairRecordOutcome.Renewed);
            }
            // The limits apply only to new pairs, so a renewal still succeeds at the limit. For
            // example, a SID already paired under 5 other keys gets Limit, and the snapshot stays
            // unchanged.
            if (pairs.Count >= 50 || pairs.Count(pair => string.Equals(pair.Account.Sid, account.Sid, StringComparison.OrdinalIgnoreCase)) >= 5)
                return (snapshot, PairRecordOutcome.Limit);
            // New pairs are appended, so the record keeps the order in which pairs were first
            // given.
            var added = snapshot with { Pairs = Array.AsReadOnly<WindowsPair>([.. pairs, new WindowsPair(accountKey, account, now, now)]) };
            return (added, PairRecordOutcome.Recorded);
        }, _throwOnAccessDenied);
        LogFailure(change);
        return change.Result;
    }

    /// <summary>Takes every pair for <paramref name="sid"/> out of the record,
    /// reporting how many went (null where the record could not be changed).</summary>
    public int? RemoveAllOf(string sid)
    {
        // A null fallback separates a failed change from one that removed 0 pairs.
        var change = PairFile.Change<int?>(_directory, _deviceId, _access, null, snapshot =>
        {
            var kept = snapshot.Pairs.Where(pair => !string.Equals(pair.Account.Sid, sid, StringComparison.OrdinalIgnoreCase)).ToArray();
            // When nothing matches, the original snapshot is returned with 0. For example, with 3
            // pairs of which 2 carry the SID, 1 is kept and 2 is reported.
            var removed = kept.Length == snapshot.Pairs.Count ? (snapshot, 0) : (snapshot with { Pairs = kept.AsReadOnly() }, snapshot.Pairs.Count - kept.Length);
            return (removed.Item1, removed.Item2);
        }, _throwOnAccessDenied);
        LogFailure(change);
        return change.Result;
    }

    /// <summary>Takes only the record of <paramref name="pair"/> — one with the same
    /// key and SID — answering <c>PairRemoveOutcome.NotThere</c> where none is held.
    /// Where the record could not be changed, <paramref name="problem"/> says why.</summary>
    public PairRemoveOutcome Remove(WindowsPair pair, out string? problem)
    {
        ArgumentNullException.ThrowIfNull(pair);
        var change = PairFile.Change(_directory, _deviceId, _access, PairRemoveOutcome.Failed, snapshot =>
        {
            var kept = snapshot.Pairs.Where(other => !Same(other, pair)).ToArray();
            return kept.Length != snapshot.Pairs.Count
                ? (snapshot with { Pairs = kept.AsReadOnly() }, PairRemoveOutcome.Removed)
                : (snapshot, PairRemoveOutcome.NotThere);
        }, _throwOnAccessDenied);
        // problem is filled only on Failed, with generic text when the change gave no Error.
        problem = change.Result != PairRemoveOutcome.Failed ? null : change.Error ?? "the record of pairs could not be changed";
        return change.Result;
    }

    /// <summary>
    /// The key is compared ordinally and the SID ignoring case; dates and all other account fields
    /// are ignored.
    /// </summary>
    private static bool Same(WindowsPair one, WindowsPair other) =>
        one.AccountKey == other.AccountKey
        && string.Equals(one.Account.Sid, other.Account.Sid, StringComparison.OrdinalIgnoreCase);

    private void LogProblem(PairFile.State state)
    {
        if (state.Error is null && !state.RegistrationMismatch)
            return;
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // A warning is skipped within a minute of the last one. For example, a last warning at
            // 10:00:00 and now at 10:00:30 means skip. A clock stepped back, such as now at 09:59,
            // is let through and resets the mark.
            if (_lastWarning is { } last && now - last is var since && since < WarnEvery && now >= last)
                return;
            // The mark is set inside the lock, so concurrent callers do not both log, while the
            // logging itself happens outside the lock.
            _lastWarning = now;
        }
        if (state.RegistrationMismatch)
        {
            _logger.LogWarning("the record of pairs belongs to another registration of this PC: nobody is paired");
            return;
        }
        // Unprotected only changes the wording; in either case the record yields no pairs.
        _logger.LogWarning(state.Unprotected ? "the record of pairs is not protected: {Reason}; nobody is paired" : "{Reason}; nobody is paired", state.Error);
    }

    private void LogFailure<T>(PairFile.Mutation<T> change)
    {
        if (change.Error is { } error)
            _logger.LogWarning(change.Unprotected ? "the record of pairs is not protected: {Reason}" : "The record of pairs could not be changed: {Reason}", error);
    }
}
