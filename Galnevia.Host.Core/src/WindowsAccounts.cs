/*
 * Compares client accounts with the console account, case-insensitively, by SID when the client
 * record has one and otherwise by name. It also checks the shape of SID text.
 */
namespace Galnevia.Host.Core;
public enum WindowsAccountMatch { Same, Other, Unknown }
public static class WindowsAccounts
{
    const string SidPrefix = "S-1-";
    const int MaxSidGroups = 15;
    const int MaxSidLength = 184;
    public static WindowsAccountMatch Match(WindowsAccount record, WindowsAccount console)
    {
        if (!IsKnown(record) || !IsKnown(console)) return WindowsAccountMatch.Unknown;
        // A record with a SID is compared only by SID and never falls back to name, so a console
        // account without a SID gives Unknown.
        if (HasText(record.Sid))
        {
            if (!HasText(console.Sid)) return WindowsAccountMatch.Unknown;
            return string.Equals(record.Sid, console.Sid, StringComparison.OrdinalIgnoreCase)
                ? WindowsAccountMatch.Same
                : WindowsAccountMatch.Other;
        }
        if (!HasText(console.Name)) return WindowsAccountMatch.Unknown;
        return string.Equals(record.Name, console.Name, StringComparison.OrdinalIgnoreCase)
            ? WindowsAccountMatch.Same
            : WindowsAccountMatch.Other;
    }
    public static WindowsAccountMatch MatchForOpening(IReadOnlyList<ClientAccount> records, WindowsAccount console)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (!IsKnown(console)) return WindowsAccountMatch.Unknown;
        // Starts as Other. Any Same returns at once, while an Unknown is kept, so an empty or
        // all-expired list gives Other but an unresolved comparison gives Unknown.
        var result = WindowsAccountMatch.Other;
        foreach (var record in records)
        {
            if (record.ExpiredOn is not null) continue;
            switch (Match(record.Account, console))
            {
                case WindowsAccountMatch.Same:
                    return WindowsAccountMatch.Same;
                case WindowsAccountMatch.Unknown:
                    result = WindowsAccountMatch.Unknown;
                    break;
            }
        }
        return result;
    }
    /// <summary>
    /// Accepts "S-1-" followed by at most 15 dash-separated, non-empty, ASCII-digit groups; for
    /// example "S-1-5-21" splits into 5 and 21. Group values are not range-checked.
    /// </summary>
    public static bool IsSid(string? text) =>
        text is not null && text.Length <= MaxSidLength && text.StartsWith(SidPrefix, StringComparison.Ordinal) &&
        text[SidPrefix.Length..].Split('-') is var groups && groups.Length <= MaxSidGroups &&
        groups.All(group => group.Length > 0 && group.All(character => character is >= '0' and <= '9'));
    static bool IsKnown(WindowsAccount? account) => account is not null && (HasText(account.Name) || HasText(account.Sid));
    static bool HasText(string? text) => !string.IsNullOrWhiteSpace(text);
}
