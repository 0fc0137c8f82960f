/*
 * Maps keyboard usages to scan codes for character keys through two frozen tables built once when
 * the type initializes. s_scanCodes maps usage to code and s_usages is its inverse, which
 * TryGetUsage reads. IsCharacter and ScanCodeOf read the same forward table, so a usage passes
 * IsCharacter exactly when ScanCodeOf returns instead of throwing.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Converts between USB-HID keyboard usages and the scan codes Windows delivers.
/// Only character keys are mapped.
/// </summary>
public static class KeyboardUsages
{
    /// <summary>Whether the usage is a mapped character key.</summary>
    public static bool IsCharacter(byte usage) => s_scanCodes.ContainsKey(usage);

    /// <summary>The scan code of a character usage.</summary>
    public static ushort ScanCodeOf(byte usage)
    {
        if (!s_scanCodes.TryGetValue(usage, out var code))
        {
            throw new ArgumentOutOfRangeException(nameof(usage), "The usage is not a character key.");
        }

        return code;
    }

    /// <summary>
    /// The character usage of a scan code, or false when the code is outside the
    /// set or the key is extended.
    /// </summary>
    public static bool TryGetUsage(ushort scanCode, bool extended, out byte usage)
    {
        usage = 0;
        // The out value is set first because the && skips TryGetValue for extended keys, which
        // leaves usage at 0 when false is returned.
        return !extended && s_usages.TryGetValue(scanCode, out usage);
    }

    private static FrozenDictionary<byte, ushort> Build()
    {
        var map = new Dictionary<byte, ushort>
        {
            [0x2c] = 0x39, [0x2d] = 0x0c, [0x2e] = 0x0d, [0x2f] = 0x1a, [0x30] = 0x1b,
            [0x31] = 0x2b, [0x33] = 0x27, [0x34] = 0x28, [0x35] = 0x29, [0x36] = 0x33,
            [0x37] = 0x34, [0x38] = 0x35, [0x64] = 0x56, [0x87] = 0x73, [0x89] = 0x7d,
        };
        ReadOnlySpan<ushort> letters =
        [
            0x1e, 0x30, 0x2e, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26,
            0x32, 0x31, 0x18, 0x19, 0x10, 0x13, 0x1f, 0x14, 0x16, 0x2f, 0x11, 0x2d,
            0x15, 0x2c,
        ];
        // Usages from 0x04 upward take the letters entries in order, so i = 2 gives usage 0x06 and
        // code 0x2e.
        for (var i = 0; i < letters.Length; i++)
        {
            // Add throws if a usage is already present, which would make the type initializer
            // fail.
            map.Add((byte)(0x04 + i), letters[i]);
        }

        // Ten consecutive usages map to ten consecutive codes, so i = 3 gives usage 0x21 and code
        // 0x05.
        for (var i = 0; i < 10; i++)
        {
            map.Add((byte)(0x1e + i), (ushort)(0x02 + i));
        }

        return map.ToFrozenDictionary();
    }

    private static readonly FrozenDictionary<byte, ushort> s_scanCodes = Build();

    /// <summary>
    /// Static initializers run in textual order, so this field and Character must stay below
    /// s_scanCodes. ToFrozenDictionary throws on a repeated key, so two usages that share a scan
    /// code would also make initialization fail.
    /// </summary>
    private static readonly FrozenDictionary<ushort, byte> s_usages =
        s_scanCodes.ToFrozenDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>The mapped usages in ascending order.</summary>
    public static IReadOnlyList<byte> Character { get; } =
        new ReadOnlyCollection<byte>(s_scanCodes.Keys.Order().ToArray());
}
