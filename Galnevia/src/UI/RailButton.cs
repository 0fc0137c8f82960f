/*
 * Paints one rail tab itself as a filled shape with a centred glyph. Its fill, ink and corner
 * radius follow two flags: Active, which the owning rail sets, and a hover flag that the mouse
 * events keep. A change to either flag shows only after an Invalidate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>One place on the rail: a round button showing the view a click takes you to.</summary>
/// <remarks>
/// It squares off while it is hovered or holds its place.
/// </remarks>
internal sealed class RailButton : Control, IThemed
{
    private bool _hover;

    /// <summary>Builds a tab whose picture is <paramref name="glyph"/> and which announces itself as
    /// <paramref name="hint"/>.</summary>
    public RailButton(Glyph glyph, string hint)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        // The tab is neither selectable nor in the tab order, so clicking it does not move focus
        // onto it.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;

        Glyph = glyph;
        Hint = hint;
        AccessibleName = hint;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
        Size = new Size(48, 48);
    }

    /// <summary>The view this tab opens.</summary>
    public Glyph Glyph { get; }

    /// <summary>Its hint, also given to a screen reader as the button's name.</summary>
    public string Hint { get; }

    /// <summary>Whether the view it opens is the one on show.</summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Active { get; set; }

    /// <summary>Runs the tab as though it had been clicked.</summary>
    internal void Press()
    {
        // A disabled tab ignores Press, as it would ignore a real click.
        if (Enabled) { OnClick(EventArgs.Empty); }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The control is cleared to the parent's colour so the corners outside the rounded shape
        // blend into the rail.
        g.Clear(Parent?.BackColor ?? Theme.Base);

        bool lit = Active || _hover;
        var fill = Active ? Theme.Gold : _hover ? Theme.Selected : Theme.Window;
        // A radius of Width / 2 turns the 48-wide tab into a circle of radius 24. Lit tabs use 16,
        // which gives a rounded square.
        Theme.FillRounded(g, fill,
            new RectangleF(0, 0, Width, Height), lit ? LogicalToDeviceUnits(16) : Width / 2f);

        int side = LogicalToDeviceUnits(22);
        var ink = Active ? Theme.OnGold : _hover ? Theme.GoldHover : Theme.TextSoft;
        Icons.Draw(g, Glyph,
            new RectangleF((Width - side) / 2f, (Height - side) / 2f, side, side), ink);
    }
}
