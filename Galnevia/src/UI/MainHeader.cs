/*
 * Paints the strip naming the current device: a monitor icon, then the device name or a "Devices"
 * title. Once a device is set, a divider, a coloured dot and a status word follow. Setting Device
 * repaints the strip, and the rest is worked out on each paint from the current width. The status
 * is measured first so the name takes only what is left.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>The strip above the device screen: the device being worked on and its status.</summary>
internal sealed class MainHeader : Panel, IThemed
{
    private DeviceRow? _device;

    /// <summary>Builds an empty strip showing "Devices".</summary>
    public MainHeader()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Window;
    }

    /// <summary>The device being worked on, or <see langword="null"/> when there is none to name.</summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public DeviceRow? Device
    {
        get => _device;
        set { _device = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        // The join between the strip and the screen, echoing the one under the side header.
        using (var rule = new SolidBrush(Theme.Mix(BackColor, Color.Black, 0.3)))
        {
            g.FillRectangle(rule, 0, Height - 1, Width, 1);
        }

        int left = LogicalToDeviceUnits(16);
        const int gap = 10;
        int right = LogicalToDeviceUnits(gap);

        int icon = LogicalToDeviceUnits(20);
        // The monitor icon is always drawn in the Offline colour.
        Icons.Draw(g, Glyph.Monitor, new RectangleF(left, (Height - icon) / 2f, icon, icon), Theme.Offline);
        left += icon + right;

        string title = _device?.Name ?? Tr.T("Devices");
        var bold = Theme.SemiboldFont(this, 11f);
        // "This PC" takes precedence over the online state for the word, but the dot drawn further
        // down still follows Online.
        string status = _device is null ? string.Empty : _device.ThisPc ? Tr.T("This PC") : _device.Online ? Tr.T("Online") : Tr.T("Offline");

        // The name gives way rather than the status, so the status always keeps its room.
        var label = Theme.Font(this, 9f);
        int statusWidth = status.Length == 0
            ? 0 : TextRenderer.MeasureText(status, label).Width + LogicalToDeviceUnits(40);
        // At 100% scaling, a width of 400 and a status 40 wide give the name at most 400 - 46 - 80
        // - 16 = 258. A shorter name keeps its own width, so the divider follows it closely.
        int nameWidth = Math.Min(
            TextRenderer.MeasureText(title, bold).Width,
            Math.Max(0, Width - left - statusWidth - LogicalToDeviceUnits(16)));
        TextRenderer.DrawText(g, title, bold,
            new Rectangle(left, 0, nameWidth, Height), Theme.Text, BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (status.Length == 0) { return; }

        left += nameWidth + LogicalToDeviceUnits(12);
        using (var divider = new SolidBrush(Theme.Divider))
        {
            g.FillRectangle(divider, left, (Height - LogicalToDeviceUnits(24)) / 2,
                1, LogicalToDeviceUnits(24));
        }
        left += LogicalToDeviceUnits(12);

        int dot = LogicalToDeviceUnits(8);
        var prior = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The status is empty exactly when there is no device, so past the early return _device is
        // set.
        using (var lit = new SolidBrush(_device!.Online ? Theme.Online : Theme.Offline))
        {
            g.FillEllipse(lit, left, (Height - dot) / 2f, dot, dot);
        }
        g.SmoothingMode = prior;

        left += dot + LogicalToDeviceUnits(6);
        TextRenderer.DrawText(g, status, label,
            new Rectangle(left, 0, Math.Max(0, Width - left), Height),
            Theme.Muted, BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPrefix);
    }
}
