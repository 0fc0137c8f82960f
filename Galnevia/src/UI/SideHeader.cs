/*
 * Paints the device-list header: a translated title on the left and a hosted refresh button.
 * OnLayout keeps the button 30 units square, 10 from the right edge and vertically centred. The
 * title's box ends at the button's left edge, so painting reads the position that layout gave it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>The frame above the device list: the title on the left, the refresh on the right.</summary>
internal sealed class SideHeader : Panel, IThemed
{
    /// <summary>
    /// The title is translated once when the header is built, and a later language change does not
    /// reach it.
    /// </summary>
    private readonly string _title = Tr.T("Devices");

    /// <summary>Puts <paramref name="refresh"/> at the right-hand end of the frame it opens.</summary>
    public SideHeader(IconButton refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);

        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        RefreshButton = refresh;
        Controls.Add(refresh);
    }

    /// <summary>The control that asks for a fresh list.</summary>
    internal IconButton RefreshButton { get; }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        int side = LogicalToDeviceUnits(30);
        RefreshButton.SetBounds(Width - side - LogicalToDeviceUnits(10), (Height - side) / 2, side, side);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        TextRenderer.DrawText(g, _title, Theme.SemiboldFont(this, 11f),
            new Rectangle(LogicalToDeviceUnits(16), 0,
                          Math.Max(0, RefreshButton.Left - LogicalToDeviceUnits(16)), Height),
            Theme.Text, BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPrefix);

        // The join between the frame and the rows under it, drawn once rather than on each of them.
        using var rule = new SolidBrush(Theme.Mix(BackColor, Color.Black, 0.3));
        // A single unscaled pixel runs along the bottom edge, in the header colour mixed with
        // black.
        g.FillRectangle(rule, 0, Height - 1, Width, 1);
    }
}
