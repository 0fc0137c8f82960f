/*
 * Draws one saved login as a rounded row and hosts its Change and Remove buttons, which raise
 * events carrying that row's login for the list to act on. OnLayout pins the two buttons to the
 * right edge. OnPaint then draws a gold shield, the user and description, and the line of PCs into
 * the space left of Change, so painting depends on layout having placed Change first. The row's
 * height is fixed and its width comes from whoever builds it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Galnevia.Client.Localization;
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>
/// One login in the Windows logins list (F25.6): a shield, the user (and the description),
/// the PCs that agreed this password with it, Change, and the trash.
/// </summary>
internal sealed class LoginRow : Panel, IThemed
{
    /// <summary>
    /// Fixed height in logical pixels, scaled for DPI like the parts drawn inside it.
    /// </summary>
    private const int RowHeight = 84;

    private readonly LoginShown _shown;
    private readonly ThemedButton _edit = new(Tr.T("Change"), ButtonKind.Secondary);
    private readonly IconButton _remove = new(Glyph.Trash, Tr.T("Remove the login"));

    public LoginRow(LoginShown shown, int width)
    {
        ArgumentNullException.ThrowIfNull(shown);

        // The row paints everything itself, double-buffered, and repaints whole on resize so the
        // text column follows the width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        _shown = shown;
        BackColor = Theme.Surface;
        Size = new Size(width, LogicalToDeviceUnits(RowHeight));
        AccessibleRole = AccessibleRole.ListItem;
        AccessibleName = shown.Login.User;

        Controls.Add(_edit);
        Controls.Add(_remove);
        _edit.Click += (_, _) => ChangeRequested?.Invoke(this, shown.Login);
        _remove.Click += (_, _) => RemoveRequested?.Invoke(this, shown.Login);
    }

    /// <summary>Change was pressed for this login.</summary>
    public event EventHandler<WindowsLogin>? ChangeRequested;

    /// <summary>Remove was pressed for this login.</summary>
    public event EventHandler<WindowsLogin>? RemoveRequested;

    internal WindowsLogin Login => _shown.Login;

    /// <summary>The line of who signs in with this login (F25.6).</summary>
    internal string UsedLine => _shown.UsedBy.Count == 0
        ? Tr.F("No PC uses it · kept {0}", LoginLines.Day(_shown.Login.Kept))
        : Tr.F("For {0} · kept {1}", string.Join(", ", _shown.UsedBy), LoginLines.Day(_shown.Login.Kept));

    /// <summary>The Change button, for tests.</summary>
    internal ThemedButton ChangeButton => _edit;

    /// <summary>The Remove button, for tests.</summary>
    internal IconButton RemoveButton => _remove;

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        var inset = LogicalToDeviceUnits(14);
        var buttonSize = LogicalToDeviceUnits(32);

        // Remove is a 32-pixel square 14 pixels in from the right and centred; Change sits 8
        // pixels to its left at its preferred size. All of these are logical pixels scaled for
        // DPI.
        _remove.SetBounds(Width - inset - buttonSize, (Height - buttonSize) / 2, buttonSize, buttonSize);
        var edit = _edit.GetPreferredSize(Size.Empty);
        _edit.SetBounds(_remove.Left - LogicalToDeviceUnits(8) - edit.Width, (Height - edit.Height) / 2, edit.Width, edit.Height);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clearing with the parent's colour first fills the corners outside the rounded shape of
        // radius 8, so they match what is behind the row.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Window);
        Theme.FillRounded(e.Graphics, BackColor, new RectangleF(0, 0, Width, Height), LogicalToDeviceUnits(8));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var inset = LogicalToDeviceUnits(14);
        var shield = LogicalToDeviceUnits(40);
        var shieldRect = new RectangleF(inset, (Height - shield) / 2f, shield, shield);

        using (var wash = new SolidBrush(Theme.Mix(Theme.Surface, Theme.Gold, 0.18)))
        {
            // Smoothing is switched on only for the circle and then restored for the drawing that
            // follows.
            var mode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.FillEllipse(wash, shieldRect);
            graphics.SmoothingMode = mode;
        }
        // The shield glyph is half the circle and centred in it: at 96 DPI, a 20-pixel glyph sits
        // 10 pixels in from the edge of the 40-pixel circle.
        var glyph = shield * 0.5f;
        Icons.Draw(graphics, Glyph.Shield, new RectangleF(shieldRect.X + (shield - glyph) / 2f, shieldRect.Y + (shield - glyph) / 2f, glyph, glyph), Theme.Gold, 2);

        var textLeft = inset + shield + LogicalToDeviceUnits(14);
        // The text column runs from past the shield to 12 pixels before Change, starting at x = 68
        // at 96 DPI; its width is never negative.
        var textWidth = Math.Max(0, _edit.Left - textLeft - LogicalToDeviceUnits(12));
        var textTop = LogicalToDeviceUnits(12);
        LoginLines.Draw(graphics, this, _shown.Login.User, _shown.Login.Description,
            new Rectangle(textLeft, textTop, textWidth, LogicalToDeviceUnits(40)), BackColor, Theme.Text);

        // With UsedBy of PC1 and PC2, the line reads "For PC1, PC2 · kept" and the day. When that
        // is wider than the column, the kept part is dropped, and what is still too wide ends in
        // an ellipsis. With no PCs, the fuller line is always kept.
        var line = UsedLine;
        var lineFont = Theme.Font(this, 8.25f, FontStyle.Regular);
        if (_shown.UsedBy.Count > 0 && TextRenderer.MeasureText(graphics, line, lineFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width > textWidth)
            line = Tr.F("For {0}", string.Join(", ", _shown.UsedBy));
        TextRenderer.DrawText(graphics, line, lineFont,
            new Rectangle(textLeft, textTop + LogicalToDeviceUnits(40), textWidth, LogicalToDeviceUnits(20)),
            Theme.Faint, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
