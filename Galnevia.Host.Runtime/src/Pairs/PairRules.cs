/*
 * Holds the fixed limits that PairFile.IsValid enforces on a record of pairs. It also holds the
 * checks for whether a SID names a user account and whether a string is a client account key.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Trust;

namespace Galnevia.Host.Runtime.Pairs;

/// <summary>The limits on pairing.</summary>
public static class PairRules
{
    /// <summary>
    /// The most pairs the host records. The value does not depend on how many
    /// CPUs the host reports.
    /// </summary>
    public const int MaxPairs = 50;

    /// <summary>
    /// The most pairs one Windows account may hold. The value does not
    /// depend on how many CPUs the host reports.
    /// </summary>
    public const int MaxPerAccountOfWindows = 5;

    /// <summary>A local or domain account, or a cloud directory account.</summary>
    public static bool IsUserSid(string sid) => WindowsAccounts.IsSid(sid)
        && (sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)
            || sid.StartsWith("S-1-12-1-", StringComparison.Ordinal));

    /// <summary>
    /// A null key, or one of any length but 32, is refused before TrustRules.IsAccountKey checks
    /// the rest.
    /// </summary>
    public static bool IsAccountKey(string key) =>
        key is not null && key.Length == 32 && TrustRules.IsAccountKey(key);

    /// <summary>
    /// How long an unused pair is kept: thirty days.
    /// </summary>
    public static readonly TimeSpan Lasts = TimeSpan.FromDays(30);
}
