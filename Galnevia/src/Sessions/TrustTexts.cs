/*
 * Builds the user-facing strings for asking a remote PC for trust, reporting its decision,
 * confirming a new trust and listing trusted accounts. Most text passes through Tr.T or Tr.F
 * before it is shown. The host's reply codes (statuses, entry kinds, purposes, outcomes, how trust
 * was given) are mapped to fixed sentences. Free text the host sends goes through KnownText, which
 * chooses between a catalogue entry and the host's words as they came. Failure is shared by the
 * list, change and status paths, so a new TrustStatus value needs a case there or it falls through
 * to the host's text.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// What the session dialogs say about trusted accounts: asking for trust, its outcome and the trust list.
/// </summary>
internal static class TrustTexts
{
    /// <summary>
    /// Formatted with the Windows account name and added to the confirmation only when the list
    /// reports the Administrators flag for that account.
    /// </summary>
    public const string AdministratorWarning =
        "{0} is an administrator of this PC: by SSH a trusted account can do anything here.";

    public const string DeviceScopeButton = "Only this device";

    public const string AccountScopeButton = "The whole account";

    /// <summary>
    /// Formatted in Confirm with the account as {0} and the client PC as {1}; only {1} appears in
    /// the wording.
    /// </summary>
    public const string DeviceScopeExplanation =
        "Only this device: the trust goes to the PC {1} alone; from other PCs of this account you are asked again.";

    public const string AccountScopeExplanation =
        "The whole account: every PC of it, new ones too. Whoever steals its Galnevia password connects without asking as well.";

    /// <summary>
    /// Always part of the confirmation, formatted with the Windows account the trust would reach.
    /// </summary>
    public const string TakingAwayWarning =
        "Taking the trust away does not remove what the account leaves in the Windows account {0} " +
        "meanwhile: scheduled tasks, programs that start by themselves.";

    /// <summary>What the person is told while the PC is being asked.</summary>
    public static string Asking(string pc) => Tr.F("Asking {0} to trust your account.", pc);

    /// <summary>
    /// Rounds the remaining time up to whole seconds and clamps at zero, so 4.2 s shows 5 and an
    /// overdue wait of -0.3 s shows 0 rather than a negative count.
    /// </summary>
    public static string Waiting(TimeSpan left) => Tr.F("Waiting for the person at the PC to answer: {0} s.", Math.Max(0, (int)Math.Ceiling(left.TotalSeconds)));

    /// <summary>What the request came to: the scope of a trust given, a decline, or the host's own words.</summary>
    public static string Outcome(string pc, TrustRequestOutcome outcome) => outcome.Status switch
    {
        TrustRequestStatus.Given => Tr.F(outcome.Scope == TrustScope.Device
            ? "{0} trusts this device now: the desktop, SSH and keys go without asking."
            : outcome.Scope == TrustScope.Account
            ? "{0} trusts your account now — all your devices: the desktop, SSH and keys go without asking."
            : "{0} trusts your account now: the desktop, SSH and keys go without asking.", pc),
        TrustRequestStatus.Refused => Tr.T("The person at the PC declined."),
        TrustRequestStatus.NotReached => KnownText(outcome.Text, "Could not ask for trust.", "The session was refused: "),
        _ => KnownText(outcome.Text, "Could not ask for trust."),
    };

    /// <summary>The "Trust..." button.</summary>
    public static string ManageButton => Tr.T("Trust...");

    /// <summary>The same button, for an account.</summary>
    public static string AddButton => Tr.T("Trust...", "account");

    /// <summary>
    /// Window title naming the PC whose trust list is shown.
    /// </summary>
    public static string Title(string pc)
    {
        return Tr.F("Galnevia - trusted accounts of {0}", pc);
    }

    /// <summary>
    /// Builds the confirmation as paragraphs divided by a blank line. They come in this order: the
    /// question, the warning about what stays in the Windows account, the administrator warning
    /// when it applies, and then both scope explanations, so the person reads the choice before
    /// picking a scope button.
    /// </summary>
    internal static string Confirm(TrustListEntry entry, TrustListResult list)
    {
        // Only the first eight characters of the key are shown, so AccountKey must be at least
        // eight long or the range throws. Placeholder numbers follow the argument order, not the
        // reading order, which is why {3} comes before {2}.
        string text = Tr.F(
            "Trust {0} from the PC {1} (account key {3})? " +
            "It will connect without asking: to the desktop, by SSH to the Windows account {2}, " +
            "and attach SSH keys to it. At the desktop it meets the lock screen.",
            entry.Account, entry.Client, list.WindowsUser, entry.AccountKey[..8]);
        // Two line ends leave an empty line between paragraphs.
        string separator = Environment.NewLine + Environment.NewLine;
        text += separator + Tr.F(TakingAwayWarning, list.WindowsUser);

        if (list.UserFlags.HasFlag(TrustUserFlags.Administrator))
        {
            text += separator + Tr.F(AdministratorWarning, list.WindowsUser);
        }

        return text + separator + Tr.F(DeviceScopeExplanation, entry.Account, entry.Client)
            + separator + Tr.T(AccountScopeExplanation);
    }

    /// <summary>
    /// Renders one row of the list. Entries whose Kind is not "trusted" are log rows showing the
    /// account, client, both key prefixes, what happened and its outcome. Trusted entries show the
    /// scope, the Windows account and how the trust was given.
    /// </summary>
    internal static string Entry(TrustListEntry entry)
    {
        // The host's time is converted to local time and shown in the short "g" pattern of the
        // current culture.
        string when = entry.At.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        string accountKey = entry.AccountKey[..8];
        if (entry.Kind != "trusted")
        {
            // For log rows the How field carries the purpose code, hence Purpose(entry.How).
            // ClientKey is cut to eight characters like the account key and has the same length
            // requirement.
            return Tr.F(
                "{0} · {1} · key {2} · device {3} · {4} · {5} · {6}",
                entry.Account, entry.Client, accountKey, entry.ClientKey[..8],
                Purpose(entry.How), Outcome(entry.Outcome), when);
        }

        // Any scope other than "device", including an empty or unknown one, is shown as the whole
        // account.
        string about = entry.Scope == "device"
            ? Tr.F("only the device “{0}”", entry.Client)
            : Tr.T("the whole account");
        return Tr.F("{0} · {1} · key {2} · Windows: {3} · {4} · {5}",
            entry.Account, about, accountKey, entry.WindowsUser, How(entry.How), when);
    }

    /// <summary>Both lines when both apply: trust turned off on the PC, and nobody signed in to Windows there.</summary>
    internal static string ListStatus(TrustListResult list)
    {
        // A failed read with no text from the host gets a fixed sentence; any other non-Ok status
        // goes through Failure.
        if (list.Status != TrustStatus.Done)
        {
            return list.Status == TrustStatus.Failed && list.Text.Length == 0
                ? Tr.T("The record of trust on the PC cannot be read.")
                : Failure(list.Status, list.Text);
        }

        // For an Ok list each problem becomes its own sentence, or an empty string when it does
        // not apply.
        string trustOff = list.UserFlags.HasFlag(TrustUserFlags.TrustOn)
            ? string.Empty
            : Failure(TrustStatus.Off, string.Empty);
        string noAccount = list.WindowsUser.Length > 0 ? string.Empty : Failure(TrustStatus.NobodySignedIn, string.Empty);
        // Joins with a line end only when both are present. Trust turned off and nobody signed in
        // give two lines, one problem gives one line, and none gives an empty string.
        return trustOff.Length == 0 || noAccount.Length == 0
            ? trustOff + noAccount
            : trustOff + Environment.NewLine + noAccount;
    }

    internal static string Change(TrustChangeResult result)
    {
        // Reports how many connections were closed and keys removed after a change, for example
        // "Connections closed: 2. Keys removed: 1."; any other status goes through Failure.
        return result.Status == TrustStatus.Done
            ? Tr.F("Done. Connections closed: {0}. Keys removed: {1}.", result.Closed, result.Keys)
            : Failure(result.Status, result.Text);
    }

    /// <summary>What the host answered when it refused: the fixed causes in words; its own text only when unknown.</summary>
    private static string Failure(TrustStatus status, string text)
    {
        // The fixed causes ignore the host's text. Failed and any other status show the host's
        // text through KnownText, or the fallback sentence when that text is empty.
        return status switch
        {
            TrustStatus.Off => Tr.T("Trust is turned off on this PC (options.trust in host.json)."),
            TrustStatus.NotFound => Tr.T("The PC has no record of that account."),
            TrustStatus.NobodySignedIn => Tr.T("Nobody is signed in to Windows at the PC: trust goes to the account signed in."),
            TrustStatus.UserChanged => Tr.T("The Windows account at the PC changed. Check who is signed in and try again."),
            TrustStatus.Full => Tr.T("The PC trusts as many accounts as it can."),
            _ => KnownText(text, "The record of trust on the PC cannot be read."),
        };
    }

    /// <summary>
    /// The host's own words, translated when the catalogue knows them. A Russian client shows words it
    /// does not recognise as they came, unless the prefixed form is one it knows.
    /// </summary>
    private static string KnownText(string text, string fallback, string? prefix = null)
    {
        if (text.Length == 0)
        {
            return Tr.T(fallback);
        }

        // The text goes to Tr.T unless the interface is Russian and the Russian catalogue lacks
        // that exact text.
        if (Galnevia.Client.Localization.Tr.Language != UiLanguage.Russian ||
            Galnevia.Client.Localization.Tr.Russian.ContainsKey(text))
        {
            return Tr.T(text);
        }

        // With a null prefix the concatenation is just the text.
        string prefixed = prefix + text;
        // On a Russian client with unknown text, the prefixed form is translated when the
        // catalogue has it; otherwise the raw text is shown. For example, a refusal "X" that is
        // unknown, where "The session was refused: X" is known, is shown as the translated
        // prefixed sentence.
        return prefix is null || !Galnevia.Client.Localization.Tr.Russian.ContainsKey(prefixed)
            ? text
            : Tr.T(prefixed);
    }

    internal static string Access(bool? trusted)
    {
        // Both false and unknown (null) give the ask-first description; only a confirmed true says
        // the user is trusted.
        return trusted != true
            ? Tr.T("The screen of the PC in view of the person at it, and SSH with a key; each after Allow")
            : Tr.T("You are trusted: the desktop, SSH and keys without asking");
    }

    internal static string Help => Tr.T(
        "Trusted accounts connect to this PC without asking: the desktop, SSH and keys to their Windows account. " +
        "Trust given here meets the lock screen at the desktop; trust given at the PC opens that Windows account " +
        "without its password while it is open.");

    /// <summary>
    /// Maps host purpose codes for log rows; an unrecognised code reads "Not known" rather than
    /// showing the raw code.
    /// </summary>
    private static string Purpose(string purpose)
    {
        return purpose switch
        {
            "desktop" => Tr.T("Desktop"),
            "ssh" => Tr.T("SSH connection"),
            "ssh-key" => Tr.T("SSH key attached"),
            "trust" => Tr.T("Request for trust"),
            _ => Tr.T("Not known"),
        };
    }

    /// <summary>
    /// Maps host outcome codes for log rows, with the same "Not known" for anything else.
    /// </summary>
    private static string Outcome(string outcome)
    {
        return outcome switch
        {
            "allowed" => Tr.T("Allowed"),
            "declined" => Tr.T("Declined"),
            "refused" => Tr.T("Refused"),
            "trusted" => Tr.T("by trust"),
            "trust-given" => Tr.T("Trust given at the PC"),
            _ => Tr.T("Not known"),
        };
    }

    /// <summary>
    /// Maps how a trust was given; it is used only for trusted rows.
    /// </summary>
    private static string How(string how)
    {
        return how switch
        {
            "asked" => Tr.T("at the PC"),
            "owner" => Tr.T("by the owner"),
            "local" => Tr.T("by an administrator at the PC"),
            _ => Tr.T("Not known"),
        };
    }
}
