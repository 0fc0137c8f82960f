/*
 * Holds the five text fields drawn on the on-screen placard.
 */
namespace Galnevia.Host.Platform.Displays;

public sealed record PlacardText(
    string Title,
    string Who,
    string Hint,
    string Brand,
    string PcName);
