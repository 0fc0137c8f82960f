/*
 * Types for keyboard translation: macOS modifier flags and profiles, a context that gives the
 * current and host layouts and switches input source, plus the level a key is read at, how a key
 * is routed, the keyboard type and the kind of local output.
 */
using System.Runtime.CompilerServices;

using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>
/// The low bits name left and right device keys, and the bits from CapsLock upward name combined
/// modifiers. A value can hold both, for example Shift | DeviceLeftShift = 0x0002_0002.
/// </summary>
[Flags]
public enum MacModifierFlags : ulong
{
    None = 0,
    DeviceLeftControl = 0x0000_0001,
    DeviceLeftShift = 0x0000_0002,
    DeviceRightShift = 0x0000_0004,
    DeviceLeftCommand = 0x0000_0008,
    DeviceRightCommand = 0x0000_0010,
    DeviceLeftOption = 0x0000_0020,
    DeviceRightOption = 0x0000_0040,
    DeviceRightControl = 0x0000_2000,
    CapsLock = 0x0001_0000,
    Shift = 0x0002_0000,
    Control = 0x0004_0000,
    Option = 0x0008_0000,
    Command = 0x0010_0000,
}

public enum MacModifierProfile
{
    Mac,
    Pc,
}

public interface IMacLayoutContext
{
    ClientKeyboardLayout? Current();

    KeyboardLayoutResult? HostResult { get; }

    bool TrySwitchInputSource(ushort keyCode, MacModifierFlags flags);
}

public enum KeyLevel
{
    Base,

    Shift,

    Caps,

    ShiftCaps,

    Third,

    ShiftThird,

    Shortcut,
}

public enum KeyRoute
{
    Physical,

    PhysicalDead,

    Text,

    SwallowDead,

    TextAfterDead,
}

public enum MacKeyboardType
{
    Ansi,
    Iso,
    Jis,
}

public enum LocalOutputKind : byte
{
    None,
    Char,
    Text,
    Dead,
}
