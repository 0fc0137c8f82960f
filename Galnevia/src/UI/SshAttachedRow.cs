// The Login tab's attached SSH key row: a key mark, the key's name over the line that says
// where it is attached, and a Detach. The Detach is a real child button so that it has its
// own keyboard Tab stop.
//
// UI thread only.

using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>One attached key row: the key's name, its attached line, and the Detach button.</summary>
internal sealed class SshAttachedRow : Panel, IThemed
{
    /// <summary>
    /// Raised with the key when Detach is clicked; the row detaches nothing itself.
    /// </summary>
    public event EventHandler<SshKey>? DetachRequested;

    internal SshKey Key => _key;
    internal string Line => _line;
    internal ThemedButton DetachButton => _detach;

    private readonly SshKey _key;
    private readonly string _line;
    private readonly ThemedButton _detach = new(Tr.T("Detach"), ButtonKind.Secondary);

    /// <summary>
    /// The optional account is passed only to SshKeyLines.Attached to build the attached line.
    /// </summary>
    public SshAttachedRow(SshKey key, string? account = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        _key = key;
        // Built once here, so the drawn line and the Line property stay the same for the row's
        // life.
        _line = SshKeyLines.Attached(key, account);
        BackColor = Theme.Base;
        AccessibleRole = AccessibleRole.ListItem;
        AccessibleName = key.Name;
        Controls.Add(_detach);
        _detach.Click += (_, _) => DetachRequested?.Invoke(this, key);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var pad = LogicalToDeviceUnits(10);
        var detach = _detach.GetPreferredSize(Size.Empty);
        // Detach keeps its preferred size, right-aligned inside 10 units of padding and centred
        // vertically.
        _detach.SetBounds(Width - pad - detach.Width, (Height - detach.Height) / 2, detach.Width, detach.Height);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        // The half-pixel inset puts the one-pixel rounded border on pixel centres inside the
        // control.
        var body = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        Theme.FillRounded(g, BackColor, body, LogicalToDeviceUnits(4));
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = Theme.RoundedRectangle(body, LogicalToDeviceUnits(4));
        using var pen = new Pen(Theme.Mix(Theme.Base, Theme.Divider, 0.8));
        g.DrawPath(pen, path);
        g.SmoothingMode = smoothing;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var icon = LogicalToDeviceUnits(16);
        var button = LogicalToDeviceUnits(14);
        Icons.Draw(g, Glyph.Key, new RectangleF(button, (Height - icon) / 2f, icon, icon), Theme.Gold);
        // Despite its name, clientLeft returns both text edges.
        var rows = clientLeft(icon, button);
        LoginLines.Draw(g, this, _key.Name, _line,
            new Rectangle(rows.Left, 0, rows.Right - rows.Left, Height),
            BackColor, Theme.Text);
    }

    // The text's left edge (after the key icon) and its right edge (before the Detach button).
    private (int Left, int Right) clientLeft(int icon, int button)
    {
        var left = button + icon + LogicalToDeviceUnits(12);
        // At 100% scale the left edge is 14 + 16 + 12 = 42. With Detach at x 200 the right edge is
        // 42 + (200 − 42 − 12) = 188. The clamp keeps the right edge from falling left of the left
        // one.
        return (left, left + Math.Max(0, _detach.Left - left - LogicalToDeviceUnits(12)));
    }
}
