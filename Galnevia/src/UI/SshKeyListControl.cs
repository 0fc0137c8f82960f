// The Login tab's key list row: a gold key badge, the key's name, its created line and its
// print, and a Rename and a Remove action. A key the host no longer holds shows its print in
// the danger colour.
//
// Under the row, one use row for each login the key is attached to, each with a Detach of its
// own. The use rows are children, not paint, so that their Detach buttons are real controls
// with their own keyboard Tab stops.
//
// UI thread only.

using System.Drawing.Drawing2D;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// One account key's row: the key's badge, name, created line and print, its Rename and
/// Remove actions, and a use row for every login the key is attached to.
/// </summary>
internal sealed class SshKeyRow : Panel, IThemed
{
    /// <summary>
    /// Raised with this row's key when Rename is clicked; the row does no renaming itself, so the
    /// subscriber carries out the change.
    /// </summary>
    public event EventHandler<SshKey>? RenameRequested;
    public event EventHandler<SshKey>? RemoveRequested;
    /// <summary>
    /// Passes a use row's Detach up with both this row's key and the use in one SshKeyDetach, so a
    /// subscriber needs only this row's event and not one handler per use row.
    /// </summary>
    public event EventHandler<SshKeyDetach>? DetachRequested;

    internal SshKey Key => Shown.Key;
    internal SshKeyShown Shown { get; }
    internal ThemedButton RenameButton { get; } = new(Tr.T("Rename"), ButtonKind.Secondary);
    internal IconButton RemoveButton { get; } = new(Glyph.Trash, Tr.T("Remove the key"));
    /// <summary>
    /// One use row per entry in shown.Uses, in the same order.
    /// </summary>
    internal IReadOnlyList<SshKeyUseRow> UseRows => _uses;

    /// <summary>
    /// Fixed at construction: the row never gains or loses use rows, so the height set in the
    /// constructor stays right for its uses.
    /// </summary>
    private readonly SshKeyUseRow[] _uses;

    public SshKeyRow(SshKeyShown shown, int width)
    {
        ArgumentNullException.ThrowIfNull(shown);
        // Everything is drawn by the row itself with double buffering; ResizeRedraw repaints the
        // whole row on resize because the created line and the buttons move with the width.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        Shown = shown;
        _uses = shown.Uses.Select(use => new SshKeyUseRow(use)).ToArray();
        BackColor = Theme.Surface;
        // The height is worked out in logical units and scaled to the device. With no uses it is
        // RowHeight, room for three text lines.
        // Otherwise it is the header strip, then the use rows with one gap between each pair, then
        // BottomPad. With two uses: 62 + (2 × 36 + 6 × 1) + 12 = 152.
        Size = new Size(width, LogicalToDeviceUnits(_uses.Length == 0 ? RowHeight : HeadHeight + (_uses.Length * UseHeight + UseGap * (_uses.Length - 1)) + BottomPad));
        AccessibleRole = AccessibleRole.ListItem;
        AccessibleName = shown.Key.Name;
        Controls.Add(RenameButton);
        Controls.Add(RemoveButton);
        foreach (var use in _uses)
        {
            Controls.Add(use);
            // The lambda captures this row's key, so the SshKeyDetach also says which key the
            // clicked use row belongs to.
            use.DetachRequested += (_, row) => DetachRequested?.Invoke(this, new SshKeyDetach(shown.Key, row));
        }
        RenameButton.Click += (_, _) => RenameRequested?.Invoke(this, shown.Key);
        RemoveButton.Click += (_, _) => RemoveRequested?.Invoke(this, shown.Key);
    }

    // The key's own row height when nothing is attached to it, and the strip its header takes
    // when something is.
    private const int RowHeight = 84;
    private const int HeadHeight = 62;

    // Each use row's height and the gap between two of them.
    private const int UseHeight = 36;
    private const int UseGap = 6;
    private const int BottomPad = 12;

    /// <summary>
    /// The span that the badge, the buttons and the text are centred in: the whole row when nothing
    /// is attached, or only the scaled header strip above the use rows.
    /// </summary>
    private int Head => _uses.Length == 0 ? Height : LogicalToDeviceUnits(HeadHeight);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var pad = LogicalToDeviceUnits(14);
        var side = LogicalToDeviceUnits(32);
        var head = Head;
        // Remove is a 32-unit square at the right padding, centred in the head span. It must be
        // placed first because Rename is positioned from Remove's left edge.
        RemoveButton.SetBounds(Width - pad - side, (head - side) / 2, side, side);
        var rename = RenameButton.GetPreferredSize(Size.Empty);
        // Rename takes its preferred size and sits 8 units left of Remove.
        RenameButton.SetBounds(RemoveButton.Left - LogicalToDeviceUnits(8) - rename.Width, (head - rename.Height) / 2, rename.Width, rename.Height);
        // Under the key's text, from its left edge to the row's right padding.
        var textLeft = pad + LogicalToDeviceUnits(40) + LogicalToDeviceUnits(14);
        var useHeight = LogicalToDeviceUnits(UseHeight);
        // Use rows repeat every use height plus one gap: at 100% scale the first starts at 62 and
        // the second at 104.
        var stride = useHeight + LogicalToDeviceUnits(UseGap);
        for (var i = 0; i < _uses.Length; i++)
        {
            // Clamped at zero so that a row narrower than its padding and text indent gives its
            // use rows zero width instead of a negative one.
            _uses[i].SetBounds(textLeft, head + (i * stride), Math.Max(0, Width - pad - textLeft), useHeight);
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour first makes the corners outside the rounded fill match
        // whatever the row sits on; with no parent the window colour is used.
        g.Clear(Parent?.BackColor ?? Theme.Window);
        Theme.FillRounded(g, BackColor, new RectangleF(0, 0, Width, Height), LogicalToDeviceUnits(8));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var pad = LogicalToDeviceUnits(14);
        var side = LogicalToDeviceUnits(40);
        var badge = new RectangleF(pad, (Head - side) / 2f, side, side);
        // The smoothing mode is saved and put back so that only the badge's ellipse is
        // anti-aliased, not the icon and text drawn after it.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(Theme.Mix(Theme.Surface, Theme.Gold, 0.18)))
        {
            g.FillEllipse(fill, badge);
        }
        g.SmoothingMode = smoothing;
        // The key glyph is half the badge and centred in it: a 40-pixel badge gets a 20-pixel
        // icon, offset 10 pixels each way.
        var icon = side * 0.5f;
        Icons.Draw(g, Glyph.Key, new RectangleF(badge.X + (side - icon) / 2, badge.Y + (side - icon) / 2, icon, icon), Theme.Gold);

        var textLeft = pad + side + LogicalToDeviceUnits(14);
        // Between the name and the buttons, so a long key name is cut at the right edge and
        // not under the last button. The created line and the fingerprint share its width.
        var textWidth = Math.Max(0, RenameButton.Left - textLeft - LogicalToDeviceUnits(12));
        var lineHeight = LogicalToDeviceUnits(20);
        var inset = LogicalToDeviceUnits(12);
        var measure = Theme.Font(this, 8.25f);
        var created = SshKeyLines.Created(Shown.Key);
        // The created line is measured first because the name only gets the width that is left
        // after it.
        var createdWidth = TextRenderer.MeasureText(g, created, measure, Size.Empty,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        // Right-aligned to the end of the text area. With a 300-pixel text width and a 90-pixel
        // created line, it starts 210 pixels in from the text's left edge.
        TextRenderer.DrawText(
            g,
            created,
            measure,
            new Rectangle(textLeft + textWidth - createdWidth, inset, createdWidth, lineHeight),
            Theme.Faint,
            BackColor,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        // The name gets the remainder less a 12-unit gap (300 − 90 − 12 = 198 pixels in that
        // example) and ends in an ellipsis when it is longer.
        TextRenderer.DrawText(
            g,
            Shown.Key.Name,
            Theme.SemiboldFont(this, 9.75f),
            new Rectangle(textLeft, inset, Math.Max(0, textWidth - createdWidth - LogicalToDeviceUnits(12)), lineHeight),
            Theme.Text,
            BackColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The print is on the second line, where the created line is absent, so it gets the whole
        // text width. A key marked lost draws it in the danger colour.
        TextRenderer.DrawText(
            g,
            SshKeyLines.Print(Shown.Key),
            measure,
            new Rectangle(textLeft, inset + lineHeight, textWidth, LogicalToDeviceUnits(18)),
            Shown.Key.IsLost ? Theme.DangerText : Theme.Muted,
            BackColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // A key nothing is attached to says so on a third line under its print.
        if (_uses.Length == 0)
        {
            // This third line only fits because a row with no uses takes the full RowHeight; a row
            // with uses shows them as child rows in that space.
            TextRenderer.DrawText(
                g,
                SshKeyLines.AttachedTo(Shown),
                measure,
                new Rectangle(textLeft, inset + (lineHeight * 2), textWidth, lineHeight),
                Theme.Faint,
                BackColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}

/// <summary>
/// One login a key is attached to: a monitor mark and the login's line on the left, the
/// Detach on the right. Its own Control, not Paint, for the TabStop reason on
/// <see cref="SshKeyRow"/>.
/// </summary>
internal sealed class SshKeyUseRow : Panel, IThemed
{
    /// <summary>
    /// Raised with this row's use when Detach is clicked; SshKeyRow adds the key before passing it
    /// on.
    /// </summary>
    public event EventHandler<SshKeyUse>? DetachRequested;

    internal SshKeyUse Use => _use;
    internal ThemedButton DetachButton => _detach;

    private readonly SshKeyUse _use;
    private readonly ThemedButton _detach = new(Tr.T("Detach"), ButtonKind.Secondary);

    public SshKeyUseRow(SshKeyUse use)
    {
        ArgumentNullException.ThrowIfNull(use);
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        _use = use;
        BackColor = Theme.Base;
        AccessibleRole = AccessibleRole.ListItem;
        AccessibleName = use.Line;
        // A busy use keeps its line but cannot be detached.
        _detach.Enabled = !use.Busy;
        Controls.Add(_detach);
        // A disabled button raises no Click, so a busy use does not reach DetachRequested through
        // this button.
        _detach.Click += (_, _) => DetachRequested?.Invoke(this, use);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var pad = LogicalToDeviceUnits(6);
        var detach = _detach.GetPreferredSize(Size.Empty);
        // Detach keeps its preferred size, right-aligned inside 6 units of padding and centred
        // vertically.
        _detach.SetBounds(Width - pad - detach.Width, (Height - detach.Height) / 2, detach.Width, detach.Height);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour keeps the rounded corners blending with the key row;
        // with no parent the surface colour is used.
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        // Inset by half a pixel and shrunk by one, so the one-pixel border falls on pixel centres
        // and stays inside the control's edges.
        var body = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        Theme.FillRounded(g, BackColor, body, LogicalToDeviceUnits(4));
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The border is drawn anti-aliased, and the previous smoothing mode is restored once it is
        // stroked.
        using var path = Theme.RoundedRectangle(body, LogicalToDeviceUnits(4));
        using var pen = new Pen(Theme.Mix(Theme.Base, Theme.Divider, 0.8));
        g.DrawPath(pen, path);
        g.SmoothingMode = smoothing;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var icon = LogicalToDeviceUnits(16);
        var pad = LogicalToDeviceUnits(12);
        Icons.Draw(g, Glyph.Monitor, new RectangleF(pad, (Height - icon) / 2f, icon, icon), Theme.Muted);
        // The text starts 10 units after the 16-unit monitor mark and stops 10 units before
        // Detach, so the login's line never runs under the button.
        var left = pad + icon + LogicalToDeviceUnits(10);
        LoginLines.Draw(g, this, _use.Line, string.Empty,
            new Rectangle(left, 0, Math.Max(0, _detach.Left - left - LogicalToDeviceUnits(10)), Height),
            BackColor, Theme.Text);
    }
}
