/*
 * Immutable records carry the host's ssh server state and its managed-key results to the page, and
 * they hold almost no logic of their own. SshMarkedKey pairs an account, a key line and its
 * SshKeyMark. IsByTrustFor is the one decision made here: whether that mark vouches for the
 * connection now arriving. The install and remove results share one shape: an outcome, the
 * account, the block text, and a Keys list that defaults to empty. IsInPlace and IsGone are read
 * straight from the outcome. Because these are records, equality compares them member by member,
 * but Keys is compared by list reference, not by its contents.
 */
using System.Collections.Generic;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Tunnels;

/// <summary>
/// The host's own ssh server, as far up as it has come. Port 0 means it is not up (missing tools,
/// or still loading); the page's address bar decides what to say then. HostKey rides along so the
/// viewer can pin it on first connection, the same way it pins the control host's fingerprint.
/// AskedPort is what the host *asked* for (0 = any); when a fixed port was taken and another was
/// handed out instead, the difference is an asymmetry worth shouting about.
/// </summary>
public sealed record SshServerInfo(int Port, string HostKey, string User, int AskedPort = 0);

/// <summary>
/// Where an account's marked ssh key came from, as much as the host has recorded: the account it
/// belongs to, which client minted it, and when it landed. AttachedAt survives the mark being used
/// to vouch for a later connection; the entry itself is refreshed to "now" each time, so "after
/// the previous connection" stays true.
///
/// ByTrust marks a key that got in without a per-connection request because a *live* device-trust
/// window covered this account: the host wrote it there and will take it away again when the
/// window closes. TrustScope and ClientKey record *which* window - the account's or that
/// one device's own - and TrustAccount the trust account that paid for it, because a key minted
/// under one account's trust is not vouched for while another account is the one connecting.
/// All three are optional so a mark an older host wrote still reads.
/// </summary>
public sealed record SshKeyMark(string AccountKey, string Account, string Client, System.DateTimeOffset AttachedAt)
{
    /// <summary>
    /// Defaults to false through the init accessor, so a mark written without it never passes
    /// IsByTrustFor, whatever the scope or client key. The first conjunct short-circuits before any
    /// string is compared.
    /// </summary>
    public bool ByTrust { get; init; }

    /// <summary>
    /// Compared with == on strings, which is ordinal and case-sensitive. A null here, or a null
    /// scope from the caller, skips the scope and client checks entirely, which leaves only ByTrust
    /// and the account key. For example, TrustScope "account" with scope "device" fails, but
    /// TrustScope null with scope "device" passes.
    /// </summary>
    public string? TrustScope { get; init; }

    /// <summary>
    /// Consulted only when both scopes are present and both are "device". A device mark with
    /// ClientKey "k1" fails for clientKey "k2", while an "account" mark passes whatever the
    /// clientKey, and two null keys count as equal.
    /// </summary>
    public string? ClientKey { get; init; }

    /// <summary>
    /// Whether this marked key was vouched for by <paramref name="accountKey"/>'s own
    /// live trust window: the mark says by-trust, names the very account now connecting, and - for
    /// per-device trust - was minted by the device now connecting. Device trust is this client's
    /// own key; account trust is granted to any client under that account. Null from the connecting
    /// side means this host predates the scope and the account name must do.
    /// </summary>
    public bool IsByTrustFor(string accountKey, string? scope, string? clientKey)
        => ByTrust
            && AccountKey == accountKey
            && (scope is null || TrustScope is null || (TrustScope == scope && (scope != "device" || ClientKey == clientKey)));
}

/// <summary>
/// One account's effective key as the host put it there: the key line and the mark beside it. This
/// is the inventory's unit; the plain display listing is the same set of keys re-rendered as
/// text.
/// </summary>
public sealed record SshMarkedKey(string User, SshPublicKeyLine Key, SshKeyMark Mark);

/// <summary>
/// The host's answer to an install or remove request, in enough shape for the page to show and to
/// carry a one-line note. Outcome says what happened to the account's managed block; User is the
/// account that block now lives in (moved from above, for Changed, when the account stopped being
/// the daemon's); Text is the whole effective block afterwards, Galnevia keys marked - the same text
/// consent review showed, just without this request's lines in it (that is the point).
/// </summary>
public sealed record SshKeyInstallResult(SshKeyInstallOutcome Outcome, string User, string Text)
{
    /// <summary>True when the change had a single place to land, inside the existing managed block.</summary>
    public bool IsInPlace => Outcome is SshKeyInstallOutcome.Installed or SshKeyInstallOutcome.AlreadyThere;

    /// <summary>
    /// The keys the managed block now holds, account by account - the very block Text is the text
    /// of, in file order and each account's keys together - as exact lines. Empty for
    /// requests that predate it.
    /// </summary>
    public IReadOnlyList<string> Keys { get; init; } = [];
}

/// <summary>
/// What managed-ssh-key REMOVE did. Text is in here too, but for a remove the page's own read is
/// the account's whole authorized_keys - never the block, which is this host's literally - so
/// Changed and Unchanged have nothing to say in Text; the rest of the authorized_keys warranty is
/// remove's whole warranty, since a host file cannot be locked any better than that file.
/// </summary>
public sealed record SshKeyRemoveResult(SshKeyRemoveOutcome Outcome, string User, string Text)
{
    /// <summary>True when nothing was left to remove (the block was never there, or now is gone).</summary>
    public bool IsGone => Outcome is SshKeyRemoveOutcome.Removed or SshKeyRemoveOutcome.NotThere;

    /// <summary>As on SshKeyInstallResult: the keys the account's authorized_keys still holds - after
    /// a Changed, minus this request's lines by construction. Empty for older requests.</summary>
    public IReadOnlyList<string> Keys { get; init; } = [];
}
