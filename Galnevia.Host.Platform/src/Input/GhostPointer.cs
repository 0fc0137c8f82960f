/*
 * The ghost: a small click-through window on top of everything that shows where a client's
 * pointer would be, with the client's name beside it, while the person at the PC has the real
 * pointer. One background thread owns the window: it attaches to the input desktop, creates the
 * layered window (the colour key makes all but the arrow and the name see-through) and pumps its
 * messages. Show, Press and Hide store what to draw as one immutable state, under a lock that the
 * window thread never takes, and post a message to that thread. When the input desktop changes, the thread ends with its window and the next Show starts
 * a new one on the desktop that has the input.
 */
using System.Runtime.InteropServices;
using Galnevia.Host.Platform.Sessions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;
using Point = System.Drawing.Point;

namespace Galnevia.Host.Platform.Input;

/// <summary>What a client's pointer does on the ghost.</summary>
public enum GhostMark
{
    /// <summary>A button went down: the ghost's tip is marked.</summary>
    Down = 0,

    /// <summary>The button came up: the mark goes.</summary>
    Up = 1,
}

/// <summary>A pointer drawn for a client while the person at the PC holds the real one.</summary>
public interface IGhostPointer
{
    /// <summary>Shows the ghost of <paramref name="guest"/> with its tip at a desktop point.</summary>
    void Show(string guest, int x, int y);

    /// <summary>Marks a press or release on the ghost.</summary>
    void Press(GhostMark mark);

    /// <summary>Takes the ghost away.</summary>
    void Hide();
}

/// <summary>The ghost as a topmost, click-through window on the input desktop.</summary>
public sealed class GhostPointerWindow : IGhostPointer, IDisposable
{
    private const string ClassName = "GalneviaGhostPointer";
    private const int Width = 220;
    private const int Height = 48;
    private const uint KeyColor = 0xFF00FF;   // RGB(255,0,255), never drawn, so see-through
    private const uint ArrowColor = 0x303030; // RGB(0x30,0x30,0x30)
    private const uint EdgeColor = 0xFFFFFF;
    private const uint RingColor = 0x2A2AE0;  // RGB(0xE0,0x2A,0x2A)
    private const uint LabelColor = 0x503C30; // RGB(0x30,0x3C,0x50)
    private const byte Opacity = 210;

    private const uint WmApp = 0x8000;
    private const uint WmUpdate = WmApp + 1;
    private const uint WmLeave = WmApp + 2;
    private const uint WmNcHitTest = 0x0084;
    private const int HtTransparent = -1;
    private const uint WsPopup = 0x80000000;
    private const uint WsExTopmost = 0x00000008;
    private const uint WsExTransparent = 0x00000020;
    private const uint WsExToolWindow = 0x00000080;
    private const uint WsExLayered = 0x00080000;
    private const uint WsExNoActivate = 0x08000000;
    private const uint LwaColorKey = 0x1;
    private const uint LwaAlpha = 0x2;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private const uint SwpHideWindow = 0x0080;
    private const uint SwpNoMove = 0x0002;
    private const int ErrorClassAlreadyExists = 1410;
    private static readonly HWND TopMost = new(new nint(-1));
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(2);

    /// <summary>The ghost the window procedure serves; a process shows one ghost.</summary>
    private static GhostPointerWindow? s_current;

    private readonly object _gate = new();
    private Thread? _thread;
    private nint _window;
    private string? _desktop;

    /// <summary>What the window shows; replaced whole, and read by the window thread without the lock.</summary>
    private volatile GhostState _state = new(string.Empty, 0, 0, false, false);

    private sealed record GhostState(string Guest, int X, int Y, bool Visible, bool Pressed);

    /// <inheritdoc />
    public void Show(string guest, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(guest);
        lock (_gate)
        {
            _state = _state with { Guest = guest, X = x, Y = y, Visible = true };
            if (EnsureWindow())
            {
                PInvoke.PostMessage((HWND)_window, WmUpdate, 0, 0);
            }
        }
    }

    /// <inheritdoc />
    public void Press(GhostMark mark)
    {
        lock (_gate)
        {
            _state = _state with { Pressed = mark == GhostMark.Down };
            if (_state.Visible && _window != 0)
            {
                PInvoke.PostMessage((HWND)_window, WmUpdate, 0, 0);
            }
        }
    }

    /// <inheritdoc />
    public void Hide()
    {
        lock (_gate)
        {
            _state = _state with { Visible = false, Pressed = false };
            if (_window != 0)
            {
                PInvoke.PostMessage((HWND)_window, WmUpdate, 0, 0);
            }
        }
    }

    /// <summary>Closes the window and ends its thread.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _state = _state with { Visible = false };
            Stop();
        }
    }

    /// <summary>A window on the desktop that has the input; false when none could be made.</summary>
    private bool EnsureWindow()
    {
        var desktop = InputDesktop.CurrentName();
        if (_thread is { IsAlive: true } && _window != 0 && desktop == _desktop)
        {
            return true;
        }

        // The window of another desktop goes with its thread, which cannot move.
        Stop();
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Galnevia ghost pointer" };
        _thread = thread;
        thread.Start();
        return ready.Wait(StartWait) && Volatile.Read(ref _window) != 0;
    }

    private void Stop()
    {
        if (_thread is not { } thread)
        {
            return;
        }

        if (_window != 0)
        {
            PInvoke.PostMessage((HWND)_window, WmLeave, 0, 0);
        }

        thread.Join(StartWait);
        _thread = null;
        _window = 0;
    }

    private unsafe void Run(ManualResetEventSlim ready)
    {
        try
        {
            if (!InputDesktop.TryAttachCurrentThread(out var desktop, out _))
            {
                return;
            }

            var instance = PInvoke.GetModuleHandle(default);
            fixed (char* className = ClassName)
            {
                var windowClass = new WNDCLASSEXW
                {
                    cbSize = (uint)sizeof(WNDCLASSEXW),
                    lpfnWndProc = &WindowProc,
                    hInstance = instance,
                    lpszClassName = new PCWSTR(className),
                };
                if (PInvoke.RegisterClassEx(&windowClass) == 0 && Marshal.GetLastPInvokeError() != ErrorClassAlreadyExists)
                {
                    return;
                }

                var window = PInvoke.CreateWindowEx((WINDOW_EX_STYLE)(WsExTopmost | WsExTransparent | WsExToolWindow | WsExLayered | WsExNoActivate),
                    new PCWSTR(className), default, (WINDOW_STYLE)WsPopup, 0, 0, Width, Height, default, 0, instance, null);
                if (window.IsNull)
                {
                    return;
                }

                SetLayeredWindowAttributes(window, KeyColor, Opacity, LwaColorKey | LwaAlpha);
                s_current = this;
                // Published before ready is set, which the starting thread waits for under the lock.
                _desktop = desktop;
                Volatile.Write(ref _window, (nint)window.Value);
            }

            ready.Set();
            MSG message;
            while (PInvoke.GetMessage(&message, default, 0, 0) is { Value: > 0 })
            {
                PInvoke.DispatchMessage(&message);
            }
        }
        finally
        {
            ready.Set();
            Interlocked.CompareExchange(ref s_current, null, this);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static LRESULT WindowProc(HWND window, uint message, WPARAM wParam, LPARAM lParam)
    {
        var ghost = s_current;
        switch (message)
        {
            case WmNcHitTest:
                return new LRESULT(HtTransparent);
            case WmUpdate when ghost is not null:
                ghost.Place(window);
                return default;
            case PInvoke.WM_PAINT when ghost is not null:
                ghost.Paint(window);
                return default;
            case WmLeave:
                PInvoke.DestroyWindow(window);
                return default;
            case PInvoke.WM_DESTROY:
                PInvoke.PostQuitMessage(0);
                return default;
            default:
                return PInvoke.DefWindowProc(window, message, wParam, lParam);
        }
    }

    /// <summary>Moves the window to the tip's point, or hides it, and has it drawn again.</summary>
    private void Place(HWND window)
    {
        var (_, x, y, visible, _) = _state;
        if (!visible)
        {
            PInvoke.SetWindowPos(window, default, 0, 0, 0, 0, (SET_WINDOW_POS_FLAGS)(SwpNoMove | SwpNoSize | SwpNoActivate | SwpHideWindow));
            return;
        }

        PInvoke.SetWindowPos(window, TopMost, x, y, 0, 0, (SET_WINDOW_POS_FLAGS)(SwpNoSize | SwpNoActivate | SwpShowWindow));
        PInvoke.InvalidateRect(window, null, true);
    }

    /// <summary>Draws the arrow with its tip at the window's corner, the mark when pressed, and the name.</summary>
    private unsafe void Paint(HWND window)
    {
        var (guest, _, _, _, pressed) = _state;

        PAINTSTRUCT paint;
        var dc = PInvoke.BeginPaint(window, &paint);
        try
        {
            var all = new RECT(0, 0, Width, Height);
            var background = PInvoke.CreateSolidBrush(new COLORREF(KeyColor));
            PInvoke.FillRect(dc, &all, background);
            PInvoke.DeleteObject(background);

            if (pressed)
            {
                var mark = PInvoke.CreateSolidBrush(new COLORREF(RingColor));
                var around = new RECT(0, 0, 12, 12);
                PInvoke.FillRect(dc, &around, mark);
                PInvoke.DeleteObject(mark);
            }

            // The classic arrow, its tip at 0,0 where the client's pointer is.
            Point* arrow = stackalloc Point[]
            {
                new(0, 0), new(0, 19), new(5, 14), new(9, 22), new(12, 21), new(8, 13), new(14, 13),
            };
            var fill = PInvoke.CreateSolidBrush(new COLORREF(ArrowColor));
            var edge = CreatePen(0, 1, EdgeColor);
            var oldBrush = PInvoke.SelectObject(dc, fill);
            var oldPen = PInvoke.SelectObject(dc, edge);
            Polygon(dc, arrow, 7);
            PInvoke.SelectObject(dc, oldBrush);
            PInvoke.SelectObject(dc, oldPen);
            PInvoke.DeleteObject(fill);
            PInvoke.DeleteObject(edge);

            var label = new RECT(18, 20, Width, Height);
            PInvoke.SetBkMode(dc, BACKGROUND_MODE.TRANSPARENT);
            PInvoke.SetTextColor(dc, new COLORREF(LabelColor));
            fixed (char* text = guest)
            {
                PInvoke.DrawText(dc, new PWSTR(text), guest.Length, &label,
                    DRAW_TEXT_FORMAT.DT_SINGLELINE | DRAW_TEXT_FORMAT.DT_VCENTER | DRAW_TEXT_FORMAT.DT_END_ELLIPSIS);
            }
        }
        finally
        {
            PInvoke.EndPaint(window, &paint);
        }
    }

    [DllImport("user32.dll")]
    private static extern int SetLayeredWindowAttributes(HWND window, uint key, byte alpha, uint flags);

    [DllImport("gdi32.dll")]
    private static extern HGDIOBJ CreatePen(int style, int width, uint color);

    [DllImport("gdi32.dll")]
    private static extern unsafe int Polygon(HDC dc, Point* points, int count);
}
