/*
 * The open login drop-down: "no login" first, each kept login, then "a new login" and the store.
 * The arrows move the mark and stop at both ends; Enter or a click picks the marked entry, Escape
 * dismisses the list. The list says how tall it must be for all its entries.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.Localization;
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>The entries of the login drop-down.</summary>
internal sealed class LoginList : Control, IThemed
{
    private const int LoginHeight = 48;
    private const int ActionHeight = 36;

    private readonly List<LoginListItem> _items;
    private int _current;

    /// <param name="logins">The kept logins, in the order they are listed.</param>
    /// <param name="chosen">The id of the login chosen now; the mark starts on it, or on "no login".</param>
    public LoginList(IReadOnlyList<WindowsLogin> logins, string? chosen)
    {
        ArgumentNullException.ThrowIfNull(logins);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        BackColor = Theme.TooltipBack;
        AccessibleRole = AccessibleRole.List;
        _items =
        [
            new LoginListItem(LoginListAction.None, null),
            .. logins.Select(login => new LoginListItem(LoginListAction.Login, login)),
            new LoginListItem(LoginListAction.New, null),
            new LoginListItem(LoginListAction.Manage, null),
        ];
        var index = _items.FindIndex(item => item.Login is { } login && string.Equals(login.Id, chosen, StringComparison.OrdinalIgnoreCase));
        _current = Math.Max(0, index);
    }

    /// <summary>An entry was picked.</summary>
    public event EventHandler<LoginListItem>? Picked;

    /// <summary>The list was left without a pick.</summary>
    public event EventHandler? Dismissed;

    public IReadOnlyList<LoginListItem> Items => _items;

    /// <summary>The index of the marked entry.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Current => _current;

    /// <summary>The height that shows every entry.</summary>
    public int HeightNeeded => _items.Sum(HeightOf) + 2;

    /// <summary>Moves the mark by that many entries, stopping at the first and the last.</summary>
    public void MoveBy(int steps)
    {
        _current = Math.Clamp(_current + steps, 0, _items.Count - 1);
        Invalidate();
    }

    public void PickCurrent() => Picked?.Invoke(this, _items[_current]);

    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Up or Keys.Down or Keys.Enter or Keys.Escape or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Up: MoveBy(-1); break;
            case Keys.Down: MoveBy(+1); break;
            case Keys.Home: MoveBy(-_items.Count); break;
            case Keys.End: MoveBy(_items.Count); break;
            case Keys.Enter: PickCurrent(); break;
            case Keys.Escape: Dismissed?.Invoke(this, EventArgs.Empty); break;
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = IndexAt(e.Y);
        if (index >= 0 && index != _current)
        {
            _current = index;
            Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var index = IndexAt(e.Y);
        if (e.Button == MouseButtons.Left && index >= 0)
        {
            _current = index;
            PickCurrent();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var top = 1;
        var pad = LogicalToDeviceUnits(12);
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            var row = new Rectangle(1, top, Width - 2, HeightOf(item));
            var back = i == _current ? Theme.Selected : BackColor;
            using (var brush = new SolidBrush(back))
            {
                g.FillRectangle(brush, row);
            }
            var text = new Rectangle(row.X + pad, row.Y, Math.Max(0, row.Width - 2 * pad), row.Height);
            switch (item.Action)
            {
                case LoginListAction.Login when item.Login is { } login:
                    LoginLines.Draw(g, this, login.User, login.Description, text, back, Theme.Text);
                    break;
                case LoginListAction.None:
                    LoginLines.Draw(g, this, LoginPicker.NoLogin, string.Empty, text, back, Theme.Muted);
                    break;
                case LoginListAction.New:
                    LoginLines.Draw(g, this, Tr.T("A new login..."), string.Empty, text, back, Theme.Gold);
                    break;
                case LoginListAction.Manage:
                    LoginLines.Draw(g, this, Tr.T("Manage the logins..."), string.Empty, text, back, Theme.TextSoft);
                    break;
            }
            top += row.Height;
        }
    }

    private int HeightOf(LoginListItem item)
        => LogicalToDeviceUnits(item.Action == LoginListAction.Login ? LoginHeight : ActionHeight);

    private int IndexAt(int y)
    {
        var top = 1;
        for (var i = 0; i < _items.Count; i++)
        {
            var height = HeightOf(_items[i]);
            if (y >= top && y < top + height)
            {
                return i;
            }
            top += height;
        }
        return -1;
    }
}
