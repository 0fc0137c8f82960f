/*
 * Every string shown to the viewer passes through Clean. Clean drops control, format and separator
 * characters rune by rune, trims the result and cuts it to a length limit without splitting a
 * surrogate pair. FileNameOf and DisplayNameOf apply it to the parts of a path, and DisplayNameOf
 * falls back from the file description to the file name and then to the process id.
 */
using System.Globalization;
using System.Text;

namespace Galnevia.Host.Platform.Processes;

/// <summary>
/// Checks and cleans text the viewer is shown, which the machine writes and anyone may forge.
/// </summary>
/// <remarks>
/// A name, the description of a program's file or an account arrives as it was written, and a
/// viewer shows what it is given. A line separator or a format mark inside it would reorder or
/// falsify what that person is looking at, so everything is made single-lined and printable here,
/// where it leaves the platform, rather than by whatever displays it.
/// </remarks>
internal static class ProgramNames
{
    /// <summary>The longest name a program is shown by, in characters.</summary>
    public const int MaxLength = 64;

    /// <summary>The longest account name a running program is shown as, in characters.</summary>
    public const int MaxAccountLength = 128;

    /// <summary>
    /// The text made safe to show, truncated to <paramref name="maxLength"/> characters.
    /// </summary>
    /// <remarks>
    /// Leading and trailing white space goes, and so does a surrogate pair truncation would cut in
    /// two: what is shown is a well-formed string.
    /// </remarks>
    public static string Clean(string? text, int maxLength = MaxLength)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // The capacity is only an estimate, capped so that a very long input does not reserve a
        // large buffer.
        var builder = new StringBuilder(Math.Min(text.Length, maxLength * 2));
        // EnumerateRunes yields U+FFFD for a lone surrogate, so ill-formed input becomes a visible
        // replacement character rather than half a pair.
        foreach (var rune in text.EnumerateRunes())
        {
            if (!IsStripped(rune)) builder.Append(rune.ToString());
        }
        // Trimming happens after stripping, so white space that was hidden behind removed control
        // characters is trimmed too.
        var cleaned = builder.ToString().Trim();
        if (cleaned.Length <= maxLength) return cleaned;

        // By this point the string is well-formed. With a limit of 64, a high surrogate at index
        // 63 has its low half at index 64, so the cut moves to 63 and drops the whole pair.
        var cut = char.IsHighSurrogate(cleaned[maxLength - 1]) ? maxLength - 1 : maxLength;
        // Cutting can leave white space at the end, which is trimmed again. The result never
        // exceeds the limit.
        return cleaned[..cut].TrimEnd();
    }

    /// <summary>
    /// The name of the program the path leads to.
    /// </summary>
    public static string FileNameOf(string? executablePath)
        => Clean(Path.GetFileName(executablePath));

    /// <summary>
    /// The name a program shows itself as, or the best it can be given when it shows none.
    /// </summary>
    /// <remarks>
    /// The description written into the program is what a person reads; without one the file name
    /// is used. The process id is the last resort, because it is still a way to ask for that program.
    /// </remarks>
    public static string DisplayNameOf(string? fileDescription, string? executablePath, uint processId)
    {
        var description = Clean(fileDescription);
        if (description.Length > 0) return description;

        var fromFile = Clean(Path.GetFileNameWithoutExtension(executablePath));
        // With no description and no usable path, a process with id 4321 is shown as "process
        // 4321".
        return fromFile.Length > 0 ? fromFile : $"process {processId}";
    }

    private static bool IsStripped(Rune rune)
    {
        // Tab and newline fall in Control, while bidirectional marks and zero-width characters
        // fall in Format, so none of them reach the viewer.
        var category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.Control
            or UnicodeCategory.Format
            or UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator;
    }
}
