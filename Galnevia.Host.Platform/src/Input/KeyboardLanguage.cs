/*
 * Maps between the Windows language identifiers in a layout handle's low word and the locale names
 * the keyboard layout tables carry, and gives the decimal key a language's number pad types.
 */
using System.Globalization;

namespace Galnevia.Host.Platform.Input;

/// <summary>The language of a keyboard layout.</summary>
public static class KeyboardLanguage
{
    /// <summary>The locale name of a language identifier, such as "en-US" for 0x0409; null when unknown.</summary>
    public static string? LocaleName(ushort langId)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(langId);
            return string.IsNullOrEmpty(culture.Name) ? null : culture.Name;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The language identifier of a locale name; false when the name has none.</summary>
    public static bool TryGetLangId(string? language, out ushort langId)
    {
        langId = 0;
        if (string.IsNullOrEmpty(language))
        {
            return false;
        }

        try
        {
            // LCID 0x1000 is what a locale without an identifier of its own reports.
            var lcid = CultureInfo.GetCultureInfo(language).LCID;
            if (lcid is <= 0 or 0x1000 or 0x7F || lcid > 0xFFFF)
            {
                return false;
            }
            langId = (ushort)lcid;
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    /// <summary>The character the number pad's decimal key types for the language.</summary>
    public static char NumpadDecimal(ushort langId)
    {
        try
        {
            var separator = CultureInfo.GetCultureInfo(langId).NumberFormat.NumberDecimalSeparator;
            return separator.Length == 1 ? separator[0] : '.';
        }
        catch (CultureNotFoundException)
        {
            return '.';
        }
    }
}
