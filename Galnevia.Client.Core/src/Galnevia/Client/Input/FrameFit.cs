/*
 * Places a remote monitor's picture inside a window: as large as the window allows, the aspect
 * kept, centred, with bars on the two sides that are left over.
 */
using System.Drawing;

namespace Galnevia.Client.Input;

/// <summary>Where the picture of a monitor stands in a window of a given size.</summary>
public static class FrameFit
{
    /// <summary>
    /// The rectangle of <paramref name="window"/> that a picture of <paramref name="frame"/>'s size fills when
    /// it is scaled to fit and centred; empty when either size is empty.
    /// </summary>
    public static Rectangle Fit(Size window, Size frame)
    {
        if (window.Width <= 0 || window.Height <= 0 || frame.Width <= 0 || frame.Height <= 0)
            return Rectangle.Empty;

        // The side that limits the scale fills the window; the other is rounded, and never exceeds it.
        var scale = Math.Min((double)window.Width / frame.Width, (double)window.Height / frame.Height);
        var width = Math.Clamp((int)Math.Round(frame.Width * scale), 1, window.Width);
        var height = Math.Clamp((int)Math.Round(frame.Height * scale), 1, window.Height);
        return new Rectangle((window.Width - width) / 2, (window.Height - height) / 2, width, height);
    }
}
