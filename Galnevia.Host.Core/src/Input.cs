/*
 * Declares input enums: per-side modifier bits with combined masks, physical event kinds, the
 * input desktop, guard modes and keyframe causes.
 */
namespace Galnevia.Host.Core;
[Flags] internal enum ClientModifiers
{
    None = 0, LeftShift = 1 << 0, RightShift = 1 << 1, LeftCtrl = 1 << 2, RightCtrl = 1 << 3,
    LeftAlt = 1 << 4, RightAlt = 1 << 5, LeftWindows = 1 << 6, RightWindows = 1 << 7,
    /// <summary>
    /// Combined masks match either side when tested with a nonzero AND.
    /// </summary>
    Shift = LeftShift | RightShift, Ctrl = LeftCtrl | RightCtrl, Alt = LeftAlt | RightAlt,
    Windows = LeftWindows | RightWindows,
}
public enum PhysicalInputKind { KeyDown, KeyUp, ButtonDown, ButtonUp, Wheel, PointerMove }
public enum InputDesktop { Unknown, Default, Winlogon, Other, NotApplicable }
public enum InputGuardMode { Off, Blocking, PassThrough }
public enum KeyframeCause { Unknown, DecoderBehind }
