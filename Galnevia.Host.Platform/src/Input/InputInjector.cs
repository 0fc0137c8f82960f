/*
 * Injects keyboard and mouse input with SendInput from one dedicated thread, the injector thread.
 * That thread keeps itself attached to the input desktop, so input reaches the lock and sign-in
 * screens too, and runs whatever else is posted to it in order with the input: keyboard layout
 * switches, their BeforeKeyDown hook before every key press, and the Tick hook about ten times a
 * second. Injection calls from other threads wait for the injector thread's answer. Every key and
 * button the injector holds down is recorded, so ReleaseAll can let go of all of them.
 */
using System.Collections.Concurrent;
using Galnevia.Protocol.Session;
using Windows.Win32;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Input;

/// <summary>The keyboard and mouse input of remote clients, put into this session as Windows input.</summary>
public sealed class InputInjector : IDisposable
{
    /// <summary>How often <see cref="Tick"/> runs while the thread is idle or busy.</summary>
    private const int TickMs = 100;

    /// <summary>How long an injection call waits for the injector thread before it counts as not delivered.</summary>
    private static readonly TimeSpan CallLimit = TimeSpan.FromSeconds(2);

    private const ushort NumLockScan = 0x45;
    private const uint XButton1 = 1;
    private const uint XButton2 = 2;

    private readonly BlockingCollection<Action> _work = [];
    private readonly Thread _thread;

    /// <summary>Keys held down by injection, by scan code and extended flag; injector thread only.</summary>
    private readonly HashSet<(ushort Scan, bool Extended)> _keys = [];

    /// <summary>Buttons held down by injection; injector thread only.</summary>
    private readonly HashSet<PointerButton> _buttons = [];

    /// <summary>Keys and buttons held, for readers on other threads.</summary>
    private int _held;

    /// <summary>The input desktop the injector thread is attached to, or null before the first attach.</summary>
    private string? _desktop;

    /// <summary><see cref="Environment.TickCount64"/> of the last delivered injection; 0 before any.</summary>
    private long _lastInputAt;

    /// <summary>Starts the injector thread.</summary>
    public InputInjector()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Galnevia input injector", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    /// <summary>Runs on the injector thread before every injected key press.</summary>
    public Action? BeforeKeyDown { get; set; }

    /// <summary>Runs on the injector thread about every 100 ms.</summary>
    public Action? Tick { get; set; }

    /// <summary>When the last input was delivered, in <see cref="Environment.TickCount64"/> milliseconds; null before any.</summary>
    public long? LastInputAt => Interlocked.Read(ref _lastInputAt) is var at and not 0 ? at : null;

    /// <summary>Whether any key or button is held down by injection.</summary>
    public bool InputHeld => Volatile.Read(ref _held) > 0;

    /// <summary>Whether Num Lock is on.</summary>
    public bool NumLockOn => (PInvoke.GetKeyState((int)VIRTUAL_KEY.VK_NUMLOCK) & 1) != 0;

    /// <summary>Whether a Control key is physically down.</summary>
    public bool ShortcutModifierDown => (PInvoke.GetAsyncKeyState((int)VIRTUAL_KEY.VK_CONTROL) & 0x8000) != 0;

    /// <summary>Queues work for the injector thread; false once the injector is disposed.</summary>
    public bool Post(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        try
        {
            _work.Add(work);
            return true;
        }
        catch (InvalidOperationException)
        {
            // Adding has completed, or the queue is gone with the injector.
            return false;
        }
    }

    /// <summary>Presses or releases the key with this scan code.</summary>
    public bool Key(ushort scanCode, bool extended, bool up) => Call(() =>
    {
        if (!up)
        {
            // The layout the key is typed with is put in place before the key goes down.
            RunHook(BeforeKeyDown);
        }

        var flags = KEYBD_EVENT_FLAGS.KEYEVENTF_SCANCODE
            | (extended ? KEYBD_EVENT_FLAGS.KEYEVENTF_EXTENDEDKEY : 0)
            | (up ? KEYBD_EVENT_FLAGS.KEYEVENTF_KEYUP : 0);
        if (!Send([KeyInput(0, scanCode, flags)]))
        {
            return false;
        }

        Track(_keys, (scanCode, extended), !up);
        return true;
    });

    /// <summary>Moves the pointer to a point of the desktop.</summary>
    public bool MoveTo(int desktopX, int desktopY) => Call(() =>
    {
        // Absolute coordinates run from 0 to 65535 over the whole virtual desktop.
        var left = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_XVIRTUALSCREEN);
        var top = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_YVIRTUALSCREEN);
        var width = Math.Max(PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_CXVIRTUALSCREEN) - 1, 1);
        var height = Math.Max(PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_CYVIRTUALSCREEN) - 1, 1);
        var x = (int)Math.Clamp((desktopX - left) * 65535L / width, 0, 65535);
        var y = (int)Math.Clamp((desktopY - top) * 65535L / height, 0, 65535);
        return Send([MouseInput(x, y, 0,
            MOUSE_EVENT_FLAGS.MOUSEEVENTF_MOVE | MOUSE_EVENT_FLAGS.MOUSEEVENTF_ABSOLUTE | MOUSE_EVENT_FLAGS.MOUSEEVENTF_VIRTUALDESK)]);
    });

    /// <summary>Moves the pointer by a distance.</summary>
    public bool MoveBy(int dx, int dy) => Call(() => Send([MouseInput(dx, dy, 0, MOUSE_EVENT_FLAGS.MOUSEEVENTF_MOVE)]));

    /// <summary>Presses or releases a button where the pointer is.</summary>
    public bool Button(PointerButton button, bool down) => Call(() =>
    {
        if (!Send([ButtonInput(button, down)]))
        {
            return false;
        }

        Track(_buttons, button, down);
        return true;
    });

    /// <summary>Turns the wheel; the delta is in the wheel's own units, 120 a notch.</summary>
    public bool Wheel(short delta, bool horizontal) => Call(() => Send([MouseInput(0, 0, unchecked((uint)(int)delta),
        horizontal ? MOUSE_EVENT_FLAGS.MOUSEEVENTF_HWHEEL : MOUSE_EVENT_FLAGS.MOUSEEVENTF_WHEEL)]));

    /// <summary>
    /// Types text as Unicode keystrokes, each UTF-16 unit pressed and released, in one batch. A
    /// NUL ends the text and makes the answer false.
    /// </summary>
    public bool Text(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var end = text.IndexOf('\0');
        var typed = end < 0 ? text : text[..end];
        var delivered = typed.Length == 0 || Call(() =>
        {
            var inputs = new INPUT[typed.Length * 2];
            for (var index = 0; index < typed.Length; index++)
            {
                inputs[index * 2] = KeyInput(0, typed[index], KEYBD_EVENT_FLAGS.KEYEVENTF_UNICODE);
                inputs[index * 2 + 1] = KeyInput(0, typed[index], KEYBD_EVENT_FLAGS.KEYEVENTF_UNICODE | KEYBD_EVENT_FLAGS.KEYEVENTF_KEYUP);
            }

            return Send(inputs);
        });
        return delivered && end < 0;
    }

    /// <summary>Turns the lock keys named in <paramref name="known"/> on or off as <paramref name="on"/> says.</summary>
    public bool SetLockKeys(LockKeys known, LockKeys on) => Call(() =>
    {
        var delivered = true;
        foreach (var (key, virtualKey) in new[]
                 {
                     (LockKeys.NumLock, VIRTUAL_KEY.VK_NUMLOCK),
                     (LockKeys.CapsLock, VIRTUAL_KEY.VK_CAPITAL),
                     (LockKeys.ScrollLock, VIRTUAL_KEY.VK_SCROLL),
                 })
        {
            var isOn = (PInvoke.GetKeyState((int)virtualKey) & 1) != 0;
            if (!known.HasFlag(key) || isOn == on.HasFlag(key))
            {
                continue;
            }

            // A lock key changes with one press and release; Num Lock is an extended key.
            var extended = virtualKey == VIRTUAL_KEY.VK_NUMLOCK ? KEYBD_EVENT_FLAGS.KEYEVENTF_EXTENDEDKEY : 0;
            delivered &= Send([
                KeyInput(virtualKey, virtualKey == VIRTUAL_KEY.VK_NUMLOCK ? NumLockScan : (ushort)0, extended),
                KeyInput(virtualKey, virtualKey == VIRTUAL_KEY.VK_NUMLOCK ? NumLockScan : (ushort)0, extended | KEYBD_EVENT_FLAGS.KEYEVENTF_KEYUP),
            ]);
        }

        return delivered;
    });

    /// <summary>Releases every key and button the injector holds down.</summary>
    public void ReleaseAll() => Call(() =>
    {
        ReleaseButtonsNow();
        var keys = _keys.ToArray();
        _keys.Clear();
        Interlocked.Add(ref _held, -keys.Length);
        return keys.Length == 0 || Send([.. keys.Select(key => KeyInput(0, key.Scan,
            KEYBD_EVENT_FLAGS.KEYEVENTF_SCANCODE | KEYBD_EVENT_FLAGS.KEYEVENTF_KEYUP
            | (key.Extended ? KEYBD_EVENT_FLAGS.KEYEVENTF_EXTENDEDKEY : 0)))]);
    });

    /// <summary>Releases the buttons the injector holds down, and no key.</summary>
    public void ReleaseButtons() => Call(ReleaseButtonsNow);

    /// <summary>Stops the injector thread once the work queued before has run.</summary>
    public void Dispose()
    {
        _work.CompleteAdding();
        if (Thread.CurrentThread != _thread)
        {
            _thread.Join(CallLimit);
        }
    }

    private bool ReleaseButtonsNow()
    {
        var buttons = _buttons.ToArray();
        _buttons.Clear();
        Interlocked.Add(ref _held, -buttons.Length);
        return buttons.Length == 0 || Send([.. buttons.Select(button => ButtonInput(button, down: false))]);
    }

    /// <summary>Runs the injection on the injector thread and waits for its answer; false when it fails or takes too long.</summary>
    private bool Call(Func<bool> injection)
    {
        if (Thread.CurrentThread == _thread)
        {
            return Safely(injection);
        }

        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Post(() => answer.TrySetResult(Safely(injection))))
        {
            return false;
        }

        // A call that ran out of time still runs later; its answer is then no longer asked for.
        return answer.Task.Wait(CallLimit) && answer.Task.Result;
    }

    private static bool Safely(Func<bool> injection)
    {
        try
        {
            return injection();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    private void Track<T>(HashSet<T> held, T item, bool down)
    {
        if (down ? held.Add(item) : held.Remove(item))
        {
            Interlocked.Add(ref _held, down ? 1 : -1);
        }
    }

    private void Run()
    {
        var nextTick = Environment.TickCount64 + TickMs;
        while (!_work.IsCompleted)
        {
            var wait = (int)Math.Clamp(nextTick - Environment.TickCount64, 0, TickMs);
            try
            {
                if (_work.TryTake(out var work, wait))
                {
                    RunHook(work);
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (Environment.TickCount64 >= nextTick)
            {
                nextTick = Environment.TickCount64 + TickMs;
                RunHook(Tick);
            }
        }
    }

    /// <summary>Runs work of others on the injector thread; a failure of theirs does not stop the thread.</summary>
    private static void RunHook(Action? work)
    {
        try
        {
            work?.Invoke();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The work reports its own failures; the thread goes on with the next.
        }
    }

    /// <summary>Sends the events on the input desktop; once more after attaching anew when none was taken.</summary>
    private unsafe bool Send(INPUT[] inputs)
    {
        var desktop = Sessions.InputDesktop.CurrentName();
        if (desktop is null || desktop != _desktop)
        {
            Attach();
        }

        fixed (INPUT* first = inputs)
        {
            var sent = PInvoke.SendInput((uint)inputs.Length, first, sizeof(INPUT));
            if (sent == 0)
            {
                // Input is refused while the thread sits on a desktop that lost the input, such as
                // when the lock screen came up between the check and the call.
                Attach();
                sent = PInvoke.SendInput((uint)inputs.Length, first, sizeof(INPUT));
            }

            if (sent != inputs.Length)
            {
                return false;
            }
        }

        Interlocked.Exchange(ref _lastInputAt, Environment.TickCount64);
        return true;
    }

    private void Attach()
    {
        if (Sessions.InputDesktop.TryAttachCurrentThread(out var name, out _))
        {
            _desktop = name;
        }
    }

    private static INPUT KeyInput(VIRTUAL_KEY virtualKey, ushort scan, KEYBD_EVENT_FLAGS flags)
    {
        var input = new INPUT { type = INPUT_TYPE.INPUT_KEYBOARD };
        input.Anonymous.ki = new KEYBDINPUT { wVk = virtualKey, wScan = scan, dwFlags = flags };
        return input;
    }

    private static INPUT MouseInput(int dx, int dy, uint data, MOUSE_EVENT_FLAGS flags)
    {
        var input = new INPUT { type = INPUT_TYPE.INPUT_MOUSE };
        input.Anonymous.mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags };
        return input;
    }

    private static INPUT ButtonInput(PointerButton button, bool down)
    {
        var (flags, data) = button switch
        {
            PointerButton.Left => (down ? MOUSE_EVENT_FLAGS.MOUSEEVENTF_LEFTDOWN : MOUSE_EVENT_FLAGS.MOUSEEVENTF_LEFTUP, 0u),
            PointerButton.Right => (down ? MOUSE_EVENT_FLAGS.MOUSEEVENTF_RIGHTDOWN : MOUSE_EVENT_FLAGS.MOUSEEVENTF_RIGHTUP, 0u),
            PointerButton.Middle => (down ? MOUSE_EVENT_FLAGS.MOUSEEVENTF_MIDDLEDOWN : MOUSE_EVENT_FLAGS.MOUSEEVENTF_MIDDLEUP, 0u),
            PointerButton.X1 => (down ? MOUSE_EVENT_FLAGS.MOUSEEVENTF_XDOWN : MOUSE_EVENT_FLAGS.MOUSEEVENTF_XUP, XButton1),
            PointerButton.X2 => (down ? MOUSE_EVENT_FLAGS.MOUSEEVENTF_XDOWN : MOUSE_EVENT_FLAGS.MOUSEEVENTF_XUP, XButton2),
            _ => throw new ArgumentOutOfRangeException(nameof(button), button, null),
        };
        return MouseInput(0, 0, data, flags);
    }
}
