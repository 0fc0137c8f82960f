/*
 * Shows the account's session journal: a header with a refresh button, a bar with the direction
 * filter and a status line, and a list on the left with a detail card filling the rest. The main
 * form pushes data in through SetDevices, SetLoading, SetItems and SetProblem, and it listens for
 * RefreshRequested, JournalClosed and ConnectRequested. A change of filter or selection goes
 * through ShowChosen, which keeps the card in step with the list. The 30-second timer does nothing
 * until StartTimer is called, and it raises a refresh only while the view is visible.
 */
using System.Globalization;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// The journal of account sessions: who connected from which PC, against whom this PC
/// connected, and sessions between other PCs of the account.
/// </summary>
internal sealed class JournalView : UserControl
{
    /// <summary>Width of the journal of entries on the left.</summary>
    private const int ListWidth = 360;

    /// <summary>
    /// Set in the constructor rather than here, because a field initializer cannot read the
    /// instance field _refresh.
    /// </summary>
    private readonly JournalHeader _header;
    private readonly IconButton _refresh = new(Glyph.Refresh, Tr.T("Refresh (F5)"));
    /// <summary>
    /// The selected index is cast straight to JournalFilter, so these labels must stay in the order
    /// of that enum's values.
    /// </summary>
    private readonly SegmentedChoice _filter = new([Tr.T("All"), Tr.T("Incoming"), Tr.T("Outgoing")])
    {
        Width = 330,
        Margin = Padding.Empty,
    };
    private readonly Label _status = new()
    {
        AutoSize = false,
        AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft,
        UseMnemonic = false,
        ForeColor = Theme.Faint,
        Font = Theme.Font(8.25f),
    };
    private readonly JournalList _list = new() { Dock = DockStyle.Left, Width = ListWidth };
    private readonly JournalCard _card = new() { Dock = DockStyle.Fill };
    private readonly ToolTip _tips = Theme.CreateToolTip();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30000 };
    /// <summary>
    /// Stays empty until SetDevices is called, so ConnectTo finds no peer before that.
    /// </summary>
    private IReadOnlyList<DeviceRow> _devices = [];

    public JournalView()
    {
        // Scales its controls for the real display on its own.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9f);
        BackColor = Theme.Window;

        _header = new JournalHeader(_refresh) { Dock = DockStyle.Top, Height = 48 };

        var bar = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Window, Padding = new Padding(16, 10, 16, 10) };
        _filter.Dock = DockStyle.Left;
        _status.Dock = DockStyle.Fill;
        _status.Padding = new Padding(16, 0, 0, 0);
        bar.Controls.Add(_status);
        // The last control added is docked first, so the filter takes the left edge and the status
        // label fills what remains. The same rule puts the list before the card, and the header
        // above the bar above main.
        bar.Controls.Add(_filter);

        var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window, Padding = Padding.Empty };
        main.Controls.Add(_card);
        main.Controls.Add(_list);

        Controls.Add(main);
        Controls.Add(bar);
        Controls.Add(_header);

        _tips.SetToolTip(_refresh, _refresh.Hint);
        // The view only raises the event. The subscriber fetches the data and answers with
        // SetLoading, then SetItems or SetProblem.
        _refresh.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
        _filter.SelectedIndexChanged += (_, _) =>
        {
            // The list applies the filter itself, and ShowChosen then updates the card, since the
            // selection or the empty wording may change.
            _list.Filter = (JournalFilter)_filter.SelectedIndex;
            ShowChosen();
        };
        _list.SelectionChanged += (_, _) => ShowChosen();
        _list.Activated += (_, item) => ConnectTo(item);
        _card.ConnectClicked += (_, _) => ConnectTo(_list.Selected);
        _timer.Tick += (_, _) =>
        {
            // Only while it is on the pane.
            if (Visible)
            {
                RefreshRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        Theme.Apply(this);
        // Runs once before any data arrives, so the card starts with an empty item and the wording
        // for no sessions.
        ShowChosen();
    }

    /// <summary>The journal is asked for again, now.</summary>
    public event EventHandler? RefreshRequested;

    /// <summary>Esc, or leaving the journal some other way.</summary>
    public event EventHandler? JournalClosed;

    /// <summary>The journal's session against a PC in reach is picked, opening the normal session.</summary>
    public event EventHandler<DeviceRow>? ConnectRequested;

    // --- for the tests ---------------------------------------------------

    internal IReadOnlyList<JournalItem> Items => _list.Items;

    internal IReadOnlyList<JournalItem> ShownItems => _list.Shown;

    internal JournalItem? Selected => _list.Selected;

    internal JournalFilter Filter => (JournalFilter)_filter.SelectedIndex;

    /// <summary>The filter's segmented control itself, for reading where it ended up.</summary>
    internal SegmentedChoice FilterChoice => _filter;

    internal string StatusText => _status.Text;

    /// <summary>What the card keeps on screen for the session, heard the way the tests hear the rest.</summary>
    internal IReadOnlyList<(string Label, string Value)> CardLines =>
        _card.Item is { } item ? JournalTexts.Lines(item, DateTimeOffset.UtcNow) : [];

    internal DeviceRow? ChosenPeer => _card.Peer;

    internal bool ConnectEnabled => _card.ConnectEnabled;

    /// <summary>The button is pressed, like a click.</summary>
    internal void PressConnect() => _card.PressConnect();

    /// <summary>Enter on the journal (or a double click): the same as pressing the button.</summary>
    internal void ActivateChosen() => ConnectTo(_list.Selected);

    /// <summary>The entry with <paramref name="sessionId"/> is chosen, as a click does.</summary>
    internal void Choose(string sessionId) => _list.Select(sessionId);

    // --- what the main form feeds it -------------------------------------

    /// <summary>The computers that entries stand for, by their device ids, for Connect and the name.</summary>
    public void SetDevices(IReadOnlyList<DeviceRow> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // List, card and ConnectTo all share this one collection, so a new set reaches every place
        // at once.
        _devices = devices;
        _list.Devices = devices;
        _card.Devices = devices;
    }

    /// <summary>The entries, freshly fetched, with how the fetch went.</summary>
    public void SetItems(IReadOnlyList<JournalItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _list.SetItems(items);
        // Cleared before ShowChosen, which gives the card a blank empty text whenever Waiting is
        // set.
        _list.Waiting = null;
        // Shows local time, for example "Updated 14:05:09". An empty result leaves the status
        // blank because the card already explains the empty list.
        SetStatus(items.Count == 0 ? string.Empty : Tr.F("Updated {0}", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)), problem: false);
        ShowChosen();
    }

    public void SetLoading()
    {
        // On the first load the waiting text takes the list's place. Later refreshes keep the old
        // rows and report through the status line instead.
        if (_list.Items.Count == 0)
        {
            _list.Waiting = Tr.T("Reading the journal...");
            ShowChosen();
        }
        else
        {
            SetStatus(Tr.T("Updating..."), problem: false);
        }
    }

    public void SetProblem(string text)
    {
        // Without rows the error also replaces the list. With rows, the old entries stay and only
        // the status turns red.
        if (_list.Items.Count == 0)
        {
            _list.Waiting = text;
            ShowChosen();
        }

        SetStatus(text, problem: true);
    }

    public void StartTimer() => _timer.Start();

    public void StopTimer() => _timer.Stop();

    // --- the window ------------------------------------------------------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // The keys work wherever keyboard focus is when the journal is on the pane.
        switch (keyData)
        {
            case Keys.Escape:
                JournalClosed?.Invoke(this, EventArgs.Empty);
                // Returning true marks the key as handled, so the focused child control never sees
                // it.
                return true;
            case Keys.F5:
                RefreshRequested?.Invoke(this, EventArgs.Empty);
                return true;
            default:
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and tooltip are not in Controls, so base.Dispose does not release them.
            _timer.Dispose();
            _tips.Dispose();
        }

        base.Dispose(disposing);
    }

    // --- internals -------------------------------------------------------

    private void ConnectTo(JournalItem? item)
    {
        // The peer is found among the known devices and must be online. Otherwise the click, Enter
        // or double click does nothing.
        if (item is not null && JournalTexts.PeerOf(item, _devices) is { Online: true } row)
        {
            ConnectRequested?.Invoke(this, row);
        }
    }

    /// <summary>What the fetch says, under the list (dim), or why it did not go through (red).</summary>
    private void SetStatus(string text, bool problem)
    {
        _status.ForeColor = problem ? Theme.DangerText : Theme.Faint;
        _status.Text = text;
    }

    /// <summary>The card keeps on screen what is chosen on the list, and the wording of an empty one.</summary>
    private void ShowChosen()
    {
        _card.Item = _list.Selected;
        // Waiting set gives a blank empty text because the list shows the waiting text. No items
        // at all gives the general sentence. Items hidden by the filter get a sentence for the
        // direction, where any filter other than Incoming falls to the outgoing wording.
        _card.EmptyText = _list.Waiting is not null
            ? string.Empty
            : _list.Items.Count == 0
                ? Tr.T("No sessions yet. A connection from this PC or to it, or between other PCs of the account, is written here.")
                : _list.Shown.Count == 0
                    ? Filter == JournalFilter.Incoming
                        ? Tr.T("Nobody connected to this PC yet.")
                        : Tr.T("This PC connected to no other yet.")
                    : string.Empty;
    }
}

/// <summary>The journal header: the icon and the name from the left, the refresh from the right.</summary>
internal sealed class JournalHeader : Panel, IThemed
{
    private readonly string _title = Tr.T("Journal of sessions");

    public JournalHeader(IconButton refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        // OnPaint draws the whole surface with double buffering. ResizeRedraw repaints everything
        // on a resize, so the bottom line and the centred title follow the new size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Window;
        RefreshButton = refresh;
        Controls.Add(refresh);
    }

    /// <summary>The refresh of the journal.</summary>
    internal IconButton RefreshButton { get; }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        // Vertically centred, horizontally parted from the right edge.
        var size = LogicalToDeviceUnits(30);
        // At 96 dpi with a width of 800 and a height of 48, the button lands at x = 800 - 30 - 16
        // = 754 and y = (48 - 30) / 2 = 9.
        RefreshButton.SetBounds(Width - size - LogicalToDeviceUnits(16), (Height - size) / 2, size, size);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // AllPaintingInWmPaint skips the background erase, so the whole area is cleared here
        // first.
        g.Clear(BackColor);

        // A single dim stroke underlines the header.
        using (var line = new SolidBrush(Theme.Mix(BackColor, Color.Black, 0.30)))
        {
            // A one-pixel bar in the last row, 30% of the way from the background toward black.
            g.FillRectangle(line, 0, Height - 1, Width, 1);
        }

        var padding = LogicalToDeviceUnits(16);
        var icon = LogicalToDeviceUnits(20);
        var x = padding;
        // Centred vertically: with a height of 48 and a 20-pixel icon, it starts at y = 14.
        Icons.Draw(g, Glyph.History, new RectangleF(x, (Height - icon) / 2f, icon, icon), Theme.Offline, 2f);
        x += icon + LogicalToDeviceUnits(10);

        TextRenderer.DrawText(
            g,
            _title,
            Theme.SemiboldFont(this, 11f),
            new Rectangle(x, 0, Math.Max(0, RefreshButton.Left - x), Height),
            Theme.Text,
            BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
