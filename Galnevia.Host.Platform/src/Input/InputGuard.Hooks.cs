/*
 * The input guard itself: low-level keyboard and mouse hooks on a thread of their own with a
 * message loop. Each physical event (not injected) is handed to the observer; in GuardLocal mode it
 * is then swallowed, in FeedSession mode it goes on. A self-check injects a tagged mouse event once
 * per interval and expects the hook to see it within the echo timeout; a self-check that does not
 * show puts the hooks in again and is told as a warning notice. Health says whether the hooks are
 * in and for how long the self-check has been failing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Input;

/// <summary>What the guard does with the physical keyboard and mouse.</summary>
public enum InputGuardMode
{
    /// <summary>Local input is seen and kept away from the session.</summary>
    GuardLocal,

    /// <summary>Local input is seen and goes on to the session.</summary>
    FeedSession,
}

/// <summary>The kinds of physical input the hooks see.</summary>
public enum RawInputKind
{
    KeyDown,
    KeyUp,
    ButtonDown,
    ButtonUp,
    Wheel,
    Move,
}

/// <summary>One physical input event as the hooks saw it.</summary>
/// <param name="Timestamp">When it happened, on the system's tick clock.</param>
/// <param name="Dx">The horizontal movement of a move, in pixels.</param>
/// <param name="Dy">The vertical movement of a move, in pixels.</param>
public readonly record struct RawInputObservation(RawInputKind Kind, TimeSpan Timestamp, int VirtualKey = 0, int Dx = 0, int Dy = 0);

/// <summary>Whether the hooks are in, and for how long their self-check has been failing (null while it passes).</summary>
public readonly record struct InputGuardHealth(bool Running, TimeSpan? FailingFor);

/// <summary>
/// The low-level hooks that see the physical keyboard and mouse of the PC, and in
/// <see cref="InputGuardMode.GuardLocal"/> keep them away from the session.
/// </summary>
public sealed class InputGuard : IDisposable
{
    /// <summary>The extra info the self-check's own event carries, so the hook knows it.</summary>
    private static readonly nint SelfCheckTag = unchecked((nint)0x4756_4E43);

    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const uint WmQuit = 0x0012;
    private const uint LlkhfInjected = 0x10;
    private const uint LlmhfInjected = 0x01;

    private readonly Action<RawInputObservation> _observed;
    private readonly Action<InputGuardNotice>? _notice;
    private readonly InputGuardOptions _options;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private volatile int _mode;
    private uint _threadId;
    private nint _keyboardHook;
    private nint _mouseHook;
    private volatile bool _running;
    private long _checkSentAt;
    private long _checkSeenAt;
    private long _failingSince;
    private int _lastX = int.MinValue;
    private int _lastY;
    private int _reinstalls;
    private int _disposed;

    public InputGuard(InputGuardMode mode, Action<RawInputObservation> onPhysical,
        Action<InputGuardNotice>? onNotice = null, InputGuardOptions? options = null)
    {
        _observed = onPhysical ?? throw new ArgumentNullException(nameof(onPhysical));
        _notice = onNotice;
        _options = options ?? new InputGuardOptions();
        _mode = (int)mode;
        // The delegates are held in fields so the collector never takes them from under the hooks.
        _keyboardProc = KeyboardHook;
        _mouseProc = MouseHook;
        _thread = new Thread(Run) { IsBackground = true, Name = "Galnevia input guard", Priority = ThreadPriority.Highest };
        _thread.Start();
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>What the guard does with local input; switched in place.</summary>
    public InputGuardMode Mode
    {
        get => (InputGuardMode)_mode;
        set => _mode = (int)value;
    }

    /// <summary>How many times the hooks were put in again after a self-check did not show.</summary>
    public int Reinstalls => Volatile.Read(ref _reinstalls);

    /// <summary>Whether the hooks are in, and how long the self-check has been failing.</summary>
    public InputGuardHealth Health
    {
        get
        {
            var since = Interlocked.Read(ref _failingSince);
            return new InputGuardHealth(_running, since == 0 ? null : Stopwatch.GetElapsedTime(since));
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_threadId != 0)
        {
            PostThreadMessage(_threadId, WmQuit, 0, 0);
        }

        _thread.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
    }

    private unsafe void Run()
    {
        _threadId = PInvoke.GetCurrentThreadId();
        try
        {
            Install();
            var timer = PInvoke.SetTimer(default, 0, (uint)_options.SelfCheckInterval.TotalMilliseconds, null);
            _ready.Set();
            MSG message;
            while (PInvoke.GetMessage(&message, default, 0, 0) is { Value: > 0 })
            {
                if (message.message == PInvoke.WM_TIMER)
                {
                    SelfCheck();
                }

                PInvoke.TranslateMessage(&message);
                PInvoke.DispatchMessage(&message);
            }

            PInvoke.KillTimer(default, timer);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // No Windows to hook into.
            _notice?.Invoke(new InputGuardNotice(true, "the input hooks cannot be put in here: " + error.Message));
            _ready.Set();
        }
        finally
        {
            Uninstall();
        }
    }

    private void Install()
    {
        var module = PInvoke.GetModuleHandle(default);
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
        _running = _keyboardHook != 0 && _mouseHook != 0;
        if (!_running)
        {
            _notice?.Invoke(new InputGuardNotice(true, $"the input hooks could not be put in (error {Marshal.GetLastPInvokeError()})"));
        }
    }

    private void Uninstall()
    {
        if (_keyboardHook != 0) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = 0;
        _running = false;
    }

    /// <summary>
    /// Judges the last self-check and sends the next: a check that was sent and not seen within
    /// the echo timeout puts the hooks in again.
    /// </summary>
    private unsafe void SelfCheck()
    {
        var sent = Interlocked.Read(ref _checkSentAt);
        var seen = Interlocked.Read(ref _checkSeenAt);
        if (sent != 0 && seen < sent && Stopwatch.GetElapsedTime(sent) >= _options.EchoTimeout)
        {
            Interlocked.CompareExchange(ref _failingSince, sent, 0);
            _notice?.Invoke(new InputGuardNotice(true,
                "the hooks did not show the self-check within " + _options.EchoTimeout.TotalMilliseconds + " ms: they are put in again"));
            Uninstall();
            Install();
            Interlocked.Increment(ref _reinstalls);
        }
        else if (sent != 0 && seen >= sent && Interlocked.Exchange(ref _failingSince, 0) != 0)
        {
            _notice?.Invoke(new InputGuardNotice(false, "the hooks show the self-check again"));
        }

        Interlocked.Exchange(ref _checkSentAt, Stopwatch.GetTimestamp());
        var input = new INPUT
        {
            type = INPUT_TYPE.INPUT_MOUSE,
            Anonymous = { mi = new MOUSEINPUT { dwFlags = MOUSE_EVENT_FLAGS.MOUSEEVENTF_MOVE, dwExtraInfo = (nuint)SelfCheckTag } },
        };
        PInvoke.SendInput(1, &input, sizeof(INPUT));
    }

    private nint KeyboardHook(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            if ((data.Flags & LlkhfInjected) == 0)
            {
                var down = wParam is 0x0100 or 0x0104;
                Tell(new RawInputObservation(down ? RawInputKind.KeyDown : RawInputKind.KeyUp,
                    TimeSpan.FromMilliseconds(data.Time), (int)data.VkCode));
                if (Mode == InputGuardMode.GuardLocal)
                {
                    return 1;
                }
            }
        }

        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint MouseHook(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            if (data.DwExtraInfo == SelfCheckTag)
            {
                Interlocked.Exchange(ref _checkSeenAt, Stopwatch.GetTimestamp());
                return 1;
            }

            if ((data.Flags & LlmhfInjected) == 0)
            {
                var at = TimeSpan.FromMilliseconds(data.Time);
                RawInputObservation? observation = (uint)wParam switch
                {
                    0x0200 => Moved(data, at),
                    0x0201 or 0x0204 or 0x0207 or 0x020B => new RawInputObservation(RawInputKind.ButtonDown, at),
                    0x0202 or 0x0205 or 0x0208 or 0x020C => new RawInputObservation(RawInputKind.ButtonUp, at),
                    0x020A or 0x020E => new RawInputObservation(RawInputKind.Wheel, at),
                    _ => null,
                };
                if (observation is { } seen)
                {
                    Tell(seen);
                }

                if (Mode == InputGuardMode.GuardLocal)
                {
                    return 1;
                }
            }
        }

        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>A move, as the distance from the last physical point the hook saw.</summary>
    private RawInputObservation Moved(MSLLHOOKSTRUCT data, TimeSpan at)
    {
        var (dx, dy) = _lastX == int.MinValue ? (0, 0) : (data.X - _lastX, data.Y - _lastY);
        _lastX = data.X;
        _lastY = data.Y;
        return new RawInputObservation(RawInputKind.Move, at, Dx: dx, Dy: dy);
    }

    private void Tell(RawInputObservation observation)
    {
        try
        {
            _observed(observation);
        }
        catch (Exception error)
        {
            // A failing observer must never take the hook down with it.
            _notice?.Invoke(new InputGuardNotice(true, "an observer of the input guard failed: " + error.Message));
        }
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint VkCode; public uint ScanCode; public uint Flags; public uint Time; public nint DwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public int X; public int Y; public uint MouseData; public uint Flags; public uint Time; public nint DwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, HINSTANCE hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
}
