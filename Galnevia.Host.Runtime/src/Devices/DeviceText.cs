/*
 * Turns text from a client into strings the host can show or record. Clean keeps letters, digits,
 * hyphens, dots and underscores under a character cap, and CleanForDisplay drops only control and
 * format characters. Both collapse whitespace runs to single spaces, while ForMessage blanks
 * control characters for one-line records. ComposeName builds a device's visible name from the
 * cleaned client name, falls back to Label, and appends a session tag.
 */
using System.Globalization;
using System.Text;

using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// How a device presents itself outside Galnevia, and what a client is allowed to put there.
/// </summary>
internal static class DeviceText
{
    public const int MaxClientNameChars = 40;

    private const string Prefix = "Galnevia - ";

    /// <summary>
    /// One line of plain text no longer than <paramref name="maxChars"/> UTF-16 characters.
    /// </summary>
    public static string Clean(string? text, int maxChars = MaxClientNameChars)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var result = new StringBuilder(Math.Min(text.Length, maxChars));
        var pendingGap = false;
        foreach (var rune in text.EnumerateRunes())
        {
            // Whitespace is not written at once. It marks a gap that becomes one space only before
            // the next kept rune, so leading, repeated and trailing whitespace disappear: "  My
            // Mic!! " gives "My Mic".
            if (Rune.IsWhiteSpace(rune))
            {
                pendingGap = result.Length > 0;
                continue;
            }

            if (!IsKept(rune))
            {
                continue;
            }

            var gap = pendingGap ? 1 : 0;
            // Lengths count UTF-16 units, so a rune outside the Basic Multilingual Plane costs
            // two. The first rune that would overflow ends the text; it is not skipped.
            if (result.Length + gap + rune.Utf16SequenceLength > maxChars)
            {
                break;
            }

            if (pendingGap)
            {
                result.Append(' ');
                pendingGap = false;
            }

            result.Append(rune.ToString());
        }

        // Dots left at the end are removed, so "Mic..." becomes "Mic".
        return result.ToString().TrimEnd(' ', '.');
    }

    /// <summary>
    /// One line of display text, without control or format characters, limited to <paramref name="maxBytes"/>.
    /// </summary>
    public static string CleanForDisplay(string? text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var result = new StringBuilder(Math.Min(text.Length, maxBytes));
        var pendingGap = false;
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                pendingGap = result.Length > 0;
                continue;
            }

            // Rune enumeration yields U+FFFD for an unpaired surrogate, so malformed input is
            // dropped along with control and format characters such as bidirectional marks.
            var dropped = rune.Value is 0xFFFD
                || Rune.GetUnicodeCategory(rune) is UnicodeCategory.Control or UnicodeCategory.Format;
            if (dropped)
            {
                continue;
            }

            if (pendingGap)
            {
                result.Append(' ');
                pendingGap = false;
            }

            result.Append(rune.ToString());
        }

        // Unlike Clean, no length is checked while the string is built. The whole string goes
        // through SessionMessageCodec.LimitText at the end, and whitespace left at the end is then
        // trimmed.
        return SessionMessageCodec.LimitText(result.ToString(), maxBytes).TrimEnd();
    }

    /// <summary>
    /// The name a host stack should show for this device.
    /// </summary>
    public static string ComposeName(DeviceKind kind, string? clientDeviceName, SessionId sessionId, byte redirectId)
    {
        // A name that cleans to nothing, such as "!!!", falls back to the kind's label, so a
        // camera gets "Camera" followed by the bracketed tag.
        var devicePart = Clean(clientDeviceName);
        if (devicePart.Length == 0)
        {
            devicePart = Label(kind);
        }

        return $"{Prefix}{devicePart} [{Tag(sessionId, redirectId)}]";
    }

    /// <summary>The first three bytes of the session's identifier, then the redirect id.</summary>
    public static string Tag(SessionId sessionId, byte redirectId)
    {
        // Convert.ToHexString throws if the identifier has fewer than three bytes. For example,
        // bytes 0A FF 01 with redirect 7 give "0aff01-7"; the redirect id is written in decimal.
        return $"{Convert.ToHexString(sessionId.ToArray(), 0, 3).ToLowerInvariant()}-{redirectId}";
    }

    /// <summary>A message from the client, for the record only, in a form that cannot move the cursor.</summary>
    public static string ForMessage(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var result = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            // Control runes become spaces: a newline or tab would break the one-line record.
            result.Append(Rune.IsControl(rune) ? ' ' : rune.ToString());
        }

        // Spaces inside the text are kept as they are and only the ends are trimmed before the 256
        // limit is applied.
        return SessionMessageCodec.LimitText(result.ToString().Trim(), 256);
    }

    public static string Label(DeviceKind kind)
    {
        return kind switch
        {
            DeviceKind.Microphone => "Microphone",
            DeviceKind.Camera => "Camera",
            DeviceKind.Speaker => "Speaker",
            DeviceKind.Printer => "Printer",
            _ => "Device",
        };
    }

    private static bool IsKept(Rune rune)
    {
        if (rune.Value is 0xFFFD)
        {
            return false;
        }

        if (Rune.IsLetterOrDigit(rune))
        {
            // Letters and digits from any script, so a Cyrillic or Greek name survives.
            return true;
        }

        return rune.Value is '-' or '.' or '_';
    }
}
