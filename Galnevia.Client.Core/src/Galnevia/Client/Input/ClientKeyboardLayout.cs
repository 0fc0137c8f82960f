/*
 * One keyboard layout of the client's platform as the session knows it: the canonical layout
 * table that travels to the host. The table's id names the layout; two layouts with the same table
 * are the same layout.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>A client keyboard layout and the table offered to the host for it.</summary>
/// <param name="Wire">The canonical table; its <see cref="KeyboardLayoutTable.Id"/> names the layout.</param>
public sealed record ClientKeyboardLayout(KeyboardLayoutTable Wire)
{
    /// <summary>The layout's display name.</summary>
    public string Name => Wire.Name;
}
