/*
 * Tells a polling thread where the pointer is and whether it is shown. Each probe keeps its own
 * state: the desktop its thread last attached to, a reusable memory DC holding a 64 by 64 DIB
 * section, and the last blank-or-not verdict with its cursor handle and time. TryLook reattaches
 * when needed and reads the cursor info. For a cursor Windows calls showing, it asks IsBlank,
 * which draws the image over black and over white in the private bitmap. A desktop change drops
 * the GDI objects and the cached verdict, and Dispose releases the GDI objects. PointerWindow
 * relates a hidden pointer to the active window and its clip area.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;
using Galnevia.Host.Platform.Sessions;

namespace Galnevia.Host.Platform.Input;

/// <summary>
///     Where the pointer is and whether it is shown, read from the input desktop.
///    
///     <para>
///     The question is asked with the thread attached to the input desktop, and the
///     visibility flag Windows reports is not taken on its word alone: a cursor that
///     Windows calls showing is checked against whether its image draws anything.
///     </para>
///     <para>
///     The image is only ever drawn into the probe's own bitmap, never onto the
///     screen.
///     </para>
/// </summary>
public sealed class PointerProbe : IPointerProbe
{
    /// <summary>The side of the square the image is drawn at.</summary>
    internal const int ImageSize = 64;

    /// <summary>
    /// Bits of CURSORINFO.flags: the cursor is showing, or it is suppressed.
    /// </summary>
    private const uint CursorShowing = 1;
    private const uint CursorSuppressed = 2;

    /// <summary>
    ///     How often the input desktop is checked for a change when nothing has gone
    ///     wrong. A failed read also looks again.
    ///     </summary>
    private const long DesktopCheckIntervalMs = 200;

    /// <summary>
    ///     How long a judgement is remembered by the image it was passed. A cursor
    ///     keeps its handle between many reads, and drawing the same image again on
    ///     every one would be wasted.
    ///     </summary>
    private const long JudgementMemoryMs = 2000;

    private const uint Black = 0;
    private const uint White = 0xFFFFFF;

    /// <summary>
    /// The desktop the thread last attached to; it stays null until an attach succeeds, and a later
    /// failed attach leaves it as it was.
    /// </summary>
    private string? _desktop;
    private long _lastAttachTicks;

    /// <summary>
    /// GDI objects owned by the probe. _previousObject is whatever the DC held before the bitmap
    /// was selected, kept so it can be put back before deletion. _bits points into the DIB
    /// section's pixels and is valid only while _bitmap exists.
    /// </summary>
    private HDC _memory;
    private HBITMAP _bitmap;
    private HGDIOBJ _previousObject;
    private unsafe uint* _bits;

    /// <summary>
    /// A one-entry cache of the cursor handle last judged, its verdict and when it was made;
    /// _haveJudged says whether the entry holds anything.
    /// </summary>
    private nint _judged;
    private bool _judgedBlank;
    private long _judgedAtTicks;
    private bool _haveJudged;

    public string? Desktop => _desktop;

    /// <summary>How often the cursor image was drawn and measured.</summary>
    public int Judgements { get; private set; }

    public unsafe bool TryLook(out PointerSighting sighting)
    {
        sighting = default;
        // Attaching is checked at most every 200 ms, so with 8 ms polls roughly one read in 25
        // goes through Attach. The first read always does, because no desktop is known yet.
        if (_desktop is null || Environment.TickCount64 - _lastAttachTicks > DesktopCheckIntervalMs)
            Attach();
        var info = new CURSORINFO { cbSize = (uint)sizeof(CURSORINFO) };
        // A failed read may mean the input desktop changed under the thread, so the thread
        // reattaches at once and reads once more before giving up with false.
        if (!PInvoke.GetCursorInfo(&info))
        {
            Attach();
            info = new CURSORINFO { cbSize = (uint)sizeof(CURSORINFO) };
            if (!PInvoke.GetCursorInfo(&info))
                return false;
        }
        var flags = info.flags;
        bool shown;
        // A suppressed cursor, or a system reporting no mouse, counts as shown without drawing
        // anything, so these cases never produce a hidden sighting.
        if (((uint)flags & CursorSuppressed) != 0 || PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_MOUSEPRESENT) == 0)
            shown = true;
        else if (((uint)flags & CursorShowing) == 0 || info.hCursor.IsNull)
            shown = false;
        else
            shown = !IsBlank((nint)info.hCursor.Value);
        sighting = new PointerSighting(shown, info.ptScreenPos.X, info.ptScreenPos.Y);
        return true;
    }

    public void Dispose() => ReleaseObjects();

    internal bool IsBlank(nint cursor)
    {
        var now = Environment.TickCount64;
        // The same handle within 2000 ms gets the cached verdict, with no drawing and no count in
        // Judgements; an arrow read every 8 ms is drawn about once every 2 s.
        if (_haveJudged && _judged == cursor && now - _judgedAtTicks <= JudgementMemoryMs)
            return _judgedBlank;
        // Blank needs the objects to exist and both backgrounds to come through unchanged. If the
        // objects cannot be made, or a draw fails, the verdict is false, so the pointer counts as
        // shown; that verdict is cached like any other.
        var blank = EnsureObjects() && DrawsNothingOn(cursor, Black) && DrawsNothingOn(cursor, White);
        _haveJudged = true;
        _judged = cursor;
        _judgedBlank = blank;
        _judgedAtTicks = now;
        Judgements++;
        return blank;
    }

    /// <summary>
    ///     Whether drawing the cursor image changes nothing anywhere on the
    ///     picture. Two backgrounds are taken because a cursor image carries a mask
    ///     that can be either way around: an arrow with an inverted mask draws
    ///     <b>black</b> over white, so drawing it over black alone would call it
    ///     empty and hide a pointer that is clearly visible.
    /// <para />
    ///     An animated cursor is drawn at its first frame.
    /// </summary>
    private unsafe bool DrawsNothingOn(nint cursor, uint background)
    {
        // The bitmap holds 64 by 64 32-bit pixels, 4096 uints. It is filled with the background
        // before each draw, so any pixel that differs was changed by the image.
        new Span<uint>(_bits, ImageSize * ImageSize).Fill(background);
        if (!PInvoke.DrawIconEx(
            _memory, 0, 0, new HICON((void*)cursor), ImageSize, ImageSize, 0, HBRUSH.Null,
            DI_FLAGS.DI_NORMAL)) return false;
        // GDI batches its drawing; the bits of the DIB section are only up to date
        // once the batch has been flushed.
        PInvoke.GdiFlush();
        var pixels = new ReadOnlySpan<uint>(_bits, ImageSize * ImageSize);
        for (var at = 0; at < pixels.Length; at++)
            if ((pixels[at] & White) != background) return false;
        return true;
    }

    /// <summary>
    ///     A memory device context and a 32 bit top-down DIB section, kept for the
    ///     probe and made again when they are missing.
    /// </summary>
    private unsafe bool EnsureObjects()
    {
        // Reuse needs both the DC and the pixel pointer; otherwise anything half-made is released
        // and everything is built again.
        if (!_memory.IsNull && (nuint)_bits != 0)
            return true;
        ReleaseObjects();
        _memory = PInvoke.CreateCompatibleDC(HDC.Null);
        if (_memory.IsNull)
            return false;
        var info = new BITMAPINFO();
        info.bmiHeader.biSize = (uint)sizeof(BITMAPINFOHEADER);
        info.bmiHeader.biWidth = ImageSize;
        // A negative height makes the DIB top-down, so row 0 is the top of the image and the
        // pixels run from _bits in reading order.
        info.bmiHeader.biHeight = -ImageSize;
        info.bmiHeader.biPlanes = 1;
        info.bmiHeader.biBitCount = 32;
        void* bits = null;
        _bitmap = PInvoke.CreateDIBSection(_memory, &info, DIB_USAGE.DIB_RGB_COLORS, &bits, HANDLE.Null, 0);
        if (_bitmap.IsNull || (nuint)bits == 0)
        {
            ReleaseObjects();
            return false;
        }
        _bits = (uint*)bits;
        // Selecting the bitmap into the DC makes DrawIconEx on _memory land in _bits; the object
        // it displaces is saved for ReleaseObjects.
        _previousObject = PInvoke.SelectObject(_memory, _bitmap);
        return true;
    }

    /// <summary>
    ///     The device context and the bitmap go back before the probe is thrown
    ///     away, so a probe made again and again does not leak GDI objects.
    /// </summary>
    private unsafe void ReleaseObjects()
    {
        if (!_memory.IsNull)
        {
            // The original object goes back into the DC before the DC is deleted, so the bitmap is
            // no longer selected when DeleteObject frees it.
            if (!_previousObject.IsNull)
                PInvoke.SelectObject(_memory, _previousObject);
            PInvoke.DeleteDC(_memory);
        }
        if (!_bitmap.IsNull)
            PInvoke.DeleteObject(_bitmap);
        // Clearing the fields makes a second call, as Attach and EnsureObjects make, delete
        // nothing twice.
        _memory = default;
        _bitmap = default;
        _previousObject = default;
        _bits = null;
    }

    /// <summary>
    ///     Switches to the input desktop when the thread is not already on it.
    /// </summary>
    private void Attach()
    {
        // The time is taken before the attempt, so a failed attach waits for the next interval
        // unless a failed cursor read calls Attach first.
        _lastAttachTicks = Environment.TickCount64;
        var current = InputDesktop.CurrentName();
        // On the same desktop the objects and the cached verdict stay; a null current name never
        // counts as unchanged.
        if (current is not null && current == _desktop)
            return;
        ReleaseObjects();
        // A judgement passed on the old desktop is not trusted on the new one; an
        // image handle could even be reused by a different cursor.
        _haveJudged = false;
        // A failed attach leaves _desktop as it was; while it is still null, every read tries
        // again.
        if (InputDesktop.TryAttachCurrentThread(out var desktop, out _))
            _desktop = desktop;
    }
}

/// <summary>
///     One answer to <i>where is the pointer, and is it shown</i>, read from the
///     desktop input is going to.
/// </summary>
public readonly record struct PointerSighting(bool Shown, int X, int Y);

/// <summary>
///     Whether the pointer is inside the active window, whether that window
///     captures the mouse, and whether the clip area lies within the window.
///     
///     <para>
///     Confined is nothing when there is no valid clip area to read.
///     </para>
/// </summary>
public readonly record struct PointerWindow(bool Inside, bool Captured, bool? Confined)
{
    /// <summary>
    ///     Which window the pointer is in, and what it is clipped to.
    ///     
    ///     <para>
    ///     The active window must be the foreground window; the answer is nothing
    ///     otherwise, and also when the sighting says shown.
    ///     </para>
    /// </summary>
    public static unsafe PointerWindow? Read(PointerSighting pointer)
    {
        // A shown pointer gets no answer; only a hidden one is set against the active window.
        if (pointer.Shown)
            return null;
        var info = new GUITHREADINFO { cbSize = (uint)sizeof(GUITHREADINFO) };
        RECT window;
        // Thread id 0 asks for the foreground thread's GUI state; no active window, or no readable
        // window rectangle, gives null.
        if (!PInvoke.GetGUIThreadInfo(0, &info)
            || info.hwndActive.IsNull
            || !PInvoke.GetWindowRect(info.hwndActive, &window))
            return null;
        var captured = !info.hwndCapture.IsNull;
        // When the clip rectangle cannot be read, null is passed on, so Confined comes out null.
        var clipped = PInvoke.GetClipCursor(out var clip);
        // The foreground window is read again after the other reads; if it is no longer the active
        // window seen before, those reads may not belong together, so there is no answer.
        if (PInvoke.GetForegroundWindow() != info.hwndActive)
            return null;
        return Classify(
            pointer, captured,
            (window.left, window.top, window.right, window.bottom),
            clipped ? ((int, int, int, int)?)(clip.left, clip.top, clip.right, clip.bottom) : null);
    }

    /// <summary>
    ///     The decision, apart from what Windows said, so it can be tested with
    ///     any window and clip area.
    ///     </summary>
    internal static PointerWindow? Classify(
        PointerSighting point,
        bool captured,
        (int Left, int Top, int Right, int Bottom) window,
        (int Left, int Top, int Right, int Bottom)? clip)
    {
        // An empty or inverted window rectangle, such as left 100 and right 100, gives no answer.
        if (point.Shown || window.Left >= window.Right || window.Top >= window.Bottom)
            return null;
        // Left and top are inclusive, right and bottom exclusive: window (0, 0, 100, 50) holds
        // (99, 49) but not (100, 10).
        var inside = point.X >= window.Left && point.X < window.Right
            && point.Y >= window.Top && point.Y < window.Bottom;
        // Only a non-empty clip counts, and its edges may touch the window's. With window (100,
        // 100, 900, 700), a clip equal to the window gives true, and a clip of (0, 0, 1920, 1080)
        // gives false.
        bool? confined = clip is { } c && c.Left < c.Right && c.Top < c.Bottom
            ? c.Left >= window.Left && c.Right <= window.Right
                && c.Top >= window.Top && c.Bottom <= window.Bottom
            : null;
        return new PointerWindow(inside, captured, confined);
    }
}
