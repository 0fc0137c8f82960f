/*
 * Masks personal parts of a log line. It runs four regex replacements in a fixed order and then
 * replaces every remaining occurrence of the current account name, each hit becoming "~". Each
 * replacement puts its kept groups back, so only the sensitive part changes.
 */
using System.Text.RegularExpressions;

namespace Galnevia.Diagnostics;

/// Takes the part of a line that should not leave the installation before it is sent: the windows account name out of a profile path, a home path, a bearer token and a value named as a secret.
public static partial class Scrub
{
    private const string Mask = "~";
    /// <summary>
    /// Only names of three or more characters are searched for as plain text; shorter ones would be
    /// masked inside ordinary words.
    /// </summary>
    private static readonly string? UserName = Environment.UserName is { Length: >= 3 } userName ? userName : null;

    public static string Text(string line)
    {
        if (string.IsNullOrEmpty(line))
            return line;
        // "C:\Users\someone\log.txt" becomes "C:\Users\~\log.txt". The account name goes even
        // where the plain search below would not find it.
        string scrubbed = ProfilePath().Replace(line, "$1" + Mask);
        scrubbed = HomePath().Replace(scrubbed, "$1" + Mask + "$3");
        scrubbed = BearerToken().Replace(scrubbed, "$1" + Mask);
        // The key and separator stay, so "password=abcd1234" becomes "password=~". Values shorter
        // than four characters are left as they are.
        scrubbed = NamedSecret().Replace(scrubbed, "$1$2" + Mask);
        if (UserName is not null)
            scrubbed = scrubbed.Replace(UserName, Mask, StringComparison.OrdinalIgnoreCase);
        return scrubbed;
    }

    [GeneratedRegex(@"([A-Za-z]:\\(?:Users|Documents and Settings)\\)([^\\\s""'<>|]+)", RegexOptions.CultureInvariant)]
    private static partial Regex ProfilePath();

    [GeneratedRegex(@"(/home/)([^/\s""']+)(/|$)", RegexOptions.CultureInvariant)]
    private static partial Regex HomePath();

    [GeneratedRegex(@"(Bearer\s+)[A-Za-z0-9\-_.=]{16,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BearerToken();

    [GeneratedRegex(@"((?:secret|token|password|passwd|pwd|apikey|api_key)\w*)(\s*[:=]\s*[""']?)([^\s""',;}\]]{4,})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamedSecret();
}
