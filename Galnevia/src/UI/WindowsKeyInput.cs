/*
 * Filters Win32 key-down and key-up messages into remote key transitions. For each key id it
 * records whether the press went out physically, as text, or was swallowed, so the matching
 * release is handled the same way. Right Alt, and the Left Control the OS synthesizes with it, are
 * consumed here and drive ThirdLevelLatch instead; physical presses, buttons and wheel events
 * engage that latch. Presses routed as text, dead keys or pairs are also run through local
 * translation, which calls HandleCharacter synchronously to emit text and track dead-key and
 * surrogate state.
 */
using Galnevia.Client.Input;
using Galnevia.Client.Native;
using Galnevia.Protocol.Session;
using System.Windows.Forms;

namespace Galnevia.Client.UI
{
    /// <summary>
    /// Turns Win32 key messages into remote key transitions, driving the non-Latin
    /// input state machine en route.
    /// <para>
    /// Every press is routed through <see cref="KeyboardRouting.Route"/>: a host key
    /// goes out physical, a keystroke the active layout produces is held back and its
    /// text is sent instead, and a dead-key press is translated locally as well.
    /// </para>
    /// </summary>
    sealed class WindowsKeyInput
    {
        /// <summary>
        /// These are transition ids, not virtual keys; the two Win ids are checked against the
        /// remote pressed state.
        /// </summary>
        const int RightAlt = 312;
        const int LeftControl = 29;
        const int LeftWin = 347;
        const int RightWin = 348;
        /// <summary>
        /// Bit 30 of a key message's lParam is set when the key was already down, which marks
        /// auto-repeat.
        /// </summary>
        const long PreviousKeyState = 0x4000_0000;

        readonly SessionInput _input;
        readonly Func<ClientKeyboardLayout?> _selectActive;
        readonly Func<KeyboardLayoutResult?> _hostResult;
        /// <summary>
        /// Maps a held key's transition id to how its press was sent, so its release goes out the
        /// same way.
        /// </summary>
        readonly Dictionary<int, PressKind> _presses = [];
        readonly Func<int, short> _keyState;
        readonly Action<Message, Action<int, char>> _translate;
        readonly Func<int> _messageTime;
        readonly Func<bool, int, bool> _rightAltIsNext;
        readonly Action _clearDeadKey;
        /// <summary>
        /// Set while a dead key is composing; it is passed to routing and makes ResetComposition
        /// clear the OS dead key.
        /// </summary>
        bool _deadPending;
        /// <summary>
        /// True only during the synchronous _translate call, so character callbacks at any other
        /// time are ignored.
        /// </summary>
        bool _translating;
        /// <summary>
        /// A high surrogate held until the next character callback; '\0' means none.
        /// </summary>
        char _highSurrogate;
        /// <summary>
        /// Set after a synthesized Left Control down is claimed, so only its matching release is
        /// claimed too.
        /// </summary>
        bool _altGrControl;
        /// <summary>
        /// Message time of the last Right Alt release, matched against a Left Control release at
        /// the same time.
        /// </summary>
        int? _rightAltReleasedAt;

        enum PressKind
        {
            Physical,
            Text,
            Swallowed,
        }

        /// <summary>
        /// Each optional delegate replaces the matching NativeMethods call; the layout and
        /// host-result providers default to returning null.
        /// </summary>
        public WindowsKeyInput(
            SessionInput input,
            Func<ClientKeyboardLayout?>? selectActive = null,
            Func<KeyboardLayoutResult?>? hostResult = null,
            Func<int, short>? keyState = null,
            Action<Message, Action<int, char>>? translate = null,
            Func<int>? messageTime = null,
            Func<bool, int, bool>? rightAltIsNext = null,
            Action? clearDeadKey = null)
        {
            ArgumentNullException.ThrowIfNull(input);
            _input = input;
            Latch = new ThirdLevelLatch(input);
            _selectActive = selectActive ?? (() => null);
            _hostResult = hostResult ?? (() => null);
            _keyState = keyState ?? NativeMethods.GetKeyState;
            _translate = translate
                ?? ((message, onCharacter) => NativeMethods.TranslateKeyMessage(message, onCharacter));
            _messageTime = messageTime ?? NativeMethods.GetMessageTime;
            _rightAltIsNext = rightAltIsNext ?? NativeMethods.RightAltIsNext;
            _clearDeadKey = clearDeadKey ?? NativeMethods.ClearDeadKey;
        }

        /// <summary>The third level switch.</summary>
        public ThirdLevelLatch Latch { get; }

        public bool HandleKeyMessage(in Message message)
        {
            // Only WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN and WM_SYSKEYUP are handled; false leaves
            // the message to the caller.
            if (!_input.Enabled
                || message.Msg is not (0x0100 or 0x0101 or 0x0104 or 0x0105))
            {
                return false;
            }

            var transition = KeyTransitionMessages.FromMessage(
                message.Msg, message.LParam, (int)message.WParam);

            // Right Alt drives the third-level latch and never reaches the host itself.
            if (transition.Id == RightAlt && transition.VirtualKey is 0x12 or 0xA5)
            {
                if (transition.Up)
                {
                    // Recorded before the latch is released, so a Left Control release at the same
                    // message time is still recognised as synthesized.
                    _rightAltReleasedAt = _messageTime();
                    Latch.Release();
                }
                else
                {
                    Latch.Press();
                }
                return true;
            }
            if (transition.Id == LeftControl
                && transition.VirtualKey is 0x11 or 0xA2
                && IsAltGrControl(transition.Up))
            {
                return true;
            }

            if (transition.Up)
            {
                // A key gone as text or swallowed carries no transition; anything else
                // is still down remotely and comes up physically.
                if (!_presses.Remove(transition.Id, out var kind) || kind == PressKind.Physical)
                {
                    // This includes releases of keys pressed before Forget, since no record of
                    // them remains.
                    _input.Key(transition);
                }
                return true;
            }
            // A held Left Alt forces the Shortcut level and keeps a physical press from engaging
            // the latch.
            bool leftAlt = IsDown(164);
            // A repeat needs both a recorded press and the previous-state bit; a recorded key with
            // the bit clear is routed afresh and its kind overwritten.
            bool repeat = _presses.TryGetValue(transition.Id, out var continuing)
                && (message.LParam & PreviousKeyState) != 0;
            var route = KeyRoute.Physical;
            byte usage = 0;
            // Keys without a usage keep the Physical route and go out physically; repeats also keep
            // Physical and reuse their stored kind below.
            if (KeyboardUsages.TryGetUsage(transition.ScanCode, transition.Extended, out usage))
            {
                var layout = _selectActive();
                if (!repeat)
                {
                    route = KeyboardRouting.Route(
                        layout, usage, Level(leftAlt), _deadPending, _hostResult());
                }
            }
            if (!repeat)
            {
                // Physical and PhysicalDead send key transitions; SwallowDead sends nothing physical and its
                // release is dropped; every other route sends text only.
                _presses[transition.Id] = continuing = route switch
                {
                    KeyRoute.Physical or KeyRoute.PhysicalDead => PressKind.Physical,
                    KeyRoute.SwallowDead => PressKind.Swallowed,
                    _ => PressKind.Text,
                };
            }
            if (continuing == PressKind.Physical)
            {
                if (!leftAlt)
                {
                    Latch.Engage();
                }
                // Repeats are sent with a zero virtual key.
                _input.Key(repeat ? transition with { VirtualKey = 0 } : transition);
            }
            // Marked before translation, which also runs for dead keys even though they were sent
            // physically.
            if (route is KeyRoute.PhysicalDead or KeyRoute.SwallowDead)
            {
                _deadPending = true;
            }
            if (continuing == PressKind.Text
                || route is KeyRoute.PhysicalDead or KeyRoute.SwallowDead)
            {
                _translating = true;
                // The finally restores the flag even if translation throws.
                try
                {
                    _translate(message, HandleCharacter);
                }
                finally
                {
                    _translating = false;
                }
            }
            return true;
        }

        public void HandleCharacter(int message, char character)
        {
            if (!_translating || !_input.Enabled)
            {
                return;
            }
            // WM_DEADCHAR and WM_SYSDEADCHAR start a composition and produce no text; any held
            // high surrogate is dropped.
            if (message is 0x0103 or 0x0107)
            {
                _deadPending = true;
                _highSurrogate = '\0';
                return;
            }
            _deadPending = false;
            var pair = _highSurrogate;
            _highSurrogate = '\0';
            if (char.IsHighSurrogate(character))
            {
                _highSurrogate = character;
            }
            else if (char.IsLowSurrogate(character))
            {
                // A low surrogate without a preceding high one is dropped, as is a high one not
                // followed by a low. Example: 0xD83D then 0xDE00 are sent together as one two-char
                // string.
                if (pair != '\0')
                {
                    _input.Text(new string([pair, character]));
                }
            }
            else if (!char.IsControl(character))
            {
                _input.Text(character.ToString());
            }
        }

        public void Button(PointerButton button, bool down)
        {
            Latch.Engage();
            _input.Button(button, down);
        }

        public void Wheel(short delta, bool horizontal)
        {
            // A zero delta is ignored entirely, without engaging the latch.
            if (delta == 0)
            {
                return;
            }
            Latch.Engage();
            _input.Wheel(delta, horizontal);
        }

        public void Forget()
        {
            _presses.Clear();
            Latch.Forget();
            _altGrControl = false;
            _rightAltReleasedAt = null;
            ResetComposition();
        }

        public void ResetComposition()
        {
            // The OS dead key is cleared only when one is pending; the held surrogate is always
            // dropped.
            if (_deadPending)
            {
                _clearDeadKey();
                _deadPending = false;
            }
            _highSurrogate = '\0';
        }

        /// <summary>
        /// Claims the Left-Control down or up the OS synthesizes alongside Right Alt:
        /// it counts when Right Alt is next in the same direction at the same message
        /// time, or, on release, when Right Alt was released at that time.
        /// </summary>
        bool IsAltGrControl(bool up)
        {
            int now = _messageTime();
            // A release is claimed only if its press was, so a genuine Left Control release still
            // reaches the host.
            if (up && !_altGrControl)
            {
                return false;
            }
            // On release, the recorded Right Alt release time also counts, since Right Alt may
            // have been processed first.
            if (!_rightAltIsNext(up, now) && !(up && _rightAltReleasedAt == now))
            {
                return false;
            }
            // Claiming a down arms the flag; claiming the release disarms it.
            _altGrControl = !up;
            return true;
        }

        KeyLevel Level(bool leftAlt)
        {
            // With AltGr held the OS also reports Control, so Control counts only while Right Alt
            // is not down.
            bool menu = IsDown(0xA5);
            bool control = IsDown(0x11) && !menu;
            // Left Alt, Control, or a Win key held either remotely or locally selects Shortcut
            // before any other level.
            if (leftAlt || control || _input.IsDown(LeftWin) || _input.IsDown(RightWin)
                || IsDown(0x5B) || IsDown(0x5C))
            {
                return KeyLevel.Shortcut;
            }
            bool shift = IsDown(0x10);
            if (menu)
            {
                return shift ? KeyLevel.ShiftThird : KeyLevel.Third;
            }
            // The low bit of GetKeyState for VK_CAPITAL is the Caps Lock toggle, which the Right
            // Alt levels ignore. Example: Shift held with Caps on and no Alt gives ShiftCaps.
            if ((_keyState(0x14) & 1) == 0)
            {
                return shift ? KeyLevel.Shift : KeyLevel.Base;
            }
            return shift ? KeyLevel.ShiftCaps : KeyLevel.Caps;
        }

        /// <summary>
        /// GetKeyState sets the sign bit while a key is down.
        /// </summary>
        bool IsDown(int key) => _keyState(key) < 0;
    }
}
