/*
 * Draws the client's line-art icons with GDI+ at any size. Draw squares and centres the caller's
 * cell, scales the 24-unit grid to it, and builds one pen and one brush in the caller's colour.
 * Paint then draws the chosen glyph's fixed coordinates with them. Rounded shares the
 * rounded-rectangle outline with several glyphs. The graphics state is saved before drawing and
 * restored afterwards, so the caller's transform and quality settings come back unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Galnevia.Client.UI;

/// <summary>
/// Vector glyphs for the client, drawn with GDI+. They scale from one cell, whatever size the
/// caller gives it. A <see cref="Glyph.None" /> draws nothing, which is what a text-only
/// <see cref="ThemedButton" /> relies on.
/// </summary>
internal static class Icons
{
    // Every path below is in a 24x24 grid and is drawn fitted in the smaller side of the cell and
    // centred: the call sizes the cells, the glyphs do not stretch with a non-square call.
    private const float Grid = 24;

    /// <summary>Draws <paramref name="glyph" /> in <paramref name="colour" /> over the
    /// <paramref name="bounds" />, stroking its line work with <paramref name="stroke" /> units in
    /// the 24x24 grid.</summary>
    /// <param name="graphics">The surface they are drawn on; smoothing and pixel offset are set on
    /// it and restored.</param>
    /// <param name="glyph">What to draw; <see cref="Glyph.None" /> draws nothing.</param>
    /// <param name="bounds">The cell, squared (the smaller side) and centred.</param>
    /// <param name="colour">The glyph's colour at full opacity; the caller holds the dimming.</param>
    /// <param name="stroke">The line work's width, in grid units.</param>
    public static void Draw(Graphics graphics, Glyph glyph, RectangleF bounds, Color colour, float stroke = 1.8f)
    {
        // An empty or inverted cell would scale to nothing or flip the glyph, so it is skipped,
        // just as None is.
        if (glyph is Glyph.None || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        GraphicsState state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Example: a 40×30 cell at (10, 5) gives side 30. The origin moves to (15, 5) and the
            // scale is 30 / 24 = 1.25.
            float side = Math.Min(bounds.Width, bounds.Height);
            graphics.TranslateTransform(bounds.Left + (bounds.Width - side) / 2,
                bounds.Top + (bounds.Height - side) / 2);
            // The pen width is in world units, so it scales too. The default 1.8 becomes 2.25
            // pixels in the example above.
            graphics.ScaleTransform(side / Grid, side / Grid);
            using Pen pen = new(colour, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            using SolidBrush brush = new(colour);
            // The pen and brush are disposed once Paint returns, and the saved state is restored
            // even if drawing throws.
            Paint(graphics, glyph, pen, brush);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    // The paths themselves, in the 24x24 grid; what the call did to size and centre them is the
    // only thing this leaves out.
    private static void Paint(Graphics g, Glyph glyph, Pen pen, Brush brush)
    {
        // A value with no case here draws nothing. None never gets this far.
        switch (glyph)
        {
            case Glyph.Bulb:
                // The hint: the bulb, then its two lines of filament.
                g.DrawBeziers(pen, new PointF[]
                {
                    new(9, 16), new(9, 13), new(5, 13), new(5, 9),
                    new(5, 0), new(19, 0), new(19, 9),
                    new(19, 13), new(15, 13), new(15, 16)
                });
                g.DrawLine(pen, 9, 18, 15, 18);
                g.DrawLine(pen, 11, 21, 13, 21);
                break;
            case Glyph.Monitor:
                Rounded(g, pen, 3, 4, 18, 12, 2);       // the screen outline
                g.DrawLine(pen, 8, 20, 16, 20);         // the stand foot
                g.DrawLine(pen, 12, 16, 12, 20);        // the stand neck
                break;
            case Glyph.Refresh:
                // The arc starts straight up (−90°) and runs 290° clockwise, leaving a 70° gap.
                // The chevron below sits on the arc's start point at (12, 4).
                g.DrawArc(pen, 4, 4, 16, 16, -90, 290);
                g.DrawLines(pen, new PointF[] { new(9.5f, 1.5f), new(12.5f, 4), new(9.5f, 6.8f) });
                break;
            case Glyph.Search:
                g.DrawEllipse(pen, 4.5f, 4.5f, 13, 13);
                g.DrawLine(pen, 15.8f, 15.8f, 20, 20);
                break;
            case Glyph.Pulse:
                // A flat line, a spike up to y 4, a dip down to y 20, then flat again.
                g.DrawLines(pen, new PointF[] { new(3, 12), new(7, 12), new(10, 4), new(14, 20), new(17, 12), new(21, 12) });
                break;
            case Glyph.Terminal:
                Rounded(g, pen, 3, 4, 18, 16, 2);
                // A prompt chevron, followed by a cursor line at the same baseline, y 15.
                g.DrawLines(pen, new PointF[] { new(7, 9), new(10, 12), new(7, 15) });
                g.DrawLine(pen, 13, 15, 17, 15);
                break;
            case Glyph.SignOut:
                using (GraphicsPath door = new())
                {
                    door.AddLine(9, 21, 5, 21);
                    // Each 4×4 arc rounds one corner of the door with radius 2. The door is left
                    // open on its right side.
                    door.AddArc(3, 17, 4, 4, 90, 90);
                    door.AddLine(3, 19, 3, 5);
                    door.AddArc(3, 3, 4, 4, 180, 90);
                    door.AddLine(5, 3, 9, 3);
                    g.DrawPath(pen, door);
                }
                g.DrawLines(pen, new PointF[] { new(16, 7), new(21, 12), new(16, 17) });
                // The arrow's shaft runs back from the chevron tip into the door.
                g.DrawLine(pen, 21, 12, 9, 12);
                break;
            case Glyph.Play:
                using (GraphicsPath tri = new())
                {
                    tri.AddPolygon(new PointF[] { new(7, 4.5f), new(20, 12), new(7, 19.5f) });
                    // The triangle is filled first and then stroked. The brush-made 2-unit pen has
                    // round joins that soften its corners, and its width ignores the stroke
                    // argument.
                    g.FillPath(brush, tri);
                    // thick round stroke for the same closed-corner feel the other glyphs have
                    using Pen corner = new(brush, 2f) { LineJoin = LineJoin.Round };
                    g.DrawPath(corner, tri);
                }
                break;
            case Glyph.Keyboard:
                Rounded(g, pen, 2, 6, 20, 12, 2);                       // the board
                foreach (float key in new[] { 6f, 10f, 14f, 18f })      // a row of keys
                {
                    g.DrawLine(pen, key, 10, key + 0.01f, 10);          // key caps as round dots
                }
                g.DrawLine(pen, 8, 14, 16, 14);                         // the space bar
                break;
            case Glyph.FullScreen:
                g.DrawLines(pen, new PointF[] { new(4, 9), new(4, 4), new(9, 4) });
                g.DrawLines(pen, new PointF[] { new(15, 4), new(20, 4), new(20, 9) });
                g.DrawLines(pen, new PointF[] { new(4, 15), new(4, 20), new(9, 20) });
                // The four corner brackets point outwards. Windowed draws the same corners turned
                // inwards.
                g.DrawLines(pen, new PointF[] { new(20, 15), new(20, 20), new(15, 20) });
                break;
            case Glyph.Windowed:
                g.DrawLines(pen, new PointF[] { new(9, 4), new(9, 9), new(4, 9) });
                g.DrawLines(pen, new PointF[] { new(15, 4), new(15, 9), new(20, 9) });
                g.DrawLines(pen, new PointF[] { new(4, 15), new(9, 15), new(9, 20) });
                g.DrawLines(pen, new PointF[] { new(20, 15), new(15, 15), new(15, 20) });
                break;
            case Glyph.Mouse:
                // A radius of 6 on a 12-wide body makes the top and bottom fully round.
                Rounded(g, pen, 6, 3, 12, 18, 6);
                g.DrawLine(pen, 12, 7, 12, 11);
                break;
            case Glyph.Plug:
                g.DrawLine(pen, 9, 2.5f, 9, 8);
                g.DrawLine(pen, 15, 2.5f, 15, 8);
                using (GraphicsPath head = new())
                {
                    head.AddLine(6, 8, 18, 8);
                    head.AddLine(18, 8, 18, 11);
                    // The 12×12 arc is centred at (12, 11). Sweeping from 0° to 180° draws its
                    // lower half, so the plug head reaches down to y 17, where the cord begins.
                    head.AddArc(6, 5, 12, 12, 0, 180);
                    head.CloseFigure();
                    g.DrawPath(pen, head);
                }
                g.DrawLine(pen, 12, 17, 12, 21.5f);
                break;
            case Glyph.Close:
                g.DrawLine(pen, 6, 6, 18, 18);
                g.DrawLine(pen, 18, 6, 6, 18);
                break;
            case Glyph.Trash:
                g.DrawLine(pen, 3.5f, 6, 20.5f, 6);
                g.DrawLines(pen, new PointF[] { new(8.5f, 6), new(8.5f, 3.5f), new(15.5f, 3.5f), new(15.5f, 6) });
                // The body narrows from 5.5–18.5 at the lid to 6.5–17.5 at the bottom.
                g.DrawLines(pen, new PointF[] { new(5.5f, 6), new(6.5f, 20.5f), new(17.5f, 20.5f), new(18.5f, 6) });
                g.DrawLine(pen, 10, 10.5f, 10, 16);
                g.DrawLine(pen, 14, 10.5f, 14, 16);
                break;
            case Glyph.Key:
                // The bow's centre is (7.5, 15.5), and the shaft runs from its edge at 45° to the
                // top-right.
                g.DrawEllipse(pen, 2.5f, 10.5f, 10, 10);        // the bow
                g.DrawLine(pen, 11, 12, 20.5f, 2.5f);           // the shaft
                g.DrawLines(pen, new PointF[] { new(15.5f, 7.5f), new(18.5f, 10.5f), new(21.5f, 7.5f), new(18.5f, 4.5f) });
                break;
            case Glyph.Shield:
                using (GraphicsPath outline = new())
                {
                    outline.AddLine(12, 3, 20, 6);
                    outline.AddLine(20, 6, 20, 12);
                    // Two mirrored curves meet in the shield's point at (12, 21). The straight
                    // sides and the top slope close the outline.
                    outline.AddBezier(20, 12, 20, 16.5f, 16.6f, 20.3f, 12, 21);
                    outline.AddBezier(12, 21, 7.4f, 20.3f, 4, 16.5f, 4, 12);
                    outline.AddLine(4, 12, 4, 6);
                    outline.CloseFigure();
                    g.DrawPath(pen, outline);
                }
                g.DrawLines(pen, new PointF[] { new(9, 12), new(11, 14), new(15, 10) });
                break;
            case Glyph.Warning:
                using (GraphicsPath triangle = new())
                {
                    triangle.AddPolygon(new PointF[] { new(12, 3.5f), new(21.5f, 20), new(2.5f, 20) });
                    g.DrawPath(pen, triangle);
                }
                g.DrawLine(pen, 12, 9.5f, 12, 13.5f);
                // A 0.05-long line with round caps draws the exclamation dot.
                g.DrawLine(pen, 12, 16.8f, 12, 16.85f);
                break;
            case Glyph.Tick:
                g.DrawLines(pen, new PointF[] { new(5, 12.5f), new(10, 17.5f), new(19, 7) });
                break;
            case Glyph.Copy:
                Rounded(g, pen, 9, 9, 12, 12, 2);               // the front sheet
                using (GraphicsPath back = new())               // the back sheet's two free sides
                {
                    // The back sheet has only its left and top sides, with one rounded corner, so
                    // it reads as lying behind the front sheet.
                    back.AddLine(5, 15, 5, 7);
                    back.AddArc(5, 5, 4, 4, 180, 90);
                    back.AddLine(7, 5, 15, 5);
                    g.DrawPath(pen, back);
                }
                break;
            case Glyph.Plus:
                g.DrawLine(pen, 12, 5, 12, 19);
                g.DrawLine(pen, 5, 12, 19, 12);
                break;
            case Glyph.Minus:
                g.DrawLine(pen, 5, 12, 19, 12);
                break;
            case Glyph.Gear:
                // There are eight teeth, 45° apart. Tooth 0 runs from (18.5, 12) to (21.3, 12),
                // and tooth 2 runs from (12, 18.5) to (12, 21.3).
                for (int tooth = 0; tooth < 8; tooth++)
                {
                    double angle = tooth * Math.PI / 4;
                    float x = (float)Math.Cos(angle), y = (float)Math.Sin(angle);
                    g.DrawLine(pen, 12 + x * 6.5f, 12 + y * 6.5f, 12 + x * 9.3f, 12 + y * 9.3f);
                }
                // The 13-wide ring has radius 6.5 around (12, 12), so it meets the inner ends of
                // the teeth. The inner hole has radius 3.
                g.DrawEllipse(pen, 5.5f, 5.5f, 13, 13);
                g.DrawEllipse(pen, 9, 9, 6, 6);
                break;
            case Glyph.History:
                // The sweep runs from 200° through 300° and ends at 140°.
                g.DrawArc(pen, 3, 3, 18, 18, 200, 300);                             // the sweep, gap at the top-left
                g.DrawLines(pen, new PointF[] { new(2, 5.2f), new(3.5f, 8.9f), new(7.3f, 8) });   // its hand
                g.DrawLines(pen, new PointF[] { new(12, 7.5f), new(12, 12), new(15.2f, 14) });    // the clock hand
                break;
            case Glyph.ArrowOut:
                g.DrawLine(pen, 6.5f, 17.5f, 17, 7);            // the shaft, lower-left to upper-right
                g.DrawLines(pen, new PointF[] { new(9, 7), new(17, 7), new(17, 15) });   // its head
                break;
            case Glyph.ArrowIn:
                g.DrawLine(pen, 17.5f, 6.5f, 7, 17);            // the shaft, upper-right to lower-left
                g.DrawLines(pen, new PointF[] { new(7, 9), new(7, 17), new(15, 17) });   // its head
                break;
            case Glyph.Info:
                g.DrawEllipse(pen, 3, 3, 18, 18);
                g.DrawLine(pen, 12, 11, 12, 16.5f);
                // A near-zero line draws as a round dot above the stem.
                g.DrawLine(pen, 12, 7.8f, 12, 7.85f);
                break;
            case Glyph.Pencil:
                g.DrawPolygon(pen, new PointF[] { new(3.5f, 20.5f), new(4.9f, 15.1f), new(16, 4), new(20, 8), new(8.9f, 19.1f) });
                // The band is offset 2.4 units in from the pencil's end edge (16, 4)–(20, 8) and
                // runs parallel to it.
                g.DrawLine(pen, 13.6f, 6.4f, 17.6f, 10.4f);
                break;
        }
    }

    // One place for the rounded rectangle the icons keep using.
    private static void Rounded(Graphics g, Pen pen, float x, float y, float width, float height, float radius)
    {
        using GraphicsPath path = Theme.RoundedRectangle(new RectangleF(x, y, width, height), radius);
        // Only the outline is drawn, and the path is disposed as soon as it is drawn.
        g.DrawPath(pen, path);
    }
}
