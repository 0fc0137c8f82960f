/*
 * A message laid over the session picture until it is taken down: why the session is paused, that
 * the host ended it, that no picture comes, or (the keyboard banner) what the keyboard does now. A
 * coloured edge on the left tells the kind. The main banner stands in the middle of the picture,
 * the keyboard banner near the top; the window moves the keyboard banner beside the main one when
 * both are up.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>A banner over the picture of a session window.</summary>
internal sealed class BannerOverlay : Control, IThemed
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

    private readonly bool _keyboard;
    private Size _client;

    /// <param name="keyboard">The keyboard banner, which stands near the top rather than in the middle.</param>
    public BannerOverlay(bool keyboard)
    {
        _keyboard = keyboard;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Visible = false;
        BackColor = Theme.TooltipBack;
        ForeColor = Theme.Text;
    }

    /// <summary>Whether the banner is up.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsActive { get; private set; }

    /// <summary>What the banner shown last is about.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public BannerKind Kind { get; private set; }

    /// <summary>Puts the message up, or replaces the one that is up, laid out for the window's client size.</summary>
    public void ShowMessage(BannerKind kind, string text, Size client)
    {
        Kind = kind;
        Text = text ?? string.Empty;
        IsActive = true;
        Fit(client);
        Visible = true;
        BringToFront();
        Invalidate();
    }

    /// <summary>Takes the message down.</summary>
    public void HideMessage()
    {
        IsActive = false;
        Visible = false;
    }

    /// <summary>Sizes the banner to its text within the client area and puts it in its place.</summary>
    public void Fit(Size client)
    {
        _client = client;
        var pad = LogicalToDeviceUnits(16);
        var edge = LogicalToDeviceUnits(4);
        var width = Math.Max(1, Math.Min(LogicalToDeviceUnits(560), client.Width - 2 * pad));
        var text = TextRenderer.MeasureText(Text, Theme.Font(this, 10.5f), new Size(Math.Max(1, width - 2 * pad - edge), int.MaxValue), Flags);
        var height = Math.Min(Math.Max(1, client.Height), text.Height + 2 * pad);
        var top = _keyboard
            ? Math.Min(LogicalToDeviceUnits(56), Math.Max(0, client.Height - height))
            : Math.Max(0, (client.Height - height) / 2);
        SetBounds(Math.Max(0, (client.Width - width) / 2), top, width, height);
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (IsActive)
        {
            Fit(_client);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Color.Black);
        var radius = LogicalToDeviceUnits(8);
        Theme.FillRounded(g, Theme.TooltipBack, new RectangleF(0, 0, Width - 1, Height - 1), radius);
        var edge = LogicalToDeviceUnits(4);
        Theme.FillRounded(g, Accent(Kind), new RectangleF(0, 0, edge * 2, Height - 1), edge);
        using (var cover = new SolidBrush(Theme.TooltipBack))
        {
            g.FillRectangle(cover, edge, 0, edge, Height);
        }
        var pad = LogicalToDeviceUnits(16);
        TextRenderer.DrawText(g, Text, Theme.Font(this, 10.5f),
            new Rectangle(pad + edge, pad, Width - 2 * pad - edge, Height - 2 * pad), Theme.Text, Flags);
    }

    /// <summary>The colour of the edge for each kind of message.</summary>
    private static Color Accent(BannerKind kind) => kind switch
    {
        BannerKind.Paused => Theme.Gold,
        BannerKind.Ended => Theme.Danger,
        BannerKind.Stalled => Theme.Warning,
        _ => Theme.Limited,
    };
}
