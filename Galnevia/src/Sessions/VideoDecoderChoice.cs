/*
 * Normalises the stored video decoding choice and the display adapter it may be pinned to.
 * Normalize folds any value into Auto or Software, and CardFor drops the adapter whenever the
 * choice is software.
 */
namespace Galnevia.Client.Sessions;

/// <summary>
/// What the client's own decoding is set to: hardware (the default) or the software fallback,
/// and on which display adapter.
/// </summary>
internal static class VideoDecoderChoice
{
    public const string Auto = "auto";
    /// <summary>
    /// Matched ignoring case and surrounding spaces, so " SOFTWARE " normalises to this value,
    /// while "hardware" or null becomes Auto.
    /// </summary>
    public const string Software = "software";

    /// <summary>The longest adapter name kept.</summary>
    public const int MaxCardNameLength = 256;

    /// <summary>The adapter decoding may be pinned to, or null for none. No validation against the adapters present.</summary>
    public static string? NormalizeCard(string? card)
    {
        string? trimmed = card?.Trim();
        // Trims, then keeps names of 1 to 256 characters: "  GPU 1 " becomes "GPU 1", while null,
        // blank or 257-character names become null.
        return !string.IsNullOrEmpty(trimmed) && trimmed.Length <= MaxCardNameLength ? trimmed : null;
    }

    /// <summary>The card actually remembered: software decoding has no adapter, hardware decoding may have one.</summary>
    public static string? CardFor(string choice, string? card) => Normalize(choice) == Software ? null : NormalizeCard(card);

    /// <summary>Anything that is not the known software choice means automatic.</summary>
    public static string Normalize(string? choice) =>
        string.Equals(choice?.Trim(), Software, StringComparison.OrdinalIgnoreCase) ? Software : Auto;
}
