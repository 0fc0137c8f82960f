/*
 * Lists every symbol that is drawn. None comes first, so an unset glyph is None and shows nothing
 * named.
 */
namespace Galnevia.Client.UI;

/// <summary>
/// Every symbol the client draws.
/// </summary>
internal enum Glyph
{
    None,
    Monitor,
    Refresh,
    Search,
    Pulse,
    Terminal,
    SignOut,
    Play,
    Keyboard,
    FullScreen,
    Windowed,
    Mouse,
    Plug,
    Close,
    Trash,
    Shield,
    Warning,
    Info,
    Tick,
    Plus,
    Minus,
    Gear,
    Key,
    History,
    ArrowOut,
    ArrowIn,
    Copy,
    Pencil,
    Bulb
}
