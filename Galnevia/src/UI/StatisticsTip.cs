/*
 * Draws session statistics rows in one borderless tool window owned by the owner's form. Show
 * stores the latest rows, owner and point. Only when these differ from the last call and the owner
 * is visible does it size the window with Measure, keep it on screen and show it. The window's
 * OnPaint then draws the rows through Render. Measure and Render step through the rows with the
 * same margins and gaps, so the measured size fits what is drawn. Hide clears the owner, and
 * IsOpen reports exactly that.
 */
namespace Galnevia.Client.UI;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Galnevia.Client.Sessions;

/// <summary>
/// The tooltip with the session statistics. Its rows are drawn by hand, in a window that
/// does not take activation.
/// </summary>
internal sealed class StatisticsTip : IDisposable
{
    /// <summary>
    /// The same flags both measure and draw, so measured widths match the drawn text. NoPrefix
    /// keeps '&amp;' literal.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

    internal const int CaptionIndent = 8;

    private readonly TipWindow _tip = new();
    private IReadOnlyList<BarRow> _rows = Array.Empty<BarRow>();
    private Font _font = Theme.Font(9);
    private Control? _owner;
    private Point _location;

    public bool IsOpen => _owner is not null;

    /// <summary>
    /// Shows the rows at <paramref name="location"/> of <paramref name="owner"/>, kept inside
    /// the screen. The tip is only updated when the owner, the place or the rows have changed.
    /// </summary>
    public void Show(IReadOnlyList<BarRow> rows, Control owner, Point location)
    {
        // Compares the drawn strings, each row's value state and the badges as flat sequences. A
        // new font alone does not count as a change.
        bool changed = !(_owner == owner
            && _location == location
            && _rows.SelectMany(Words).SequenceEqual(rows.SelectMany(Words))
            && _rows.Select(row => row.Value?.State).SequenceEqual(rows.Select(row => row.Value?.State))
            && _rows.SelectMany(row => row.Badges ?? Array.Empty<BarValue>())
                .SequenceEqual(rows.SelectMany(row => row.Badges ?? Array.Empty<BarValue>())));
        var font = Theme.Font(owner, 9f);

        // Stored even when nothing changed or the owner is hidden, so the next call is compared
        // against this one. IsOpen is then true even if nothing was shown.
        _rows = rows;
        _font = font;
        _owner = owner;
        _location = location;

        if (changed && owner.Visible)
        {
            Form? host = owner.FindForm();
            if (host is not null)
            {
                // Resized first, because the clamping below reads the new Width and Height.
                _tip.UpdateRows(rows, font);

                // Kept inside the screen that the point is in.
                Point screen = owner.PointToScreen(location);
                Rectangle area = Screen.FromPoint(screen).WorkingArea;
                // Clamping example: with a working area of 0–1920, a 300 px wide tip and screen x
                // 1800, Min gives 1620, so the right edge stays on screen. Max keeps the left edge
                // inside when the tip is wider than the area.
                _tip.Location = new Point(
                    Math.Max(area.Left, Math.Min(screen.X, area.Right - _tip.Width)),
                    Math.Max(area.Top, Math.Min(screen.Y, area.Bottom - _tip.Height)));
                // Show(host) makes the host form the tip's owner. Later updates only resize, move
                // and repaint the window that is already visible.
                if (!_tip.Visible)
                    _tip.Show(host);
            }
        }
    }

    // Every string on the tip, in the order it is drawn.
    private static IEnumerable<string> Words(BarRow row)
    {
        // The label and value are joined as one string, so "Speed" with value "12" is compared as
        // "Speed: 12".
        yield return row.Label + (row.Value is { } value ? ": " + value.Text : "");
        if (row.Caption is not null) yield return row.Caption;
        foreach (BarValue badge in row.Badges ?? Array.Empty<BarValue>())
            yield return badge.Text;
    }

    public void Hide()
    {
        if (_owner is not null)
        {
            // The null check makes a second Hide, or the Hide inside Dispose, do nothing.
            _tip.Hide();
            _owner = null;
        }
    }

    public void Dispose()
    {
        Hide();
        _tip.Dispose();
    }

    // The smaller font used for the captions.
    private static Font Small(Font font) =>
        new(font.FontFamily, font.Size * 8f / 9f, font.Style, font.Unit);

    // The size the tip needs for these rows.
    public static Size Measure(IReadOnlyList<BarRow> rows, Font font)
    {
        using Font small = Small(font);
        int width = 0;
        // Starts at 10 for the 5 px margin above and below the rows that Render uses.
        int height = 10;
        foreach (BarRow row in rows)
        {
            // There is a 24 px gap between the label and the value drawn against the right edge. A
            // 60 px label and a 40 px value need 124 px, and 144 px with the outer margins.
            int widest = Width(row.Label, font) + (row.Value is { } value ? 24
                                + Width(value.Text, font) : 0);
            width = Math.Max(width, widest);
            height += font.Height + 4;
            if (row.Caption is not null)
            {
                // Small makes captions 8/9 the size, so a 9 pt font
                // gives 8 pt captions.
                width = Math.Max(width, CaptionIndent + Width("└ " + row.Caption, small));
                height += small.Height + 3;
            }
            foreach (BarValue badge in row.Badges ?? Array.Empty<BarValue>())
            {
                width = Math.Max(width, Width(badge.Text, font) + 12);
                // Adds 8 per badge, which is Render's pill height of font.Height + 4 plus the 4 px
                // gap after it.
                height += font.Height + 8;
            }
        }
        // The extra 20 is the 10 px margin on each side that Render takes off with left + 10 and
        // width − 20.
        return new Size(width + 20, height);
    }
    private static int Width(string text, Font font) =>
        TextRenderer.MeasureText(text, font, Size.Empty, Flags).Width;
    public static void Render(Graphics graphics, IReadOnlyList<BarRow> rows,
        Font font, Rectangle bounds)
    {
        using var back = new SolidBrush(Theme.TooltipBack);
        using var border = new Pen(Theme.Divider);
        using Font small = Small(font);

        graphics.FillRectangle(back, bounds);
        // One pixel less in each direction, because DrawRectangle draws one pixel past its width
        // and height.
        graphics.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);

        int left = bounds.Left + 10;
        int top = bounds.Top + 5;
        int width = bounds.Width - 20;
        foreach (BarRow row in rows)
        {
            Rectangle line = new(left, top, width, font.Height + 4);
            // The label and the value share one line rectangle: the label is left-aligned and the
            // value is right-aligned in its state colour.
            TextRenderer.DrawText(graphics, row.Label, font, line, Theme.TextSoft, Flags);
            if (row.Value is { } value)
                TextRenderer.DrawText(graphics, value.Text, font, line, Theme.Of(value.State),
                    Flags | TextFormatFlags.Right);
            top += line.Height;

            if (row.Caption is not null)
            {
                TextRenderer.DrawText(graphics, "└ " + row.Caption, small,
                    new Rectangle(left + CaptionIndent, top, width - CaptionIndent,
                        small.Height + 3),
                    Theme.Muted, Flags);
                top += small.Height + 3;
            }

            foreach (BarValue badge in row.Badges ?? Array.Empty<BarValue>())
            {
                Color tone = Theme.Of(badge.State);
                Rectangle pill = new(left, top, Width(badge.Text, font) + 12,
                    font.Height + 4);
                using GraphicsPath path = new();
                // Four 8 px arcs, one per corner, go clockwise from the top left, and CloseFigure
                // joins them into a rounded pill.
                path.AddArc(pill.Left, pill.Top, 8, 8, 180, 90);
                path.AddArc(pill.Right - 8, pill.Top, 8, 8, 270, 90);
                path.AddArc(pill.Right - 8, pill.Bottom - 8, 8, 8, 0, 90);
                path.AddArc(pill.Left, pill.Bottom - 8, 8, 8, 90, 90);
                path.CloseFigure();
                using var wash = new SolidBrush(Theme.Mix(Theme.TooltipBack, tone, 0.25));
                graphics.FillPath(wash, path);
                // The text is inset 6 px on each side, which is the 12 added to the pill's width.
                TextRenderer.DrawText(graphics, badge.Text, font,
                    Rectangle.Inflate(pill, -6, 0), tone, Flags);
                top += pill.Height + 4;
            }
        }
    }

    private sealed class TipWindow : Form
    {
        private IReadOnlyList<BarRow> _rows = Array.Empty<BarRow>();
        private Font _font = Theme.Font(9);

        public TipWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // No auto-scaling, so the pixel sizes from Measure are applied as they are.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
        }

        // Showing the tip does not activate it.
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.ExStyle |= 0x00000080   // WS_EX_TOOLWINDOW
                                     | 0x08000000;   // WS_EX_NOACTIVATE
                return createParams;
            }
        }

        // WM_MOUSEACTIVATE → MA_NOACTIVATE: a click on the tip does not take activation
        // from the window below it.
        protected override void WndProc(ref Message m)
        {
            // Returning here without calling base skips the default handling, so the click never
            // activates the tip.
            if (m.Msg == 0x0021 /* WM_MOUSEACTIVATE */)
            {
                m.Result = (IntPtr)3;
                return;
            }

            base.WndProc(ref m);
        }

        public void UpdateRows(IReadOnlyList<BarRow> rows, Font font)
        {
            _rows = rows;
            _font = font;
            // The window takes exactly the size Measure gives, and Invalidate repaints it with the
            // new rows.
            ClientSize = Measure(rows, font);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // ClientRectangle starts at 0,0, so Render's margins are relative to the window.
            Render(e.Graphics, _rows, _font, ClientRectangle);
        }
    }
}
