/*
 * Builds the session panel's text from pure string functions. The panel line joins the elapsed
 * time, the optional link text, the sound and clipboard states and the attribution, and every
 * server-given name passes through the name cleaner first. Numbers are formatted with the
 * invariant culture, so digits do not follow the machine's locale, and only the words switch
 * between English and Russian.
 */
namespace Galnevia.Host.Core;

using System.Globalization;
using System.Text;

/// <summary>
/// The panel's exact words, as pure functions.
/// </summary>
public static class SessionPanelWords
{
    /// <summary>
    /// The longest account or person name on the panel before the ellipsis.
    /// </summary>
    public const int LongestName = 32;

    /// <summary>
    /// The panel line: the elapsed time of the share, the link line when there is one, the sound and clipboard
    /// toggles, and the account and client by name.
    /// </summary>
    /// <param name="content">What the line names: the client and its account.</param>
    /// <param name="sharing">The session's sharing, as the control holds it.</param>
    /// <param name="elapsed">How long the share has lasted.</param>
    /// <param name="russian">Whether the screen is Russian.</param>
    public static string Line(SessionPanelContent content, SessionSharing sharing, TimeSpan elapsed,
        bool russian)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Example: account "ann" and client "laptop" give "ann (laptop)"; with no account only
        // "laptop" is shown.
        string attribution = content.Account is null ? Name(content.ClientName)
            : Name(content.Account) + " (" + Name(content.ClientName) + ")";

        // With no link the whole segment and its separator are left out, so the line goes straight
        // from the time to the sound toggle.
        string link = sharing.Link is { } line ? " · " + Link(line, russian) : string.Empty;

        return russian
            ? "Этот экран видят · " + Duration(elapsed) + link
                + " · звук " + (sharing.Sound ? "вкл" : "выкл")
                + " · буфер " + (sharing.Clipboard ? "вкл" : "выкл") + " · " + attribution
            : "This screen is seen · " + Duration(elapsed) + link
                + " · sound " + (sharing.Sound ? "on" : "off")
                + " · clipboard " + (sharing.Clipboard ? "on" : "off") + " · " + attribution;
    }

    /// <summary>
    /// The live link line: whether the session goes through the server or directly, the frame rate when
    /// known, and the round trip in milliseconds, spelled in the panel's language.
    /// </summary>
    public static string Link(SessionLinkLine link, bool russian)
    {
        // The language is chosen inside each branch of the route choice, giving four possible
        // words.
        string route = link.ThroughServer ? russian ? "через сервер" : "through the server"
            : russian ? "напрямую" : "direct";

        // An unknown frame rate drops the rate part entirely. Example: a direct route, 30 FPS and
        // 42 ms in English give "direct, 30 FPS, 42 ms".
        string rate = link.Fps is { } fps ? FormattableString.Invariant($", {fps} FPS") : string.Empty;

        return route + rate + FormattableString.Invariant($", {link.RoundTripMs}") + (russian ? " мс" : " ms");
    }

    /// <summary>
    /// The end control's name.
    /// </summary>
    /// <param name="russian">Whether the screen is Russian.</param>
    public static string Button(bool russian) => russian ? "Отключить" : "Disconnect";

    /// <summary>
    /// The elapsed time beside the label: minutes and seconds, with hours once they appear.
    /// </summary>
    public static string Duration(TimeSpan elapsed)
    {
        // A negative span, as when the start moment lies after now, shows as "0:00" rather than
        // with minus signs.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Under an hour, minutes are not padded: 65 s gives "1:05". From an hour on, whole hours
        // lead and minutes are padded: 3725 s gives "1:02:05". Days fold into the hours, so 25 h
        // gives "25:00:00".
        return elapsed.TotalHours >= 1
            ? FormattableString.Invariant($"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}")
            : FormattableString.Invariant($"{elapsed.Minutes}:{elapsed.Seconds:00}");
    }

    /// <summary>
    /// A server's name for a person or an account, stripped of what a panel must not show: control
    /// characters, line and paragraph separators and format marks are removed, a long name is cut with an
    /// ellipsis, and an empty result reads as a question mark.
    /// </summary>
    public static string Name(string name)
    {
        StringBuilder kept = new();
        // A null name is treated as empty and so ends up as "?".
        string source = name ?? string.Empty;

        for (int index = 0; index < source.Length; index++)
        {
            char current = source[index];
            UnicodeCategory category = char.GetUnicodeCategory(current);

            // Control characters and format marks, such as zero-width and bidirectional marks, are
            // dropped so a name cannot break or reorder the panel line.
            bool forbidden = char.IsControl(current)
                || category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.Format;

            if (!forbidden)
            {
                kept.Append(current);
            }
        }

        // Trimming happens after removal, so a name made only of removed characters and spaces
        // reads as "?".
        string cleaned = kept.ToString().Trim();

        if (cleaned.Length == 0)
        {
            return "?";
        }

        // A name over 32 characters keeps its first 31 and gains an ellipsis, which keeps it at 32
        // in all. The 31 is a literal, so it does not follow a change to LongestName.
        return cleaned.Length > LongestName ? cleaned[..31] + FormattableString.Invariant($"{'…'}") : cleaned;
    }
}
