/*
 * Four kinds are listed; Primary comes first, so it is the default value.
 */
namespace Galnevia.Client.UI;

internal enum ButtonKind
{
    Primary,
    Secondary,
    Danger,

    /// <summary>A button that is part of the background - an icon, and the toggles built from it.</summary>
    Ghost
}
