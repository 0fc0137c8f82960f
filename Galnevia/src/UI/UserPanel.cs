/*
 * Draws the account corner in OnPaint, except for the sign-out button it is handed and hosts as a
 * child. OnLayout pins that button 10 units from the right edge and centres it vertically. OnPaint
 * then draws the gradient monogram disc with a notched presence dot, the initial from Initial, and
 * the name fitted into the space up to the button's left edge. Painting therefore relies on layout
 * having placed the button first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>The account corner: a lettered monogram with a presence dot, a name, and a sign-out.</summary>
internal sealed class UserPanel : Panel, IThemed
{
    private readonly string _name;

    /// <summary>Builds the corner for <paramref name="userName"/>, carrying <paramref name="signOut"/> in
    /// its right-hand end.</summary>
    public UserPanel(string userName, IconButton signOut)
    {
        ArgumentNullException.ThrowIfNull(signOut);

        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Mix(Theme.Base, Theme.Surface, 0.35);
        _name = userName;
        SignOut = signOut;
        Controls.Add(signOut);
    }

    /// <summary>The control that ends the session when pressed.</summary>
    internal IconButton SignOut { get; }

    /// <summary>The letter on the monogram for <paramref name="name"/>: its first letter or digit, or a
    /// question mark for a name that has neither and so gives one nothing to draw.</summary>
    internal static string Initial(string name)
    {
        // default(char) is never a letter or digit, so it can only mean none was found. For
        // example, "  jane" gives "J" and "***" gives "?".
        char first = name.FirstOrDefault(char.IsLetterOrDigit);
        return first == default ? "?" : char.ToUpperInvariant(first).ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        int side = LogicalToDeviceUnits(32);
        SignOut.SetBounds(Width - side - LogicalToDeviceUnits(10), (Height - side) / 2, side, side);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        int diameter = LogicalToDeviceUnits(34);
        var disc = new RectangleF(LogicalToDeviceUnits(10), (Height - diameter) / 2f, diameter, diameter);

        var prior = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var gradient = new LinearGradientBrush(disc, Theme.GoldHover, Theme.GoldPressed, 45f))
        {
            g.FillEllipse(gradient, disc);
        }

        // A presence dot set into a notch at the lower right of the disc.
        int marker = LogicalToDeviceUnits(10);
        // The dot sits 1 unit past the disc's lower right, so it overhangs the rim slightly.
        var notched = new RectangleF(disc.Right - marker + LogicalToDeviceUnits(1),
                                     disc.Bottom - marker + LogicalToDeviceUnits(1), marker, marker);

        using (var punch = new SolidBrush(BackColor))
        {
            // A 16-across circle in the panel colour (10 plus 3 on each side) is painted first to
            // cut a ring out of the disc, so the dot reads as set into a notch. This step has to
            // come after the disc and before the dot.
            g.FillEllipse(punch, RectangleF.Inflate(notched,
                LogicalToDeviceUnits(3), LogicalToDeviceUnits(3)));
        }
        // The dot always uses the Online colour.
        using (var dot = new SolidBrush(Theme.Online))
        {
            g.FillEllipse(dot, notched);
        }

        g.SmoothingMode = prior;
        TextRenderer.DrawText(g, Initial(_name), Theme.SemiboldFont(this, 11f),
            Rectangle.Round(disc), Theme.OnGold,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
            | TextFormatFlags.NoPadding);

        // The name takes whatever is left between the disc and the button.
        int left = (int)disc.Right + LogicalToDeviceUnits(10);
        // At 100% scaling and a width of 240, the text starts at 10 + 34 + 10 = 54 and the button
        // at 240 - 32 - 10 = 198. The name gets 198 - 54 - 6 = 138 and is cut with an ellipsis
        // past that.
        int width = Math.Max(0, SignOut.Left - left - LogicalToDeviceUnits(6));
        TextRenderer.DrawText(g, _name, Theme.SemiboldFont(this, 9.75f),
            new Rectangle(left, 0, width, Height), Theme.Text, BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
