/*
 * Pointer drawing styles, and the policy choices for system shortcuts: full screen, always or
 * never.
 */
using Galnevia.Media;
using Galnevia.Protocol;

namespace Galnevia.Client.Input;

public enum PointerLook
{
    Hidden,

    Dot,

    Arrow,

    Shape,
}

public enum SystemShortcutPolicy
{
    FullScreen,
    Always,
    Never,
}
