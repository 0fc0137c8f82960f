/*
 * The words a Mac modifier profile is stored under in the settings file, read leniently as the
 * shortcut policies are: anything unknown means the Mac's own modifiers.
 */
namespace Galnevia.Client.Input;

/// <summary>How the Mac's modifier keys are mapped for the PC, as a stored word.</summary>
public static class MacModifierProfiles
{
    public const string Mac = "mac";

    public const string Pc = "pc";

    /// <summary>Normalises a stored word to the canonical spelling: " PC " gives "pc", null or an
    /// unknown word gives "mac", the default.</summary>
    public static string Normalize(string? word)
        => string.Equals(word?.Trim(), Pc, StringComparison.OrdinalIgnoreCase) ? Pc : Mac;
}
