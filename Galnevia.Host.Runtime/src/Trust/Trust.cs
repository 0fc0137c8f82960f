/*
 * Immutable records describe a trusted entry, a line of the seen record, a snapshot of both, an
 * outside change and a removal result. The snapshot, change and removal records all carry
 * TrustEntry values, so one shape passes from the list to its consumers. TrustLease pairs an entry
 * with a cancellation token, and TrustRules keeps limits and pure checks with no shared state.
 * KeyOf maps scope "account" to (accountKey, null), so the entry matches from any client, while
 * other scopes keep the client key. OpensDesktop accepts How "asked" or "local", and accepts
 * "owner" only when Legacy is true. IsAccountKey accepts "0a3f" but rejects "0A3F", an empty
 * string and null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Galnevia.Host.Core;

namespace Galnevia.Host.Runtime.Trust;

/// <summary>
/// One trusted line: which account, from which machine, for which Windows user, how it was
/// granted, when, and with what scope.
/// </summary>
public sealed record TrustEntry(
    string AccountKey,
    string Account,
    string Client,
    string ClientKey,
    string WindowsUser,
    string How,
    DateTimeOffset Given,
    string Scope,
    string? WindowsSid = null,
    string? WindowsDomain = null,
    bool Legacy = false)
{
    /// <summary>
    /// Built anew on each read rather than stored, so a copy made with `with` that changes
    /// WindowsUser, WindowsSid or WindowsDomain yields a matching account. SID and domain stay null
    /// unless they are given.
    /// </summary>
    public WindowsAccount WindowsAccount => new(WindowsUser, WindowsSid, WindowsDomain);
}

/// <summary>
/// One line of the record of who has been here, what they asked for and how it ended.
/// </summary>
public sealed record TrustSeen(
    string AccountKey,
    string Account,
    string Client,
    string ClientKey,
    string Purpose,
    string Outcome,
    DateTimeOffset At);

/// <summary>
/// The trusted list, the record of who has been here, and whether the list could be read back.
/// <see cref="Broken"/>: the list on disk does not read back as what was written. A record, so a
/// separately-compiled consumer such as GalneviaTray can read its members by name.
/// </summary>
public sealed record TrustSnapshot(
    IReadOnlyList<TrustEntry> Trusted,
    IReadOnlyList<TrustSeen> Seen,
    bool Broken);

/// <summary>
/// A change someone else made to the list. A record, like <see cref="TrustEntry"/> and
/// <see cref="TrustSeen"/>, so a separately-compiled consumer reads its members by name.
/// <see cref="Added"/> lists entries the file has that were not known before;
/// <see cref="Removed"/>, the reverse.
/// </summary>
public sealed record TrustExternalChange(IReadOnlyList<TrustEntry> Added, IReadOnlyList<TrustEntry> Removed);

/// <summary>
/// The outcome of a removal plus the entry it concerned.
/// </summary>
public sealed record TrustRemoval(TrustRemoveOutcome Outcome, TrustEntry Entry);

/// <summary>
/// What you hold while a trust is registered: the entry, and a token that is cancelled when the
/// trust is revoked.
/// </summary>
public sealed class TrustLease
{
    /// <summary>
    /// Internal, so leases are made only by this assembly or its friend assemblies, and other
    /// consumers receive them rather than building their own.
    /// </summary>
    internal TrustLease(TrustEntry entry, CancellationToken revoked)
    {
        Entry = entry;
        // The lease only observes the token, and cancelling it falls to whoever owns its source. A
        // default token never fires, so a lease made with one never reports revocation.
        Revoked = revoked;
    }

    /// <summary>
    /// Both properties are get-only and set once here, so a lease keeps reporting the entry and
    /// token it was given even after the list changes.
    /// </summary>
    public TrustEntry Entry { get; }
    public CancellationToken Revoked { get; }
}

/// <summary>
/// The trust rules as data: limits, timings, how entries are keyed, which entries open the
/// desktop, and what an account key looks like. No file access and no state of its own.
/// </summary>
public static class TrustRules
{
    /// <summary>
    /// How long a line of the record of who has been here is kept.
    /// </summary>
    public static readonly TimeSpan SeenFor = TimeSpan.FromDays(90);

    /// <summary>How long a host waits when a sign-in asks for this desktop and is told no.</summary>
    public static readonly TimeSpan DeclinePause = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A short hold after an answer was given, before the same question may be asked again.
    /// </summary>
    public static readonly TimeSpan AllowAfter = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A hard cap on the trusted set.
    /// </summary>
    public const int MaxTrusted = 50;

    /// <summary>
    /// A cap on the record of who has been here and how it ended.
    /// </summary>
    public const int MaxSeen = 30;

    /// <summary>
    /// The key an entry is looked up by: the account key, plus the client key unless the scope
    /// is the whole account.
    /// </summary>
    internal static (string Account, string? Client) KeyOf(string accountKey, string scope, string clientKey) =>
        (accountKey, scope == "account" ? null : clientKey);

    /// <summary>
    /// An entry's own key in the same terms.
    /// </summary>
    internal static (string Account, string? Client) KeyOf(TrustEntry entry) =>
        KeyOf(entry.AccountKey, entry.Scope, entry.ClientKey);

    /// <summary>
    /// Whether an entry opens the desktop: entries granted by asking or locally, and legacy
    /// owner entries.
    /// </summary>
    public static bool OpensDesktop(TrustEntry entry) =>
        entry.How is "asked" or "local" || entry.How == "owner" && entry.Legacy;

    /// <summary>
    /// The shape an account key has: lower case hex, 1 to 64 characters long.
    /// </summary>
    internal static bool IsAccountKey(string? key) =>
        key is { Length: >= 1 and <= 64 } && key.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;
}
