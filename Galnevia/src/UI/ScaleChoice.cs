/*
 * A scale picker: a caption label beside or above a drop-down whose first entry, Auto, carries 0
 * and whose other entries carry the percents from ConnectOptions.ScaleChoices. A dialog calls Show
 * to select a saved value, which may first insert an unlisted percent in order; while Show runs,
 * the _showing flag keeps that selection from raising Changed. User picks raise Changed, and
 * Percent reads the result. One Arrange method both measures (GetPreferredSize) and places
 * (OnLayout), so the height reported always matches the placement.
 */
using System.Globalization;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

// "Scale: [ Auto v ]" — a caption and a list. The caption is a Label, UseMnemonic off, so
// the "&" of the translated wording is a letter rather than an accelerator. The control
// takes the width it is given: side by side while there is room, the caption above the
// list when there is not.
internal sealed class ScaleChoice : Panel
{
    private const int ListWidth = 150; // logical pixels
    private const int Space = 14;      // logical pixels, caption to list, when side by side
    private readonly Label _caption;
    private readonly ComboBox _list;
    private bool _showing;             // dialog is filling it — SelectedIndexChanged stays quiet

    public ScaleChoice()
    {
        _caption = new Label { Text = Tr.T("Scale"), AutoSize = true, Font = Theme.Font(9.75f), ForeColor = Theme.Text, UseMnemonic = false };
        _list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Font(9.75f), AccessibleName = Tr.T("Scale") };
        Margin = Padding.Empty;
        Padding = Padding.Empty;
        Controls.Add(_caption);
        Controls.Add(_list);

        // "Auto" leads the list and is selected until the user chooses otherwise.
        _list.Items.Add(new Item(0, Tr.T("Auto")));
        foreach (var chosen in ConnectOptions.ScaleChoices)
            _list.Items.Add(new Item(chosen, string.Create(CultureInfo.InvariantCulture, $"{chosen} %")));
        _list.SelectedIndex = 0;
        // Pick sets SelectedIndex with _showing false, so it raises Changed just as a user's pick
        // does.
        _list.SelectedIndexChanged += (_, _) => { if (!_showing) Changed?.Invoke(this, EventArgs.Empty); };
        Theme.Apply(_list);
    }

    // Raised when the user picks another entry, not while the dialog fills the list.
    public event EventHandler? Changed;

    // 0 = Auto, the rest percent.
    internal int Percent => (_list.SelectedItem as Item)?.Percent ?? 0;

    // The captions, never the wire words.
    internal IReadOnlyList<string> Items => [.. _list.Items.Cast<object>().Select(item => item.ToString() ?? string.Empty)];

    // Which caption is selected — one of the captions in Items.
    internal string SelectedText => _list.SelectedItem?.ToString() ?? string.Empty;

    // Selects the entry with that caption. Anything else is an error in the test that asked
    // for it, not a value to round to something close.
    internal void Pick(string text)
    {
        // Items is rebuilt from the captions on every call, and IndexOf compares whole captions,
        // so "150 %" matches but "150" does not.
        var index = Items.ToList().IndexOf(text);
        _list.SelectedIndex = index < 0 ? throw new ArgumentException($"There is no scale \"{text}\" in the list.", nameof(text)) : index;
    }

    // Selects the scale for a dialog being opened. A value from 100 to 500 that is none of
    // the listed steps is first inserted in order after Auto. 0 selects Auto.
    public void Show(int scale)
    {
        _showing = true;
        try
        {
            var items = _list.Items.OfType<Item>().ToList();
            // A non-zero scale outside 100 to 500 inserts nothing; finding no match below, it
            // falls back to Auto.
            if (scale != 0 && scale is >= 100 and <= 500 && items.All(item => item.Percent != scale))
            {
                // The position is one for Auto plus the number of listed percents below scale.
                // With 100, 125 and 150 listed and a scale of 130, two are lower, so the new entry
                // goes at index 3, between 125 and 150.
                _list.Items.Insert(1 + items.Count(item => item.Percent != 0 && item.Percent < scale),
                                   new Item(scale, string.Create(CultureInfo.InvariantCulture, $"{scale} %")));
                // The snapshot is taken again so the search below sees the inserted entry at its
                // combo-box index.
                items = _list.Items.OfType<Item>().ToList();
            }
            // FindIndex gives -1 for a value not in the list, such as 600, and Math.Max turns that
            // into index 0, Auto.
            _list.SelectedIndex = Math.Max(0, items.FindIndex(item => item.Percent == scale));
        }
        finally { _showing = false; }
    }

    /// <summary>
    /// Only the height is measured; the width is the proposed one, so the parent decides it.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => new(proposedSize.Width, Arrange(proposedSize.Width, place: false));

    protected override void OnLayout(LayoutEventArgs? levent)
    {
        base.OnLayout(levent);
        Arrange(Width, place: true);
    }

    // Side by side when caption, space and list fit the width, otherwise the caption above
    // the list. Returns the height the arrangement needs.
    private int Arrange(int width, bool place)
    {
        var caption = _caption.GetPreferredSize(Size.Empty);
        // The list keeps its current height; its width is the fixed 150 logical pixels scaled to
        // the control's DPI.
        var list = new Size(LogicalToDeviceUnits(ListWidth), _list.Height);
        // At 100 % DPI a 40-pixel caption needs 40 + 14 + 150 = 204 pixels, so any width of 204 or
        // more lays them out side by side.
        var side = caption.Width + LogicalToDeviceUnits(Space) + list.Width <= width;
        var height = Math.Max(list.Height, caption.Height);
        // Side by side, both parts are centred vertically in the taller one's height; stacked, the
        // list sits 8 logical pixels below the caption.
        var listAt = side ? new Point(caption.Width + LogicalToDeviceUnits(Space), (height - list.Height) / 2) : new Point(0, caption.Height + LogicalToDeviceUnits(8));
        if (place)
        {
            _caption.SetBounds(0, side ? (height - caption.Height) / 2 : 0, caption.Width, caption.Height);
            // When the width is less than the list's full width, the list is narrowed to what
            // remains, but never below zero.
            _list.SetBounds(listAt.X, listAt.Y, Math.Min(list.Width, Math.Max(0, width - listAt.X)), list.Height);
        }
        // Stacked, the height is caption height + 8 logical pixels + list height.
        return side ? height : listAt.Y + list.Height;
    }

    /// <summary>
    /// ToString supplies the caption the ComboBox shows and that Items and SelectedText read back;
    /// Percent stays hidden behind it.
    /// </summary>
    private sealed record Item(int Percent, string Text)
    {
        public override string ToString() => Text;
    }
}
