/*
 * The low-level keyboard hook of a session: while a session window is in front it takes the keys
 * Windows keeps for itself (the Windows keys, Alt+Tab, Alt+Esc, Ctrl+Esc, Print Screen) before
 * this PC acts on them, and sends them to the remote PC through the session's input. A release
 * follows its press, so the shell never sees a press without its release. Win+Space stays on this
 * PC as a switch of its keyboard layout, and a Control tap before the Windows key's release keeps
 * the remote PC from opening its Start menu. Ordinary keys are left to the window's own messages.
 */
using System.Runtime.InteropServices;
using Galnevia.Client.Input;
using Galnevia.Client.Native;

namespace Galnevia.Client.Sessions;

/// <summary>Which keys the low-level hook takes from this PC.</summary>
internal static class KeyboardHookPolicy
{
    public const uint VkTab = 0x09, VkEscape = 0x1B, VkSnapshot = 0x2C, VkLeftWin = 0x5B, VkRightWin = 0x5C;

    /// <summary>The hook's flag of a key pressed with Alt.</summary>
    public const uint AltDown = 0x20;

    /// <summary>The hook's flag of a release.</summary>
    public const uint KeyUp = 0x80;

    /// <summary>
    /// Whether the hook takes a key event: a release when its press was taken, whoever has the
    /// focus; a press only while a session window is in front, and only of a key Windows keeps.
    /// </summary>
    public static bool ShouldCapture(uint virtualKey, uint flags, bool foreground, bool pressCaptured, bool controlHeld)
    {
        if ((flags & KeyUp) != 0)
        {
            return pressCaptured;
        }

        if (!foreground)
        {
            return false;
        }

        var alt = (flags & AltDown) != 0;
        return virtualKey is VkLeftWin or VkRightWin or VkSnapshot
            || (virtualKey == VkTab && alt)
            || (virtualKey == VkEscape && (alt || controlHeld));
    }
}

/// <summary>The low-level keyboard hook of one session.</summary>
internal sealed class KeyboardHook : IDisposable
{
    private const uint Extended = 0x01;
    private const uint VkSpace = 0x20;
    private const int VkShift = 0x10, VkControl = 0x11;
    private const ushort LeftControlScan = 0x1D;
    private const int VkLeftControl = 0xA2;

    private readonly SessionInput _input;
    private readonly Func<bool> _foreground;
    private readonly ThirdLevelLatch? _latch;
    private readonly Action<bool>? _switchLayout;
    private readonly Func<bool> _shiftHeld;

    /// <summary>The keys whose press was taken, so their release is taken too.</summary>
    private readonly HashSet<uint> _taken = [];

    /// <summary>Kept alive as long as Windows may call it.</summary>
    private NativeMethods.LowLevelHookProc? _procedure;
    private IntPtr _hook;

    /// <summary>Win+Space switched this PC's layout while the Windows key was held.</summary>
    private bool _chord;

    /// <summary>A Space taken for the chord, whose release stays with it.</summary>
    private bool _spaceTaken;

    /// <param name="input">Where the taken keys go.</param>
    /// <param name="foreground">Whether a session window is in front.</param>
    /// <param name="latch">The third level held over the window, engaged before a taken key.</param>
    /// <param name="switchLayout">Switches this PC's layout, to the previous one when true; null lets Win+Space go to the remote PC.</param>
    /// <param name="shiftHeld">Whether Shift is held; Windows' own key state when null.</param>
    public KeyboardHook(SessionInput input, Func<bool> foreground, ThirdLevelLatch? latch = null,
        Action<bool>? switchLayout = null, Func<bool>? shiftHeld = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(foreground);
        _input = input;
        _foreground = foreground;
        _latch = latch;
        _switchLayout = switchLayout;
        _shiftHeld = shiftHeld ?? (() => (NativeMethods.GetKeyState(VkShift) & 0x8000) != 0);
    }

    /// <summary>Whether the hook is in Windows' chain.</summary>
    public bool IsInstalled => _hook != IntPtr.Zero;

    /// <summary>Puts the hook in Windows' chain; false when Windows refuses it.</summary>
    public bool TryInstall()
    {
        if (IsInstalled)
        {
            return true;
        }

        _procedure = OnHook;
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _procedure, NativeMethods.GetModuleHandle(null), 0);
        return IsInstalled;
    }

    /// <summary>One event as Windows delivers it; true when it is taken from this PC.</summary>
    public bool Handle(int code, IntPtr data)
        => code >= 0 && data != IntPtr.Zero && Handle(Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(data));

    /// <summary>One key event; true when it is taken from this PC.</summary>
    public bool Handle(NativeMethods.KBDLLHOOKSTRUCT key)
    {
        var up = (key.Flags & KeyboardHookPolicy.KeyUp) != 0;
        var windowsKeyTaken = _taken.Contains(KeyboardHookPolicy.VkLeftWin) || _taken.Contains(KeyboardHookPolicy.VkRightWin);

        // Win+Space is this PC's layout switch: neither half goes to the remote PC.
        if (key.VkCode == VkSpace && _switchLayout is not null && (up ? _spaceTaken : windowsKeyTaken))
        {
            if (!up)
            {
                _chord = true;
                _spaceTaken = true;
                _switchLayout(_shiftHeld());
            }
            else
            {
                _spaceTaken = false;
            }

            return true;
        }

        var taken = _taken.Contains(key.VkCode);
        var controlHeld = !up && (NativeMethods.GetKeyState(VkControl) & 0x8000) != 0;
        if (!KeyboardHookPolicy.ShouldCapture(key.VkCode, key.Flags, _foreground(), taken, controlHeld))
        {
            // A press left to this PC: its release is this PC's as well.
            _taken.Remove(key.VkCode);
            return false;
        }

        if (up)
        {
            _taken.Remove(key.VkCode);
            if (_chord && key.VkCode is KeyboardHookPolicy.VkLeftWin or KeyboardHookPolicy.VkRightWin)
            {
                // The Windows key was part of a chord here: a Control tap keeps its release alone
                // from opening the remote PC's Start menu.
                _chord = false;
                _input.Key(new KeyTransition(LeftControlScan, false, false, VkLeftControl));
                _input.Key(new KeyTransition(LeftControlScan, false, true, VkLeftControl));
            }
        }
        else
        {
            _taken.Add(key.VkCode);
            if (_latch is { Held: true })
            {
                _latch.Engage();
            }
        }

        _input.Key(new KeyTransition((ushort)key.ScanCode, (key.Flags & Extended) != 0, up, (int)key.VkCode));
        return true;
    }

    /// <summary>The session lets every key go: what was taken is forgotten with it.</summary>
    public void BeforeReleaseAll()
    {
        _taken.Clear();
        _chord = false;
        _spaceTaken = false;
    }

    /// <summary>Takes the hook out of Windows' chain; a second call does nothing.</summary>
    public void Dispose()
    {
        if (_hook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        _procedure = null;
    }

    private IntPtr OnHook(int code, IntPtr wParam, IntPtr lParam)
        => Handle(code, lParam) ? (IntPtr)1 : NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
}
