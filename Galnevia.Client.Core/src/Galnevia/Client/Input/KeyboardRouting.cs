/*
 * Decides how one key press travels: as its scan code, for the host to read with its own layout,
 * or as the characters the client's layout gives it. A key goes physically whenever that yields
 * the same characters on the host: no character key, a shortcut, no known client layout, or a
 * host that took the client's layout (Copy, Identical). Otherwise character keys go as text, and a
 * dead key is composed on the client: swallowed, with its accent arriving in the next key's text.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>The route of one key press.</summary>
public static class KeyboardRouting
{
    /// <param name="layout">The client's active layout, or null when unknown.</param>
    /// <param name="usage">The key's HID usage when it is a character key, else null.</param>
    /// <param name="level">The level the key is read at.</param>
    /// <param name="deadPending">Whether a dead key is waiting for the key that completes it.</param>
    /// <param name="hostResult">The host's answer to the offered layout, or null before one.</param>
    public static KeyRoute Route(ClientKeyboardLayout? layout, byte? usage, KeyLevel level,
        bool deadPending, KeyboardLayoutResult? hostResult)
    {
        // Shortcuts are read by key position on the host, whatever the characters.
        if (usage is not { } key || layout is null || level == KeyLevel.Shortcut)
            return KeyRoute.Physical;

        bool hostMatches = hostResult is KeyboardLayoutResult.Copy or KeyboardLayoutResult.Identical;
        ushort output = Output(layout.Wire, key, level);
        if (hostMatches)
            return output == KeyboardLayoutKey.Dead ? KeyRoute.PhysicalDead : KeyRoute.Physical;

        // The accent of a dead key composed here comes with this key's characters.
        if (deadPending)
            return KeyRoute.TextAfterDead;
        if (output == KeyboardLayoutKey.Dead)
            return KeyRoute.SwallowDead;
        // A key the table gives no character (or a level it does not describe) still goes as the
        // characters the client's platform gives it, unless it has none at all.
        return output == KeyboardLayoutKey.None && level is not (KeyLevel.Third or KeyLevel.ShiftThird)
            ? KeyRoute.Physical
            : KeyRoute.Text;
    }

    /// <summary>The table's output for a usage at a level; None for the third levels, which it does not hold.</summary>
    private static ushort Output(KeyboardLayoutTable table, byte usage, KeyLevel level)
    {
        if (!table.TryGet(usage, out var key))
            return KeyboardLayoutKey.None;
        return level switch
        {
            KeyLevel.Base => key.Base,
            KeyLevel.Shift => key.Shift,
            KeyLevel.Caps => key.Caps,
            KeyLevel.ShiftCaps => key.ShiftCaps,
            _ => KeyboardLayoutKey.None,
        };
    }
}
