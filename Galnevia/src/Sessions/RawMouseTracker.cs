/*
 * Turns raw mouse reports into movement. A mouse reports how far it moved, and that is taken as
 * it is; a tablet or a remote desktop reports where it is on a 0 to 65535 scale, over the window
 * or, with the virtual desktop flag, over all the monitors, and the movement is the distance from
 * the position before. The first position after a start is no movement.
 */
using System.Drawing;

namespace Galnevia.Client.Sessions;

/// <summary>The movement of raw mouse reports.</summary>
internal sealed class RawMouseTracker
{
    /// <summary>The report's numbers are a position, not a movement.</summary>
    private const ushort Absolute = 0x01;

    /// <summary>The position runs over the virtual desktop rather than the window.</summary>
    private const ushort VirtualDesktop = 0x02;

    /// <summary>The largest number of the absolute scale.</summary>
    private const int Scale = 65535;

    /// <summary>The pixel of the last absolute report, or null before one.</summary>
    private (int X, int Y)? _last;

    /// <summary>
    /// The movement of one report. The geometry is asked for only for an absolute report: the
    /// window's picture on the screen and the virtual desktop, of which only the sizes count.
    /// </summary>
    public (int Dx, int Dy) Next(ushort flags, int x, int y, Func<(Rectangle Client, Rectangle Display)> geometry)
    {
        if ((flags & Absolute) == 0)
        {
            return (x, y);
        }

        var (client, display) = geometry();
        var area = (flags & VirtualDesktop) != 0 ? display : client;
        var now = (Pixel(x, area.Width), Pixel(y, area.Height));
        var before = _last ?? now;
        _last = now;
        return (now.Item1 - before.X, now.Item2 - before.Y);
    }

    /// <summary>Forgets the last position, so the next absolute report is no movement.</summary>
    public void Reset() => _last = null;

    /// <summary>The pixel a scale number stands for: 0 the first, 65535 the last, off-scale numbers their ends.</summary>
    private static int Pixel(int value, int size)
        => size <= 1 ? 0 : (int)Math.Round((double)Math.Clamp(value, 0, Scale) * (size - 1) / Scale);
}
