/*
 * Maps pointer positions between a window that shows a remote monitor and that monitor's pixels.
 * The picture stands in the window where FrameFit puts it; its first and last pixels map onto the
 * monitor's first and last, and a point on a bar or outside the window clamps to the nearest edge.
 */
using System.Drawing;

namespace Galnevia.Client.Input;

/// <summary>Window points to remote monitor pixels and back.</summary>
public static class PointerMapper
{
    /// <summary>The remote pixel under a point of the window; (0, 0) while either size is unknown.</summary>
    public static (ushort X, ushort Y) ToRemote(int x, int y, Size client, Size remote)
    {
        var picture = FrameFit.Fit(client, remote);
        if (picture.IsEmpty)
            return (0, 0);
        return ((ushort)Along(x - picture.X, picture.Width, remote.Width),
            (ushort)Along(y - picture.Y, picture.Height, remote.Height));
    }

    /// <summary>The window point where a remote pixel is shown; <see cref="Point.Empty"/> while either size is unknown.</summary>
    public static Point ToClient(int x, int y, Size client, Size remote)
    {
        var picture = FrameFit.Fit(client, remote);
        if (picture.IsEmpty)
            return Point.Empty;
        return new Point(picture.X + Along(x, remote.Width, picture.Width),
            picture.Y + Along(y, remote.Height, picture.Height));
    }

    /// <summary>
    /// The squared distance from a point to the nearest pixel of a rectangle, 0 inside it; long, since
    /// points far off the screen pass what an int can hold.
    /// </summary>
    public static long DistanceSquared(Point point, Rectangle area)
    {
        long dx = point.X < area.Left ? (long)area.Left - point.X
            : point.X > area.Right - 1 ? (long)point.X - (area.Right - 1) : 0;
        long dy = point.Y < area.Top ? (long)area.Top - point.Y
            : point.Y > area.Bottom - 1 ? (long)point.Y - (area.Bottom - 1) : 0;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// A position on a line of <paramref name="from"/> pixels to the matching one on a line of <paramref name="to"/>
    /// pixels, first onto first and last onto last, clamped to the line.
    /// </summary>
    private static int Along(int position, int from, int to)
    {
        var clamped = Math.Clamp(position, 0, from - 1);
        if (from <= 1 || to <= 1)
            return 0;
        return (int)Math.Round((double)clamped * (to - 1) / (from - 1), MidpointRounding.AwayFromZero);
    }
}
