/*
 * Puts a topmost black GDI window over a host display and keeps it there from one background
 * thread. Show stores the bounds, text and optional pointer rectangle under _gate. It then either
 * starts the thread and waits for it to report ready or a Win32 error, or posts WmUpdate to the
 * window that is already up. The window procedure finds the instance through s_shown and handles
 * repositioning, painting and teardown. It also runs a timer that re-raises the window, drops a
 * covered recording notice and confines the pointer. A recording notice counts only once painted
 * whole and unobscured. Hide posts WmLeave and joins the thread.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// The black screen shown on a host PC's own physical displays while a viewer borrows them: the
/// brand upper-left, the PC's name upper-right, a title in the middle with who is connected under
/// it, and a boxed hint below.
///
/// <para>It is a topmost GDI window owned by one thread of its own, drawn without the renderer.</para>
/// </summary>
public sealed partial class PlacardWindow : IDisposable
{
    private const string ClassName = "GalneviaPlacard";
    private const string FontFace = "Segoe UI";

    /// <summary>
    /// Message numbers from this value up are free for private use, so the two custom messages
    /// below cannot clash with system ones.
    /// </summary>
    private const uint WmApp = 0x8000;

    /// <summary>Reposition, and redraw.</summary>
    private const uint WmUpdate = WmApp + 1;

    /// <summary>Destroy the window, on its owner thread.</summary>
    private const uint WmLeave = WmApp + 2;

    /// <summary>
    /// WM_TIMER ticks with this id drive OnTimer, and WM_DESTROY kills the same id.
    /// </summary>
    private const nuint TimerId = 1;
    private const uint TimerMs = 1000;

    /// <summary>MA_NOACTIVATE.</summary>
    private const int MaNoActivate = 3;

    private const int ErrorClassAlreadyExists = 1410;

    /// <summary>
    /// A GDI COLORREF keeps blue in the high byte and red in the low one, which is why the shifts
    /// run in the reverse order of the RGB comments.
    /// </summary>
    private const uint BackgroundColor = 0x14 << 16 | 0x0F << 8 | 0x0D; // RGB(0x0D,0x0F,0x14)
    private const uint TitleColor = 0xE6 << 16 | 0xEB << 8 | 0xEC;      // RGB(0xEC,0xEB,0xE6)
    private const uint MutedColor = 0x9F << 16 | 0xA7 << 8 | 0xA8;      // RGB(0xA8,0xA7,0x9F)
    private const uint TextColor = 0xC1 << 16 | 0xC8 << 8 | 0xC9;       // RGB(0xC9,0xC8,0xC1)
    private const uint BoxColor = 0x22 << 16 | 0x18 << 8 | 0x14;        // RGB(0x14,0x18,0x22)
    private const uint BoxEdgeColor = 0x4D << 16 | 0x3A << 8 | 0x34;    // RGB(0x34,0x3A,0x4D)

    /// <summary>
    /// The handle value -1 tells SetWindowPos to place the window in the topmost band.
    /// </summary>
    private static readonly HWND TopMost = new(new nint(-1));
    /// <summary>
    /// StartWait bounds both Show's wait for the window to come up and ShowRecording's wait for the
    /// notice to be painted; StopWait bounds each join of the owner thread.
    /// </summary>
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(3);

    // The placard the window procedure serves; there is one owner thread.
    private static PlacardWindow? s_shown;

    /// <summary>
    /// Guards the thread, window handle, bounds, pointer rectangle and recording slot, which
    /// callers and the owner thread both touch.
    /// </summary>
    private readonly object _gate = new();
    private Thread? _thread;
    private HWND _window;
    /// <summary>
    /// Show waits on _ready and then treats a non-null _startError as a Win32 error code.
    /// </summary>
    private ManualResetEventSlim? _ready;
    private string? _startError;

    // One at a time.
    private RecordingNotice? _recording;

    /// <summary>
    /// ShowRecording refuses to show a notice unless this is true.
    /// </summary>
    private volatile bool _watching;

    /// <summary>
    /// Volatile, so the owner thread's Paint sees the latest text from Show without taking _gate.
    /// It starts with every field empty, and Draw skips empty strings.
    /// </summary>
    private volatile PlacardText _text = new("", "", "", "", "");
    private PixelRect _bounds;
    private PixelRect? _keepPointerIn;
    /// <summary>
    /// OnTimer sets this to whether its last ClipCursor succeeded; ReleasePointer reads it and
    /// clears it.
    /// </summary>
    private bool _clipped;

    /// <summary>
    /// A notice over the placard while a recording is on, until it is disposed of.
    /// </summary>
    /// <remarks>
    /// Idempotent to close: the notice may be disposed of by its holder and lost by the placard, in
    /// either order.
    /// </remarks>
    /// <param name="lost">Run when the notice could not be kept on the screen.</param>
    public IDisposable ShowRecording(string title, string hint, Action lost)
    {
        // The notice carries ClearRecording, so closing it or losing it empties the single slot on
        // this placard.
        RecordingNotice notice = new(title, hint, lost, ClearRecording);
        lock (_gate)
        {
            // Refused unless a live owner thread has a window and no other notice holds the slot.
            if (!_watching || _thread is not { IsAlive: true } || _window.IsNull || _recording is not null)
            {
                throw new InvalidOperationException("No physical placard is available.");
            }
            // Published before WmUpdate is posted, so the repaint that follows reads this notice
            // and reports back through Painted.
            Volatile.Write(ref _recording, notice);
            PInvoke.PostMessage(_window, WmUpdate, 0, 0);
        }
        try
        {
            // Returned only once it has been painted where it can be seen.
            if (!notice.Shown.Wait(StartWait) || !notice.Shown.Result)
            {
                // A timeout and a false result, meaning the notice was lost or closed first, end
                // the same way.
                throw new InvalidOperationException("The recording notice was not painted.");
            }
            return notice;
        }
        catch
        {
            // Disposing empties the slot and posts a redraw; any Painted call that still arrives
            // finds the task already completed with false.
            notice.Dispose();
            throw;
        }
    }

    private void ClearRecording(RecordingNotice notice)
    {
        // Compared, not assumed — a second closing after the first must not take down a notice that
        // was opened in between.
        lock (_gate)
        {
            // The redraw brings back the placard's own title and hint, and it is skipped once the
            // window handle is null.
            if (Interlocked.CompareExchange(ref _recording, null, notice) == notice && !_window.IsNull)
            {
                PInvoke.PostMessage(_window, WmUpdate, 0, 0);
            }
        }
    }

    /// <summary>A recording notice on the placard, until it is closed or lost.</summary>
    internal sealed class RecordingNotice : IDisposable
    {
        /// <summary>
        /// Whether the notice was painted unobscured; false when it was lost or closed first.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource<bool> _shown = new(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        private string _title;
        private string _hint;
        private Action _lost;
        private Action<RecordingNotice> _clear;
        /// <summary>
        /// Goes from 0 to 1 once through Interlocked.Exchange, so whichever of Lost and Dispose
        /// comes first runs the callbacks and the other returns.
        /// </summary>
        private int _closed;

        public RecordingNotice(string title, string hint, Action lost, Action<RecordingNotice> clear)
        {
            (_title, _hint, _lost, _clear) = (title, hint, lost, clear);
        }

        public System.Threading.Tasks.Task<bool> Shown => _shown.Task;

        /// <summary>
        /// Only Title and Hint are replaced; the brand, PC name and who line stay from the
        /// placard's text.
        /// </summary>
        public PlacardText Apply(PlacardText original) => original with { Title = _title, Hint = _hint };

        public void Painted(bool visible)
        {
            if (!visible)
            {
                // Not drawn where it can be seen, so it is not shown.
                Lost();
                return;
            }

            // Succeeds only if nothing completed the task first, so a notice already lost or
            // disposed stays false.
            _shown.TrySetResult(true);
        }

        /// <summary>The notice could not be kept on the screen.</summary>
        public void Lost()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            // Completing first releases ShowRecording's wait with false; then the holder is told
            // and the slot is emptied.
            _shown.TrySetResult(false);
            _lost();
            _clear(this);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            _shown.TrySetResult(false);
            _clear(this);
        }
    }

    /// <summary>Whether there is a placard up.</summary>
    public bool IsShown
    {
        get
        {
            lock (_gate)
            {
                // Up means the owner thread is alive, not that the window is visible.
                return _thread is { IsAlive: true };
            }
        }
    }

    /// <summary>Put the placard up over <paramref name="bounds"/>, or change its text/position.</summary>
    /// <param name="keepPointerIn">
    /// A screen rectangle the pointer is held to for as long as the placard is up.
    /// </param>
    public void Show(PixelRect bounds, PlacardText text, PixelRect? keepPointerIn = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        lock (_gate)
        {
            // Stored before anything else, so either the running thread's WmUpdate or a new thread
            // picks up these values.
            _text = text;
            _bounds = bounds;
            if (!Equals(_keepPointerIn, keepPointerIn))
            {
                // The old rectangle lets go of the pointer before it is replaced, so a later tick
                // applies the new one.
                ReleasePointer();
            }
            _keepPointerIn = keepPointerIn;
            if (_thread is { IsAlive: true })
            {
                // Already up: reposition and redraw on the owner thread.
                PInvoke.PostMessage(_window, WmUpdate, 0, 0);
                return;
            }

            _startError = null;
            // A fresh event for each start; the background flag means the thread does not keep the
            // process alive.
            ManualResetEventSlim ready = new();
            _ready = ready;
            Thread thread = new(Run) { IsBackground = true, Name = "Galnevia placard" };
            _thread = thread;
            thread.Start();
            // The wait happens inside the lock, so other callers block until the window reports in
            // or the wait times out.
            if (!ready.Wait(StartWait))
            {
                throw new TimeoutException("the placard window did not come up in time");
            }
            // The thread is joined and forgotten before its error code is thrown as a
            // Win32Exception.
            if (_startError is { } startError)
            {
                thread.Join(StopWait);
                _thread = null;
                throw new Win32Exception(startError);
            }
        }
    }

    /// <summary>Take the placard down.</summary>
    public void Hide()
    {
        Thread thread;
        lock (_gate)
        {
            // A recording notice goes with the placard.
            Volatile.Read(ref _recording)?.Lost();
            // With no live thread there is no window to destroy, and a dead thread's reference is
            // simply dropped.
            if (_thread is not { IsAlive: true } known)
            {
                _thread = null;
                return;
            }

            thread = known;
            // DestroyWindow has to run on the owner thread, so the request is posted. There,
            // WM_DESTROY kills the timer and ends the message loop.
            PInvoke.PostMessage(_window, WmLeave, 0, 0);
        }
        // Joined outside the lock, because the owner thread's Relocate and OnTimer take _gate and
        // could not finish while Hide held it.
        thread.Join(StopWait);
        lock (_gate)
        {
            // Cleared only if no Show started a different thread during the join.
            if (ReferenceEquals(_thread, thread))
            {
                _thread = null;
            }
        }
    }

    public void Dispose() => Hide();

    /// <summary>
    /// UnmanagedCallersOnly lets this be handed to Windows as a plain function pointer, so it is
    /// static and finds its instance through s_shown.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static LRESULT WindowProc(HWND window, uint message, WPARAM wParam, LPARAM lParam)
    {
        try
        {
            // With no instance, every message goes to DefWindowProc.
            PlacardWindow? self = s_shown;
            if (self is not null)
            {
                switch (message)
                {
                    case WmUpdate:
                        self.Relocate(window);
                        return default;
                    case WmLeave:
                        // Only the owner thread may destroy the window.
                        PInvoke.DestroyWindow(window);
                        return default;
                    case PInvoke.WM_TIMER:
                        self.OnTimer(window);
                        return default;
                    case PInvoke.WM_PAINT:
                        {
                            RecordingNotice? notice = Volatile.Read(ref self._recording);
                            bool drawn = self.Paint(window, notice);
                            // A notice is confirmed only when Paint drew everything and
                            // SessionPanelWindow.Unobscured reports the window uncovered;
                            // otherwise Painted loses it.
                            notice?.Painted(drawn && SessionPanelWindow.Unobscured(window));
                            return default;
                        }
                    // Returning 1 claims the background as erased; Paint fills it itself, which
                    // avoids a flash.
                    case PInvoke.WM_ERASEBKGND:
                        return new LRESULT(1);
                    // Clicks do not activate the window, so keyboard focus stays where it was.
                    case PInvoke.WM_MOUSEACTIVATE:
                        return new LRESULT(MaNoActivate);
                    case PInvoke.WM_DESTROY:
                        PInvoke.KillTimer(window, TimerId);
                        // Ends the owner thread's message loop, which lets Hide's join return.
                        PInvoke.PostQuitMessage(0);
                        return default;
                }
            }
        }
        catch (Exception)
        {
            // An exception must not cross into the message loop.
        }

        // Unhandled messages, and any message whose handling threw, fall through to default
        // processing.
        return PInvoke.DefWindowProc(window, message, wParam, lParam);
    }

    /// <summary>Put it back on top, without activating or moving it.</summary>
    private static void RaiseToTop(HWND window)
    {
        PInvoke.SetWindowPos(
            window,
            TopMost,
            0,
            0,
            0,
            0,
            SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
    }

    /// <summary>Move it over its bounds, on top, and redraw.</summary>
    private void Relocate(HWND window)
    {
        PixelRect bounds;
        lock (_gate)
        {
            // Read under the lock because Show writes it from another thread.
            bounds = _bounds;
        }

        PInvoke.SetWindowPos(
            window,
            TopMost,
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
        // Invalidating with erase queues a WM_PAINT, which is where a pending recording notice
        // gets confirmed or lost.
        PInvoke.InvalidateRect(window, null, true);
    }

    private unsafe void OnTimer(HWND window)
    {
        // A recording notice that is covered is lost.
        RecordingNotice? notice = Volatile.Read(ref _recording);
        if (notice is not null && !SessionPanelWindow.Unobscured(window))
        {
            notice.Lost();
        }

        // Runs every tick, so a window that took the top spot since the last tick is pushed back
        // under.
        RaiseToTop(window);

        PixelRect? confine;
        lock (_gate)
        {
            confine = _keepPointerIn;
        }

        // With no rectangle, the pointer is left alone.
        if (confine is not { } rect)
        {
            return;
        }

        // Only clipped while nobody else holds the pointer: the current clip is the whole virtual screen.
        RECT current;
        if (!PInvoke.GetClipCursor(&current) || !SameRect(current, VirtualScreen()))
        {
            return;
        }

        RECT wanted = ToRect(rect);
        // Because the clip is applied only while it spans the whole virtual screen, a clip that
        // was released gets reapplied within one tick.
        _clipped = PInvoke.ClipCursor(&wanted);
    }

    /// <summary>
    /// Let go of the pointer again, and only if it is still this rectangle that holds it.
    /// </summary>
    private unsafe void ReleasePointer()
    {
        if (!_clipped)
        {
            return;
        }

        // Cleared first, so a repeat call does nothing.
        _clipped = false;
        PixelRect? confine;
        lock (_gate)
        {
            confine = _keepPointerIn;
        }

        RECT current;
        // The pointer is freed only while the current clip still equals the kept rectangle, so a
        // clip set by anyone else stays in place.
        if (confine is { } rect
            && PInvoke.GetClipCursor(&current)
            && SameRect(current, ToRect(rect)))
        {
            PInvoke.ClipCursor((RECT?)null);
        }
    }

    /// <summary>Draw the placard, and report whether the hint came out whole.</summary>
    private unsafe bool Paint(HWND window, RecordingNotice? notice)
    {
        PAINTSTRUCT paint;
        HDC dc = PInvoke.BeginPaint(window, &paint);
        // No DC means nothing was drawn, so a notice waiting on this paint is lost.
        if (dc.IsNull)
        {
            return false;
        }

        try
        {
            RECT client;
            PInvoke.GetClientRect(window, &client);
            int width = client.right - client.left;
            int height = client.bottom - client.top;

            // Design sizes (96 DPI) scaled to the window's own DPI.
            double scale = Math.Max(1u, PInvoke.GetDpiForWindow(window)) / 96.0;
            // Example: at 144 DPI the scale is 1.5, so Px(28) gives 42 and Px(22) gives 33. A DPI
            // of zero is raised to 1 before dividing.
            int Px(int at96) => (int)Math.Round(at96 * scale);

            using (SolidBrush background = new(BackgroundColor))
            {
                PInvoke.FillRect(dc, &client, background.Handle);
            }
            // Transparent mode lets the text sit on the fill and on the hint box without painting
            // a background of its own.
            PInvoke.SetBkMode(dc, BACKGROUND_MODE.TRANSPARENT);

            // Read once, so every line in this paint uses the same text.
            PlacardText text = notice?.Apply(_text) ?? _text;

            using (Font corner = new(Px(16), 400))
            {
                // The two corner lines split the width at the middle, each 28 design pixels in
                // from its edge and 28 tall.
                RECT brandBox = new(Px(28), Px(22), width / 2, Px(22) + Px(28));
                Draw(dc, corner, MutedColor, text.Brand, &brandBox, DRAW_TEXT_FORMAT.DT_LEFT);
                RECT pcNameBox = new(width / 2, Px(22), width - Px(28), Px(22) + Px(28));
                Draw(dc, corner, MutedColor, text.PcName, &pcNameBox, DRAW_TEXT_FORMAT.DT_RIGHT);
            }

            // The title starts 36% of the way down; at a height of 1080 that is 38880 / 100 = 388.
            int textTop = height * 36 / 100;
            using (Font titleFont = new(Px(40), 600))
            {
                RECT titleBox = new(0, textTop, width, textTop + Px(56));
                if (!Draw(dc, titleFont, TitleColor, text.Title, &titleBox, DRAW_TEXT_FORMAT.DT_CENTER) && notice is not null)
                {
                    // A notice whose title was not drawn is not on the screen.
                    return false;
                }

                // The who line starts 66 design pixels below the title's top, which leaves 10
                // under the 56-tall title box.
                textTop += Px(66);
            }

            using (Font small = new(Px(22), 400))
            {
                RECT whoBox = new(0, textTop, width, textTop + Px(32));
                Draw(dc, small, MutedColor, text.Who, &whoBox, DRAW_TEXT_FORMAT.DT_CENTER);
                textTop += Px(60);

                // Measured in the font it is drawn in.
                RECT measure = new(0, 0, width, Px(32));
                var previous = PInvoke.SelectObject(dc, new HGDIOBJ(small.Handle));
                fixed (char* hintChars = text.Hint)
                {
                    // With DT_CALCRECT nothing is drawn; measure's right edge is set to the hint's
                    // width in the small font.
                    PInvoke.DrawText(dc, new PWSTR(hintChars), text.Hint.Length, &measure, DRAW_TEXT_FORMAT.DT_CALCRECT | DRAW_TEXT_FORMAT.DT_NOPREFIX | DRAW_TEXT_FORMAT.DT_SINGLELINE);
                }
                PInvoke.SelectObject(dc, previous);

                // 28 design pixels of padding on each side; a 300-pixel hint at 96 DPI makes a
                // 356-wide box, centred in the client area.
                int boxWidth = measure.right - measure.left + Px(56);
                RECT boxRect = new((width - boxWidth) / 2, textTop, (width + boxWidth) / 2, textTop + Px(56));
                using (SolidBrush fill = new(BoxColor))
                using (SolidBrush line = new(BoxEdgeColor))
                {
                    PInvoke.FillRect(dc, &boxRect, fill.Handle);
                    PInvoke.FrameRect(dc, &boxRect, line.Handle);
                }
                // The hint counts as whole only if it was drawn, the box fits the width and the
                // box's bottom is on screen. A recording notice is judged by this result.
                return Draw(dc, small, TextColor, text.Hint, &boxRect, DRAW_TEXT_FORMAT.DT_CENTER)
                       && boxWidth <= width
                       && !(boxRect.bottom > height);
            }
        }
        finally
        {
            // Runs on every path, including the early return for an undrawn title.
            PInvoke.EndPaint(window, &paint);
        }
    }

    /// <summary>Draw one line, aligned as asked, and report whether there was anything to draw.</summary>
    private static unsafe bool Draw(
        HDC dc,
        Font font,
        uint color,
        string text,
        RECT* rect,
        DRAW_TEXT_FORMAT alignment)
    {
        // Empty text reports false, which Paint treats as not drawn.
        if (text.Length == 0)
        {
            return false;
        }

        // The previous font is selected back afterwards, so the DC is handed back as it came.
        var previous = PInvoke.SelectObject(dc, new HGDIOBJ(font.Handle));
        PInvoke.SetTextColor(dc, new COLORREF(color));
        int height;
        fixed (char* chars = text)
        {
            height = PInvoke.DrawText(
                dc,
                new PWSTR(chars),
                text.Length,
                rect,
                alignment | DRAW_TEXT_FORMAT.DT_SINGLELINE | DRAW_TEXT_FORMAT.DT_VCENTER | DRAW_TEXT_FORMAT.DT_NOPREFIX | DRAW_TEXT_FORMAT.DT_END_ELLIPSIS);
        }

        PInvoke.SelectObject(dc, previous);
        // DrawText returns the height it drew, and zero when it fails.
        return height > 0;
    }

    /// <summary>
    /// Spans all monitors; the origin is negative when a display sits left of or above the primary
    /// one.
    /// </summary>
    private static RECT VirtualScreen()
    {
        int left = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_XVIRTUALSCREEN);
        int top = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_YVIRTUALSCREEN);
        int width = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_CXVIRTUALSCREEN);
        int height = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_CYVIRTUALSCREEN);
        return new RECT(left, top, left + width, top + height);
    }

    private static RECT ToRect(PixelRect rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    private static bool SameRect(RECT a, RECT b) =>
        a.left == b.left && a.top == b.top && a.right == b.right && a.bottom == b.bottom;

    /// <summary>A GDI solid brush, deleted on dispose.</summary>
    private sealed class SolidBrush : IDisposable
    {
        /// <summary>
        /// Paint creates a brush each time and deletes it on dispose, so its using blocks keep GDI
        /// handles from piling up.
        /// </summary>
        public SolidBrush(uint color) => Handle = PInvoke.CreateSolidBrush(new COLORREF(color));
        public HBRUSH Handle { get; }
        public void Dispose() => PInvoke.DeleteObject(new HGDIOBJ(Handle));
    }

    /// <summary>The UI font, by pixel height and weight.</summary>
    private sealed class Font : IDisposable
    {
        public unsafe Font(int heightPixels, int weight)
        {
            // The pixel height arrives already scaled by Paint's Px.
            fixed (char* face = FontFace)
            {
                // Negative height is the character height rather than the cell height.
                Handle = PInvoke.CreateFont(
                    -heightPixels,
                    0,
                    0,
                    0,
                    weight,
                    0,
                    0,
                    0,
                    FONT_CHARSET.DEFAULT_CHARSET,
                    FONT_OUTPUT_PRECISION.OUT_DEFAULT_PRECIS,
                    FONT_CLIP_PRECISION.CLIP_DEFAULT_PRECIS,
                    FONT_QUALITY.CLEARTYPE_QUALITY,
                    0,
                    face);
            }
        }

        public HFONT Handle { get; }
        public void Dispose() => PInvoke.DeleteObject(new HGDIOBJ(Handle));
    }
}
