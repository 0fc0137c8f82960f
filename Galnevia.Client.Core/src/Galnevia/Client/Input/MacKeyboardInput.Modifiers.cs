/*
 * Brings the modifiers the session holds in line with the flags of a native event. Each of the
 * eight modifier keys is read from its device bit, or, when an event carries the combined flag
 * without device bits, from the key the event names (the last Option key seen, else the left
 * key). A key newly down is pressed and recorded by its scan code; a recorded key no longer down
 * gets its mask tap first and is then released. Right Option is the third-level latch, never a key
 * of its own. Keys pressed under Command get their release when Command goes, since the platform
 * sends none for them.
 */
namespace Galnevia.Client.Input;

public sealed partial class MacKeyboardInput
{
    /// <param name="flags">The modifier flags of the event.</param>
    /// <param name="keyCode">The modifier key the event is about, or 0.</param>
    /// <param name="accountArrivals">Whether modifiers newly down are pressed on the session; false
    /// records nothing for them (they went down outside the window).</param>
    /// <returns>Whether left Option is down.</returns>
    private bool Align(MacModifierFlags flags, ushort keyCode, bool accountArrivals)
    {
        for (var side = 0; side < s_kinds.Length * 2; side++)
        {
            var kind = s_kinds[side / 2];
            var down = SideDown(flags, kind, right: side % 2 == 1, keyCode);
            if (side == RightOptionSide)
            {
                if (down)
                    _rightOption.Press();
                else if (_rightOption.Held)
                    ReleaseRightOption();
                continue;
            }

            var key = KeyOf(side);
            if (_modifiers.TryGetValue(key, out var held))
            {
                if (!down)
                {
                    _modifiers.Remove(key);
                    MaskBeforeRelease(held);
                    _input.Key(held.Transition(true));
                }
            }
            else if (down && accountArrivals && MacKeyCodes.TryGetScanCode(key, Keyboard, _profile, out var scan))
            {
                _modifiers[key] = scan;
                _input.Key(scan.Transition(false));
            }
        }

        if ((flags & MacModifierFlags.Command) == 0 && _underCommand.Count > 0)
        {
            foreach (var code in _underCommand.ToArray())
                KeyUp(code);
        }

        return SideDown(flags, s_kinds[LeftOptionSide / 2], right: false, keyCode);
    }

    private bool SideDown(MacModifierFlags flags, ModifierKind kind, bool right, ushort keyCode)
    {
        if ((flags & kind.Kind) == 0)
            return false;
        var bits = flags & (kind.LeftBit | kind.RightBit);
        if (bits != 0)
            return (bits & (right ? kind.RightBit : kind.LeftBit)) != 0;
        var named = keyCode == kind.Left || keyCode == kind.Right ? keyCode
            : kind.Kind == MacModifierFlags.Option ? _lastOption
            : kind.Left;
        return named == (right ? kind.Right : kind.Left);
    }
}
