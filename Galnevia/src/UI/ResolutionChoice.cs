/*
 * A panel that pairs a drop-down of sizes with an "as the monitor" switch and reports Resolution
 * as the picked height, or 0. Show rebuilds the list from LayoutPlanner sizes for the first chosen
 * screen, keeps an earlier height that is not among them, and sets the selection and the switch.
 * While Show runs, the _showing flag stops Changed from firing, so only user changes reach
 * listeners. Arrange serves both GetPreferredSize and OnLayout, placing the two controls side by
 * side or stacked depending on the width.
 */
using System.Globalization;
using System.Linq;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>The size a PC is sent at - round a real size, or as the monitor it is on.</summary>
/// <remarks>
/// Choosing <em>sizes</em> instead of number: the host is handed a target size and squashes the
/// source to exactly that, so the list is built from sizes too - aspect-preserving sizes that fit
/// the monitor.
///
/// Any height from the list, or "as the monitor" - which the host reads as 0.
/// </remarks>
internal sealed class ResolutionChoice : Panel
{
    /// <summary>
    /// Logical pixels; Arrange scales both through LogicalToDeviceUnits.
    /// </summary>
    private const int ListWidth = 150;
    private const int Space = 14;
    private readonly ComboBox _list;
    private readonly ToggleSwitch _ofTheMonitor;
    /// <summary>
    /// True only inside Show, so its own clearing, selecting and switching raise no Changed.
    /// </summary>
    private bool _showing;

    public ResolutionChoice()
    {
        _list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _list.Font = Theme.Font(9.75F);
        _list.AccessibleName = Tr.T("Resolution");

        _ofTheMonitor = new ToggleSwitch(Tr.T("As the monitor"), string.Empty)
        {
            Font = Theme.Font(9.75F),
            AutoSize = false,
        };

        Margin = Padding.Empty;
        Padding = Padding.Empty;
        Controls.Add(_list);
        Controls.Add(_ofTheMonitor);

        _list.SelectedIndexChanged += (_, _) => OnChanged();
        _ofTheMonitor.CheckedChanged += (_, _) =>
        {
            // The list is disabled while the switch is on, because Resolution then ignores it.
            _list.Enabled = !_ofTheMonitor.Checked;
            OnChanged();
        };

        Theme.Apply(_list);
    }

    /// <summary>Raised when the user changes <see cref="Resolution"/> or the monitor switch.</summary>
    public event EventHandler? Changed;

    /// <summary>The picked height in pixels, or 0 when it is the monitor's own.</summary>
    internal int Resolution =>
        _ofTheMonitor.Checked ? 0 : _list.SelectedItem is Item picked ? picked.Height : 0;

    /// <summary>Whether the height follows the monitor it is on.</summary>
    internal ToggleSwitch OfTheMonitor => _ofTheMonitor;

    /// <summary>The words being picked from, in order.</summary>
    internal IReadOnlyList<string> Items => _list.Items.Cast<object>()
        .Select(item => item.ToString() ?? string.Empty).ToList();

    /// <summary>The words picked now.</summary>
    internal string SelectedText => _list.SelectedItem?.ToString() ?? string.Empty;

    /// <summary>Picks the entry reading as <paramref name="text"/>.</summary>
    internal void Pick(string text)
    {
        // The match is exact against the shown text. Unknown text throws instead of leaving the
        // old pick, and a successful pick raises Changed.
        var at = Items.ToList().IndexOf(text);
        _list.SelectedIndex = at < 0
            ? throw new ArgumentException($"There is no size \"{text}\" in the list.", nameof(text))
            : at;
    }

    /// <summary>
    /// Sets it to <paramref name="resolution"/> - 0 for the monitor's own - and offers the sizes
    /// the monitor it is on can go to.
    /// </summary>
    public void Show(int resolution, IReadOnlyList<LocalScreen> screens)
    {
        ArgumentNullException.ThrowIfNull(screens);

        _showing = true;
        try
        {
            // With no screen chosen, FirstOrDefault yields an empty rectangle of height 0, which
            // also blocks the extra-height branch below.
            var monitor = LayoutPlanner.ChooseScreens(screens, 1)
                .Select(screen => screen.Bounds).FirstOrDefault();
            var sizes = LayoutPlanner.ResolutionsFor(monitor).ToList();

            // A height asked for before that is not among the offered sizes still stays in
            // the list, paired with the width the monitor's own aspect gives it.
            if (resolution != 0
                && monitor.Height > 0
                && sizes.All(size => size.Height != resolution))
            {
                // Width comes from scaling the monitor to the requested height. The list is then
                // re-sorted tallest first, so the added entry lands among the others.
                sizes.Add(new Size(
                    LayoutPlanner.Scale([monitor], resolution)[0].Width, resolution));
                sizes.Sort((a, b) => b.Height.CompareTo(a.Height));
            }

            _list.Items.Clear();
            foreach (var size in sizes)
            {
                // Invariant culture keeps the digits the same in every locale; a 1920-wide,
                // 1080-tall size becomes Item(1080, "1920 × 1080").
                _list.Items.Add(new Item(size.Height, string.Create(
                    CultureInfo.InvariantCulture, $"{size.Width} \u00D7 {size.Height}")));
            }

            // For 0, the monitor's own height is preselected behind the disabled list. When no
            // entry matches, FindIndex gives -1, which Math.Max turns into the first entry.
            var wanted = resolution == 0 ? monitor.Height : resolution;
            _list.SelectedIndex = _list.Items.Count == 0
                ? -1
                : Math.Max(0, sizes.FindIndex(size => size.Height == wanted));
            _ofTheMonitor.Checked = resolution == 0;
            // Set explicitly because CheckedChanged, which would set it, does not fire when
            // Checked keeps its value.
            _list.Enabled = !_ofTheMonitor.Checked;
        }
        finally
        {
            // Cleared in finally so a failure inside Show cannot silence Changed for good.
            _showing = false;
        }
    }

    public override Size GetPreferredSize(Size proposedSize) =>
        new(proposedSize.Width, Arrange(proposedSize.Width, place: false));

    protected override void OnLayout(LayoutEventArgs? levent)
    {
        base.OnLayout(levent);
        Arrange(Width, place: true);
    }

    /// <summary>
    /// Two columns when both fit the width offered, one stacked over the other when they
    /// do not. Both measuring and placing go through here.
    /// </summary>
    private int Arrange(int width, bool place)
    {
        var pick = new Size(LogicalToDeviceUnits(ListWidth), _list.Height);
        var switched = _ofTheMonitor.GetPreferredSize(Size.Empty);

        // At 96 DPI this needs 150 + 14 + the switch's preferred width; at 192 DPI the list and
        // the gap double to 300 and 28.
        var beside = pick.Width + LogicalToDeviceUnits(Space) + switched.Width <= width;
        var height = Math.Max(pick.Height, switched.Height);
        // Beside: the switch sits right of the list, centred vertically. Stacked: it goes below
        // the list with an 8-pixel logical gap.
        var offset = beside
            ? new Point(pick.Width + LogicalToDeviceUnits(Space), (height - switched.Height) / 2)
            : new Point(0, pick.Height + LogicalToDeviceUnits(8));

        if (place)
        {
            _list.SetBounds(0, beside ? (height - pick.Height) / 2 : 0, pick.Width, pick.Height);
            _ofTheMonitor.SetBounds(
                offset.X, offset.Y,
                Math.Min(switched.Width, Math.Max(0, width - offset.X)), switched.Height);
        }

        // Stacked height is the switch's top plus its own height.
        return beside ? height : offset.Y + switched.Height;
    }

    private void OnChanged()
    {
        if (!_showing)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// ToString returns the shown text, which the combo box draws and which Items and Pick compare
    /// against.
    /// </summary>
    private sealed record Item(int Height, string Text)
    {
        public override string ToString() => Text;
    }
}
