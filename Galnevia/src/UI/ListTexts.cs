/*
 * The words of the devices list that the list, the journal, the connect flow and the setup texts
 * share: this PC's suffix, the empty list, removing an entry and how long ago a PC was seen.
 * Every member reads Tr again, so the words follow a change of language.
 */
using System.Globalization;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>The shared words of the devices list.</summary>
internal static class ListTexts
{
    /// <summary>Added after the name of this PC.</summary>
    public static string ThisPcSuffix => Tr.T(" (this PC)");

    /// <summary>What the "remove" menu item of a stale device says.</summary>
    public static string RemoveFromList => Tr.T("Remove from list");

    /// <summary>What the list says when there is no device to show.</summary>
    public static string EmptyDeviceList => Tr.T("No devices yet. Prepare a PC with Galnevia, or add one by its number.");

    /// <summary>Said, instead of a plain refusal, when the device is the computer the app runs on.</summary>
    public static string ThisPcCannotBeConnected => Tr.T("This is the PC you are using: connect to it from another one.");

    /// <summary>The question asked before one of the account's devices is deleted from it.</summary>
    public static string RemoveQuestion(string deviceName) => SetupTexts.RemoveQuestion(deviceName);

    /// <summary>The question asked before a PC added by number leaves the list.</summary>
    public static string RemoveAddedQuestion(string deviceName)
        => Tr.F("Remove {0} from your list?\n\nYou can add it again by its number.", deviceName);

    /// <summary>Said when the server does not accept the removal.</summary>
    public static string RemoveFailed(string reason) => SetupTexts.RemoveFailed(reason);

    /// <summary>
    /// How long ago, set down short: "just now" under a minute, then minutes, hours and days, and
    /// the date past a month. A moment in the future reads as now.
    /// </summary>
    public static string Ago(DateTimeOffset then, DateTimeOffset now)
    {
        var gone = now - then;
        if (gone < TimeSpan.FromMinutes(1))
        {
            return Tr.T("just now");
        }

        if (gone < TimeSpan.FromHours(1))
        {
            return Tr.F("{0} min ago", (int)gone.TotalMinutes);
        }

        if (gone < TimeSpan.FromDays(1))
        {
            return Tr.F("{0} h ago", (int)gone.TotalHours);
        }

        return gone < TimeSpan.FromDays(31)
            ? Tr.Count((int)gone.TotalDays, "{0} day ago", "{0} days ago")
            : then.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
