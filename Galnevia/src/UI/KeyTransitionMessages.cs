/*
 * Reads a key transition out of a Windows key message: bits 16-23 of lParam hold the scan code,
 * bit 24 the extended flag and bit 31 the release. A message made up by a program may carry no
 * scan code; the key's position is then taken from its virtual key, as the keys stand on a US
 * keyboard.
 */
using Galnevia.Client.Input;

namespace Galnevia.Client.UI;

/// <summary>WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN and WM_SYSKEYUP as key transitions.</summary>
internal static class KeyTransitionMessages
{
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYUP = 0x0105;

    /// <summary>The scan code (set 1) and extended flag of each virtual key a message may come without.</summary>
    private static readonly Dictionary<int, (ushort Scan, bool Extended)> ByVirtualKey = BuildTable();

    /// <summary>The transition a key message stands for.</summary>
    public static KeyTransition FromMessage(int message, IntPtr lParam, int virtualKey)
    {
        var bits = (long)lParam;
        var scan = (ushort)((bits >> 16) & 0xFF);
        var extended = (bits & 0x0100_0000) != 0;
        var up = (bits & 0x8000_0000) != 0 || message is WM_KEYUP or WM_SYSKEYUP;
        if (scan == 0 && ByVirtualKey.TryGetValue(virtualKey, out var key))
        {
            (scan, extended) = key;
        }

        return new KeyTransition(scan, extended, up, virtualKey);
    }

    private static Dictionary<int, (ushort, bool)> BuildTable()
    {
        var table = new Dictionary<int, (ushort, bool)>
        {
            [0x08] = (0x0E, false), [0x09] = (0x0F, false), [0x0D] = (0x1C, false), [0x10] = (0x2A, false),
            [0x11] = (0x1D, false), [0x12] = (0x38, false), [0x13] = (0x45, false), [0x14] = (0x3A, false),
            [0x1B] = (0x01, false), [0x20] = (0x39, false), [0x21] = (0x49, true), [0x22] = (0x51, true),
            [0x23] = (0x4F, true), [0x24] = (0x47, true), [0x25] = (0x4B, true), [0x26] = (0x48, true),
            [0x27] = (0x4D, true), [0x28] = (0x50, true), [0x2C] = (0x37, true), [0x2D] = (0x52, true),
            [0x2E] = (0x53, true), [0x5B] = (0x5B, true), [0x5C] = (0x5C, true), [0x5D] = (0x5D, true),
            [0x6A] = (0x37, false), [0x6B] = (0x4E, false), [0x6D] = (0x4A, false), [0x6E] = (0x53, false),
            [0x6F] = (0x35, true), [0x7A] = (0x57, false), [0x7B] = (0x58, false), [0x90] = (0x45, false),
            [0x91] = (0x46, false), [0xA0] = (0x2A, false), [0xA1] = (0x36, false), [0xA2] = (0x1D, false),
            [0xA3] = (0x1D, true), [0xA4] = (0x38, false), [0xA5] = (0x38, true), [0xBA] = (0x27, false),
            [0xBB] = (0x0D, false), [0xBC] = (0x33, false), [0xBD] = (0x0C, false), [0xBE] = (0x34, false),
            [0xBF] = (0x35, false), [0xC0] = (0x29, false), [0xDB] = (0x1A, false), [0xDC] = (0x2B, false),
            [0xDD] = (0x1B, false), [0xDE] = (0x28, false), [0xE2] = (0x56, false),
        };
        // 0 to 9: 1 to 9 stand at 0x02 to 0x0A and 0 after them.
        table[0x30] = (0x0B, false);
        for (var digit = 1; digit <= 9; digit++)
        {
            table[0x30 + digit] = ((ushort)(0x01 + digit), false);
        }
        // A to Z by their places on the rows.
        ReadOnlySpan<byte> letters = [0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
            0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C];
        for (var letter = 0; letter < letters.Length; letter++)
        {
            table[0x41 + letter] = (letters[letter], false);
        }
        // The number pad's 0 to 9 share their places with the keys printed beside them.
        ReadOnlySpan<byte> pad = [0x52, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49];
        for (var key = 0; key < pad.Length; key++)
        {
            table[0x60 + key] = (pad[key], false);
        }
        // F1 to F10.
        for (var function = 0; function < 10; function++)
        {
            table[0x70 + function] = ((ushort)(0x3B + function), false);
        }
        return table;
    }
}
