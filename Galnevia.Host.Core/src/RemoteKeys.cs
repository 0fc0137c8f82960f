/*
 * Sorts each key press or text string into None, Types or Erases, and keeps no state between
 * calls. For a key press, Of first drops key releases and bare modifier keys, which it finds
 * through ModifierOf. It then checks erasing keys, then the held modifiers in a fixed order, then
 * extended keys, and last the scan-code ranges. For text, Of reads code points until an erasing
 * control decides the result; otherwise IsSeen decides whether anything visible is present.
 */
using System.Globalization;
using System.Text;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>
/// Sorts the client's key presses and text by their effect on the remote display.
/// </summary>
internal static class RemoteKeys
{
    // Scan codes not reported as characters even though something may come out:
    // erasing keys, and keys the layout table does not reach.
    private const ushort Enter = 0x1C;
    private const ushort Esc = 0x01;
    private const ushort Backspace = 0x0E;
    private const ushort Delete = 0x53;
    /// <summary>
    /// Insert shares 0x52 with pad 0. With Shift held, IsErasing reports it as erasing. Otherwise
    /// the key falls through to the pad range below, so it types only when NumLock is on.
    /// </summary>
    private const ushort Insert = 0x52;

    /// <summary>The modifier a key press names, or none when it names a character.</summary>
    public static ClientModifiers ModifierOf(KeyMessage key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The extended flag separates the right Ctrl and Alt from the left ones, and the Windows
        // keys match only when extended. Shift matches whatever the flag is.
        return (key.ScanCode, key.IsExtended) switch
        {
            (0x1D, false) => ClientModifiers.LeftCtrl,
            (0x1D, true) => ClientModifiers.RightCtrl,
            (0x38, false) => ClientModifiers.LeftAlt,
            (0x38, true) => ClientModifiers.RightAlt,
            (0x5B, true) => ClientModifiers.LeftWindows,
            (0x5C, true) => ClientModifiers.RightWindows,
            (0x2A, _) => ClientModifiers.LeftShift,
            (0x36, _) => ClientModifiers.RightShift,
            _ => ClientModifiers.None
        };
    }

    /// <summary>
    /// What one key press does to the display, from the modifiers held at that
    /// moment. The numeric pad types only with NumLock on and Shift released.
    /// </summary>
    /// <param name="key">The key press.</param>
    /// <param name="held">Modifiers held, excluding this key.</param>
    /// <param name="numLockOn">Tells the NumLock state, asked only when a pad key arrives.</param>
    public static TypingEffect Of(KeyMessage key, ClientModifiers held, Func<bool> numLockOn)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(numLockOn);
        // Releases and lone modifier presses never change the display, so they return before the
        // held modifiers are looked at.
        if (key.IsUp || ModifierOf(key) != ClientModifiers.None)
            return TypingEffect.None;
        // This runs before the modifier checks, so Ctrl+Backspace or Alt+Delete still count as
        // Erases.
        if (IsErasing(key, held))
            return TypingEffect.Erases;
        if ((held & ClientModifiers.Windows) != 0)
            return TypingEffect.Erases;
        // Alt is checked before Ctrl, so Ctrl+Alt+Q returns None, while Ctrl+Q alone falls to the
        // next check and returns Erases.
        if ((held & ClientModifiers.Alt) != 0)
            return TypingEffect.None;
        if ((held & ClientModifiers.Ctrl) != 0)
            return TypingEffect.Erases;
        // Extended keys other than Delete and Insert were not caught above, and they never type.
        if (key.IsExtended)
            return TypingEffect.None;
        // Pad codes 0x4A and 0x4E are left out of the pad arm. Only that arm calls numLockOn, for
        // example 0x47 with no Shift and NumLock on gives Types.
        return key.ScanCode switch
        {
            >= 0x02 and <= 0x0D => TypingEffect.Types,
            >= 0x10 and <= 0x1B => TypingEffect.Types,
            >= 0x1E and <= 0x29 => TypingEffect.Types,
            >= 0x2B and <= 0x35 => TypingEffect.Types,
            0x39 => TypingEffect.Types,
            0x56 => TypingEffect.Types,
            (>= 0x47 and <= 0x49) or (>= 0x4B and <= 0x4D) or (>= 0x4F and <= 0x52) => (held & ClientModifiers.Shift) == 0 && numLockOn() ? TypingEffect.Types : TypingEffect.None,
            _ => TypingEffect.None
        };
    }

    /// <summary>The text view's effect on the display, one code point at a time.</summary>
    public static TypingEffect Of(string text)
    {
        // A null or empty string returns None without scanning.
        if (string.IsNullOrEmpty(text))
            return TypingEffect.None;

        bool visible = false;
        foreach (var rune in text.EnumerateRunes())
        {
            switch (rune.Value)
            {
                // The first erasing control decides at once, so "ab\b" returns Erases even though
                // it has visible letters.
                case '\b' or '\u001B' or (char)0x7F:
                    return TypingEffect.Erases; // backspace, escape, delete
            }
            // The loop continues after a visible rune so that a later erasing control can still
            // win.
            visible |= IsSeen(rune);
        }
        return visible ? TypingEffect.Types : TypingEffect.None;
    }

    /// <summary>
    /// Backspace and Esc match only when not extended, Delete matches either way, and Insert needs
    /// Shift.
    /// </summary>
    private static bool IsErasing(KeyMessage key, ClientModifiers held) =>
        (key.ScanCode, key.IsExtended) switch
        {
            (Backspace or Esc, false) => true,
            (Delete, _) => true,
            (Insert, _) => (held & ClientModifiers.Shift) != 0,
            _ => false
        };

    /// <summary>
    /// Whether a code point leaves something on the display. Controls and the
    /// Hangul fillers leave nothing; letters, digits, punctuation, symbols and
    /// spaces do.
    /// </summary>
    private static bool IsSeen(Rune rune) =>
        rune.Value is not (0x115F or 0x1160 or 0x3164 or 0xFFA0)
        && Rune.GetUnicodeCategory(rune) switch
        {
            UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter => true,
            UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber
                or UnicodeCategory.OtherNumber => true,
            UnicodeCategory.ConnectorPunctuation or UnicodeCategory.DashPunctuation
                or UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation
                or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation
                or UnicodeCategory.OtherPunctuation => true,
            UnicodeCategory.MathSymbol or UnicodeCategory.CurrencySymbol
                or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol => true,
            UnicodeCategory.SpaceSeparator => true,
            _ => false
        };
}
