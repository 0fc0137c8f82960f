/*
 * Holds this PC's pointer in the picture in front while the mouse is captured, and lets it go
 * again. The mouse is wanted captured when the remote PC hides its pointer or when the person asks
 * (Ctrl+Alt+Shift+M or the bar); it is held only while the session is active, a window is in
 * front and that window's picture may hold it. While held, input goes as movement: raw reports of
 * the holding picture are gathered for a moment while more are waiting, the pointer is put back in
 * the middle of the picture now and then, and a capture the remote PC made is explained once. The
 * remote PC showing its pointer again gives the mouse back where that pointer is.
 */
using System.Diagnostics;
using System.Drawing;
using Galnevia.Client.Input;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>The capture of the mouse for one session's windows.</summary>
internal sealed class PointerCapture : IDisposable
{
    /// <summary>How long the captured mouse moves before the window says where the pointer went.</summary>
    public static readonly long ExplainAfterTicks = Stopwatch.Frequency * 3;

    /// <summary>How often the held pointer is put back in the middle of the picture.</summary>
    public static readonly long HoldAgainTicks = Stopwatch.Frequency / 4;

    /// <summary>How long movement with more behind it is gathered before it goes: two milliseconds.</summary>
    private static readonly long GatherTicks = Stopwatch.Frequency / 500;

    /// <summary>How long a notice about the capture stays.</summary>
    private static readonly TimeSpan NoticeTime = TimeSpan.FromSeconds(6);

    private readonly SessionInput _input;
    private readonly ILocalPointer _pointer;
    private readonly Func<IReadOnlyList<ICaptureWindow>> _windows;
    private readonly Func<IReadOnlyList<Rectangle>> _screens;
    private readonly Func<long> _now;
    private readonly RawMouseTracker _tracker = new();

    /// <summary>The window in front, or null while the focus is elsewhere.</summary>
    private ICaptureWindow? _front;

    /// <summary>The window the pointer is held in, or null while it is free.</summary>
    private ICaptureWindow? _holder;

    private bool _active;
    private bool _wanted;

    /// <summary>The remote PC asked for the capture by hiding its pointer, rather than the person.</summary>
    private bool _byItself;

    /// <summary>Whether the capture of the remote PC was explained; once a session.</summary>
    private bool _explained;

    private bool _disposed;
    private long _heldAt;
    private long _heldAgainAt;
    private int _pendingX;
    private int _pendingY;
    private long? _pendingSince;

    /// <param name="input">Where the movement goes.</param>
    /// <param name="pointer">This PC's pointer.</param>
    /// <param name="windows">The session's windows.</param>
    /// <param name="screens">This PC's screens, for positions over all of them.</param>
    /// <param name="timestamp">The clock in Stopwatch ticks; Stopwatch's own when null.</param>
    public PointerCapture(SessionInput input, ILocalPointer pointer, Func<IReadOnlyList<ICaptureWindow>> windows,
        Func<IReadOnlyList<Rectangle>> screens, Func<long>? timestamp = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(pointer);
        ArgumentNullException.ThrowIfNull(windows);
        ArgumentNullException.ThrowIfNull(screens);
        _input = input;
        _pointer = pointer;
        _windows = windows;
        _screens = screens;
        _now = timestamp ?? Stopwatch.GetTimestamp;
    }

    /// <summary>Whether this PC's pointer is held now.</summary>
    public bool IsHeld => _holder is not null;

    /// <summary>Whether the mouse is to be captured whenever it can be.</summary>
    public bool IsWanted => _wanted;

    /// <summary>The session streams (true) or is paused or over (false); a pause forgets the capture.</summary>
    public void SetActive(bool active)
    {
        _active = active && !_disposed;
        if (!_active)
        {
            // After a pause the remote PC says anew whether its pointer is hidden.
            _wanted = false;
            Release();
            return;
        }

        TryHold();
    }

    /// <summary>What the remote PC said of its pointer: hidden captures the mouse, shown gives it back.</summary>
    public void HostSaid(PointerState? pointer)
    {
        if (pointer is not { } state || _disposed)
        {
            return;
        }

        if (!state.Shown)
        {
            _wanted = true;
            _byItself = true;
            TryHold();
            return;
        }

        _wanted = false;
        _byItself = false;
        if (!IsHeld)
        {
            return;
        }

        Release();
        // The mouse comes back where the remote pointer is, when a picture of its monitor is here.
        var window = _windows().FirstOrDefault(candidate => candidate.MonitorId == state.MonitorId && !candidate.IsClosed);
        if (window is not null)
        {
            var client = PointerMapper.ToClient(state.X, state.Y, window.PictureSize, window.RemoteSize);
            _pointer.MoveTo(window.PictureToScreen(client));
        }
    }

    /// <summary>The person's switch: captures the mouse, or gives it back.</summary>
    public void Toggle()
    {
        if (_disposed)
        {
            return;
        }

        if (_wanted || IsHeld)
        {
            var told = _holder ?? _front;
            _wanted = false;
            _byItself = false;
            Release();
            told?.ShowNotice(CaptureNotice.Released, NoticeTime);
            return;
        }

        _wanted = true;
        _byItself = false;
        TryHold();
        _holder?.ShowNotice(CaptureNotice.Captured, NoticeTime);
    }

    /// <summary>The window now in front, or null when the focus left the session.</summary>
    public void Front(ICaptureWindow? window)
    {
        _front = window;
        if (window is null)
        {
            // The pointer is let go where it is; the capture stays wanted for the way back.
            Release();
            return;
        }

        if (ReferenceEquals(_holder, window))
        {
            return;
        }

        Release();
        TryHold();
    }

    /// <summary>A picture was covered or uncovered: a covered one lets the pointer go, an uncovered one takes it.</summary>
    public void Refresh()
    {
        if (_holder is { } holder && (holder.IsClosed || !holder.CanHoldPointer))
        {
            Release();
            return;
        }

        TryHold();
    }

    /// <summary>One raw mouse report of a picture; only the holding picture's movement goes.</summary>
    public void Motion(ICaptureWindow window, ushort flags, int x, int y, bool moreWaiting)
    {
        if (_holder is not { } holder || !ReferenceEquals(holder, window))
        {
            return;
        }

        var (dx, dy) = _tracker.Next(flags, x, y, () => (holder.PictureOnScreen, VirtualDesktop()));
        var now = _now();
        if (dx != 0 || dy != 0)
        {
            _pendingX += dx;
            _pendingY += dy;
            _pendingSince ??= now;
            if (now - _heldAgainAt >= HoldAgainTicks)
            {
                // The pointer is put back where the picture is now, so it never reaches an edge.
                _pointer.HoldAgain(Middle(holder));
                _heldAgainAt = now;
            }

            if (_byItself && !_explained && now - _heldAt >= ExplainAfterTicks)
            {
                _explained = true;
                holder.ShowNotice(CaptureNotice.CapturedByItself, NoticeTime);
            }
        }

        if (_pendingSince is { } since && (!moreWaiting || now - since > GatherTicks))
        {
            var (sendX, sendY) = (_pendingX, _pendingY);
            _pendingX = _pendingY = 0;
            _pendingSince = null;
            _input.PointerDelta(sendX, sendY);
        }
    }

    /// <summary>Gives the mouse back for good.</summary>
    public void Dispose()
    {
        _disposed = true;
        _active = false;
        _wanted = false;
        Release();
    }

    /// <summary>Holds the pointer in the picture in front, when everything allows it.</summary>
    private void TryHold()
    {
        if (_disposed || !_active || !_wanted || IsHeld || _front is not { } window || window.IsClosed || !window.CanHoldPointer)
        {
            return;
        }

        if (!_pointer.Hold(window.PictureHandle, Middle(window)))
        {
            // Windows said no: the mouse stays free, and the next front asks again.
            return;
        }

        _holder = window;
        window.PointerHeld = true;
        window.HideBarNow();
        _input.Relative = true;
        _heldAt = _heldAgainAt = _now();
        _tracker.Reset();
    }

    /// <summary>Lets the pointer go where it is, and input goes as positions again.</summary>
    private void Release()
    {
        if (_holder is not { } holder)
        {
            return;
        }

        _holder = null;
        _pendingX = _pendingY = 0;
        _pendingSince = null;
        _pointer.Release();
        if (!holder.IsClosed)
        {
            holder.PointerHeld = false;
        }

        _input.Relative = false;
    }

    private static Point Middle(ICaptureWindow window)
    {
        var picture = window.PictureOnScreen;
        return new Point(picture.X + picture.Width / 2, picture.Y + picture.Height / 2);
    }

    /// <summary>The rectangle around all of this PC's screens.</summary>
    private Rectangle VirtualDesktop()
    {
        var screens = _screens();
        return screens.Count == 0 ? Rectangle.Empty : screens.Aggregate(Rectangle.Union);
    }
}
