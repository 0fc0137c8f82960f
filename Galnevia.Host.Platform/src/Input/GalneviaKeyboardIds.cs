/*
 * Converts a keyboard number in 0x200..0xFFF into the KLID text, layout id, file name and HKL
 * derived from it, and parses a KLID or HKL back to the number. Every forward conversion goes
 * through LayoutId, which rejects numbers outside the range, so three hex digits always suffice.
 */
using System;
using System.Globalization;

namespace Galnevia.Host.Platform.Input;

/// <summary>
/// The number space of the Galnevia keyboard identifiers and the identifier text derived from a
/// number. Uses no Windows APIs.
/// </summary>
public static class GalneviaKeyboardIds
{
    /// <summary>The first number of the range (inclusive).</summary>
    public const int First = 0x200;

    /// <summary>The last number of the range (inclusive).</summary>
    public const int Last = 0xFFF;

    /// <summary>The KLID of a number paired with a language id.</summary>
    public static string Klid(int number, ushort langId)
    {
        // Example: number 0x2A5 with language 0x0409 gives "a2a50409".
        return FormattableString.Invariant($"a{LayoutId(number):x3}{langId:x4}");
    }

    /// <summary>The file-name code of a number; throws outside the range.</summary>
    public static ushort LayoutId(int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, First);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, Last);
        return (ushort)number;
    }

    /// <summary>The four-digit lower-hex text of a number.</summary>
    public static string LayoutIdText(int number)
    {
        // The fourth digit pads with a leading zero, e.g. 0x2A5 gives "02a5".
        return $"{LayoutId(number):x4}";
    }

    /// <summary>The file name of a number.</summary>
    public static string FileName(int number)
    {
        return $"kbdgalnevia{LayoutId(number):x3}.dll";
    }

    /// <summary>The HKL value of a number and a language id (0xF + layout id in the high word).</summary>
    public static IntPtr Hkl(int number, ushort langId)
    {
        // Example: 0x2A5 with 0x0409 gives 0xF2A50409. The int shift overflows into the sign bit,
        // so a 64-bit pointer holds the sign-extended value; IsGalneviaHkl reads only the low 32
        // bits, so the number still round-trips.
        return new IntPtr(((0xF << 12 | LayoutId(number)) << 16) | langId);
    }

    /// <summary>
    /// Recovers the number and the language of a KLID produced by <see cref="Klid"/>; false for
    /// any other shape.
    /// </summary>
    public static bool TryParseKlid(string? klid, out int number, out ushort langId)
    {
        number = 0;
        langId = 0;
        // Uppercase hex is accepted, so "A2A50409" parses to the same pair as "a2a50409".
        // "a1ff0409" fails because 0x1FF is below First.
        if (klid is not { Length: 8 } || klid[0] is not ('A' or 'a') ||
            klid.AsSpan(1).ContainsAnyExcept("0123456789abcdefABCDEF") ||
            !int.TryParse(klid.AsSpan(1, 3), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value) ||
            value is < First or > Last ||
            !ushort.TryParse(klid.AsSpan(4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var lang))
        {
            return false;
        }

        number = value;
        langId = lang;
        return true;
    }

    /// <summary>Whether an HKL value is one of these, with its number.</summary>
    public static bool IsGalneviaHkl(IntPtr hkl, out int number)
    {
        // The high word is 0xF followed by the 12-bit number.
        var version = unchecked((uint)hkl) >> 16;
        // Example: 0xF2A50409 has high word 0xF2A5 and gives number 0x2A5. A high word of 0xF1FF
        // or 0x0409 returns false.
        if (version is >= 0xF200u and <= 0xFFFFu)
        {
            number = (int)(version & 0xFFF);
            return true;
        }

        number = 0;
        return false;
    }
}
