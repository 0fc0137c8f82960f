/*
 * Keeps a flat list of entries (day headers with no item, then session rows) that Rebuild lays out
 * from the items, the filter, the client width and the DPI. Painting, hit testing and scrolling
 * all read those stored bounds in content coordinates. The selection is held as a session id, so
 * it survives rebuilds while that session is still shown; otherwise it falls back to the first
 * shown row. Keys, clicks and callers all go through Select, which raises SelectionChanged, while
 * Enter and double-click raise Activated with the chosen item.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;

namespace Galnevia.Client.UI;

/// <summary>The session journal: one scrollable, owner-drawn list grouped by day.</summary>
internal sealed class JournalList : Panel, IThemed
{
    /// <summary>
    /// Logical pixels, scaled with LogicalToDeviceUnits at each use, so a DPI change only needs a
    /// Rebuild.
    /// </summary>
    private const int TopGap = 8;
    private const int HeaderHeight = 34;
    private const int RowHeight = 52;
    private const int RowGap = 2;
    private const int SideGap = 8;
    private const int Avatar = 32;

    /// <summary>
    /// In display order, each day's header entry (Item null, Title is the day label and count)
    /// comes before its session entries; _hover stores indices into this list.
    /// </summary>
    private readonly List<Entry> _entries = [];
    private JournalFilter _filter;
    /// <summary>
    /// Storing an id rather than an index lets the selection outlive SetItems and filter changes
    /// whenever a session with the same id is still shown.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// When non-null and no entries exist, OnPaint shows this text instead of the empty-list
    /// message.
    /// </summary>
    private string? _waiting;

    public JournalList()
    {
        // UserPaint with double buffering draws the whole list in OnPaint without flicker;
        // Selectable and TabStop let it take focus so the key handlers run.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        AutoScroll = true;
        BackColor = Theme.Surface;
        Font = Theme.Font(10.5f);
        AccessibleRole = AccessibleRole.List;
        AccessibleName = Tr.T("Sessions");
    }

    public event EventHandler? SelectionChanged;

    public event EventHandler<JournalItem>? Activated;

    /// <summary>
    /// The unfiltered source; Rebuild filters and groups it into _entries.
    /// </summary>
    private IReadOnlyList<JournalItem> _items = [];
    public IReadOnlyList<JournalItem> Items => _items;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<DeviceRow> Devices
    {
        get;
        set
        {
            // Null becomes an empty list so PeerOf always receives a list; only a repaint is
            // needed because the online dots are the only thing that depends on devices.
            field = value ?? [];
            Invalidate();
        }
    } = [];

    /// <summary>What is currently shown, in display order.</summary>
    public IReadOnlyList<JournalItem> Shown =>
        [.. _entries.Where(entry => entry.Item is not null).Select(entry => entry.Item!)];

    /// <summary>
    /// Looks up the id among current entries, so a selected session hidden by the filter reads as
    /// null even though _selectedId still holds it.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public JournalItem? Selected => _selectedId is null
        ? null
        : _entries.FirstOrDefault(entry => entry.Item?.Id == _selectedId)?.Item;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public JournalFilter Filter
    {
        get => _filter;
        set
        {
            // Rebuild must run first so Selected reflects the new filter; if the selected session
            // was filtered out, the first shown row is taken, or nothing when no item passes.
            _filter = value;
            Rebuild();
            if (Selected is null)
            {
                _selectedId = Shown.FirstOrDefault()?.Id;
                Invalidate();
            }

            // Raised on every assignment, even when the selection did not change.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Waiting
    {
        get => _waiting;
        set
        {
            _waiting = value;
            Invalidate();
        }
    }

    public void SetItems(IReadOnlyList<JournalItem> items)
    {
        var previous = _selectedId;
        _items = items;
        Rebuild();
        if (Selected is null)
        {
            _selectedId = Shown.FirstOrDefault()?.Id;
        }

        Invalidate();
        // Raised when the selection changed, and also whenever something is selected, because the
        // same id may now carry new data; it is skipped only when nothing was or is selected.
        if (previous != _selectedId || _selectedId is not null)
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Renders into a caller's Graphics over the client rectangle, reusing OnPaint with its scroll
    /// translation.
    /// </summary>
    internal void PaintClient(Graphics graphics) => OnPaint(new PaintEventArgs(graphics, ClientRectangle));

    public void Select(string? sessionId)
    {
        // An id that is not currently shown clears the selection instead of selecting a hidden
        // row.
        var wanted = sessionId is not null && Shown.Any(item => item.Id == sessionId)
            ? sessionId : null;
        if (wanted == _selectedId)
        {
            return;
        }

        _selectedId = wanted;
        Invalidate();
        // Runs after _selectedId is set, because ScrollToSelected looks the row up by that id.
        ScrollToSelected();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeMethods.UseDarkScrollBars(Handle);
    }

    /// <summary>
    /// Without this, these keys would be taken for dialog navigation and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Down or Keys.Up or Keys.Home
        or Keys.End or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var shown = Shown;
        // Is -1 when nothing is selected, so Down picks shown[0] via Min(count-1, 0) and Up picks
        // shown[0] via Max(0, -2); with 5 rows and index 4, Down stays on index 4.
        var index = shown.ToList().FindIndex(item => item.Id == _selectedId);
        switch (e.KeyCode)
        {
            case Keys.Down:
                if (shown.Count > 0)
                {
                    Select(shown[Math.Min(shown.Count - 1, index + 1)].Id);
                    e.Handled = true;
                }

                break;
            case Keys.Up:
                if (shown.Count > 0)
                {
                    Select(shown[Math.Max(0, index - 1)].Id);
                    e.Handled = true;
                }

                break;
            case Keys.Home:
                if (shown.Count > 0)
                {
                    Select(shown[0].Id);
                    e.Handled = true;
                }

                break;
            case Keys.End:
                if (shown.Count > 0)
                {
                    Select(shown[^1].Id);
                    e.Handled = true;
                }

                break;
            case Keys.Enter:
                if (Selected is { } current)
                {
                    Activated?.Invoke(this, current);
                    e.Handled = true;
                }

                break;
        }

        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus is taken on any click, including headers and empty space, so keys work afterwards;
        // only a left click on a session row selects.
        Focus();
        if (e.Button == MouseButtons.Left && EntryAt(e.Location) is { Item: { } item })
        {
            Select(item.Id);
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && EntryAt(e.Location) is { Item: { } item })
        {
            Activated?.Invoke(this, item);
        }

        base.OnMouseDoubleClick(e);
    }

    private int _hover = -1;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var entry = EntryAt(e.Location);
        // Headers give -1, so they get no hover fill or hand cursor; comparing with _hover avoids
        // repainting on every move within one row.
        var index = entry?.Item is not null ? _entries.IndexOf(entry) : -1;
        if (index != _hover)
        {
            _hover = index;
            Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        // All bounds depend on the client width, so a resize must lay everything out again.
        Rebuild();
        base.OnResize(eventargs);
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        // Device units change with DPI, so the stored pixel bounds are recomputed.
        Rebuild();
        base.OnDpiChangedAfterParent(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(BackColor);

        if (_entries.Count == 0)
        {
            // Tells apart having no sessions at all from having sessions that the filter hides.
            var message = _waiting ?? (_items.Count == 0 ? Tr.T("No sessions yet.") : Tr.T("None of this kind."));
            ScrolledText.Draw(graphics, message, Theme.Font(this, 9f),
                new Rectangle(LogicalToDeviceUnits(16), LogicalToDeviceUnits(16),
                    Math.Max(0, Width - LogicalToDeviceUnits(Avatar)), Height),
                Theme.Faint, BackColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }

        // Entry bounds are in content coordinates; AutoScrollPosition is zero or negative, so this
        // shift maps them to the client area, the inverse of EntryAt.
        graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        // One instant is shared by every row's second line.
        var now = DateTimeOffset.UtcNow;
        var bold = Theme.SemiboldFont(this, 8.25f);
        var small = Theme.Font(this, 8.25f);
        for (var index = 0; index < _entries.Count; index++)
        {
            var entry = _entries[index];
            var item = entry.Item;
            if (item is null)
            {
                // A date like an e-mail client groups its messages; toward the end of a long
                // journal this becomes the reader's only map of where they are.
                var groupBounds = new Rectangle(entry.Bounds.X + LogicalToDeviceUnits(SideGap), entry.Bounds.Y,
                    entry.Bounds.Width, entry.Bounds.Height - LogicalToDeviceUnits(4));
                ScrolledText.Draw(graphics, entry.Title, bold, groupBounds, Theme.Faint, BackColor,
                    TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                continue;
            }

            var selected = item.Id == _selectedId;
            // Selection takes precedence over hover; rows with no fill draw nothing because Clear
            // already painted BackColor.
            var fill = selected ? Theme.Selected : index == _hover ? Theme.Hover : BackColor;
            if (fill != BackColor)
            {
                Theme.FillRounded(graphics, fill, entry.Bounds, LogicalToDeviceUnits(4));
            }

            var diameter = LogicalToDeviceUnits(Avatar);
            var circle = new RectangleF(entry.Bounds.X + LogicalToDeviceUnits(SideGap),
                entry.Bounds.Y + (entry.Bounds.Height - diameter) / 2f, diameter, diameter);
            DrawAvatar(graphics, circle, item, selected, fill);

            var failed = item.Entry.State == "failed";
            // Local time in 24-hour form with invariant digits, independent of the user's culture.
            var stamp = item.Entry.StartedAt.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            var stampWidth = TextRenderer.MeasureText(stamp, small).Width;
            var textLeft = (int)circle.Right + LogicalToDeviceUnits(12);
            var textRight = entry.Bounds.Right - LogicalToDeviceUnits(10);
            // Leaves room for the stamp plus a gap; at 100% scale in a 300-wide client, textLeft
            // 60 and textRight 282 with a 30-wide stamp give 282-30-8-60 = 184.
            var bodyWidth = Math.Max(0, textRight - stampWidth - LogicalToDeviceUnits(SideGap) - textLeft);
            // The row splits into two halves, 26 each for a 52-high row.
            var lineHeight = entry.Bounds.Height / 2;

            // Two lines, because each answers a different question: what it was with whom,
            // and did it work.
            var firstColor = selected ? Theme.Text : failed ? Theme.Muted : Theme.TextSoft;
            ScrolledText.Draw(graphics, JournalTexts.Title(item), Font, new Rectangle(textLeft,
                entry.Bounds.Y + LogicalToDeviceUnits(3), bodyWidth, lineHeight - LogicalToDeviceUnits(1)),
                firstColor, fill, TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            ScrolledText.Draw(graphics, stamp, small, new Rectangle(textRight - stampWidth,
                entry.Bounds.Y + LogicalToDeviceUnits(3), stampWidth, lineHeight - LogicalToDeviceUnits(1)),
                Theme.Faint, fill, TextFormatFlags.Right | TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

            var working = item.Entry.State == "active";
            // The failed tint outranks the active gold tint; other states use plain muted or faint
            // text.
            var secondColor = failed
                ? Theme.Mix(Theme.Faint, Theme.DangerText, 0.45)
                : working ? Theme.Mix(selected ? Theme.Muted : Theme.Faint, Theme.Gold, 0.6)
                : selected ? Theme.Muted : Theme.Faint;
            ScrolledText.Draw(graphics, JournalTexts.SecondLine(item, now), small, new Rectangle(textLeft,
                entry.Bounds.Y + lineHeight + LogicalToDeviceUnits(1), Math.Max(0, textRight - textLeft),
                lineHeight - LogicalToDeviceUnits(3)), secondColor, fill,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>Direction and outcome belong to one glyph.</summary>
    private void DrawAvatar(Graphics graphics, RectangleF circle, JournalItem item, bool selected, Color back)
    {
        // Saved and restored at the end so anti-aliasing does not carry over into the rest of
        // OnPaint.
        var smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var failed = item.Entry.State == "failed";

        // Gold only for a selected session that did not fail; a failed one keeps its danger tint
        // even when selected.
        using (var fill = new SolidBrush(selected && !failed ? Theme.Gold
            : failed ? Theme.Mix(Theme.Divider, Theme.Danger, 0.25) : Theme.Divider))
        {
            graphics.FillEllipse(fill, circle);
        }

        var iconSize = circle.Width * 0.55f;
        var color = selected && !failed ? Theme.OnGold : failed ? Theme.DangerText : Theme.TextSoft;
        // Outgoing shows an outgoing arrow, Incoming an incoming one, and every other direction
        // a monitor.
        var glyph = item.Direction switch
        {
            JournalDirection.Outgoing => Glyph.ArrowOut,
            JournalDirection.Incoming => Glyph.ArrowIn,
            _ => Glyph.Monitor
        };
        Icons.Draw(graphics, glyph, new RectangleF(circle.X + (circle.Width - iconSize) / 2f,
            circle.Y + (circle.Height - iconSize) / 2f, iconSize, iconSize), color, 2.2f);

        // The other person's standing is the one thing here that changes without this list
        // changing, so it is the one thing the list may re-read a roster for.
        if (JournalTexts.PeerOf(item, Devices) is { } peer)
        {
            var diameter = LogicalToDeviceUnits(10);
            var ring = LogicalToDeviceUnits(3);
            // Sits at the avatar's bottom-right corner, one unit past its edge.
            var dot = new RectangleF(circle.Right - diameter + LogicalToDeviceUnits(1),
                circle.Bottom - diameter + LogicalToDeviceUnits(1), diameter, diameter);
            using (var halo = new SolidBrush(back))
            {
                // A ring in the row's own fill color, 3 units wide, separates the dot from the
                // avatar on any row background.
                graphics.FillEllipse(halo, RectangleF.Inflate(dot, ring, ring));
            }

            using var status = new SolidBrush(peer.Online ? Theme.Online : Theme.Offline);
            graphics.FillEllipse(status, dot);
        }

        graphics.SmoothingMode = smoothing;
    }

    private Entry? EntryAt(Point clientPoint)
    {
        // Turns a client point into content coordinates; the result may be a header, so callers
        // check Item.
        var point = new Point(clientPoint.X - AutoScrollPosition.X, clientPoint.Y - AutoScrollPosition.Y);
        return _entries.FirstOrDefault(entry => entry.Bounds.Contains(point));
    }

    private void ScrollToSelected()
    {
        var entry = _entries.FirstOrDefault(entry => entry.Item?.Id == _selectedId);
        if (entry is null)
        {
            return;
        }

        // Content y of the top of the visible area.
        var viewport = -AutoScrollPosition.Y;
        if (entry.Bounds.Top < viewport)
        {
            // The setter takes positive offsets; leaving a header's height above the row shows the
            // day header when the row is first in its group.
            AutoScrollPosition = new Point(0, entry.Bounds.Top - LogicalToDeviceUnits(HeaderHeight));
        }
        else if (entry.Bounds.Bottom > viewport + ClientSize.Height)
        {
            // Brings the row's bottom to the view's bottom, plus the row gap.
            AutoScrollPosition = new Point(0, entry.Bounds.Bottom - ClientSize.Height + LogicalToDeviceUnits(RowGap));
        }
    }

    private void Rebuild()
    {
        _entries.Clear();
        // Old indices become meaningless once the entries are replaced.
        _hover = -1;
        var top = LogicalToDeviceUnits(TopGap);
        var side = LogicalToDeviceUnits(SideGap);
        var width = Math.Max(0, ClientSize.Width - side * 2);
        // Local date, to match the grouping key below.
        var today = DateTime.Now.Date;

        // GroupBy orders groups by each day's first appearance and keeps item order inside them,
        // so days follow the order of _items and a day whose items are scattered still forms one
        // group.
        foreach (var bucket in _items.Where(item => item.Passes(_filter)).GroupBy(item => item.Entry.StartedAt.ToLocalTime().Date))
        {
            var items = bucket.ToList();
            // The title reads as the day label, a dash and the count in invariant digits, such as
            // "<day> — 3".
            _entries.Add(new Entry(new Rectangle(side, top, width, LogicalToDeviceUnits(HeaderHeight)),
                $"{JournalTexts.Day(bucket.Key, today)} — {items.Count.ToString(CultureInfo.InvariantCulture)}", null));
            top += LogicalToDeviceUnits(HeaderHeight);
            foreach (var item in items)
            {
                _entries.Add(new Entry(new Rectangle(side, top, width, LogicalToDeviceUnits(RowHeight)), item.Id, item));
                // Rows advance by height plus gap; a header adds no gap.
                top += LogicalToDeviceUnits(RowHeight + RowGap);
            }
        }

        // Width 0 means no horizontal scrolling; a TopGap is repeated below the last row.
        AutoScrollMinSize = new Size(0, top + LogicalToDeviceUnits(TopGap));
        Invalidate();
    }

    /// <summary>
    /// Item null marks a header, whose Title is the label; for session rows Title holds the session
    /// id.
    /// </summary>
    private sealed record Entry(Rectangle Bounds, string? Title, JournalItem? Item);
}
