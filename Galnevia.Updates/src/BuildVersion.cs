/*
 * Parses version text made of up to three numbers, an optional pre-release label after a dash and
 * optional build metadata after a plus, then orders the results so the updater can tell whether an
 * offered build is newer than the running one. TryParse is the only way to create an instance, so
 * every instance holds labels that already passed its character and leading-zero checks, and
 * ComparePart relies on them. OfThisProcess and OfFile read the text from assembly attributes or a
 * file's version resource and pass it to Parse, giving null rather than throwing when no number
 * parses. Equality and hashing follow CompareTo, so build metadata never tells two versions apart.
 */
using System.Reflection;
using Galnevia.Protocol.Rest;

namespace Galnevia.Updates;

/// <summary>Version number of a built executable, as somebody typed it into the build.</summary>
public sealed class BuildVersion : IComparable<BuildVersion>, IEquatable<BuildVersion>
{
    /// <summary>
    /// Components missing from the text are stored as 0, so 1.2 and 1.2.0 compare equal.
    /// </summary>
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    /// <summary>
    /// Empty, never null, when the text has no dash; each element is a non-empty run of ASCII
    /// letters, digits or hyphens, and a numeric element never has a leading zero.
    /// </summary>
    private readonly string[] _preRelease;

    /// <summary>The part after a <c>-</c>, split at the dots; it comes before the
    /// same numbers with nothing added, so it settles a tie.</summary>
    public IReadOnlyList<string> PreRelease => _preRelease;

    /// <summary>The part after a <c>+</c>; it plays no part in <see cref="CompareTo"/>.</summary>
    public string? Build { get; }

    /// <summary>The number, kept as it was written.</summary>
    public string Text { get; }

    public bool IsPreRelease => _preRelease.Length > 0;

    /// <summary>Which of the two update channels this build was made for.</summary>
    public string Channel => UpdateChannels.Of(Text);

    /// <summary><see cref="Text"/> without anything of <see cref="Build"/>.</summary>
    public string Short => Build is null ? Text : Text[..Text.IndexOf('+')];

    /// <summary>
    /// Private so that only TryParse, after validating, can build an instance; Text keeps the
    /// leading v and the build suffix exactly as written, for ToString and Short.
    /// </summary>
    private BuildVersion(int major, int minor, int patch,
                         string[] preRelease, string? build, string text)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        _preRelease = preRelease;
        Build = build;
        Text = text;
    }

    /// <summary>Whether <paramref name="text"/> has the shape of a version number, and
    /// if it has, which one.</summary>
    /// <remarks>Up to three numbers are read; the missing ones count as 0. A leading
    /// <c>v</c> is ignored.</remarks>
    public static bool TryParse(string? text, out BuildVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Text keeps this trimmed original, leading v included; only the copy that is cut up below
        // loses it.
        var original = text.Trim();
        var rest = original.TrimStart('v', 'V');

        // What is after a '+' is commentary: whatever it says, the number is the same.
        string? build = null;
        // The plus is split off before the dash, so a dash inside the build metadata, as in
        // 1.0+a-b, is not read as a pre-release; an empty part after the plus rejects the whole
        // text.
        int plus = rest.IndexOf('+');
        if (plus >= 0)
        {
            build  = rest[(plus + 1)..];
            rest   = rest[..plus];
            if (build.Length == 0 || !build.All(IsLabelCharacter))
                return false;
        }

        var preRelease = Array.Empty<string>();
        // Only the first dash splits. For example, 2.0.1-rc-1.2 leaves rest as 2.0.1 and the
        // labels rc-1 and 2, because the inner hyphen stays in the label.
        int dash = rest.IndexOf('-');
        if (dash >= 0)
        {
            var label = rest[(dash + 1)..];
            rest = rest[..dash];
            preRelease = label.Split('.');
            // An empty label, as in 1.0- or 1.0-a..b, is rejected. So is a numeric label with a
            // leading zero such as 01, which keeps the length-first comparison in ComparePart
            // valid.
            if (preRelease.Any(part =>
                    part.Length == 0 ||
                    !part.All(IsLabelCharacter) ||
                    (part.Length > 1 && part[0] == '0' && part.All(char.IsAsciiDigit))))
                return false;
        }

        var parts = rest.Split('.');
        if (parts.Length is < 1 or > 3)
            return false;

        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None allows neither sign nor whitespace, so -1, the empty part in 1..2
            // and a value beyond int.MaxValue all fail; slots the loop does not reach stay 0.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        version = new BuildVersion(numbers[0], numbers[1], numbers[2], preRelease, build, original);
        return true;
    }

    public static BuildVersion? Parse(string? text) =>
        TryParse(text, out var version) ? version : null;

    /// <summary>The version number under which this very process was built.</summary>
    public static BuildVersion? OfThisProcess()
    {
        // Falls back to the assembly holding this type when there is no entry assembly, so a
        // version can still be found.
        var assembly = System.Reflection.Assembly.GetEntryAssembly()
                    ?? typeof(BuildVersion).Assembly;

        var informational = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // The informational version is preferred because it can carry pre-release and build
        // labels; the assembly version is only a fallback.
        informational ??= assembly.GetName().Version?.ToString(3);
        return Parse(informational);
    }

    /// <summary>The version that an executable on disk declares for itself.</summary>
    public static BuildVersion? OfFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            if (!File.Exists(path))
                return null;
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // ProductVersion is tried first and FileVersion only when that does not parse; a
            // missing file or a read failure gives null instead of an exception. A four-part
            // FileVersion such as 1.2.3.0 gives its first three numbers.
            return Parse(info.ProductVersion) ?? Parse(info.FileVersion)
                ?? (Version.TryParse(info.FileVersion, out var number) && number.Revision >= 0 ? Parse(number.ToString(3)) : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether this version has to be fetched. A running build without a version
    /// number is older than any build that has one.</summary>
    public bool IsNewerThan(BuildVersion? other) => other is null || CompareTo(other) > 0;

    public int CompareTo(BuildVersion? other)
    {
        // Any version sorts after null, which matches IsNewerThan treating an unnumbered running
        // build as older.
        if (other is null)
            return 1;

        var result = Major.CompareTo(other.Major);
        if (result != 0) return result;
        result = Minor.CompareTo(other.Minor);
        if (result != 0) return result;
        result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;

        // 1.2.3-rc is older than 1.2.3, and two pre-releases of the same number are
        // whatever their labels say.
        if (_preRelease.Length == 0 || other._preRelease.Length == 0)
            return other._preRelease.Length.CompareTo(_preRelease.Length);

        // Both versions have labels at this point. They are compared element by element, and when
        // one list is a prefix of the other the shorter sorts first, so 1.0.0-alpha comes before
        // 1.0.0-alpha.1, and 1.0.0-beta.2 comes before 1.0.0-rc.1 because b sorts before r.
        for (int i = 0, n = Math.Min(_preRelease.Length, other._preRelease.Length); i < n; i++)
        {
            result = ComparePart(_preRelease[i], other._preRelease[i]);
            if (result != 0)
                return result;
        }
        return _preRelease.Length.CompareTo(other._preRelease.Length);
    }

    private static int ComparePart(string left, string right)
    {
        bool leftNumeric  = left.All(char.IsAsciiDigit);
        bool rightNumeric = right.All(char.IsAsciiDigit);

        // Numeric identifiers are compared as what they say; "10" is not before "9".
        if (leftNumeric && rightNumeric)
        {
            // Because parsing forbids leading zeros, the longer digit string is always the larger
            // number. So 9 against 10 gives -1 from the lengths alone, and equal lengths fall back
            // to ordinal order, which matches numeric order for ASCII digits.
            var byLength = left.Length.CompareTo(right.Length);
            return byLength != 0 ? byLength : string.CompareOrdinal(left, right);
        }
        // A number comes before any word, whatever the word is.
        if (leftNumeric != rightNumeric)
            return leftNumeric ? -1 : 1;

        // Two word labels compare by character code, so uppercase sorts before lowercase: RC comes
        // before rc.
        return string.CompareOrdinal(left, right);
    }

    /// <summary>
    /// Restricted to ASCII, so a label with a space, an underscore or an accented letter fails the
    /// parse.
    /// </summary>
    private static bool IsLabelCharacter(char c) =>
        c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.';

    /// <summary>
    /// Two versions that differ only in Build or in a leading v are equal, for example v1.2.3+abc
    /// and 1.2.3.
    /// </summary>
    public bool Equals(BuildVersion? other) => other is not null && CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is BuildVersion v && Equals(v);
    // The ordering looks at the three numbers and the pre-release labels only; the hash
    // has to look at the same ones.
    public override int GetHashCode() =>
        HashCode.Combine(Major, Minor, Patch, string.Join('.', _preRelease));
    /// <summary>
    /// Gives the text as written, leading v and build suffix included, not a normalized form.
    /// </summary>
    public override string ToString() => Text;
}
