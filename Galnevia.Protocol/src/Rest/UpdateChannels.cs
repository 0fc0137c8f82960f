/*
 * Maps a build's version string to its update channel, and a platform to the qualified channel
 * name a host requests. It can also split a stored name back into channel and platform. Of reads
 * only the pre-release part of the version. WithPlatform appends a non-Windows platform to the
 * channel and checks the result with IsValidName, and ForPlatform chains the two. Split reverses
 * WithPlatform using the same Platforms list.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>
/// What a host is being kept on.
///
/// The update channel is decided by where it was built, not chosen as a setting: an executable
/// whose version carries the `-dev` pre-release suffix asks for the `dev` channel. That the program
/// files sitting next to it must also say `dev` would be a second way to write down the same piece of
/// information, and two ways to write something down is how it comes to be wrong. A desktop shortcut
/// says `--dev`, because a shortcut is precisely a place to say so.
/// </summary>
public static class UpdateChannels
{
    public const string Dev = "dev";
    public const string Stable = "stable";

    /// <summary>
    /// Platforms that have a build line of their own in addition to the Windows one. Windows keeps
    /// the bare channel name so the channel already shipped out there is not renamed under a host that
    /// keeps it, which is also why Windows has no entry here: its channel is the prefix of the rest.
    /// </summary>
    public static IReadOnlyList<string> Platforms { get; } = ["mac-arm64"];

    private const string Windows = "windows-x64";
    private const string MacArm64 = "mac-arm64";

    /// <summary>
    /// Whether <paramref name="channel"/> is a usable channel name at all.
    ///
    /// A name becomes an URL path segment and a directory name under the artifact root, so it stays to
    /// lowercase letters, digits and hyphens, and the platform qualifier is that same shape with a
    /// hyphen in it; ".." and the like cannot arise and no caller has to reason about it again.
    /// </summary>
    public static bool IsValidName(string channel) =>
        channel is not null && channel.Length is >= 1 and <= 16 && char.IsAsciiLetterLower(channel[0])
        && channel.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');

    /// <summary>The channel a build of this version is published to. No-one types this.</summary>
    public static string Of(string version)
    {
        // Null, empty or blank versions fall to stable rather than throwing.
        if (string.IsNullOrWhiteSpace(version)) return Stable;
        var v = version.Trim();
        // The build metadata after `+` carries no meaning here, and versions written by hand
        // sometimes carry it.
        var plus = v.IndexOf('+');
        // For example "1.4.0-dev.3+abc" becomes "1.4.0-dev.3" here, so a hyphen inside the
        // metadata cannot be mistaken for a pre-release suffix.
        if (plus >= 0) v = v[..plus];
        var dash = v.IndexOf('-');
        // Only the text after the first hyphen is tested, as a case-insensitive prefix:
        // "1.4.0-dev.3" and "1.4.0-DEV" give dev, while "1.4.0-beta" and "1.4.0" give stable, and
        // a suffix like "-devel" also gives dev.
        return dash >= 0 && v.AsSpan(dash + 1).StartsWith(Dev, StringComparison.OrdinalIgnoreCase)
            ? Dev
            : Stable;
    }

    /// <summary>
    /// The channel with the platform qualifier a host asks with.
    ///
    /// Windows is asked for by its bare channel name, for the reason <see cref="Platforms"/> gives:
    /// the channel it already keeps is not renamed out from under it. That also makes a name carrying
    /// an unknown qualifier meaningless rather than quietly a different directory.
    /// </summary>
    public static string WithPlatform(string channel, string platform)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // A null or empty platform and "windows-x64" both return the channel unchanged, so Windows
        // hosts ask for exactly "stable" or "dev".
        if (string.IsNullOrEmpty(platform) || platform == Windows) return channel;
        if (!Platforms.Contains(platform))
            // Not BadHttpRequestException, the classic mistake. That type's constructor is internal,
            // so it cannot be thrown from outside ASP.NET Core and the compiler says nothing about it.
            throw new ArgumentException($"No builds are made for {platform}.", nameof(platform));
        // For example ("stable", "mac-arm64") gives "stable-mac-arm64", exactly 16 characters, the
        // most IsValidName allows; a longer channel name would fail the check below and throw.
        var qualified = $"{channel}-{platform}";
        if (!IsValidName(qualified)) throw new ArgumentException($"{qualified} is not a channel name.", nameof(channel));
        return qualified;
    }

    /// <summary>The channel name with its platform qualifier attached, for a host asking for builds.</summary>
    public static string ForPlatform(string version, string platform) =>
        WithPlatform(Of(version), platform);

    /// <summary>
    /// Splits a stored channel name into the bare channel and the platform it is qualified with,
    /// Windows for a name that carries none. The inverse of <see cref="WithPlatform"/>.
    /// </summary>
    public static (string Channel, string Platform) Split(string channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // The match needs an exact, case-sensitive "-platform" suffix with at least one character
        // before it, so "stable-mac-arm64" splits into ("stable", "mac-arm64") while a bare
        // "-mac-arm64" does not split.
        foreach (var platform in Platforms)
            if (channel.Length > platform.Length + 1 && channel.EndsWith("-" + platform, StringComparison.Ordinal))
                return (channel[..^(platform.Length + 1)], platform);
        // Any name without a known suffix, including one with an unknown qualifier, is returned
        // whole as a Windows channel.
        return (channel, Windows);
    }
}
