// The drop-down under the Login tab's SSH-key button: the account's keys and two entries that
// go elsewhere. One control with its own keyboard and mouse answers rather than a popup of
// buttons, drawn like the login lists: hover and focus tints without a border.
//
// The control only says which entry was picked; acting on it is left to its owner.

using System.Drawing.Drawing2D;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// Tells what a picked entry stands for; only Key entries carry a key.
/// </summary>
internal enum SshKeyListAction
{
    /// <summary>An account key.</summary>
    Key,
    New,
    Manage
}

/// <summary>One answer row: a key, or one of the entries that go elsewhere.</summary>
internal readonly record struct SshKeyListItem(SshKeyListAction Action, SshKey? Key = null);

internal sealed class SshKeyList : Control, IThemed
{
    /// <summary>
    /// Raised with the chosen item on Enter, Space, or a left-button release over an item. Acting
    /// on it is left to the owner.
    /// </summary>
    public event EventHandler<SshKeyListItem>? Picked;
    /// <summary>
    /// Raised only on Escape; the list does not hide or close itself.
    /// </summary>
    public event EventHandler? Dismissed;

    internal IReadOnlyList<SshKeyListItem> Items => _items;

    /// <summary>The list's full height in device pixels, padding included.</summary>
    internal int HeightNeeded
    {
        get
        {
            // Lines() always yields at least New and Manage, so Last() always finds a line. Bottom
            // padding matches the top: with two keys at 100% scale, 6 + 52 × 2 + 9 + 38 × 2 + 6 =
            // 201.
            var last = Lines().Last();
            return last.Bounds.Bottom + LogicalToDeviceUnits(Pad);
        }
    }

    private const int Pad = 6;
    private const int ItemHeight = 52;
    private const int ActionHeight = 38;
    private const int SeparatorHeight = 9;

    private readonly SshKeyListItem[] _items;
    /// <summary>
    /// Index of the keyboard-current item. It starts at 0: the first key, or New when there are no
    /// keys.
    /// </summary>
    private int _current;
    /// <summary>
    /// Index under the mouse, or -1 when the pointer is over no item.
    /// </summary>
    private int _hover = -1;

    public SshKeyList(IReadOnlyList<SshKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable,
            true);
        // Keys first, then the two actions: New and Manage go together after them.
        var items = new List<SshKeyListItem>();
        items.AddRange(keys.Select(key => new SshKeyListItem(SshKeyListAction.Key, key)));
        items.Add(new SshKeyListItem(SshKeyListAction.New));
        items.Add(new SshKeyListItem(SshKeyListAction.Manage));
        // Copied into a fixed array so indices stay stable for _current, _hover and Lines().
        _items = [.. items];
        AccessibleRole = AccessibleRole.List;
        AccessibleName = Tr.T("SSH key");
    }

    internal void PickCurrent() => Picked?.Invoke(this, _items[_current]);

    internal void MoveBy(int by)
    {
        // Clamped to the ends, not wrapped. Home and End pass the full length so the clamp lands
        // exactly on the first or last entry.
        _current = Math.Clamp(_current + by, 0, _items.Length - 1);
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Claiming these keys as input keys makes them reach OnKeyDown, instead of the form using
        // them for focus moves, the accept button or cancel.
        return keyData switch
        {
            Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.Enter or Keys.Space or Keys.Escape => true,
            _ => base.IsInputKey(keyData),
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys are marked handled up front; only the default branch gives other keys back.
        e.Handled = true;
        switch (e.KeyCode)
        {
            case Keys.Up:
                MoveBy(-1);
                break;
            case Keys.Down:
                MoveBy(1);
                break;
            case Keys.Home:
                MoveBy(-_items.Length);
                break;
            case Keys.End:
                MoveBy(_items.Length);
                break;
            case Keys.Enter or Keys.Space:
                PickCurrent();
                break;
            case Keys.Escape:
                Dismissed?.Invoke(this, EventArgs.Empty);
                break;
            default:
                e.Handled = false;
                break;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = IndexAt(e.Location);
        // Work is done only when the hovered index changes, so moving within one item repaints
        // nothing.
        if (index != _hover)
        {
            _hover = index;
            if (index >= 0)
            {
                // Hovering also moves the current item, so the arrow keys carry on from where the
                // mouse last pointed. Moving over a gap leaves the current item where it was.
                _current = index;
            }
            Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Only the hover is cleared; the current item stays and keeps its tint while the list has
        // focus.
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var index = IndexAt(e.Location);
        // Only a left release over an item picks it; a release over the separator or the padding
        // does nothing.
        if (e.Button == MouseButtons.Left && index >= 0)
        {
            _current = index;
            PickCurrent();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Base);
        using var separator = new Pen(Theme.Divider);
        foreach (var (index, bounds) in Lines())
        {
            if (index < 0)
            {
                var inset = LogicalToDeviceUnits(14);
                // The separator is drawn across the middle of its strip, inset 14 units from each
                // side.
                var middle = bounds.Y + (bounds.Height / 2);
                g.DrawLine(separator, inset, middle, Width - inset, middle);
                continue;
            }
            var item = _items[index];
            // The hovered item, or the current one while the list has focus, gets the hover tint.
            var back = index == _hover || (index == _current && Focused) ? Theme.Hover : Theme.Base;
            // Rows in the base colour skip the fill because Clear has already painted that colour.
            if (back != Theme.Base)
            {
                Theme.FillRounded(g, back, bounds, LogicalToDeviceUnits(4));
            }
            switch (item.Action)
            {
                case SshKeyListAction.New:
                    DrawAction(g, bounds, Glyph.Plus, Tr.T("New key..."), Theme.Gold, Theme.Gold, back);
                    break;
                case SshKeyListAction.Manage:
                    DrawAction(g, bounds, Glyph.Gear, Tr.T("Manage the keys..."), Theme.Muted, Theme.TextSoft, back);
                    break;
                default:
                    // The constructor gives every Key item its key, which is what the
                    // null-forgiving operator relies on here.
                    DrawKey(g, bounds, item.Key!, back);
                    break;
            }
        }
    }

    // The item under the point, or -1 over the separator or the padding.
    private int IndexAt(Point point)
    {
        // When nothing matches, FirstOrDefault returns (0, an empty rectangle). The test is
        // repeated on the result: an empty rectangle contains no point, so the answer is -1 and
        // not item 0.
        var line = Lines().FirstOrDefault(line => line.Index >= 0 && line.Bounds.Contains(point));
        return line.Index >= 0 && line.Bounds.Contains(point) ? line.Index : -1;
    }

    private IEnumerable<(int Index, Rectangle Bounds)> Lines()
    {
        // Recomputed on every call from the current width and DPI, so painting, hit testing and
        // HeightNeeded always agree. Separators come out with index -1.
        var pad = LogicalToDeviceUnits(Pad);
        var y = pad;
        var width = Math.Max(0, Width - (pad * 2));
        for (var i = 0; i < _items.Length; i++)
        {
            var action = _items[i].Action;
            // A separator goes before New only when keys come first; with no keys, New is item 0
            // and the list starts with it.
            if (action == SshKeyListAction.New && i > 0)
            {
                var separator = LogicalToDeviceUnits(SeparatorHeight);
                yield return (-1, new Rectangle(pad, y, width, separator));
                y += separator;
            }
            // A key takes 52 units for its name and print; the two one-line actions take 38.
            var height = LogicalToDeviceUnits(action == SshKeyListAction.Key ? ItemHeight : ActionHeight);
            yield return (i, new Rectangle(pad, y, width, height));
            y += height;
        }
    }

    // A key item's marks: the gold key, the key's name over its print.
    private void DrawKey(Graphics graphics, Rectangle row, SshKey key, Color back)
    {
        var icon = LogicalToDeviceUnits(16);
        var button = row.X + LogicalToDeviceUnits(10);
        Icons.Draw(graphics, Glyph.Key, new RectangleF(button, row.Y + ((row.Height - icon) / 2f), icon, icon), Theme.Gold);
        var left = button + icon + LogicalToDeviceUnits(12);
        LoginLines.Draw(
            graphics,
            this,
            key.Name,
            SshKeyLines.Print(key),
            new Rectangle(left, row.Y, Math.Max(0, row.Right - left - LogicalToDeviceUnits(10)), row.Height),
            back,
            Theme.Text);
    }

    // The one-sided entries' marks: the mark, one control-sized text line.
    private void DrawAction(Graphics graphics, Rectangle row, Glyph glyph, string text, Color iconColour, Color textColour, Color back)
    {
        var icon = LogicalToDeviceUnits(16);
        var button = row.X + LogicalToDeviceUnits(10);
        Icons.Draw(graphics, glyph, new RectangleF(button, row.Y + ((row.Height - icon) / 2f), icon, icon), iconColour, 2.2f);
        var left = button + icon + LogicalToDeviceUnits(10);
        // One line with no ellipsis; the action texts are short, fixed strings.
        TextRenderer.DrawText(
            graphics,
            text,
            Theme.Font(this, 9.75f),
            new Rectangle(left, row.Y, Math.Max(0, row.Right - left), row.Height),
            textColour,
            back,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}
