/*
 * Holds one resolution and refresh rate a local monitor can switch to, printed as width x height @
 * hertz.
 */
namespace Galnevia.Client.Layout;

/// <summary>Resolución y refresco a los que un monitor del PC puede pasar (según lo que sepa
/// renderizar).</summary>
internal readonly record struct MonitorMode(int Width, int Height, int RefreshHz)
{
    public override string ToString() => $"{Width}x{Height}@{RefreshHz}";
}
