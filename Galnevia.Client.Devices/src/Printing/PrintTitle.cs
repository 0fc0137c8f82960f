/*
 * Turns the title a session gives a document into the name the spooler shows for the job: one
 * line, no control or format characters, whitespace runs made single spaces, and a name of its
 * own when nothing is left. GdiPrintBackend also finds the job again by this name.
 */
using System.Globalization;
using System.Text;

namespace Galnevia.Client.Devices.Printing;

/// <summary>The name a remote document is printed under.</summary>
internal static class PrintTitle
{
    /// <summary>What a document with no usable title is called.</summary>
    public const string Untitled = "document";

    /// <summary>The spooler's name for a document titled <paramref name="title"/>.</summary>
    public static string Clean(string? title)
    {
        var builder = new StringBuilder(title?.Length ?? 0);
        var space = false;
        foreach (var character in title ?? string.Empty)
        {
            var category = char.GetUnicodeCategory(character);
            if (char.IsWhiteSpace(character) || category is UnicodeCategory.Control or UnicodeCategory.Format)
            {
                // Written only before the next visible character, so the ends are trimmed too.
                space = builder.Length > 0;
                continue;
            }

            if (space)
            {
                builder.Append(' ');
                space = false;
            }

            builder.Append(character);
        }

        return builder.Length == 0 ? Untitled : builder.ToString();
    }
}
