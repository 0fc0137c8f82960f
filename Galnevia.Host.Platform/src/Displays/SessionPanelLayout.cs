/*
 * Computes the recording bar's rectangle and its stop button's rectangle on the primary monitor by
 * scaling fixed 96-DPI lengths to the given DPI. The bar is as wide as its text and button need,
 * capped at the monitor's width, and is centred on the monitor's top edge. The button's rectangle
 * is measured inside the bar, against its right edge.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// Where the recording indicator and its stop button are on the
/// primary monitor. It works at the resolution and DPI the system
/// reports for that screen, so the words and the button are not cut
/// off on a laptop screen or on a wall.
/// </summary>
internal static class SessionPanelLayout
{
    /// <summary>The height of the bar, in 96 DPI pixels.</summary>
    public const int Height96 = 30;

    /// <summary>The room left of the line's text, at 96 DPI.</summary>
    public const int Side96 = 12;

    /// <summary>The gap between the line and the button, at 96 DPI.</summary>
    public const int Gap96 = 14;

    /// <summary>The room around the button's words, on both sides,
    /// at 96 DPI.</summary>
    public const int ButtonSide96 = 12;

    /// <summary>The button's inset inside the bar, at 96 DPI, so it
    /// never reaches the bar's edge.</summary>
    public const int Inset96 = 4;

    /// <summary>The border under the button, at 96 DPI.</summary>
    public const int Edge96 = 2;

    /// <summary>The button's text size at 96 DPI.</summary>
    public const int Font96 = 15;

    /// <summary>A length at 96 DPI for the window's <paramref name="dpi"/>.</summary>
    public static int Px(int at96, uint dpi)
    {
        // Scales by dpi/96 and rounds to the nearest pixel, treating a dpi of 0 as 1. For example,
        // Height96 (30) at dpi 144 gives 30 × 1.5 = 45. At dpi 120 it gives 37.5, which
        // Math.Round's default rounding to even turns into 38.
        return (int)Math.Round(at96 * (Math.Max(1u, dpi) / 96d));
    }

    /// <summary>
    /// The bar's place: centred along the primary monitor's top edge.
    /// <paramref name="lineWidth"/> and <paramref name="buttonTextWidth"/>
    /// are the two texts at the button's size; the rest is its inset.
    /// While something is being recorded the bar sits one band lower,
    /// or there is no place at all: without the button there is no way
    /// to stop.
    /// </summary>
    /// <exception cref="ArgumentException">There is no monitor to put
    /// anything on.</exception>
    /// <exception cref="InvalidOperationException">There is nowhere a
    /// panel fits while it records.</exception>
    public static SessionPanelPlace Place(
        System.Collections.Generic.IReadOnlyList<DesktopMonitor> monitors,
        uint dpi,
        int lineWidth,
        int buttonTextWidth,
        bool recording = false)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (monitors.Count == 0)
        {
            throw new ArgumentException(
                "a desktop without a monitor has no place for the panel",
                nameof(monitors));
        }
        // Only the bounds of the entry whose index PrimaryOf returns are used, so no other monitor
        // is ever placed on.
        var bounds = monitors[WindowPlan.PrimaryOf(monitors)].Bounds;
        int height = Px(Height96, dpi);
        int inset = Px(Inset96, dpi);
        int buttonRoom = buttonTextWidth + 2 * Px(ButtonSide96, dpi);
        // Worked at dpi 96 with lineWidth 200 and buttonTextWidth 40: buttonRoom is 40 + 24 = 64,
        // and wanted is 12 + 200 + 14 + 64 + 4 = 294.
        int wanted = Px(Side96, dpi) + lineWidth + Px(Gap96, dpi) + buttonRoom + inset;
        // On a monitor narrower than wanted, the bar shrinks to the monitor's width; the check
        // below allows that only when not recording.
        int width = Math.Min(bounds.Width, wanted);
        // The bar at the top while nothing records, and one band lower
        // once something does.
        int top = bounds.Top + (recording ? height + inset : 0);
        // Applied only while recording; when not recording, a clipped layout or one with
        // zero-width texts is returned as it is.
        if (recording && (top + height > bounds.Bottom || width < wanted || lineWidth <= 0 || buttonTextWidth <= 0))
        {
            // A bar that would be cut off, or one without a visible
            // button, gives no way to stop recording, so the caller
            // must not guess another monitor or a stretched bar.
            throw new InvalidOperationException(
                "There is no room for a visible recording indicator and stop button.");
        }
        // Centred: with bounds left 0, monitor width 1920 and bar width 294, x is 0 + 1626 / 2 =
        // 813. The button below is in the bar's own coordinates, starting at the inset rather than
        // at the screen bounds.
        var panel = PixelRect.FromSize(bounds.Left + (bounds.Width - width) / 2, top, width, height);
        // The button owns its inset: inside the bar, and larger than
        // its own words.
        var button = new PixelRect(
            width - inset - buttonRoom, // its right edge against the bar's, inset with it
            inset,                     // its inset above it
            width - inset,
            height - Px(Edge96, dpi) - inset // the border and the inset below it
        );
        return new SessionPanelPlace(panel, button);
    }
}
