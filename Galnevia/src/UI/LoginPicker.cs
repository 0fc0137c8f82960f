/*
 * The closed state of the login drop-down on the Windows sign-in card: a rounded well that shows
 * the chosen login (its user over its description) or that none is chosen, with a chevron on the
 * right. A click, Enter, Space or the down arrow asks the card to open the list; Open marks the
 * well while the list is down.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.Localization;
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>The picker of the login the PC signs in with.</summary>
internal sealed class LoginPicker : Control, IThemed
{
    private WindowsLogin? _login;
    private bool _open;
    private bool _hover;

    public LoginPicker()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = Theme.Surface;
        AccessibleRole = AccessibleRole.ComboBox;
        AccessibleName = Tr.T("Windows login");
    }

    /// <summary>The card asks for the list.</summary>
    public event EventHandler? OpenRequested;

    /// <summary>The login shown as chosen; null for none.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public WindowsLogin? Login
    {
        get => _login;
        set { _login = value; AccessibleDescription = value?.User ?? NoLogin; Invalidate(); }
    }

    /// <summary>Whether the list is down.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Open
    {
        get => _open;
        set { _open = value; Invalidate(); }
    }

    /// <summary>What the picker says while no login is chosen.</summary>
    internal static string NoLogin => Tr.T("No login: Windows asks for it on the remote PC");

    public override Size GetPreferredSize(Size proposedSize)
        => new(Math.Max(proposedSize.Width, LogicalToDeviceUnits(200)), LogicalToDeviceUnits(48));

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Focus();
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Down or Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Down or Keys.Enter or Keys.Space)
        {
            e.Handled = true;
            OpenRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        var well = _open || Focused ? Theme.Selected : _hover ? Theme.Hover : Theme.Base;
        Theme.FillRounded(g, well, new RectangleF(0, 0, Width - 1, Height - 1), LogicalToDeviceUnits(4));
        var pad = LogicalToDeviceUnits(12);
        var chevron = LogicalToDeviceUnits(12);
        var text = new Rectangle(pad, 0, Math.Max(0, Width - 3 * pad - chevron), Height);
        if (_login is { } login)
        {
            LoginLines.Draw(g, this, login.User, login.Description, text, well, Theme.Text);
        }
        else
        {
            LoginLines.Draw(g, this, NoLogin, string.Empty, text, well, Theme.Muted);
        }

        // The chevron, pointing up while the list is down.
        var cx = Width - pad - chevron / 2f;
        var cy = Height / 2f;
        var half = chevron / 2f;
        var lift = _open ? -half / 2 : half / 2;
        using var pen = new Pen(Theme.Muted, LogicalToDeviceUnits(2));
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.DrawLines(pen, new PointF[] { new(cx - half, cy - lift), new(cx, cy + lift), new(cx + half, cy - lift) });
    }
}
