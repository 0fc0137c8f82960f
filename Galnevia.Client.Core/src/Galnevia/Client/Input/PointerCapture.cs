/*
 * Pointer capture contracts. ICaptureWindow exposes the picture's screen place and sizes, maps
 * picture points to the screen and shows notices; ILocalPointer holds, moves and releases the
 * local pointer.
 */
using System.Drawing;

namespace Galnevia.Client.Input;

public enum CaptureNotice
{
    Captured,
    Released,
    CapturedByItself,
}

public interface ICaptureWindow
{
    byte MonitorId { get; }
    bool CanShowPointer { get; }
    bool CanHoldPointer { get; }
    bool IsClosed { get; }
    nint PictureHandle { get; }
    Rectangle PictureOnScreen { get; }
    Size PictureSize { get; }
    Size RemoteSize { get; }
    /// <summary>
    /// PointerHeld is write-only: the window is told, not asked, whether the pointer is held.
    /// </summary>
    bool PointerHeld { set; }
    Point PictureToScreen(Point point);
    void HideBarNow();
    void ShowNotice(CaptureNotice notice, TimeSpan time);
}

public interface ILocalPointer
{
    bool Hold(nint window, Point screenPoint);
    void HoldAgain(Point screenPoint);
    void Release();
    void MoveTo(Point screenPoint);
}
