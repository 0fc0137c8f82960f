/*
 * Translates native key-down, key-up and modifier-change events into session key presses, text or
 * session actions. KeyDown tries these in order: swallowed keys, the session hotkeys, input-source
 * switching, a replay of an already held key, and finally KeyboardRouting, which picks a physical
 * scan code, text or a swallowed dead key. The chosen KeyPress is stored by key code, so repeats
 * and the release follow it. Swallowed shortcuts mark held modifiers, and a marked modifier still
 * down gets a left-Control tap before it is let go. Changing Profile, ReleaseAll and
 * KeyWindowGained all clear this per-key state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>
/// Maps native key events to PC Set 1 scan codes, or to text, for the session.
/// </summary>
public sealed partial class MacKeyboardInput
{
    private const ushort KeyQ = 0x0C;
    private const ushort KeyM = 0x2E;
    private const ushort KeyI = 0x22;

    private const ushort Delete = 0x33;
    private const ushort ForwardDelete = 0x75;

    private const ushort CapsLock = 0x39;
    private const ushort LeftOption = 0x3A;
    private const ushort RightOption = 0x3D;
    private const int LeftOptionSide = 4;
    private const int RightOptionSide = 5;

    /// <summary>
    /// Physical presses send a make now and a break on release; Text presses send characters and
    /// nothing on release; Swallowed presses send nothing at all.
    /// </summary>
    private enum PressKind { Physical, Text, Swallowed }

    /// <summary>
    /// Scan is only used for Physical presses; the other kinds leave it default.
    /// </summary>
    private readonly record struct KeyPress(PressKind Kind, PcScanCode Scan = default);

    /// <summary>A modifier kind with the key codes and device bits of its left and right keys.</summary>
    private readonly record struct ModifierKind(
        MacModifierFlags Kind,
        ushort Left,
        MacModifierFlags LeftBit,
        ushort Right,
        MacModifierFlags RightBit);

    /// <summary>
    /// Transitions of s_leftControl make up the tap in TapControl; s_rightAlt is what
    /// MarkModifiersForRelease records when the right Option latch is engaged.
    /// </summary>
    private static readonly PcScanCode s_rightAlt = new(0x38, true);
    private static readonly PcScanCode s_leftControl = new(0x1D, false);

    /// <summary>
    /// Ordered Shift, Control, Option, Command, so index times two and index times two plus one are
    /// the sides KeyOf resolves.
    /// </summary>
    private static readonly ModifierKind[] s_kinds =
    [
        new(MacModifierFlags.Shift, 0x38, MacModifierFlags.DeviceLeftShift, 0x3C, MacModifierFlags.DeviceRightShift),
        new(MacModifierFlags.Control, 0x3B, MacModifierFlags.DeviceLeftControl, 0x3E, MacModifierFlags.DeviceRightControl),
        new(MacModifierFlags.Option, LeftOption, MacModifierFlags.DeviceLeftOption, RightOption, MacModifierFlags.DeviceRightOption),
        new(MacModifierFlags.Command, 0x37, MacModifierFlags.DeviceLeftCommand, 0x36, MacModifierFlags.DeviceRightCommand),
    ];

    private readonly SessionInput _input;
    private readonly IMacLayoutContext _layouts;
    private readonly ThirdLevelLatch _rightOption;
    private MacModifierProfile _profile;
    private bool _capsLock;
    /// <summary>
    /// Set once a dead key was passed through or swallowed, and cleared when text follows it or by
    /// ClearPresses; routing reads it to decide how the next key goes.
    /// </summary>
    private bool _deadPending;

    /// <summary>
    /// The Option key FlagsChanged saw most recently; it is left Option until one arrives.
    /// </summary>
    private ushort _lastOption = LeftOption;

    /// <summary>
    /// Key code to the scan code of a held modifier; MarkModifiersForRelease walks its values.
    /// </summary>
    private readonly Dictionary<ushort, PcScanCode> _modifiers = [];

    /// <summary>
    /// The press each held key took on its first down, so repeats and the release reuse it.
    /// </summary>
    private readonly Dictionary<ushort, KeyPress> _presses = [];
    /// <summary>
    /// Key codes pressed while Command was set; an entry lasts until that key's release or a reset.
    /// </summary>
    private readonly HashSet<ushort> _underCommand = [];
    /// <summary>
    /// Keys whose downs, repeats included, are ignored until their KeyUp.
    /// </summary>
    private readonly HashSet<ushort> _swallowed = [];
    /// <summary>
    /// Modifier scan codes that need a left-Control tap before they are released.
    /// </summary>
    private readonly HashSet<PcScanCode> _maskOnRelease = [];

    public MacKeyboardInput(SessionInput input, MacKeyboardType keyboard, MacModifierProfile profile,
        IMacLayoutContext layouts)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(layouts);
        _input = input;
        _layouts = layouts;
        _rightOption = new ThirdLevelLatch(input);
        Keyboard = keyboard;
        _profile = profile;
    }

    public MacKeyboardType Keyboard { get; set; }

    public MacModifierProfile Profile
    {
        get => _profile;
        set
        {
            // Everything held is released before the new profile applies; assigning the current
            // profile again changes nothing.
            if (_profile != value) { ReleaseAll(); _profile = value; }
        }
    }

    public void KeyDown(ushort keyCode, MacModifierFlags flags, bool repeat, string? characters)
    {
        // Modifier state is synced before anything else, and the returned flag serves as
        // leftOption for Level and SendPress.
        var leftOption = Align(flags, 0, accountArrivals: true);
        if (_swallowed.Contains(keyCode))
        {
            return;
        }

        if (Hotkey(keyCode, flags) is { } action)
        {
            SwallowShortcut(keyCode);
            // The key is swallowed even on a repeat, but the action runs only for a fresh press,
            // since a repeat can arrive after a reset emptied the swallowed set while the key
            // stayed down.
            if (!repeat)
            {
                action();
            }
            return;
        }

        if (!repeat && _layouts.TrySwitchInputSource(keyCode, flags))
        {
            // Swallowed like a hotkey, so the host never sees the shortcut.
            SwallowShortcut(keyCode);
            return;
        }

        // A repeat follows the original press's route, so routing, profile, and dead-key
        // handling are frozen at the first press.
        if (_presses.TryGetValue(keyCode, out var held))
        {
            SendPress(keyCode, held, flags, leftOption, characters);
            return;
        }

        // Only usages that fit a byte and are character keys go to routing; for any other key
        // usage is null and no layout is fetched.
        byte? usage = MacKeyCodes.TryGetUsage(keyCode, Keyboard, out var u)
            && u <= byte.MaxValue
            && Galnevia.Protocol.Session.KeyboardUsages.IsCharacter((byte)u)
            ? (byte)u : null;
        KeyPress press;
        var level = Level(flags, leftOption);
        // The route is decided once per press and stored below; later repeats never route again.
        var route = KeyboardRouting.Route(
            usage.HasValue ? _layouts.Current() : null, usage, level, _deadPending, _layouts.HostResult);
        switch (route)
        {
            case KeyRoute.Physical or KeyRoute.PhysicalDead:
                // A key with no scan code under the current keyboard and profile is dropped
                // unrecorded, so its repeats route again and its release sends nothing.
                if (!MacKeyCodes.TryGetScanCode(keyCode, Keyboard, _profile, out var scan))
                {
                    return;
                }
                press = new KeyPress(PressKind.Physical, scan);
                // OR-assigned: a physical dead key sets the pending flag, while an ordinary
                // physical key leaves it as it was.
                _deadPending |= route == KeyRoute.PhysicalDead;
                break;
            case KeyRoute.SwallowDead:
                press = new KeyPress(PressKind.Swallowed);
                _deadPending = true;
                // Nothing reaches the host for this key, so modifiers already down are marked to
                // be masked before release.
                MarkModifiersForRelease();
                break;
            case KeyRoute.Text or KeyRoute.TextAfterDead:
                // Empty text leaves the pending accent in place.
                press = new KeyPress(PressKind.Text);
                if (route == KeyRoute.TextAfterDead && !string.IsNullOrEmpty(characters))
                {
                    _deadPending = false;
                }
                break;
            default:
                throw new InvalidOperationException("Unknown keyboard route.");
        }
        // Recorded before sending, so repeats and KeyUp find it.
        _presses[keyCode] = press;
        SendPress(keyCode, press, flags, leftOption, characters);
    }

    public void KeyUp(ushort keyCode)
    {
        // Release always clears the swallow and Command marks, even for keys that were never
        // recorded.
        _swallowed.Remove(keyCode);
        _underCommand.Remove(keyCode);
        // Only physical presses send a break; text and swallowed presses end silently.
        if (_presses.Remove(keyCode, out var press) && press.Kind == PressKind.Physical)
        {
            _input.Key(press.Scan.Transition(true));
        }
    }

    public void FlagsChanged(ushort keyCode, MacModifierFlags flags)
    {
        if (keyCode is LeftOption or RightOption)
        {
            _lastOption = keyCode;
        }
        Align(flags, keyCode, accountArrivals: true);
        var capsLock = (flags & MacModifierFlags.CapsLock) != 0;
        // Only a CapsLock event whose flag differs from the tracked state sends anything, so a
        // duplicate is ignored; when the key has no scan code the tracked state is left unchanged
        // too.
        if (keyCode == CapsLock && capsLock != _capsLock
            && MacKeyCodes.TryGetScanCode(CapsLock, Keyboard, _profile, out var scan))
        {
            // The payload hands over only the new state, so the lock is sent as a completed press.
            _capsLock = capsLock;
            _input.Key(scan.Transition(false));
            _input.Key(scan.Transition(true));
        }
    }

    public void AlignModifiers(MacModifierFlags flags)
    {
        // A false result engages the right Option latch, as SendPress does for a physical press
        // without leftOption.
        if (!Align(flags, 0, accountArrivals: true))
        {
            _rightOption.Engage();
        }
    }

    public void KeyWindowGained(MacModifierFlags flags)
    {
        // Each recorded physical press gets its break before the records are cleared; text and
        // swallowed presses need none.
        foreach (var press in _presses.Values)
        {
            if (press.Kind == PressKind.Physical)
            {
                _input.Key(press.Scan.Transition(true));
            }
        }
        ClearPresses();
        // Right Alt gets its Control tap first if it was marked, then the latch is released.
        ReleaseRightOption();

        // Unlike every other call, this one passes accountArrivals as false.
        Align(flags, 0, accountArrivals: false);
        // Caps Lock state is taken from the flags without sending anything, so the next CapsLock
        // event is compared against it.
        _capsLock = (flags & MacModifierFlags.CapsLock) != 0;
    }

    /// <summary>Releases every held key.</summary>
    public void ReleaseAll()
    {
        // One tap covers every masked modifier still down, since the session release that follows
        // would otherwise let them go with no Control tap in between.
        if (_maskOnRelease.Any(scan => _input.IsDown(scan.Id)))
        {
            TapControl();
        }
        _modifiers.Clear();
        _maskOnRelease.Clear();
        ClearPresses();
        _rightOption.Forget();
        _input.ReleaseAll();
    }

    /// <summary>
    /// Resets per-key records and the pending dead key without sending anything; _modifiers, the
    /// masks and the latch are left to callers.
    /// </summary>
    private void ClearPresses()
    {
        _presses.Clear();
        _underCommand.Clear();
        _swallowed.Clear();
        _deadPending = false;
    }

    private void SendPress(ushort keyCode, KeyPress press, MacModifierFlags flags,
        bool leftOption, string? characters)
    {
        switch (press.Kind)
        {
            case PressKind.Physical:
                if ((flags & MacModifierFlags.Command) != 0)
                {
                    _underCommand.Add(keyCode);
                }
                // The latch is engaged before the make is sent.
                if (!leftOption)
                {
                    _rightOption.Engage();
                }
                _input.Key(press.Scan.Transition(false));
                break;
            // A text press with null characters sends nothing, and Swallowed presses match no
            // case.
            case PressKind.Text when characters is not null:
                _input.Text(characters);
                break;
        }
    }

    /// <summary>
    /// Priority: left Option or Control or Command gives Shortcut, then a held right Option latch
    /// gives the third levels, then Caps Lock, each split by Shift; for example, right Option held
    /// with Shift and Caps Lock gives ShiftThird, and Caps Lock is ignored.
    /// </summary>
    private KeyLevel Level(MacModifierFlags flags, bool leftOption)
    {
        if (leftOption || (flags & (MacModifierFlags.Control | MacModifierFlags.Command)) != 0)
        {
            return KeyLevel.Shortcut;
        }
        var shift = (flags & MacModifierFlags.Shift) != 0;
        if (_rightOption.Held)
        {
            return shift ? KeyLevel.ShiftThird : KeyLevel.Third;
        }
        if ((flags & MacModifierFlags.CapsLock) == 0)
        {
            return shift ? KeyLevel.Shift : KeyLevel.Base;
        }
        return shift ? KeyLevel.ShiftCaps : KeyLevel.Caps;
    }

    /// <summary>
    /// The session's own shortcuts, all under Control+Option: Shift+Q disconnects, Shift+M
    /// toggles capture, Shift+I asks for advice, and Delete or Forward Delete sends the secure
    /// attention sequence.
    /// </summary>
    private Action? Hotkey(ushort keyCode, MacModifierFlags flags)
    {
        // Both Control and Option must be set, and other flags are not checked, so Delete and
        // Forward Delete fire with or without Shift or Command.
        if ((flags & (MacModifierFlags.Control | MacModifierFlags.Option))
            != (MacModifierFlags.Control | MacModifierFlags.Option))
        {
            return null;
        }
        var shift = (flags & MacModifierFlags.Shift) != 0;
        return keyCode switch
        {
            KeyQ when shift => _input.RequestDisconnect,
            KeyM when shift => _input.RequestCaptureToggle,
            KeyI when shift && !_presses.ContainsKey(keyCode) => _input.AdviceShortcut,
            Delete or ForwardDelete => _input.SendSas,
            _ => null,
        };
    }

    /// <summary>
    /// Swallows the key until its release and marks the held modifiers to be masked before
    /// they are released.
    /// </summary>
    private void SwallowShortcut(ushort keyCode)
    {
        _swallowed.Add(keyCode);
        MarkModifiersForRelease();
    }

    private void MarkModifiersForRelease()
    {
        // Only held modifiers with code 0x38 on either side, or extended 0x5B or 0x5C, are marked,
        // and only while the session reports them down.
        foreach (var scan in _modifiers.Values)
        {
            if ((scan.Code == 0x38
                || scan is { Extended: true, Code: 0x5B or 0x5C })
                &&
                _input.IsDown(scan.Id))
            {
                _maskOnRelease.Add(scan);
            }
        }
        // The engaged latch is marked as right Alt, whether or not it appears in _modifiers.
        if (_rightOption.Engaged)
        {
            _maskOnRelease.Add(s_rightAlt);
        }
    }

    private void MaskBeforeRelease(PcScanCode scan)
    {
        // Removing the mark first allows at most one tap per mark, and a mark whose key is already
        // up is dropped without a tap.
        if (_maskOnRelease.Remove(scan) && _input.IsDown(scan.Id))
        {
            TapControl();
        }
    }

    /// <summary>
    /// Taps left Control and leaves it in the state it was found in.
    /// </summary>
    private void TapControl()
    {
        // If Control was held, the tap ends with it pressed again: held gives press, release,
        // press; not held gives press, release.
        var down = _input.IsDown(s_leftControl.Id);
        _input.Key(s_leftControl.Transition(false));
        _input.Key(s_leftControl.Transition(true));
        if (down)
        {
            _input.Key(s_leftControl.Transition(false));
        }
    }

    private void ReleaseRightOption()
    {
        MaskBeforeRelease(s_rightAlt);
        _rightOption.Release();
    }

    /// <summary>
    /// Even sides pick the Left key of s_kinds[side / 2] and odd sides the Right, so LeftOptionSide
    /// 4 gives s_kinds[2].Left, 0x3A, and RightOptionSide 5 gives 0x3D.
    /// </summary>
    private static ushort KeyOf(int side)
        => side % 2 == 0 ? s_kinds[side / 2].Left : s_kinds[side / 2].Right;
}
