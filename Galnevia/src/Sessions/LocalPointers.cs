/*
 * This PC's pointer as the mouse capture holds it. On Windows a held pointer stands still in the
 * middle of the picture, clipped to one pixel there, while the picture takes the mouse's raw
 * movement; letting it go lifts the clip. Without windows to show there is no pointer to hold.
 */
using System.Drawing;
using Galnevia.Client.Input;
using Galnevia.Client.Native;

namespace Galnevia.Client.Sessions;

/// <summary>Windows' own pointer.</summary>
internal sealed class Win32LocalPointer : ILocalPointer
{
    /// <summary>
    /// The picture gets the raw movement, and the pointer is put at the point and clipped to it;
    /// false when Windows refuses either.
    /// </summary>
    public bool Hold(nint window, Point screenPoint)
    {
        if (!NativeMethods.RegisterRawMouse(window))
        {
            return false;
        }

        return Pin(screenPoint);
    }

    /// <summary>Puts the held pointer at a new point, where the picture is now.</summary>
    public void HoldAgain(Point screenPoint) => Pin(screenPoint);

    /// <summary>Lifts the clip; the pointer stays where it is.</summary>
    public void Release() => NativeMethods.ClipPointer(null);

    /// <summary>Puts the free pointer at a point.</summary>
    public void MoveTo(Point screenPoint) => NativeMethods.SetCursorPos(screenPoint.X, screenPoint.Y);

    private static bool Pin(Point screenPoint)
        => NativeMethods.SetCursorPos(screenPoint.X, screenPoint.Y)
           && NativeMethods.ClipPointer(new Rectangle(screenPoint, new Size(1, 1)));
}

/// <summary>No pointer: windows that are not shown have none to hold, and nothing is asked of this PC's.</summary>
internal sealed class NoLocalPointer : ILocalPointer
{
    /// <summary>Nothing can be held.</summary>
    public bool Hold(nint window, Point screenPoint) => false;

    public void HoldAgain(Point screenPoint)
    {
        // Nothing is held, so nothing is put anywhere.
    }

    public void Release()
    {
        // Nothing is held.
    }

    public void MoveTo(Point screenPoint)
    {
        // There is no pointer of this PC to move for windows that are not shown.
    }
}
