/*
 * Records that identify desktop icons, place them on the virtual desktop and plan moves; a move
 * keeps the whole icon record, so its starting point travels alongside its target.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>Stable identity for a desktop icon: its name plus which occurrence of that name this is.</summary>
public readonly record struct IconKey(string Name, int Occurrence)
{
    /// <summary>
    /// Occurrence counts from zero but prints one-based: ("Docs", 0) shows 'Docs', and ("Docs", 2)
    /// shows 'Docs' #3.
    /// </summary>
    public override string ToString() => Occurrence == 0 ? $"'{Name}'" : $"'{Name}' #{Occurrence + 1}";
}

/// <summary>One desktop icon: its identity and its top-left pixel within the virtual desktop.</summary>
public sealed record DesktopIcon(IconKey Key, PixelPoint At);

/// <summary>
/// The desktop layout: the icons with their positions, and the grid spacing between them.
/// </summary>
public sealed record DesktopIconView(IReadOnlyList<DesktopIcon> Icons, int SpacingX, int SpacingY);

/// <summary>
/// One planned move: which icon moves, where it goes, and why.
/// </summary>
public sealed record IconMove(DesktopIcon Icon, PixelPoint To, string Why);
