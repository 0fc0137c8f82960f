/*
 * A PC Set 1 scan code with its E0 extension, and the table from USB HID usages (page 7) to those
 * codes, its character keys taken from the protocol's KeyboardUsages. The key id joins code and
 * extension the way KeyTransition.Id does, so a held key can be found by either.
 */
using System.Collections.Frozen;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>One PC Set 1 scan code; <paramref name="Extended"/> is the E0 prefix.</summary>
public readonly record struct PcScanCode(ushort Code, bool Extended)
{
    /// <summary>The key id: the code, plus 256 when extended (as <see cref="KeyTransition.Id"/>).</summary>
    public int Id => Code | (Extended ? 256 : 0);

    /// <summary>The make (<paramref name="up"/> false) or break of this key.</summary>
    public KeyTransition Transition(bool up) => new(Code, Extended, up);
}

/// <summary>USB HID keyboard usages to PC Set 1 scan codes.</summary>
public static class PcScanCodes
{
    /// <summary>Usage to code; a value of 0x100 or more carries the E0 extension.</summary>
    private static readonly FrozenDictionary<ushort, ushort> s_codes = Build();

    /// <summary>The scan code of a usage; false with a default code for a usage without one.</summary>
    public static bool TryGet(ushort usage, out PcScanCode code)
    {
        if (s_codes.TryGetValue(usage, out var value))
        {
            code = new PcScanCode((ushort)(value & 0xFF), value >= 0x100);
            return true;
        }
        code = default;
        return false;
    }

    private static FrozenDictionary<ushort, ushort> Build()
    {
        var codes = new Dictionary<ushort, ushort>();
        // The character keys as the protocol maps them: letters, digits, Space, the punctuation row,
        // the ISO key beside left Shift, and the JIS Ro and Yen keys.
        foreach (var usage in KeyboardUsages.Character)
            codes[usage] = KeyboardUsages.ScanCodeOf(usage);
        // Enter, Escape, Backspace, Tab (0x28..0x2B), the non-US # (0x32, the code of \) and Caps Lock.
        codes[0x28] = 0x1C; codes[0x29] = 0x01; codes[0x2A] = 0x0E; codes[0x2B] = 0x0F;
        codes[0x32] = 0x2B; codes[0x39] = 0x3A;
        // F1..F10, F11, F12.
        for (int i = 0; i < 10; i++)
            codes[(ushort)(0x3A + i)] = (ushort)(0x3B + i);
        codes[0x44] = 0x57;
        codes[0x45] = 0x58;
        // Print Screen, Scroll Lock, Pause, then the navigation block and arrows (extended).
        codes[0x46] = 0x137;
        codes[0x47] = 0x46;
        codes[0x48] = 0x45;
        codes[0x49] = 0x152; codes[0x4A] = 0x147; codes[0x4B] = 0x149;
        codes[0x4C] = 0x153; codes[0x4D] = 0x14F; codes[0x4E] = 0x151;
        codes[0x4F] = 0x14D; codes[0x50] = 0x14B; codes[0x51] = 0x150; codes[0x52] = 0x148;
        // Keypad: Num Lock, / * - + Enter, 1..9, 0, the decimal point.
        codes[0x53] = 0x45;
        codes[0x54] = 0x135; codes[0x55] = 0x37; codes[0x56] = 0x4A; codes[0x57] = 0x4E;
        codes[0x58] = 0x11C;
        ReadOnlySpan<ushort> pad = [0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49, 0x52, 0x53];
        for (int i = 0; i < pad.Length; i++)
            codes[(ushort)(0x59 + i)] = pad[i];
        // Application (menu), keypad equals.
        codes[0x65] = 0x15D;
        codes[0x67] = 0x59;
        // F13..F24.
        ReadOnlySpan<ushort> high = [0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6A, 0x6B, 0x6C, 0x6D, 0x6E, 0x76];
        for (int i = 0; i < high.Length; i++)
            codes[(ushort)(0x68 + i)] = high[i];
        // International and language keys (JIS and Korean keyboards).
        codes[0x85] = 0x7E; // keypad comma
        codes[0x88] = 0x70; // International2 (Katakana/Hiragana)
        codes[0x8A] = 0x79; // International4 (Henkan)
        codes[0x8B] = 0x7B; // International5 (Muhenkan)
        codes[0x90] = 0xF2; // LANG1 (Hangul/English)
        codes[0x91] = 0xF1; // LANG2 (Hanja)
        // Modifiers: left Control, Shift, Alt, GUI, then the right ones.
        codes[0xE0] = 0x1D; codes[0xE1] = 0x2A; codes[0xE2] = 0x38; codes[0xE3] = 0x15B;
        codes[0xE4] = 0x11D; codes[0xE5] = 0x36; codes[0xE6] = 0x138; codes[0xE7] = 0x15C;
        return codes.ToFrozenDictionary();
    }
}
