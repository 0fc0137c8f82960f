/*
 * Stacks a fixed set of rail buttons down a narrow column and marks which one is open. Open sets
 * the Active flag on one button and repaints. OnLayout places the buttons as centred squares.
 * OnPaint reads Opened, the button with the flag set, to draw the gold bar beside it and a short
 * rule under the first button. The buttons hold their own Active state, which this panel both
 * writes and reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>A strip of rail buttons stacked from the top. The chosen one carries the gold bar at the rail's
/// left edge, and a short rule sets the first one apart from the rest.</summary>
internal sealed class NavRail : Panel, IThemed
{
    private readonly RailButton[] _tabs;

    /// <summary>Lays <paramref name="tabs"/> out in order.</summary>
    /// <exception cref="ArgumentException">There is nothing to show.</exception>
    public NavRail(params RailButton[] tabs)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        // An empty array is refused here because the constructor opens tabs[0], painting reads
        // _tabs[0], and Opened needs one active tab.
        if (tabs.Length == 0) { throw new ArgumentException("A rail needs a tab.", nameof(tabs)); }

        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Base;
        _tabs = tabs;
        Controls.AddRange(tabs);
        // A fresh rail opens on its first tab.
        Open(tabs[0]);
    }

    /// <summary>The tab whose page is on show.</summary>
    internal RailButton Opened => _tabs.First(tab => tab.Active);

    /// <summary>Turns <paramref name="tab"/> into the one on show; the rest give their spot back.</summary>
    public void Open(RailButton tab)
    {
        ArgumentNullException.ThrowIfNull(tab);
        // Clears every other tab's flag in the same pass, so at most one tab is active. Callers
        // pass one of this rail's own tabs; any other tab leaves none active, and Opened then
        // throws on the next paint.
        foreach (var other in _tabs) { other.Active = other == tab; other.Invalidate(); }
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        int side = LogicalToDeviceUnits(48);
        int x = (Width - side) / 2;
        int gap = LogicalToDeviceUnits(8);
        int oneGap = LogicalToDeviceUnits(18);

        int top = LogicalToDeviceUnits(12);
        for (int i = 0; i < _tabs.Length; i++)
        {
            // The first tab steps further off the rest than they do off each other.
            _tabs[i].SetBounds(x, top, side, side);
            // At 100% scaling, tab one spans 12 to 60, tab two starts at 60 + 18 = 78, and tab
            // three starts at 78 + 48 + 8 = 134.
            top += side + (i == 0 ? oneGap : gap);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        var on = Opened;
        // The bar starts 4 units left of the panel, so only its right half shows. That half is a
        // 4-wide rounded tab, inset 4 from the top and bottom of the open button.
        Theme.FillRounded(g, Theme.Gold,
            new RectangleF(-LogicalToDeviceUnits(4), on.Top + LogicalToDeviceUnits(4),
                           LogicalToDeviceUnits(8), on.Height - LogicalToDeviceUnits(8)),
            LogicalToDeviceUnits(4));

        // A short rule just below the first tab, setting it apart from the ones after it.
        var first = _tabs[0];
        var width = LogicalToDeviceUnits(32);
        using var rule = new SolidBrush(Theme.Mix(Theme.Base, Theme.Divider, 0.7));
        // The rule sits 8 below the first tab, inside the wider 18 gap that OnLayout leaves there.
        g.FillRectangle(rule, (Width - width) / 2, first.Bottom + LogicalToDeviceUnits(8),
            width, LogicalToDeviceUnits(2));
    }
}
