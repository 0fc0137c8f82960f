/*
 * Draws one device's card: an optional picture of its screen, then its name, a summary line and a
 * label/value list of facts, with the host's buttons wrapped into rows along the bottom. Nearly
 * every measure starts from the card's width. PictureWidthAt decides whether the screen column
 * fits, InfoLeftAt follows from that, and RowsOfButtons wraps the buttons inside what is left.
 * HeightFor and OnLayout share this chain, so the height the page asks for and the place each
 * button lands always agree. Device, Trusted and the host's IsShownButton are the inputs. Setting
 * Device re-lays-out and repaints; Trusted only shows up at the next paint or measure.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;

namespace Galnevia.Client.UI;

/// <summary>
/// What a device row shows about that device: its name, a summary line, its
/// facts, and the buttons the host gives it.
///
/// The device's screen sits in a column on the left only when the card has
/// room for it beside the facts and buttons: under 140 px left over there is
/// no room for a screen that says anything, so the card drops it. The buttons
/// are laid out in rows of their own when they do not all fit at the width the
/// card has. The facts' values are a column of the widest label + 12 px (at
/// least 96 px), not each at its own width, so the values line up.
/// </summary>
internal sealed class DeviceCard : Panel, IThemed
{
    /// <summary>
    /// Tall enough for four facts and one row of buttons; HeightFor adds to it for more of either.
    /// </summary>
    internal const int BaseHeight = 232;
    private const int FactsAtBase = 4;
    private const int FactHeight = 22;
    private const int ButtonGap = 8;
    /// <summary>
    /// PictureWidth caps the screen column and PictureLeast is the narrowest it may be. PictureGap
    /// is the space between the screen column and the info column.
    /// </summary>
    private const int PictureWidth = 280;
    private const int PictureLeast = 140;
    private const int PictureGap = 24;

    private readonly ThemedButton[] _buttons;
    private DeviceRow? _device;
    private string _emptyText = string.Empty;

    /// <summary>
    /// Which buttons the card lays out besides the visible ones. Every button
    /// counts by default; the host replaces this.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<ThemedButton, bool> IsShownButton { get; set; } = _ => true;

    public DeviceCard(params ThemedButton[] buttons)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Surface;
        _buttons = buttons;
        Controls.AddRange(buttons);
    }

    /// <summary>
    /// What the card is about, or <c>null</c> to show only <see cref="EmptyText"/>.
    /// Changing it re-lays-out and repaints.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DeviceRow? Device
    {
        get => _device;
        set
        {
            _device = value;
            PerformLayout();
            Invalidate();
        }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string EmptyText
    {
        get => _emptyText;
        set { _emptyText = value ?? string.Empty; Invalidate(); }
    }

    /// <summary>
    /// Whether the device's screen gets a column of its own: only when the
    /// column left beside the facts and buttons is at least PictureLeast wide.
    /// </summary>
    private bool Wide => WideAt(Width);

    private bool WideAt(int width) => PictureWidthAt(width) > 0;

    /// <summary>
    /// The width of the screen column: what is left once the facts and buttons
    /// have at least 300 px (or the buttons' own width), capped at PictureWidth;
    /// 0 when that is under PictureLeast.
    /// </summary>
    private int PictureWidthAt(int width)
    {
        // At 96 DPI, with a width of 800 and buttons needing 250: 800 - 40 - 24 - max(300, 250) =
        // 436, capped to 280. With a width of 500: 500 - 64 - 300 = 136, under 140, so there is no
        // picture.
        int beside = width - Pad * 2 - LogicalToDeviceUnits(PictureGap) - Math.Max(LogicalToDeviceUnits(300), ButtonsWidth());
        if (beside < LogicalToDeviceUnits(PictureLeast))
            return 0;
        return Math.Min(beside, LogicalToDeviceUnits(PictureWidth));
    }

    private int ButtonsWidth()
    {
        // Shown buttons side by side at their preferred widths, with one gap between neighbours.
        // Three 90 px buttons at 96 DPI need 270 + 2 × 8 = 286.
        var visible = ShownButtons.ToList();
        return visible.Sum(button => button.GetPreferredSize(Size.Empty).Width)
             + Math.Max(0, visible.Count - 1) * LogicalToDeviceUnits(ButtonGap);
    }

    private int Pad => LogicalToDeviceUnits(20);

    private int InfoLeft => InfoLeftAt(Width);

    /// <summary>
    /// With a 280 px picture at 96 DPI the info column starts at 20 + 280 + 24 = 324; without a
    /// picture it starts at the pad, 20.
    /// </summary>
    private int InfoLeftAt(int width) => WideAt(width)
        ? Pad + PictureWidthAt(width) + LogicalToDeviceUnits(PictureGap)
        : Pad;

    /// <summary>The buttons to lay out and to size the card by.</summary>
    private IEnumerable<ThemedButton> ShownButtons => _buttons.Where(button => button.Visible || IsShownButton(button));

    /// <summary>
    /// The buttons, row by row, for the width the card has: as many as fit
    /// across beside the screen column, by their preferred widths. Always at
    /// least one row; a button too wide on its own still goes on its own row,
    /// at its full width.
    /// </summary>
    private List<List<ThemedButton>> RowsOfButtons(int width)
    {
        // The info column's width. When the picture is shown it is at least ButtonsWidth, because
        // PictureWidthAt reserved that much. So buttons only ever wrap in the narrow, picture-less
        // layout.
        int widthOf = width - InfoLeftAt(width) - Pad;
        int spacing = LogicalToDeviceUnits(ButtonGap);
        var rows = new List<List<ThemedButton>> { new() };
        int used = 0;
        foreach (var button in ShownButtons)
        {
            int buttonWidth = button.GetPreferredSize(Size.Empty).Width;
            // The first button of a row never wraps, and a zero width (not yet sized) keeps every
            // button on one row. With widthOf 300, spacing 8 and three 120 px buttons: 120, then
            // 248, then 376 > 300, so the third starts a second row.
            if (rows[^1].Count > 0 && width > 0 && used + spacing + buttonWidth > widthOf)
            {
                rows.Add(new List<ThemedButton>());
                used = 0;
            }
            // The spacing counts only between buttons in the same row, never before a row's first
            // button.
            used += (rows[^1].Count > 0 ? spacing : 0) + buttonWidth;
            rows[^1].Add(button);
        }
        return rows;
    }

    /// <summary>
    /// Each row is as tall as the tallest shown button, or 36 logical pixels when none is shown.
    /// The row count alone therefore sets how much height the buttons take.
    /// </summary>
    private int ButtonHeight => ShownButtons.Select(b => b.GetPreferredSize(Size.Empty).Height)
        .DefaultIfEmpty(LogicalToDeviceUnits(36)).Max();

    /// <summary>
    /// The height the card needs at <paramref name="width"/>: the base height,
    /// a fact's height for each fact beyond the first four, and a row's height
    /// for each row of buttons beyond the first.
    /// </summary>
    internal int HeightFor(int width)
    {
        // Without a device the base four facts are assumed. The clock only feeds the last-seen
        // text, not how many facts there are.
        int facts = _device is null ? FactsAtBase : Facts(_device, DateTimeOffset.UtcNow).Length;
        int rows = RowsOfButtons(width).Count;
        // Example at 96 DPI: six facts and two rows of 32 px buttons give 232 + 2 × 22 + 1 × (32 +
        // 8) = 316.
        return LogicalToDeviceUnits(BaseHeight)
             + Math.Max(0, facts - FactsAtBase) * LogicalToDeviceUnits(FactHeight)
             + (rows - 1) * (ButtonHeight + LogicalToDeviceUnits(ButtonGap));
    }

    /// <summary>Whether the device's screen is drawn; test seam.</summary>
    internal bool ShowsPicture => Wide;

    /// <summary>Whether every shown button lies inside the card.</summary>
    internal bool ButtonsInside => ShownButtons.All(button => ClientRectangle.Contains(button.Bounds));

    /// <summary>The buttons, row by row as the card would draw them right now, for the test.</summary>
    internal IReadOnlyList<IReadOnlyList<string>> ButtonRows =>
        RowsOfButtons(Width).Select(row => (IReadOnlyList<string>)row.Select(b => b.Text).ToArray()).ToArray();

    /// <summary>
    /// Whether the device is trusted, for the summary and the access fact; null
    /// when it is not known.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool? Trusted { get; set; }

    /// <summary>Every line the card prints, in order, for the tests. No trailing period in a value.</summary>
    internal IReadOnlyList<(string Label, string Value)> Lines(DateTimeOffset now)
        => _device is null ? (IReadOnlyList<(string, string)>)Array.Empty<(string, string)>() : Facts(_device, now);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        int buttonsLeft = InfoLeft;
        int spacing = LogicalToDeviceUnits(ButtonGap);
        var rows = RowsOfButtons(Width);
        int height = ButtonHeight;
        // Rows stack upward from the bottom pad, so the last row always ends at Height - Pad. With
        // Height 316, Pad 20, two 32 px rows and spacing 8: 316 - 20 - 64 - 8 = 224, giving rows
        // at 224 and 264.
        int bottom = Height - Pad - rows.Count * height - (rows.Count - 1) * spacing;
        foreach (var row in rows)
        {
            int x = buttonsLeft;
            foreach (var button in row)
            {
                var size = button.GetPreferredSize(Size.Empty);
                // A button shorter than the row is centred vertically in it.
                button.SetBounds(x, bottom + (height - size.Height) / 2, size.Width, size.Height);
                x += size.Width + spacing;
            }
            bottom += height + spacing;
        }

        // A button on no row is put at the bottom left of the info column.
        foreach (var button in _buttons.Except(rows.SelectMany(row => row)))
        {
            // Only buttons that are hidden and also rejected by IsShownButton end up here. They
            // count in neither the rows nor HeightFor.
            var size = button.GetPreferredSize(Size.Empty);
            button.SetBounds(buttonsLeft, Height - Pad - size.Height, size.Width, size.Height);
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clearing to the parent's colour first makes the corners outside the rounded fill match
        // the page behind the card.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Window);
        Theme.FillRounded(e.Graphics, BackColor, new RectangleF(0, 0, Width, Height), LogicalToDeviceUnits(8));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // With no device the card shows only the empty text, centred and word-wrapped within the
        // pad.
        if (_device is null)
        {
            TextRenderer.DrawText(g, _emptyText, Theme.Font(this, 10.5f), new Rectangle(Pad, Pad, Math.Max(0, Width - Pad * 2), Math.Max(0, Height - Pad * 2)), Theme.Muted, BackColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }

        // Wide is worked out from the current Width, the same way OnLayout places the buttons, so
        // text and buttons share one info column.
        var wide = Wide;
        if (wide)
            DrawScreen(g, new Rectangle(Pad, Pad, PictureWidthAt(Width), Height - Pad * 2), _device);

        int left = InfoLeft;
        // right holds the info column's width, used as the width of each text rectangle.
        int right = Math.Max(0, Width - left - Pad);

        // The name line is 32 tall and starts 2 above the pad. The summary line is 20 tall, and 10
        // more pixels separate it from the facts.
        int y = Pad - LogicalToDeviceUnits(2);
        TextRenderer.DrawText(g, _device.Name, Theme.SemiboldFont(this, 15f), new Rectangle(left, y, right, LogicalToDeviceUnits(32)), Theme.Text, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        y += LogicalToDeviceUnits(32);
        // For a Mac the summary gets a prefix; long summaries end in an ellipsis rather than
        // wrapping.
        TextRenderer.DrawText(g, _device.IsMac ? $"Mac · {Summary(_device)}" : Summary(_device), Theme.Font(this, 9f), new Rectangle(left, y, right, LogicalToDeviceUnits(20)), Theme.Muted, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        y += LogicalToDeviceUnits(30);

        var facts = Facts(_device, DateTimeOffset.UtcNow);
        // The values share one column, its pixel width the widest of the labels, so
        // the first values line up regardless of which label each one is.
        var labelFont = Theme.SemiboldFont(this, 7.5f);
        // The label column is the widest label plus 12, at least 96. Labels of 70 px give max(96,
        // 82) = 96; a 110 px label gives 122.
        int factsWidth = Math.Max(
            LogicalToDeviceUnits(96),
            facts.Max(fact => TextRenderer.MeasureText(fact.Label, labelFont, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width) + LogicalToDeviceUnits(12));
        foreach (var (label, value) in facts)
        {
            TextRenderer.DrawText(g, label, labelFont, new Rectangle(left, y, factsWidth, LogicalToDeviceUnits(FactHeight)), Theme.Faint, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // Values start right after the label column and get what remains of the info column,
            // never a negative width.
            TextRenderer.DrawText(g, value, Theme.Font(this, 9f), new Rectangle(left + factsWidth, y, Math.Max(0, right - factsWidth), LogicalToDeviceUnits(FactHeight)), Theme.TextSoft, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y += LogicalToDeviceUnits(FactHeight);
        }

    }

    private string Summary(DeviceRow device)
    {
        // Checks run in order, so this PC wins over every other state.
        if (device.ThisPc) return SetupTexts.ThisPcCannotBeConnected;
        // Trusted == true treats null, an unknown trust, the same as untrusted.
        if (device.Added && Trusted == true && device.Online) return Tr.T("A PC of another account");
        if (!device.Added) return device.Online ? Tr.T("Ready to connect") : Tr.T("Not in the network now: it can be connected to once it is on.");
        // Left here are added devices that are untrusted, of unknown trust, or offline; the
        // offline text wins regardless of trust.
        return device.Online ? Tr.T("A PC of another account: the person at it allows each connection") : Tr.T("A PC of another account, not in the network now");
    }

    private (string Label, string Value)[] Facts(DeviceRow device, DateTimeOffset now)
    {
        var facts = FactsOf(device, now);
        // A computer name that differs from the device's own name is shown first,
        // labelled for the device's system.
        if (string.IsNullOrEmpty(device.PcName) || string.Equals(device.PcName, device.Name, StringComparison.Ordinal))
            return facts;
        // Shown only when PcName is non-empty and differs from Name by ordinal comparison, so a
        // difference in case alone still counts. The label follows the device's system: macOS
        // first, then Windows sign-in support, then a generic name.
        var computerName = (Tr.T(device.IsMac ? "NAME IN MACOS" : device.SupportsWindowsSignIn ? "NAME IN WINDOWS" : "COMPUTER NAME"), device.PcName);
        // Prepending makes five facts, so HeightFor adds one fact height to the card.
        return [computerName, ..facts];
    }

    private (string Label, string Value)[] FactsOf(DeviceRow device, DateTimeOffset now)
    {
        // A device not added gets number, status, last seen and version. Last seen is local time
        // in a fixed invariant format plus a relative age, "Now" while online, or "Never" without
        // a time.
        if (!device.Added)
            return
            [
                (Tr.T("NUMBER"), string.IsNullOrEmpty(device.Number) ? Tr.T("Not given yet") : Galnevia.Protocol.Rest.DeviceNumber.Format(device.Number)),
                (Tr.T("STATUS"), device.Online ? Tr.T("Online") : Tr.T("Offline")),
                (Tr.T("LAST SEEN"), device.Online
                    ? Tr.T("Now")
                    : device.LastSeen is { } seen
                        ? seen.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " (" + DeviceSidebar.Ago(seen, now) + ")"
                        : Tr.T("Never")),
                (Tr.T("VERSION"), string.IsNullOrEmpty(device.Version) ? device.Online ? Tr.T("Not told") : Tr.T("Known while it is online") : "Galnevia " + device.Version),
            ];

        // An added device gets number (its Id when no number is set), owner, status and access
        // from Trusted.
        return
        [
            (Tr.T("NUMBER"), string.IsNullOrEmpty(device.Number) ? device.Id : Galnevia.Protocol.Rest.DeviceNumber.Format(device.Number)),
            (Tr.T("OWNER"), string.IsNullOrEmpty(device.Owner) ? Tr.T("Not known yet") : device.Owner),
            (Tr.T("STATUS"), device.Online ? Tr.T("Online") : Tr.T("Offline")),
            (Tr.T("ACCESS"), TrustTexts.Access(Trusted)),
        ];
    }

    private void DrawScreen(Graphics graphics, Rectangle area, DeviceRow device)
    {
        // The smoothing mode is saved so the shapes can be antialiased without changing the mode
        // for the caption text or the caller.
        var oldSmoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        using (var frame = Theme.RoundedRectangle(area, LogicalToDeviceUnits(6)))
        using (var fill = new LinearGradientBrush(area, Color.FromArgb(38, 39, 44), Color.FromArgb(24, 25, 28), 70F))
            graphics.FillPath(fill, frame);

        // Only an online device that is not this PC gets the accent colour and the glow.
        bool lit = device.Online && !device.ThisPc;
        var accent = lit ? Theme.Gold : Color.FromArgb(75, 77, 85);
        // The display is at most half the column wide and 140 logical pixels, and 0.6 as tall as
        // it is wide. In a 280 px column at 96 DPI that is 140 × 84. It is centred and raised 8 so
        // the stand fits beneath.
        float upright = Math.Min(area.Width * 0.5F, LogicalToDeviceUnits(PictureLeast));
        float external = upright * 0.6f;
        var display = new RectangleF(area.X + (area.Width - upright) / 2F, area.Y + (area.Height - external) / 2F - LogicalToDeviceUnits(8), upright, external);
        if (lit)
        {
            // Eight translucent rings are drawn from widest to narrowest. Near the screen all
            // eight overlap and the outer band gets one, so the glow fades outward.
            for (int glow = 8; glow >= 1; glow--)
            {
                float spread = glow * LogicalToDeviceUnits(3);
                using var halo = Theme.RoundedRectangle(RectangleF.Inflate(display, spread, spread), LogicalToDeviceUnits(6) + glow * LogicalToDeviceUnits(3));
                using var wash = new SolidBrush(Color.FromArgb(7, Theme.Gold));
                graphics.FillPath(wash, halo);
            }
        }

        using var screenFrame = Theme.RoundedRectangle(display, LogicalToDeviceUnits(5));
        using var screenFill = new LinearGradientBrush(display, Color.FromArgb(47, 48, 54), Color.FromArgb(34, 35, 39), 45F);
        using var edge = new Pen(accent, LogicalToDeviceUnits(2));
        graphics.FillPath(screenFill, screenFrame);
        graphics.DrawPath(edge, screenFrame);

        // The stand is a 10 px upright below the display and a 36 px foot across its end, both
        // drawn with the edge pen.
        float stand = display.Bottom + LogicalToDeviceUnits(1), mid = display.X + display.Width / 2F;
        graphics.DrawLine(edge, mid, stand, mid, stand + LogicalToDeviceUnits(10));
        graphics.DrawLine(edge, mid - LogicalToDeviceUnits(18), stand + LogicalToDeviceUnits(11), mid + LogicalToDeviceUnits(18), stand + LogicalToDeviceUnits(11));

        // Restored before the caption, so the text is drawn with the mode the caller had.
        graphics.SmoothingMode = oldSmoothing;
        string caption = device.ThisPc ? Tr.T("This PC") : device.Online ? Tr.T("Ready to connect") : Tr.T("Offline");
        TextRenderer.DrawText(graphics, caption, Theme.Font(this, 8.25f), new Rectangle(area.X + LogicalToDeviceUnits(12), area.Bottom - LogicalToDeviceUnits(28), area.Width - LogicalToDeviceUnits(PictureGap), LogicalToDeviceUnits(20)), Theme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
