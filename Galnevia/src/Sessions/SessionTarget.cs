/*
 * Builds the name a session gives its remote PC from the server name and the device number. The
 * number is normalised and formatted through DeviceNumber, a name that only repeats the number is
 * dropped, and long names are cut to MaxName characters.
 */
using Galnevia.Client.Localization;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Sessions;

/// <summary>What a remote session calls the PC it is open on.</summary>
internal static class SessionTarget
{
    /// <summary>The most characters of the name that go into a title of a window.</summary>
    public const int MaxName = 64;

    /// <summary>
    /// The PC of a row, by its name and its device number.
    /// </summary>
    public static string Of(DeviceRow device)
    {
        ArgumentNullException.ThrowIfNull(device);

        return Of(device.Name, device.Number);
    }

    /// <summary>
    /// The PC that is shown wherever a window has no row of its own: a name given at the
    /// server and, after it, the device number of the PC. A name that is only a different
    /// form of the same number adds nothing, and the number is never shown twice.
    /// </summary>
    public static string Of(string? name, string? number)
    {
        var normalized = DeviceNumber.Normalize(number);
        var formatted = normalized is null ? null : DeviceNumber.Format(normalized);
        var chosen = name?.Trim();
        // A name that is the number in any form, normalised, formatted or otherwise spaced, is
        // dropped, so the number never appears twice.
        if (string.IsNullOrEmpty(chosen) || (normalized is not null && DeviceNumber.Normalize(chosen) == normalized))
        {
            chosen = null;
        }
        else if (chosen.Length > MaxName)
        {
            chosen = Cut(chosen);
        }

        // e.g. name "Office" with a valid number gives "Office (formatted number)"; with neither,
        // the translated unknown-PC text is returned.
        return (chosen, formatted) switch
        {
            (string n, string num) => n + " (" + num + ")",
            (string n, null) => n,
            (null, string num) => num,
            _ => Tr.T("an unknown PC"),
        };
    }

    private static string Cut(string name)
    {
        // Never in the middle of a pair of surrogates.
        var at = MaxName - 1;
        // at starts at 63, so the result is at most 63 characters plus the ellipsis, 64 in all; if
        // character 62 starts a surrogate pair, the cut moves back one so the pair stays whole.
        if (char.IsHighSurrogate(name[at - 1]))
        {
            at--;
        }

        return name[..at] + "…";
    }
}
