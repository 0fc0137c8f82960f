/*
 * The panel window itself: a top-most, never-activated popup on the primary monitor of one
 * desktop (Default, or Winlogon for the lock screen), kept out of the pictures of the screen. It
 * lives on a thread of its own attached to its desktop, with its own message loop. It shows one
 * line of text (asked for anew on every paint, once a second) and one button; a press on the
 * button counts only after ArmAfter and raises DisconnectClicked with the press's source. The
 * window going away while shown raises Closed.
 */
using System.Runtime.InteropServices;
using Galnevia.Host.Platform.Sessions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

/// <summary>The panel's window, as the streamer drives it.</summary>
public interface ISessionPanelWindow : IDisposable
{
    /// <summary>The person at the PC pressed the button.</summary>
    event Action<SessionPanelPressSource>? DisconnectClicked;

    /// <summary>The window went away while it was shown, with why.</summary>
    event Action<string>? Closed;

    /// <summary>Something about the window worth a log line.</summary>
    event Action<SessionPanelNotice>? Notice;

    /// <summary>Whether the last show kept the window out of the pictures of the screen.</summary>
    bool ExcludedFromCapture { get; }

    /// <summary>Shows the window, or updates it; <paramref name="line"/> is read on every paint.</summary>
    void Show(Func<string> line, string button);

    /// <summary>
    /// Hides the window but leaves its thread and message loop running, so a later Show brings the
    /// same window back; it does nothing while no window exists.
    /// </summary>
    void Hide();
}

public sealed partial class SessionPanelWindow : ISessionPanelWindow
{
    private const uint WmLButtonUp = 0x0202;
    /// <summary>
    /// WmApp carries the caller's request to the window thread: wParam 1 (from Show) places and
    /// repaints the panel, wParam 0 (from Hide) hides it.
    /// </summary>
    private const uint WmApp = 0x8000;
    private const uint WdaExcludeFromCapture = 0x11;
    private static readonly HWND TopMost = new(new nint(-1));

    private readonly string _desktop;
    private readonly bool _recording;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the delegate whose function pointer the window class stores, so it stays alive as long
    /// as this object does.
    /// </summary>
    private readonly WndProc _proc;
    private Thread? _thread;
    /// <summary>
    /// Written on the window thread in Run and cleared in Run's finally; Hide and Dispose read it
    /// under _gate.
    /// </summary>
    private HWND _window;
    private Func<string> _line = static () => string.Empty;
    private string _button = string.Empty;
    /// <summary>
    /// The last layout, in screen coordinates; Pressed and Paint subtract or add Window.Left/Top to
    /// map it against client coordinates.
    /// </summary>
    private SessionPanelPlace _place;
    private DateTime _shownAt;
    private bool _shown;
    /// <summary>
    /// Volatile because the window thread writes it and ExcludedFromCapture reads it from any
    /// thread.
    /// </summary>
    private volatile bool _excluded;
    private bool _disposed;

    private SessionPanelWindow(string desktop, bool recording)
    {
        _desktop = desktop;
        _recording = recording;
        _proc = Procedure;
    }

    /// <summary>The panel of a session on the desktop of the account.</summary>
    public static ISessionPanelWindow ForSession() => new SessionPanelWindow("Default", recording: false);

    /// <summary>The copy of the session's panel on the Winlogon desktop, where the lock screen is.</summary>
    public static ISessionPanelWindow ForLockScreen() => new SessionPanelWindow("Winlogon", recording: false);

    /// <summary>The panel that shows a diagnostic recording runs, with its Stop button.</summary>
    public static ISessionPanelWindow ForRecording() => new SessionPanelWindow("Default", recording: true);

    public event Action<SessionPanelPressSource>? DisconnectClicked;
    public event Action<string>? Closed;
    public event Action<SessionPanelNotice>? Notice;

    public bool ExcludedFromCapture => _excluded;

    /// <summary>
    /// Only the first call starts the thread, and it blocks under _gate until the window exists or
    /// its creation error is rethrown here; later calls only swap the line and button and post an
    /// update.
    /// </summary>
    public void Show(Func<string> line, string button)
    {
        ArgumentNullException.ThrowIfNull(line);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _line = line;
            _button = button ?? string.Empty;
            if (_thread is null)
            {
                var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Galnevia panel on " + _desktop };
                _thread.Start();
                // A window that could not be made fails the show.
                ready.Task.GetAwaiter().GetResult();
            }
        }

        // Placing and painting happen on the window thread, which handles this message in
        // Procedure.
        PInvoke.PostMessage(_window, WmApp, 1, 0);
    }

    public void Hide()
    {
        lock (_gate)
        {
            if (!_window.IsNull)
            {
                PInvoke.PostMessage(_window, WmApp, 0, 0);
            }
        }
    }

    /// <summary>
    /// The WM_CLOSE it posts reaches Procedure with _disposed already true, so Closed is not
    /// raised. A second call returns at once.
    /// </summary>
    public void Dispose()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            thread = _thread;
            if (!_window.IsNull)
            {
                PInvoke.PostMessage(_window, PInvoke.WM_CLOSE, 0, 0);
            }
        }

        // Joined outside the lock: Run's finally takes _gate, so joining while holding it would
        // stall that thread until the two-second timeout.
        thread?.Join(TimeSpan.FromSeconds(2));
    }

    private unsafe void Run(TaskCompletionSource ready)
    {
        try
        {
            // The class, the window and the message loop are all made inside the callback that
            // InputDesktop.RunOn runs for the panel's desktop name.
            InputDesktop.RunOn(_desktop, () =>
            {
                // The managed thread id makes each panel thread's class name distinct, e.g.
                // "GalneviaSessionPanel12", so the Default and Winlogon panels register separate
                // classes.
                fixed (char* className = "GalneviaSessionPanel" + Environment.CurrentManagedThreadId)
                fixed (char* title = "Galnevia")
                {
                    var windowClass = new WNDCLASSEXW
                    {
                        cbSize = (uint)sizeof(WNDCLASSEXW),
                        lpfnWndProc = (delegate* unmanaged[Stdcall]<HWND, uint, WPARAM, LPARAM, LRESULT>)Marshal.GetFunctionPointerForDelegate(_proc),
                        hInstance = PInvoke.GetModuleHandle(default),
                        lpszClassName = new PCWSTR(className),
                        hbrBackground = PInvoke.CreateSolidBrush(new COLORREF(0x00302820)),
                    };
                    PInvoke.RegisterClassEx(&windowClass);
                    // Made at 0,0 and 1x1; its real bounds come from Place when Show's first WmApp
                    // 1 arrives.
                    _window = PInvoke.CreateWindowEx(SessionPanelStyle.ExtendedStyle, new PCWSTR(className), new PCWSTR(title),
                        SessionPanelStyle.Style, 0, 0, 1, 1, default, 0, windowClass.hInstance, null);
                }

                if (_window.IsNull)
                {
                    // Thrown inside the callback, it reaches the catch below, which fails ready so
                    // that Show throws it.
                    throw new InvalidOperationException($"the panel window could not be made on the {_desktop} desktop (error {Marshal.GetLastPInvokeError()})");
                }

                // Records whether SetWindowDisplayAffinity succeeded.
                _excluded = SetWindowDisplayAffinity(_window, WdaExcludeFromCapture);
                // Timer 1 fires every 1000 ms, driving the WM_TIMER raise and repaint.
                PInvoke.SetTimer(_window, 1, 1000, null);
                // Set only once the window and timer exist, so Show's PostMessage after it has a
                // window to target.
                ready.TrySetResult();
                MSG message;
                // GetMessage answers 0 for WM_QUIT and -1 for an error; both end the loop.
                while (PInvoke.GetMessage(&message, default, 0, 0) is { Value: > 0 })
                {
                    PInvoke.TranslateMessage(&message);
                    PInvoke.DispatchMessage(&message);
                }

                return true;
            });
        }
        catch (Exception error)
        {
            // TrySetException fails when ready already completed, meaning the window had come up;
            // the later failure then goes out as a Notice, since no Show is waiting.
            if (!ready.TrySetException(error))
            {
                Notice?.Invoke(new SessionPanelNotice(true, "the panel on the " + _desktop + " desktop ended: " + error.Message));
            }
        }
        finally
        {
            // Clearing _thread lets a later Show start a fresh thread after the window was closed
            // some other way; after Dispose, _disposed stops that.
            lock (_gate)
            {
                _window = default;
                _thread = null;
            }
        }
    }

    /// <summary>
    /// Runs only on the window thread; _shown, _shownAt and _place are touched only here and in the
    /// methods it calls, so they need no lock.
    /// </summary>
    private LRESULT Procedure(HWND window, uint message, WPARAM wParam, LPARAM lParam)
    {
        switch (message)
        {
            case WmApp when wParam.Value == 1:
                Place(window);
                // _shownAt moves only on the change from hidden to shown, so a Show that merely
                // updates the line does not restart the ArmAfter wait.
                if (!_shown)
                {
                    _shown = true;
                    _shownAt = DateTime.UtcNow;
                }

                PInvoke.InvalidateRect(window, null, true);
                return default;
            case WmApp:
                _shown = false;
                // Command 0 is SW_HIDE.
                ShowWindow(window, 0);
                return default;
            case PInvoke.WM_TIMER:
                if (_shown)
                {
                    // Kept above whatever came up since, and painted with the line as it is now.
                    PInvoke.SetWindowPos(window, TopMost, 0, 0, 0, 0, SessionPanelStyle.RaiseFlags(_desktop == "Winlogon"));
                    PInvoke.InvalidateRect(window, null, false);
                }

                return default;
            case PInvoke.WM_MOUSEACTIVATE:
                return new LRESULT(SessionPanelStyle.MouseActivate);
            case WmLButtonUp:
                Pressed(lParam.Value);
                return default;
            case PInvoke.WM_PAINT:
                Paint(window);
                return default;
            case PInvoke.WM_CLOSE:
                // The earlier state is kept so Closed fires only for a window that was showing and
                // was not closed by Dispose.
                var wasShown = _shown;
                _shown = false;
                PInvoke.DestroyWindow(window);
                if (wasShown && !_disposed)
                {
                    Closed?.Invoke("the panel window was closed");
                }

                return default;
            case PInvoke.WM_DESTROY:
                // The quit ends the loop in Run, whose finally forgets the window and thread.
                PInvoke.PostQuitMessage(0);
                return default;
        }

        return PInvoke.DefWindowProc(window, message, wParam, lParam);
    }

    private void Place(HWND window)
    {
        var dpi = PInvoke.GetDpiForWindow(window);
        var monitors = new DesktopWindows().Monitors();
        // A dpi of 0 falls back to 96. The button width is 8 per character with a minimum of one
        // character, so "Disconnect" passes Px(80, dpi), and an empty label passes Px(8, dpi).
        _place = SessionPanelLayout.Place(monitors, dpi == 0 ? 96 : dpi,
            SessionPanelLayout.Px(360, dpi == 0 ? 96 : dpi), SessionPanelLayout.Px(8 * Math.Max(1, _button.Length), dpi == 0 ? 96 : dpi), _recording);
        var at = _place.Window;
        PInvoke.SetWindowPos(window, TopMost, at.Left, at.Top, at.Width, at.Height, SessionPanelStyle.PlaceFlags(_desktop == "Winlogon"));
        ShowWindow(window, SessionPanelStyle.ShowCommand);
    }

    private void Pressed(nint lParam)
    {
        // A press while hidden, or within ArmAfter (one second) of _shownAt, is refused and only
        // reported.
        if (!_shown || DateTime.UtcNow - _shownAt < ArmAfter)
        {
            Notice?.Invoke(new SessionPanelNotice(false, "a press on the panel came before it was armed and was refused"));
            return;
        }

        // The low and high words of lParam are client x and y; the short casts keep negative
        // values, and adding the window origin gives screen coordinates like _place.Button. A
        // click at client (300, 10) with the window at (100, 0) tests (400, 10).
        var x = (short)(lParam & 0xFFFF) + _place.Window.Left;
        var y = (short)((lParam >> 16) & 0xFFFF) + _place.Window.Top;
        var button = _place.Button;
        // Right and bottom edges are exclusive, matching how Unobscured treats rectangles.
        if (x >= button.Left && x < button.Left + button.Width && y >= button.Top && y < button.Top + button.Height)
        {
            DisconnectClicked?.Invoke(new SessionPanelPressSource(null, null, null));
        }
    }

    private unsafe void Paint(HWND window)
    {
        PAINTSTRUCT paint;
        var dc = PInvoke.BeginPaint(window, &paint);
        try
        {
            PInvoke.SetBkMode(dc, BACKGROUND_MODE.TRANSPARENT);
            PInvoke.SetTextColor(dc, new COLORREF(0x00FFFFFF));
            // The caller's delegate runs here on the window thread, once per paint, about once a
            // second while shown.
            var line = _line();
            // The text runs from 8 px inside the left edge to 8 px before the button: with the
            // window at Left 100 and the button at Left 380, the right edge is 272.
            var text = new RECT(8, 0, _place.Button.Left - _place.Window.Left - 8, _place.Window.Height);
            fixed (char* chars = line)
            {
                PInvoke.DrawText(dc, new PWSTR(chars), line.Length, &text, DRAW_TEXT_FORMAT.DT_SINGLELINE | DRAW_TEXT_FORMAT.DT_VCENTER | DRAW_TEXT_FORMAT.DT_END_ELLIPSIS);
            }

            // The button's screen rectangle, shifted to client coordinates by subtracting the
            // window origin.
            var button = new RECT(
                _place.Button.Left - _place.Window.Left,
                _place.Button.Top - _place.Window.Top,
                _place.Button.Left - _place.Window.Left + _place.Button.Width,
                _place.Button.Top - _place.Window.Top + _place.Button.Height);
            // Stock object index 0 is the white brush, used here for the button's outline.
            PInvoke.FrameRect(dc, &button, GetStockObject(0));
            fixed (char* chars = _button)
            {
                PInvoke.DrawText(dc, new PWSTR(chars), _button.Length, &button, DRAW_TEXT_FORMAT.DT_SINGLELINE | DRAW_TEXT_FORMAT.DT_VCENTER | DRAW_TEXT_FORMAT.DT_CENTER);
            }
        }
        finally
        {
            PInvoke.EndPaint(window, &paint);
        }
    }

    /// <summary>
    /// Matches the window procedure signature so it can be marshalled into the class's lpfnWndProc.
    /// </summary>
    private delegate LRESULT WndProc(HWND window, uint message, WPARAM wParam, LPARAM lParam);

    [DllImport("user32.dll")] private static extern bool ShowWindow(HWND window, SHOW_WINDOW_CMD command);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(HWND window, uint affinity);
    [DllImport("gdi32.dll")] private static extern HBRUSH GetStockObject(int index);
}
