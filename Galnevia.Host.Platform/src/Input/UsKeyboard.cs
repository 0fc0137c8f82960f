/*
 * Maps a character to a US-layout scan code and whether shift is needed, using two strings whose
 * positions count from scan code 2; the named keys are set 1 scan codes.
 */
namespace Galnevia.Host.Platform.Input;

/// <summary>The keyboard a Galnevia client normally has: scan codes, and the US layout's characters.</summary>
public static class UsKeyboard
{
    public const ushort LeftShift = 42;
    public const ushort Enter = 28;
    public const ushort Escape = 1;
    public const ushort Space = 57;
    public const ushort Tab = 15;

    /// <summary>The characters from scan code 2 on; a key with no character of its own stands as <c>\0</c>.</summary>
    private const string Plain = "1234567890-=\0\0qwertyuiop[]\0\0asdfghjkl;'`\0\\zxcvbnm,./";
    /// <summary>
    /// Lines up position by position with Plain, so index i in either string is scan code 2 + i.
    /// </summary>
    private const string Shifted = "!@#$%^&*()_+\0\0QWERTYUIOP{}\0\0ASDFGHJKL:\"~\0|ZXCVBNM<>?";
    private const ushort FirstCode = 2;

    /// <summary>
    ///     The scan code that produces the character and whether shift is
    ///     <b>wanted</b>, or <b>false</b> when the US layout has no such key.
    ///     </summary>
    public static bool TryMap(char c, out ushort scanCode, out bool shift)
    {
        shift = false;
        scanCode = 0;
        switch (c)
        {
            case ' ': scanCode = Space; return true;
            case '\n': scanCode = Enter; return true;
            case '\t': scanCode = Tab; return true;
            // "\0" is refused up front, because both strings hold it in their gaps, where IndexOf
            // would return a key.
            case '\0': return false;
        }
        // Plain is searched first, and Shifted only when the character is missing there. For
        // example, "q" is at index 14 and gives 16; "A" is at index 28 in Shifted and gives 30
        // with shift.
        var at = Plain.IndexOf(c);
        if (at < 0)
        {
            at = Shifted.IndexOf(c);
            shift = at >= 0;
        }
        if (at < 0)
            return false;
        scanCode = (ushort)(FirstCode + at);
        return true;
    }
}
