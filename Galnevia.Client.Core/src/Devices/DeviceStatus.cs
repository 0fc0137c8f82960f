/*
 * Describes what the host reports about one redirected device, as an immutable record with flags
 * derived from it, and prepares device text for the host. Clean drops bidirectional formatting,
 * turns separators and controls into spaces, and trims the result. ForMessage and Field pass that
 * cleaned text to the session codec's LimitText to fit a byte budget. Or puts a fallback in place
 * of text that cleans down to nothing.
 */
using System;
using System.Text;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

/// <summary>
///   What one redirected device is doing, as the host reported it: its state, the failure
///   behind that state if there is one, the text that goes with it, and who occupies and
///   wants the device.
/// </summary>
public sealed record DeviceStatus(
    byte RedirectId,
    DeviceKind Kind,
    string Name,
    DeviceState State,
    DeviceFailureCode FailureCode,
    string Text,
    DeviceOccupants? Occupants = null,
    DeviceDemand? Demand = null)
{
    /// <summary>
    ///   The device is ready, but its use is not wanted at the moment.
    /// </summary>
    public bool IsOnStandby => State is DeviceState.Ready && Demand is { Wanted: false };

    /// <summary>
    ///   The device is ready and its use is wanted.
    /// </summary>
    public bool IsInUse => State is DeviceState.Ready && Demand is { Wanted: true };

    /// <summary>
    ///   The device is going away, gone, or could not be started.
    /// </summary>
    public bool IsFinal => State is DeviceState.Closed or DeviceState.Failed;

    /// <summary>
    ///   The device is set aside until a reservation no longer holds it.
    /// </summary>
    public bool IsParked =>
        State == default(DeviceState) && FailureCode == DeviceFailureCode.Occupied;
}

/// <summary>
///   Strings of the host, cleaned of what disturbs their rendering and cut to what their
///   message can carry.
/// </summary>
internal static class DeviceText
{
    /// <summary>
    /// These are fixed phrases for the host. The microphone's encode failure, for example, passes
    /// SoundNotCodedForHost next to its own detailed local text.
    /// </summary>
    public const string StartFailedForHost = "the device could not be started";
    public const string StopFailedForHost = "the device could not be stopped";
    public const string DeviceFailedForHost = "the device failed";
    public const string PictureNotCodedForHost = "the picture of the camera could not be coded";
    public const string SoundNotCodedForHost = "the sound of the microphone could not be coded";

    /// <summary>
    ///   Removes the bidirectional marks, embeddings, overrides and isolates, turns line and
    ///   paragraph separators and every control character into a space, and trims the result.
    /// </summary>
    public static string Clean(string? text)
    {
        // Null and empty both give an empty string, so callers never get null back.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The capacity is the input length because each character is either dropped or replaced by
        // exactly one, so the result is never longer.
        StringBuilder kept = new(text.Length);
        foreach (char character in text)
        {
            // These characters are dropped rather than replaced, so a mark between two words
            // leaves no gap. The two ranges cover the embeddings, overrides and isolates.
            bool bidirectional =
                character is '\u061C' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');
            if (bidirectional)
            {
                continue;
            }

            bool disturbing =
                char.GetUnicodeCategory(character) is
                    System.Globalization.UnicodeCategory.LineSeparator or
                    System.Globalization.UnicodeCategory.ParagraphSeparator;

            // Separators and control characters become one space each, so a tab between "a" and
            // "b" gives "a b" and the text stays on one line.
            kept.Append(disturbing || char.IsControl(character) ? ' ' : character);
        }

        // Trim runs last, so controls at either end, already turned into spaces, vanish too: a
        // leading newline and a trailing carriage return around "name" leave just "name".
        return kept.ToString().Trim();
    }

    // The text of a status message, cleaned and cut to the size that message carries.
    public static string ForMessage(string? text) =>
        SessionMessageCodec.LimitText(Clean(text), 256);

    // A cleaned text cut to the size of the field that carries it.
    public static string Field(string? text, int maxBytes) =>
        SessionMessageCodec.LimitText(Clean(text), maxBytes);

    /// <summary>
    ///   Whether a text has a character that is neither white space, a control nor a format
    ///   character.
    /// </summary>
    public static bool HasVisibleText(string? text)
    {
        // Null or empty counts as having no visible text.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Enumerating runes treats a surrogate pair as one character, so a character outside the
        // basic plane is judged by its own category.
        foreach (Rune character in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(character))
            {
                continue;
            }

            // Format characters, such as zero-width joiners and the bidirectional marks, do not
            // count, so a text made only of them is treated as empty.
            if (Rune.GetUnicodeCategory(character)
                    is System.Globalization.UnicodeCategory.Control
                    or System.Globalization.UnicodeCategory.Format)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The text is cleaned first, and the fallback is used only when the cleaned text is empty, as
    /// it is for a text of spaces and controls alone. The fallback itself is returned uncleaned.
    /// </summary>
    public static string Or(string? text, string fallback)
    {
        string clean = Clean(text);
        return clean.Length == 0 ? fallback : clean;
    }
}
