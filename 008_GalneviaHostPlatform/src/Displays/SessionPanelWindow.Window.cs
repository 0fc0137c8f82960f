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

    void Hide();
}

public sealed partial class SessionPanelWindow : ISessionPanelWindow
{
    private const uint WmClose = 0x0010;
    private const uint WmPaint = 0x000F;
    private const uint WmTimer = 0x0113;
    private const uint WmMouseActivate = 0x0021;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmApp = 0x8000;
    private const uint WdaExcludeFromCapture = 0x11;

    private readonly string _desktop;
    private readonly bool _recording;
    private readonly object _gate = new();
    private readonly WndProc _proc;
    private Thread? _thread;
    private nint _window;
    private Func<string> _line = static () => string.Empty;
    private string _button = string.Empty;
    private SessionPanelPlace _place;
    private DateTime _shownAt;
    private bool _shown;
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

        PostMessage(_window, WmApp, 1, 0);
    }

    public void Hide()
    {
        lock (_gate)
        {
            if (_window != 0)
            {
                PostMessage(_window, WmApp, 0, 0);
            }
        }
    }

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
            if (_window != 0)
            {
                PostMessage(_window, WmClose, 0, 0);
            }
        }

        thread?.Join(TimeSpan.FromSeconds(2));
    }

    private void Run(TaskCompletionSource ready)
    {
        try
        {
            InputDesktop.RunOn(_desktop, () =>
            {
                var className = "GalneviaSessionPanel" + Environment.CurrentManagedThreadId;
                var windowClass = new WNDCLASSEX
                {
                    Size = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                    Procedure = Marshal.GetFunctionPointerForDelegate(_proc),
                    Instance = GetModuleHandle(null),
                    ClassName = className,
                    Background = CreateSolidBrush(0x00302820),
                };
                RegisterClassEx(ref windowClass);
                _window = CreateWindowEx((uint)SessionPanelStyle.ExtendedStyle, className, "Galnevia",
                    (uint)SessionPanelStyle.Style, 0, 0, 1, 1, 0, 0, windowClass.Instance, 0);
                if (_window == 0)
                {
                    throw new InvalidOperationException($"the panel window could not be made on the {_desktop} desktop (error {Marshal.GetLastPInvokeError()})");
                }

                _excluded = SetWindowDisplayAffinity(_window, WdaExcludeFromCapture);
                SetTimer(_window, 1, 1000, 0);
                ready.TrySetResult();
                while (GetMessage(out var message, 0, 0, 0) > 0)
                {
                    TranslateMessage(in message);
                    DispatchMessage(in message);
                }

                return true;
            });
        }
        catch (Exception error)
        {
            if (!ready.TrySetException(error))
            {
                Notice?.Invoke(new SessionPanelNotice(true, "the panel on the " + _desktop + " desktop ended: " + error.Message));
            }
        }
        finally
        {
            lock (_gate)
            {
                _window = 0;
                _thread = null;
            }
        }
    }

    private nint Procedure(nint window, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case WmApp when wParam == 1:
                Place(window);
                if (!_shown)
                {
                    _shown = true;
                    _shownAt = DateTime.UtcNow;
                }

                InvalidateRect(window, 0, true);
                return 0;
            case WmApp:
                _shown = false;
                ShowWindow(window, 0);
                return 0;
            case WmTimer:
                if (_shown)
                {
                    // Kept above whatever came up since, and painted with the line as it is now.
                    SetWindowPos(window, -1, 0, 0, 0, 0, (uint)SessionPanelStyle.RaiseFlags(_desktop == "Winlogon"));
                    InvalidateRect(window, 0, false);
                }

                return 0;
            case WmMouseActivate:
                return SessionPanelStyle.MouseActivate;
            case WmLButtonUp:
                Pressed(lParam);
                return 0;
            case WmPaint:
                Paint(window);
                return 0;
            case WmClose:
                var wasShown = _shown;
                _shown = false;
                DestroyWindow(window);
                if (wasShown && !_disposed)
                {
                    Closed?.Invoke("the panel window was closed");
                }

                return 0;
            case 0x0002: // WM_DESTROY
                PostQuitMessage(0);
                return 0;
        }

        return DefWindowProc(window, message, wParam, lParam);
    }

    private void Place(nint window)
    {
        var dpi = GetDpiForWindow(window);
        var monitors = new DesktopWindows().Monitors();
        _place = SessionPanelLayout.Place(monitors, dpi == 0 ? 96 : dpi,
            SessionPanelLayout.Px(360, dpi == 0 ? 96 : dpi), SessionPanelLayout.Px(8 * Math.Max(1, _button.Length), dpi == 0 ? 96 : dpi), _recording);
        var at = _place.Window;
        SetWindowPos(window, -1, at.Left, at.Top, at.Width, at.Height, (uint)SessionPanelStyle.PlaceFlags(_desktop == "Winlogon"));
        ShowWindow(window, (int)SessionPanelStyle.ShowCommand);
    }

    private void Pressed(nint lParam)
    {
        if (!_shown || DateTime.UtcNow - _shownAt < ArmAfter)
        {
            Notice?.Invoke(new SessionPanelNotice(false, "a press on the panel came before it was armed and was refused"));
            return;
        }

        var x = (short)(lParam & 0xFFFF) + _place.Window.Left;
        var y = (short)((lParam >> 16) & 0xFFFF) + _place.Window.Top;
        var button = _place.Button;
        if (x >= button.Left && x < button.Left + button.Width && y >= button.Top && y < button.Top + button.Height)
        {
            DisconnectClicked?.Invoke(new SessionPanelPressSource(null, null, null));
        }
    }

    private void Paint(nint window)
    {
        var dc = BeginPaint(window, out var paint);
        try
        {
            SetBkMode(dc, 1);
            SetTextColor(dc, 0x00FFFFFF);
            var line = _line();
            var text = new PanelRect { Left = 8, Top = 0, Right = _place.Button.Left - _place.Window.Left - 8, Bottom = _place.Window.Height };
            DrawText(dc, line, line.Length, ref text, 0x0020 | 0x0004 | 0x8000); // SINGLELINE, VCENTER, END_ELLIPSIS
            var button = new PanelRect
            {
                Left = _place.Button.Left - _place.Window.Left,
                Top = _place.Button.Top - _place.Window.Top,
                Right = _place.Button.Left - _place.Window.Left + _place.Button.Width,
                Bottom = _place.Button.Top - _place.Window.Top + _place.Button.Height,
            };
            FrameRect(dc, ref button, GetStockObject(0));
            DrawText(dc, _button, _button.Length, ref button, 0x0020 | 0x0004 | 0x0001); // SINGLELINE, VCENTER, CENTER
        }
        finally
        {
            EndPaint(window, ref paint);
        }
    }

    private delegate nint WndProc(nint window, uint message, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint Size; public uint Style; public nint Procedure; public int ClassExtra; public int WindowExtra;
        public nint Instance; public nint Icon; public nint Cursor; public nint Background;
        public string? MenuName; public string ClassName; public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)] private struct MSG { public nint Hwnd; public uint Message; public nint WParam; public nint LParam; public uint Time; public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)] private struct PanelRect { public int Left; public int Top; public int Right; public int Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct PAINTSTRUCT { public nint Dc; public int Erase; public PanelRect Paint; public int Restore; public int IncUpdate; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Reserved; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG message, nint window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(in MSG message);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(in MSG message);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
    [DllImport("user32.dll")] private static extern nint SetTimer(nint window, nint id, uint elapse, nint procedure);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(nint window, nint rect, bool erase);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll")] private static extern nint BeginPaint(nint window, out PAINTSTRUCT paint);
    [DllImport("user32.dll")] private static extern bool EndPaint(nint window, ref PAINTSTRUCT paint);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawText(nint dc, string text, int length, ref PanelRect rect, uint format);
    [DllImport("user32.dll")] private static extern int FrameRect(nint dc, ref PanelRect rect, nint brush);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int mode);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(nint dc, uint color);
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int index);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
}
