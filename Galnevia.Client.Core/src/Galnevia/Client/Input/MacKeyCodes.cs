/*
 * Looks up native virtual key codes in a fixed table of USB HID usages, then turns usages into PC
 * scan codes through PcScanCodes. TryGetScanCode runs its steps in a fixed order: the ISO swap of
 * two key codes, the table lookup, the modifier profile's usage swap, and the scan code lookup. A
 * failure at any step returns false with a default code. MouseButtons maps pointer button numbers
 * separately and shares no state with the key table.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>
/// Virtual key code to USB HID usage, not to a scan code: the translation into scan codes
/// happens once, in <see cref="PcScanCodes"/>.
/// </summary>
public static class MacKeyCodes
{
    /// <summary>The ISO-only key beside left Shift, an extra no ANSI keyboard has.</summary>
    public const ushort IsoSection = 0x0A;

    /// <summary>
    /// Traded with IsoSection by SwapIso on ISO keyboards.
    /// </summary>
    public const ushort Grave = 0x32;

    /// <summary>The Fn key.</summary>
    public const ushort Function = 0x3F;

    /// <summary>
    /// Built once, when the type is first used, and only read afterwards.
    /// </summary>
    private static readonly FrozenDictionary<ushort, ushort> s_usages = Build();

    /// <summary>
    /// Every key code the table knows; IsoSection is among them and Function is not.
    /// </summary>
    public static IReadOnlyCollection<ushort> KeyCodes => s_usages.Keys;

    /// <summary>
    /// The swap runs before the lookup, so on Iso the key code 0x0A finds Grave's usage 0x35 and
    /// 0x32 finds 0x64; on any other keyboard type each code finds its own entry.
    /// </summary>
    public static bool TryGetUsage(ushort keyCode, MacKeyboardType keyboard, out ushort usage)
        => s_usages.TryGetValue(SwapIso(keyCode, keyboard), out usage);

    public static bool TryGetScanCode(ushort keyCode, MacKeyboardType keyboard,
        MacModifierProfile profile, out PcScanCode code)
    {
        // Under the Mac profile, left Command 0x37 looks up usage 0xE3, which ApplyProfile
        // turns into 0xE0, left Control's usage, so the scan code is Control's; any other profile
        // or usage passes through unchanged.
        if (TryGetUsage(keyCode, keyboard, out var usage)
            && PcScanCodes.TryGet(ApplyProfile(usage, profile), out code))
        {
            return true;
        }
        // code is reset to default whether the usage lookup or the scan code lookup failed.
        code = default;
        return false;
    }

    /// <summary>
    /// On ISO keyboards the section key and the grave key report each other's code.
    /// </summary>
    public static ushort SwapIso(ushort keyCode, MacKeyboardType keyboard)
        => (keyCode, keyboard) switch
        {
            (IsoSection, MacKeyboardType.Iso) => Grave,
            (Grave, MacKeyboardType.Iso) => IsoSection,
            _ => keyCode,
        };

    /// <summary>
    /// Under the Mac profile Command and Control trade places, on both sides.
    /// </summary>
    public static ushort ApplyProfile(ushort usage, MacModifierProfile profile)
        => profile switch
        {
            MacModifierProfile.Mac => usage switch
            {
                0xE3 => 0xE0,
                0xE7 => 0xE4,
                0xE0 => 0xE3,
                0xE4 => 0xE7,
                _ => usage,
            },
            _ => usage,
        };

    /// <summary>
    /// Filled with indexer assignments, so a repeated key code would keep its last value instead of
    /// throwing. Function has no entry, so the Fn key never gets a usage or a scan code, and only
    /// the key codes listed here reach routing with a usage.
    /// </summary>
    private static FrozenDictionary<ushort, ushort> Build() => new Dictionary<ushort, ushort>
    {
        // Letters
        [0x00] = 0x04, [0x01] = 0x16, [0x02] = 0x07,
        [0x03] = 0x09, [0x04] = 0x0B, [0x05] = 0x0A,
        [0x06] = 0x1D, [0x07] = 0x1B, [0x08] = 0x06,
        [0x09] = 0x19, [0x0B] = 0x05, [0x0C] = 0x14,
        [0x0D] = 0x1A, [0x0E] = 0x08, [0x0F] = 0x15,
        [0x10] = 0x1C, [0x11] = 0x17, [0x1F] = 0x12,
        [0x20] = 0x18, [0x22] = 0x0C, [0x23] = 0x13,
        [0x25] = 0x0F, [0x26] = 0x0D, [0x28] = 0x0E,
        [0x2D] = 0x11, [0x2E] = 0x10,
        // Digits
        [0x12] = 0x1E, [0x13] = 0x1F, [0x14] = 0x20,
        [0x15] = 0x21, [0x17] = 0x22, [0x16] = 0x23,
        [0x1A] = 0x24, [0x1C] = 0x25, [0x19] = 0x26,
        [0x1D] = 0x27,
        // Punctuation
        [0x1B] = 0x2D, [0x18] = 0x2E, [0x21] = 0x2F,
        [0x1E] = 0x30, [0x2A] = 0x31, [0x29] = 0x33,
        [0x27] = 0x34, [0x2B] = 0x36, [0x2F] = 0x37,
        [0x2C] = 0x38, [Grave] = 0x35, [IsoSection] = 0x64,
        // Editing and navigation
        [0x24] = 0x28, [0x30] = 0x2B, [0x31] = 0x2C,
        [0x33] = 0x2A, [0x35] = 0x29,
        [0x75] = 0x4C, [0x72] = 0x49,
        [0x73] = 0x4A, [0x77] = 0x4D, [0x74] = 0x4B,
        [0x79] = 0x4E, [0x7B] = 0x50,
        [0x7C] = 0x4F, [0x7D] = 0x51,
        [0x7E] = 0x52, [0x6E] = 0x65,
        // Function keys
        [0x7A] = 0x3A, [0x78] = 0x3B, [0x63] = 0x3C,
        [0x76] = 0x3D, [0x60] = 0x3E, [0x61] = 0x3F,
        [0x62] = 0x40, [0x64] = 0x41, [0x65] = 0x42,
        [0x6D] = 0x43, [0x67] = 0x44, [0x6F] = 0x45,
        [0x69] = 0x46, [0x6B] = 0x47, [0x71] = 0x6A,
        [0x6A] = 0x6B, [0x40] = 0x6C, [0x4F] = 0x6D,
        [0x50] = 0x6E, [0x5A] = 0x6F,
        // Keypad
        [0x47] = 0x53,
        [0x51] = 0x67, [0x4B] = 0x54,
        [0x43] = 0x55, [0x4E] = 0x56,
        [0x45] = 0x57, [0x4C] = 0x58,
        [0x41] = 0x63, [0x52] = 0x62,
        [0x53] = 0x59, [0x54] = 0x5A,
        [0x55] = 0x5B, [0x56] = 0x5C,
        [0x57] = 0x5D, [0x58] = 0x5E,
        [0x59] = 0x5F, [0x5B] = 0x60,
        [0x5C] = 0x61,
        // Modifiers
        [0x38] = 0xE1,
        [0x3C] = 0xE5, [0x3A] = 0xE2,
        [0x3D] = 0xE6, [0x37] = 0xE3,
        [0x36] = 0xE7, [0x3B] = 0xE0,
        [0x3E] = 0xE4,
        [0x39] = 0x39,
        // JIS keys
        [0x5D] = 0x89, [0x5E] = 0x87, [0x5F] = 0x85,
        [0x66] = 0x91, [0x68] = 0x90,
    }.ToFrozenDictionary();
}

public static class MouseButtons
{
    /// <summary>
    /// Maps AppKit button numbers to session buttons: 0 left, 1 right, 2 middle, 3 back,
    /// 4 forward; any other number has no session button.
    /// </summary>
    public static PointerButton? FromAppKit(long buttonNumber) => buttonNumber switch
    {
        0 => PointerButton.Left,
        1 => PointerButton.Right,
        2 => PointerButton.Middle,
        3 => PointerButton.X1,
        4 => PointerButton.X2,
        _ => null,
    };
}
