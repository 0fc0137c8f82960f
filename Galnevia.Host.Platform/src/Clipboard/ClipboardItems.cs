/*
 * Holds one side's clipboard contents as values and compares them, text ordinally and image bytes
 * one by one, with a missing image equal to an empty one.
 */
namespace Galnevia.Host.Platform.Clipboard;

/// <summary>What one side's clipboard holds: text, an image, or the note that it was too large.</summary>
public sealed record ClipboardItems(string? Text, byte[]? Image, bool TooLarge = false)
{
    /// <summary>
    /// Shared empty value: no text, no image, not refused.
    /// </summary>
    public static ClipboardItems Nothing { get; } = new(null, null);

    /// <summary>Equality the wire can answer: same text, same image, same refusal.</summary>
    public bool SameAs(ClipboardItems? other) =>
        other is not null && TooLarge == other.TooLarge && string.Equals(Text, other.Text, StringComparison.Ordinal)
        && (Image ?? []).AsSpan().SequenceEqual(other.Image ?? []);
}
