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
    private const uint WmPaint = 0x000F;
    private const uint WmDestroy = 0x0002;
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
    private static readonly nint TopMost = -1;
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
                PostMessage(_window, WmUpdate, 0, 0);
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
                PostMessage(_window, WmUpdate, 0, 0);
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
                PostMessage(_window, WmUpdate, 0, 0);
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
            PostMessage(_window, WmLeave, 0, 0);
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

            var instance = GetModuleHandleW(null);
            fixed (char* className = ClassName)
            {
                var windowClass = new WindowClass
                {
                    Size = (uint)sizeof(WindowClass),
                    Procedure = &WindowProc,
                    Instance = instance,
                    ClassName = className,
                };
                if (RegisterClassExW(&windowClass) == 0 && Marshal.GetLastPInvokeError() != ErrorClassAlreadyExists)
                {
                    return;
                }

                var window = CreateWindowExW(WsExTopmost | WsExTransparent | WsExToolWindow | WsExLayered | WsExNoActivate,
                    className, null, WsPopup, 0, 0, Width, Height, 0, 0, instance, 0);
                if (window == 0)
                {
                    return;
                }

                SetLayeredWindowAttributes(window, KeyColor, Opacity, LwaColorKey | LwaAlpha);
                s_current = this;
                // Published before ready is set, which the starting thread waits for under the lock.
                _desktop = desktop;
                Volatile.Write(ref _window, window);
            }

            ready.Set();
            Message message;
            while (GetMessageW(&message, 0, 0, 0) > 0)
            {
                DispatchMessageW(&message);
            }
        }
        finally
        {
            ready.Set();
            Interlocked.CompareExchange(ref s_current, null, this);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static nint WindowProc(nint window, uint message, nint wParam, nint lParam)
    {
        var ghost = s_current;
        switch (message)
        {
            case WmNcHitTest:
                return HtTransparent;
            case WmUpdate when ghost is not null:
                ghost.Place(window);
                return 0;
            case WmPaint when ghost is not null:
                ghost.Paint(window);
                return 0;
            case WmLeave:
                DestroyWindow(window);
                return 0;
            case WmDestroy:
                PostQuitMessage(0);
                return 0;
            default:
                return DefWindowProcW(window, message, wParam, lParam);
        }
    }

    /// <summary>Moves the window to the tip's point, or hides it, and has it drawn again.</summary>
    private void Place(nint window)
    {
        var (_, x, y, visible, _) = _state;
        if (!visible)
        {
            SetWindowPos(window, 0, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpHideWindow);
            return;
        }

        SetWindowPos(window, TopMost, x, y, 0, 0, SwpNoSize | SwpNoActivate | SwpShowWindow);
        InvalidateRect(window, 0, true);
    }

    /// <summary>Draws the arrow with its tip at the window's corner, the mark when pressed, and the name.</summary>
    private unsafe void Paint(nint window)
    {
        var (guest, _, _, _, pressed) = _state;

        PaintInfo paint;
        var dc = BeginPaint(window, &paint);
        try
        {
            var all = new Rect { Right = Width, Bottom = Height };
            var background = CreateSolidBrush(KeyColor);
            FillRect(dc, &all, background);
            DeleteObject(background);

            if (pressed)
            {
                var mark = CreateSolidBrush(RingColor);
                var around = new Rect { Left = 0, Top = 0, Right = 12, Bottom = 12 };
                FillRect(dc, &around, mark);
                DeleteObject(mark);
            }

            // The classic arrow, its tip at 0,0 where the client's pointer is.
            Point* arrow = stackalloc Point[]
            {
                new() { X = 0, Y = 0 }, new() { X = 0, Y = 19 }, new() { X = 5, Y = 14 },
                new() { X = 9, Y = 22 }, new() { X = 12, Y = 21 }, new() { X = 8, Y = 13 }, new() { X = 14, Y = 13 },
            };
            var fill = CreateSolidBrush(ArrowColor);
            var edge = CreatePen(0, 1, EdgeColor);
            var oldBrush = SelectObject(dc, fill);
            var oldPen = SelectObject(dc, edge);
            Polygon(dc, arrow, 7);
            SelectObject(dc, oldBrush);
            SelectObject(dc, oldPen);
            DeleteObject(fill);
            DeleteObject(edge);

            var label = new Rect { Left = 18, Top = 20, Right = Width, Bottom = Height };
            SetBkMode(dc, 1); // TRANSPARENT
            SetTextColor(dc, LabelColor);
            fixed (char* text = guest)
            {
                DrawTextW(dc, text, guest.Length, &label, 0x20 | 0x4 | 0x8000); // single line, vcenter, end ellipsis
            }
        }
        finally
        {
            EndPaint(window, &paint);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WindowClass
    {
        public uint Size;
        public uint Style;
        public delegate* unmanaged[Stdcall]<nint, uint, nint, nint, nint> Procedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public char* MenuName;
        public char* ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public nint Window;
        public uint Id;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point Point;
        public uint Private;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct PaintInfo
    {
        public nint Dc;
        public int Erase;
        public Rect Area;
        public int Restore;
        public int IncUpdate;
        public fixed byte Reserved[32];
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern unsafe ushort RegisterClassExW(WindowClass* windowClass);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern unsafe nint CreateWindowExW(uint exStyle, char* className, char* title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [DllImport("user32.dll")]
    private static extern int SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern unsafe int GetMessageW(Message* message, nint window, uint first, uint last);

    [DllImport("user32.dll")]
    private static extern unsafe nint DispatchMessageW(Message* message);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll")]
    private static extern int DestroyWindow(nint window);

    [DllImport("user32.dll")]
    private static extern int SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern int InvalidateRect(nint window, nint rect, [MarshalAs(UnmanagedType.Bool)] bool erase);

    [DllImport("user32.dll")]
    private static extern unsafe nint BeginPaint(nint window, PaintInfo* paint);

    [DllImport("user32.dll")]
    private static extern unsafe int EndPaint(nint window, PaintInfo* paint);

    [DllImport("user32.dll")]
    private static extern unsafe int FillRect(nint dc, Rect* rect, nint brush);

    [DllImport("user32.dll")]
    private static extern unsafe int DrawTextW(nint dc, char* text, int length, Rect* rect, uint format);

    [DllImport("gdi32.dll")]
    private static extern nint CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    private static extern nint CreatePen(int style, int width, uint color);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint item);

    [DllImport("gdi32.dll")]
    private static extern int DeleteObject(nint item);

    [DllImport("gdi32.dll")]
    private static extern unsafe int Polygon(nint dc, Point* points, int count);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(nint dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextColor(nint dc, uint color);
}
