/*
 * Frames a borderless text box inside a rounded well. OnPaint fills the well and OnLayout places
 * the box in it, and both derive the well from Inner, so they stay aligned at any size. The box
 * takes the well's colour so it blends in, and a click anywhere on the panel hands focus to the
 * box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>The device search line: a rounded well holding a magnifier at the right and a box for the
/// search text.</summary>
internal sealed class SearchBox : Panel, IThemed
{
    /// <summary>Builds the well and its box.</summary>
    public SearchBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;

        Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Base,
                            ForeColor = Theme.Text, Font = Theme.Font(9.75f) };
        Box.PlaceholderText = Client.Localization.Tr.T("Find a device");
        Controls.Add(Box);

        Cursor = Cursors.IBeam;
        Click += delegate { Box.Focus(); };
    }

    /// <summary>The box the search text is typed into.</summary>
    internal TextBox Box { get; }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        var inner = Inner();
        int inset = LogicalToDeviceUnits(8);
        int height = Box.PreferredHeight;
        // At 100% scaling and a 260 by 40 panel, Inner is (10, 6, 240, 28). The box starts at 18
        // and is 240 - 36 = 204 wide, so it ends at 222, clear of the magnifier drawn from 226 to
        // 241.
        Box.SetBounds(inner.X + inset, inner.Y + (inner.Height - height) / 2,
            Math.Max(0, inner.Width - LogicalToDeviceUnits(36)), height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        var inner = Inner();
        Theme.FillRounded(g, Theme.Base, inner, LogicalToDeviceUnits(4));

        int glyph = LogicalToDeviceUnits(15);
        Icons.Draw(g, Glyph.Search,
            new RectangleF(inner.Right - glyph - LogicalToDeviceUnits(9),
                           inner.Y + (inner.Height - glyph) / 2f, glyph, glyph), Theme.Faint);
    }

    private Rectangle Inner() => new(LogicalToDeviceUnits(10), LogicalToDeviceUnits(6),
        Math.Max(0, Width - LogicalToDeviceUnits(20)), Math.Max(0, Height - LogicalToDeviceUnits(12)));
}
