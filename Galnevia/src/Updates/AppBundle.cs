/*
 * Works out, from a start path alone, which .app package a process runs in. It also tells whether
 * that package is translocated or sits under /Applications or ~/Applications, and reads the bundle
 * identifier and version from Info.plist text. Every path check goes through Trim, so trailing
 * slashes never change an answer, and comparisons ignore letter case. BundlePlacement builds its
 * decision on these answers.
 */
using System.Text.RegularExpressions;
using Galnevia.Updates;

namespace Galnevia.Client.Updates;

/// <summary>
/// What the executable is standing inside, judged from the path it was started from, without
/// asking the operating system.
/// </summary>
internal static partial class AppBundle
{
    public const string Name = "Galnevia.app";

    public const string SystemApplications = "/Applications";

    public static string UserApplications(string home) => Join(home, "Applications");

    public static string UserCopy(string home) => Join(UserApplications(home), Name);

    public static string InfoPlist(string bundle) => Join(bundle, "Contents/Info.plist");

    /// <summary>The <c>.app</c> that <c>processPath</c> is inside, or null when it is not in one.</summary>
    public static string? Of(string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath))
            return null;

        // The executable must sit exactly three folders down. For
        // /Applications/Galnevia.app/Contents/MacOS/Galnevia the three parents are .../MacOS,
        // .../Contents and /Applications/Galnevia.app. A path too short to have all three gets a
        // null parent somewhere and ends here as null.
        var macOS = Parent(processPath);
        var contents = macOS is null ? null : Parent(macOS);
        var bundle = contents is null ? null : Parent(contents);
        if (bundle is null)
            return null;

        // MacOS and Contents must match in case, while the .app ending ignores case. In
        // /tmp/Galnevia.app/MacOS/x the middle folder is Galnevia.app, not Contents, so the answer
        // is null.
        return LastName(macOS!) == "MacOS"
            && LastName(contents!) == "Contents"
            && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? bundle
                : null;
    }

    /// <summary>True when macOS started it from a 'read-only' copy it made for the moment.</summary>
    public static bool IsTranslocated(string bundle)
        => bundle.Contains("/AppTranslocation/", StringComparison.Ordinal);

    /// <summary>
    /// Only paths strictly inside count, because IsUnder appends a slash: /Applications/Galnevia.app
    /// matches, while /Applications itself and /ApplicationsOld/x do not.
    /// </summary>
    public static bool IsInApplications(string bundle, string home)
        => IsUnder(bundle, SystemApplications) || IsUnder(bundle, UserApplications(home));

    /// <summary>
    /// Trailing slashes and case are ignored, so /Applications/Galnevia.app/ and
    /// /applications/galnevia.app are equal.
    /// </summary>
    public static bool SamePath(string a, string b)
        => string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the two values a Galnevia bundle carries, without a plist library: the file is XML,
    /// and the two keys are small strings. Anything missing comes back as null.
    /// </summary>
    public static BundleInfo ReadInfo(string plist)
    {
        ArgumentNullException.ThrowIfNull(plist);
        string? identifier = null, version = null;
        // Each match pairs a key with the string element straight after it. A key whose value is
        // some other element is skipped, and values come back as written, with entities left
        // undecoded.
        foreach (Match match in KeyAndString().Matches(plist))
        {
            var key = match.Groups["key"].Value;
            var value = match.Groups["value"].Value;
            switch (key)
            {
                case "CFBundleIdentifier":
                    // ??= keeps the first occurrence, so a repeated key later in the file cannot
                    // replace it.
                    identifier ??= value;
                    break;
                case "GalneviaVersion":
                    version ??= value;
                    break;
            }
        }

        // A blank identifier and a version that TryParse rejects both become null, giving the same
        // value as BundleInfo.Unknown when both fail.
        return new BundleInfo(
            string.IsNullOrWhiteSpace(identifier) ? null : identifier,
            BuildVersion.TryParse(version, out var parsed) ? parsed : null);
    }

    private static bool IsUnder(string path, string folder)
        => Trim(path).StartsWith(Trim(folder) + "/", StringComparison.OrdinalIgnoreCase);

    private static string Join(string folder, string name)
        => Trim(folder) + "/" + name.TrimStart('/');

    /// <summary>
    /// Paths of one character or less are returned unchanged, so "/" stays "/". Longer ones lose
    /// every trailing slash, so "/Applications//" becomes "/Applications".
    /// </summary>
    private static string Trim(string path)
        => path.Length <= 1 ? path : path.TrimEnd('/');

    private static string? Parent(string path)
    {
        var trimmed = Trim(path);
        var slash = trimmed.LastIndexOf('/');
        // A slash at index 0 or no slash at all gives null, so the root and bare names have no
        // parent.
        return slash > 0 ? trimmed[..slash] : null;
    }

    private static string LastName(string path)
    {
        var trimmed = Trim(path);
        var slash = trimmed.LastIndexOf('/');
        // With no slash LastIndexOf gives -1, and the whole trimmed path is returned.
        return trimmed[(slash + 1)..];
    }

    /// <summary>
    /// The lazy groups together with the surrounding \s* drop whitespace inside key and string
    /// elements. [^&lt;] keeps each group within a single element.
    /// </summary>
    [GeneratedRegex(@"<key>\s*(?<key>[^<]+?)\s*</key>\s*<string>\s*(?<value>[^<]*?)\s*</string>", RegexOptions.CultureInvariant)]
    private static partial Regex KeyAndString();
}

/// <summary>
/// Decide treats a null Identifier on the installed copy as belonging to this program.
/// </summary>
internal sealed record BundleInfo(string? Identifier, BuildVersion? Version)
{
    /// <summary>Used when an app cannot be read at all: it is never confused with a real one.</summary>
    public static BundleInfo Unknown { get; } = new(null, null);
}
