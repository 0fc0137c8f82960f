/*
 * Draws a dark-and-gold set of Windows Forms controls by painting every pixel itself through the
 * Theme colours and helpers, rather than relying on native rendering. Each painted control turns
 * on user painting with double buffering and first clears to its parent's background, so rounded
 * shapes blend into whatever they sit on. Hover, check, focus and enabled changes only invalidate,
 * and OnPaint rebuilds all geometry from the current size, scaling logical units through
 * LogicalToDeviceUnits. FieldBox and DialogFooter position their children in OnLayout, while
 * DialogText and ProgressLayout are static helpers that build or place labels. GoldProgressBar
 * ties a timer to its handle's lifetime to animate marquee mode.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;

namespace Galnevia.Client.UI;

/// <summary>iPhone-style dark-gold toggle switch. Checked state draws the thumb
/// to the right; label on the left, optional muted description under it.</summary>
internal sealed class ToggleSwitch : CheckBox, IThemed
{
    /// <summary>
    /// Track size and label gap are in logical units; painting and most measuring scale them with
    /// LogicalToDeviceUnits, so at 150% scaling the 40×24 track is drawn as 60×36 device pixels.
    /// </summary>
    private const int TrackWidth = 40;
    private const int TrackHeight = 24;
    private const int Gap = 12;
    /// <summary>
    /// Set by mouse enter and leave; it only lightens the track colour and has no effect on layout.
    /// </summary>
    private bool _hover;
    private string _description = string.Empty;

    /// <summary>Logical row width. Caps the text width of a standalone switch and
    /// sets the full width when the switch sits at the end of the row.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int RowWidth { get; set; } = 420;

    /// <summary>
    /// An empty description measures to zero height and is never drawn.
    /// </summary>
    public ToggleSwitch(string text, string description = "")
    {
        // UserPaint hands all drawing to OnPaint. ResizeRedraw repaints the whole control on
        // resize, because track and label positions depend on the width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Text = text;
        _description = description;
        Font = Theme.SemiboldFont(9.75f);
        // With AutoSize on, the layout engine sizes the control from GetPreferredSize; that is why
        // the Description setter calls PerformLayout.
        AutoSize = true;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 4, 0, 4);
        UseVisualStyleBackColor = false;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Description
    {
        get => _description;
        // Null becomes empty so the Length checks in measuring and painting always hold.
        // PerformLayout runs because the description's wrapped height changes the preferred size.
        set { _description = value ?? string.Empty; PerformLayout(); Invalidate(); }
    }

    /// <summary>Places the switch at the end of a <see cref="RowWidth"/>-wide row,
    /// with the label before it.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SwitchAtEnd { get; set; }

    /// <summary>
    /// Width is either the full row (end placement) or just track, gap and text. Height is the
    /// control row plus the wrapped description plus 4 units. Example at 96 DPI, RowWidth 420,
    /// label 100 wide, description 150 wide: textWidth = min(150, 420 − 40 − 12 = 368) = 150, width
    /// = 40 + 12 + 150 + 2 = 204.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        int track = LogicalToDeviceUnits(TrackWidth);
        int gap = LogicalToDeviceUnits(Gap);
        // Measured single-line with NoPrefix, the same flags OnPaint draws the label with, so an
        // ampersand is measured and shown literally.
        var labelSize = TextRenderer.MeasureText(
            Text,
            Font,
            Size.Empty,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

        int textWidth;
        int contentWidth;
        if (SwitchAtEnd)
        {
            // An end placement takes the whole row width.
            int logicalWidth = LogicalToDeviceUnits(RowWidth);
            contentWidth = logicalWidth;
            textWidth = Math.Max(TrackWidth, contentWidth - track - gap);
        }
        else
        {
            // The description is measured unwrapped here so its natural width can widen the
            // control, up to the row cap below.
            var descriptionSize = _description.Length == 0
                ? Size.Empty
                : TextRenderer.MeasureText(
                    _description,
                    Theme.Font(this, 8.25f),
                    Size.Empty,
                    TextFormatFlags.NoPrefix);
            // Standalone switches stay compact, capped by the row width.
            textWidth = Math.Min(
                Math.Max(labelSize.Width, descriptionSize.Width),
                LogicalToDeviceUnits(RowWidth) - track - gap);
            // Two extra scaled pixels of slack on top of track, gap and text.
            contentWidth = track + gap + textWidth + LogicalToDeviceUnits(2);
        }
        // The control row is at least as tall as the track; the description wraps to textWidth and
        // adds its full height beneath it.
        int textHeight = Math.Max(LogicalToDeviceUnits(TrackHeight), labelSize.Height)
            + DescriptionHeight(textWidth);
        // The 4 extra units cover the 2-unit top inset that OnPaint uses plus a matching bottom
        // margin.
        return new Size(contentWidth, textHeight + LogicalToDeviceUnits(4));
    }

    /// <summary>
    /// Each handler invalidates before calling base, so the next paint already sees the new state.
    /// </summary>
    protected override void OnMouseEnter(EventArgs eventargs) { _hover = true; Invalidate(); base.OnMouseEnter(eventargs); }
    protected override void OnMouseLeave(EventArgs eventargs) { _hover = false; Invalidate(); base.OnMouseLeave(eventargs); }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var g = pevent.Graphics;
        // The parent's colour fills the area around the rounded track so its corners blend in;
        // Theme.Window is used when there is no parent.
        var backdrop = Parent?.BackColor ?? Theme.Window;
        g.Clear(backdrop);
        int trackW = LogicalToDeviceUnits(TrackWidth);
        int trackH = LogicalToDeviceUnits(TrackHeight);
        var labelSize = TextRenderer.MeasureText(
            Text,
            Font,
            Size.Empty,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        int controlRowHeight = Math.Max(trackH, labelSize.Height);
        int vertical = LogicalToDeviceUnits(2);
        // At the end of the row the track sits 1 unit in from the right edge; otherwise it starts
        // at x = 0.
        int trackX = SwitchAtEnd ? Width - trackW - LogicalToDeviceUnits(1) : 0;
        // The track is centred vertically within the control row, which starts 2 units down.
        var track = new RectangleF(trackX, vertical + (controlRowHeight - trackH) / 2f, trackW, trackH);
        bool on = Checked;
        var fill = on ? (_hover ? Theme.GoldHover : Theme.Gold) : (_hover ? Theme.Mix(Theme.Offline, Color.White, 0.12) : Theme.Offline);
        // A disabled switch mixes its state colour with the backdrop at a 0.35 weight, so it fades
        // into the surface.
        if (!Enabled) { fill = Theme.Mix(backdrop, fill, 0.35); }
        Theme.FillRounded(g, fill, track, trackH / 2f);
        // The thumb is inset 3 units on every side: at 96 DPI a 24-high track gives an 18-pixel
        // thumb, 3 px from the left when off or ending 3 px before the right end when on.
        int thumbSize = trackH - LogicalToDeviceUnits(6);
        var thumb = new RectangleF(
            on ? track.Right - thumbSize - LogicalToDeviceUnits(3) : track.Left + LogicalToDeviceUnits(3),
            track.Top + LogicalToDeviceUnits(3), thumbSize, thumbSize);
        // The previous smoothing mode is saved and restored around each anti-aliased section, so
        // the rest of the painting keeps the caller's mode.
        var previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var brush = new SolidBrush(Enabled ? Color.White : Theme.Mix(backdrop, Color.White, 0.5)))
        {
            g.FillEllipse(brush, thumb);
        }
        g.SmoothingMode = previous;
        // The glyph is drawn in the track colour, inset 22% inside the thumb, as a tick when on
        // and a cross when off, so the state shows without relying on colour.
        Icons.Draw(g, on ? Glyph.Tick : Glyph.Close, RectangleF.Inflate(thumb, -thumbSize * 0.22f, -thumbSize * 0.22f), fill, 3.2f);
        // The focus ring is drawn only when keyboard cues are shown, as a rounded outline 2 px
        // outside the track.
        if (Focused && ShowFocusCues)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Theme.RoundedRectangle(RectangleF.Inflate(track, 2, 2), trackH / 2f + 2);
            using var pen = new Pen(Theme.Text, 1.5f);
            g.DrawPath(pen, path);
            g.SmoothingMode = previous;
        }
        int labelX = SwitchAtEnd ? 0 : trackW + LogicalToDeviceUnits(Gap);
        // The label runs from x = 0 to one gap before the track at the end placement, or from
        // after the track to the right edge otherwise; Math.Max keeps a narrow control from
        // producing a negative width.
        int labelWidth = SwitchAtEnd ? Math.Max(0, trackX - LogicalToDeviceUnits(Gap)) : Math.Max(0, Width - labelX);
        var labelColor = Enabled ? Theme.TextSoft : Theme.Disabled;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(labelX, vertical, labelWidth, controlRowHeight),
            labelColor, backdrop, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        // The description word-wraps in whatever height is left below the control row, using the
        // same left edge and width as the label.
        if (_description.Length > 0)
        {
            TextRenderer.DrawText(g, _description, Theme.Font(this, 8.25f),
                new Rectangle(labelX, vertical + controlRowHeight, labelWidth, Math.Max(0, Height - vertical - controlRowHeight)), Enabled ? Theme.Muted : Theme.Disabled,
                backdrop, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>
    /// Measures the description wrapped at the given width (never below TrackWidth) with unbounded
    /// height, and returns that height; it returns 0 when there is no description.
    /// </summary>
    private int DescriptionHeight(int width)
    {
        if (_description.Length == 0) return 0;
        return TextRenderer.MeasureText(
            _description,
            Theme.Font(this, 8.25f),
            new Size(Math.Max(TrackWidth, width), int.MaxValue),
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
    }
}

/// <summary>Card-style radio option: gold ring when selected, label + secondary line.</summary>
internal sealed class OptionCard : RadioButton, IThemed
{
    private bool _hover;
    private string _description = string.Empty;

    /// <summary>
    /// A fixed 420×54 size with AutoSize off means long text is ellipsised rather than growing the
    /// card.
    /// </summary>
    public OptionCard(string text, string description)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Text = text;
        // Set through the property so a null description becomes empty.
        Description = description;
        Font = Theme.SemiboldFont(9.75f);
        AutoSize = false;
        Size = new Size(420, 54);
        Margin = new Padding(0, 0, 0, 8);
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Description
    {
        get => _description;
        set { _description = value ?? string.Empty; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs eventargs) { _hover = true; Invalidate(); base.OnMouseEnter(eventargs); }
    protected override void OnMouseLeave(EventArgs eventargs) { _hover = false; Invalidate(); base.OnMouseLeave(eventargs); }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var g = pevent.Graphics;
        var backdrop = Parent?.BackColor ?? Theme.Window;
        g.Clear(backdrop);
        int radius = LogicalToDeviceUnits(6);
        var bounds = new RectangleF(0, 0, Width, Height);
        // A checked card gets a faint gold tint of the surface colour; an unchecked one shows the
        // hover colour only while the pointer is over it.
        var fill = Checked ? Theme.Mix(Theme.Surface, Theme.Gold, 0.07) : (_hover ? Theme.Hover : Theme.Surface);
        Theme.FillRounded(g, fill, bounds, radius);
        var previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Checked)
        {
            // Inset by half a pixel so the 1 px ring lands inside the bounds instead of being
            // clipped at the edges.
            using var ring = Theme.RoundedRectangle(RectangleF.Inflate(bounds, -0.5f, -0.5f), radius);
            using var pen = new Pen(Color.FromArgb(170, Theme.Gold));
            g.DrawPath(pen, ring);
        }
        // The radio ring is an 18-unit circle 14 units from the left, centred vertically. The
        // 2-unit pen is inset 1 px so it is not clipped, and a checked card fills an inner dot
        // inset 27% per side, about 8.3 px wide at 96 DPI.
        int dot = LogicalToDeviceUnits(18);
        var dotRect = new RectangleF(LogicalToDeviceUnits(14), (Height - dot) / 2f, dot, dot);
        using (var pen = new Pen(Checked ? Theme.Gold : Theme.Muted, LogicalToDeviceUnits(2)))
        {
            g.DrawEllipse(pen, RectangleF.Inflate(dotRect, -1, -1));
        }
        if (Checked)
        {
            using var brush = new SolidBrush(Theme.Gold);
            g.FillEllipse(brush, RectangleF.Inflate(dotRect, -dot * 0.27f, -dot * 0.27f));
        }
        if (Focused && ShowFocusCues)
        {
            using var path = Theme.RoundedRectangle(RectangleF.Inflate(bounds, -1.5f, -1.5f), radius);
            using var pen = new Pen(Theme.Text, 1.5f);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = previous;
        // Text starts 14 units right of the ring and keeps a 12-unit right margin.
        int textX = (int)dotRect.Right + LogicalToDeviceUnits(14);
        int textWidth = Math.Max(0, Width - textX - LogicalToDeviceUnits(12));
        bool hasDescription = Description.Length > 0;
        // With a description, the label sits bottom-aligned in the top half and the description
        // top-aligned from 2 units below the middle. At a height of 54 the label box spans 0–28
        // and the description starts at 29 and is 27 high. Without a description the label is
        // centred on the full height.
        int halfHeight = Height / 2;
        var textColor = Enabled ? (Checked ? Theme.Text : Theme.TextSoft) : Theme.Disabled;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(textX, 0, textWidth, hasDescription ? halfHeight + LogicalToDeviceUnits(1) : Height),
            textColor, fill,
            (hasDescription ? TextFormatFlags.Bottom : TextFormatFlags.VerticalCenter)
            | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
            | TextFormatFlags.SingleLine);
        if (hasDescription)
        {
            TextRenderer.DrawText(g, Description, Theme.Font(this, 8.25f), new Rectangle(textX, halfHeight + LogicalToDeviceUnits(2), textWidth, halfHeight),
                Enabled ? Theme.Muted : Theme.Disabled, fill,
                TextFormatFlags.Top | TextFormatFlags.Left | TextFormatFlags.NoPrefix
                | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }
}

/// <summary>An input wrapped in the input fill, with an optional inline stepper pair:
/// a numeric field gets [−] [+] buttons.</summary>
internal sealed class FieldBox : Panel, IThemed
{
    /// <summary>
    /// The stepper buttons exist only when the inner control is a NumericUpDown; every use checks
    /// both for null.
    /// </summary>
    private readonly IconButton? _down;
    private readonly IconButton? _up;

    /// <param name="inner">The TextBox / NumericUpDown.</param>
    /// <param name="width">Outer width.</param>
    public FieldBox(Control inner, int width)
    {
        ArgumentNullException.ThrowIfNull(inner);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        Inner = inner;
        Size = new Size(width, 38);
        Margin = new Padding(0, 0, 0, 8);
        Cursor = Cursors.IBeam;
        // The inner control takes the panel's Base fill and loses its border, so the panel's
        // rounded outline is the only visible frame.
        inner.BackColor = Theme.Base;
        inner.ForeColor = Theme.Text;
        inner.Font = Theme.Font(9.75f);
        if (inner is TextBox tb) { tb.BorderStyle = BorderStyle.None; }
        else if (inner is NumericUpDown nud)
        {
            nud.BorderStyle = BorderStyle.None;
            nud.TextAlign = HorizontalAlignment.Center;
            // The buttons call DownButton and UpButton, so the NumericUpDown applies its own
            // increment and its minimum and maximum limits.
            _down = new IconButton(Glyph.Minus, Tr.T("Fewer")) { GlyphSize = 14 };
            _up = new IconButton(Glyph.Plus, Tr.T("More")) { GlyphSize = 14 };
            _down.Click += (_, _) => nud.DownButton();
            _up.Click += (_, _) => nud.UpButton();
            Controls.Add(_down);
            Controls.Add(_up);
        }
        Controls.Add(inner);
        // Focus changes repaint the panel so its outline switches between gold and the dimmed
        // divider colour.
        inner.GotFocus += (_, _) => Invalidate();
        inner.LostFocus += (_, _) => Invalidate();
        // Enabled changes on the inner control are mirrored onto the stepper buttons.
        inner.EnabledChanged += (_, _) => UpdateButtons();
        // Clicking the panel's padding moves focus into the field.
        Click += (_, _) => inner.Focus();   // clicking padding focuses the field
        UpdateButtons();
    }

    internal Control Inner { get; }

    /// <summary>
    /// The inner control keeps its preferred height and is centred vertically; only its x position
    /// and width come from the panel.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int horizontalPadding = LogicalToDeviceUnits(10);
        int innerHeight = Inner.PreferredSize.Height;
        if (_down != null && _up != null)
        {
            // Square buttons, 4 units in from the edges: at 96 DPI with the 38-pixel height each
            // is 30 px, the minus button at (4, 4) and the plus button ending 4 px before the
            // right edge. The field starts 2 px after the minus button.
            int buttonSize = Height - LogicalToDeviceUnits(8);
            _down.SetBounds(LogicalToDeviceUnits(4), LogicalToDeviceUnits(4), buttonSize, buttonSize);
            _up.SetBounds(Width - buttonSize - LogicalToDeviceUnits(4), LogicalToDeviceUnits(4), buttonSize, buttonSize);
            Inner.SetBounds(_down.Right + LogicalToDeviceUnits(2), (Height - innerHeight) / 2,
                Math.Max(0, _up.Left - _down.Right - LogicalToDeviceUnits(4)), innerHeight);
        }
        else
        {
            // Without steppers the field gets 10 units of padding on both sides.
            Inner.SetBounds(horizontalPadding, (Height - innerHeight) / 2,
                Math.Max(0, Width - horizontalPadding * 2), innerHeight);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Window);
        // Offset by half a pixel and shrunk by one so the 1 px outline falls on whole pixels
        // inside the control.
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        int radius = LogicalToDeviceUnits(4);
        Theme.FillRounded(g, Theme.Base, bounds, radius);
        var previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.RoundedRectangle(bounds, radius);
        // ContainsFocus is true when focus is on the inner control or on any child inside it, such
        // as a NumericUpDown's edit box.
        using var pen = new Pen(Inner.ContainsFocus ? Theme.Gold : Theme.Mix(Theme.Base, Theme.Divider, 0.8),
            1f);
        g.DrawPath(pen, path);
        g.SmoothingMode = previous;
    }

    private void UpdateButtons()
    {
        if (_down != null && _up != null) { _down.Enabled = Inner.Enabled; _up.Enabled = Inner.Enabled; }
        Invalidate();
    }
}

/// <summary>CheckedListBox with the panel fill, gold checkboxes, and readable
/// measured rows — the custom draw replaces Forms' default frame glyphs.</summary>
internal sealed class DarkCheckedListBox : CheckedListBox, IThemed
{
    public DarkCheckedListBox()
    {
        BackColor = Theme.Base;
        ForeColor = Theme.TextSoft;
        BorderStyle = BorderStyle.None;
        Font = Theme.Font(9.75f);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Dark scroll bars need a window handle, so they are applied once the handle exists, and
        // again whenever it is recreated.
        NativeMethods.UseDarkScrollBars(Handle);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Drawing can be requested with an index outside the items, for example -1 when the list
        // is empty, so such calls draw nothing.
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var g = e.Graphics;
        // The selection highlight appears only while the list is enabled.
        bool selected = (e.State & DrawItemState.Selected) != 0 && Enabled;
        using (var fill = new SolidBrush(selected ? Theme.Selected : BackColor)) { g.FillRectangle(fill, e.Bounds); }
        bool ticked = GetItemChecked(e.Index);
        // The box is 16 units or the row height minus 4, whichever is smaller, placed 6 units from
        // the left and centred vertically in the row.
        int box = Math.Min(e.Bounds.Height - 4, LogicalToDeviceUnits(16));
        var square = new RectangleF(e.Bounds.X + LogicalToDeviceUnits(6), e.Bounds.Y + (e.Bounds.Height - box) / 2f, box, box);
        var previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Theme.RoundedRectangle(square, LogicalToDeviceUnits(3)))
        {
            // A ticked box is filled gold (a muted gold when disabled) with an OnGold tick inset
            // 12%; an unticked box is only outlined.
            if (ticked)
            {
                using var brush = new SolidBrush(Enabled ? Theme.Gold : Theme.GoldDisabled);
                g.FillPath(brush, path);
            }
            else
            {
                using var pen = new Pen(Enabled ? Theme.Muted : Theme.Disabled, 1.5f);
                g.DrawPath(pen, path);
            }
        }
        g.SmoothingMode = previous;
        if (ticked)
        {
            Icons.Draw(g, Glyph.Tick, RectangleF.Inflate(square, -box * 0.12f, -box * 0.12f), Theme.OnGold, 3);
        }
        int textX = (int)square.Right + LogicalToDeviceUnits(10);
        // The text background matches the row fill so the rendered text blends with a selected or
        // plain row.
        TextRenderer.DrawText(g, GetItemText(Items[e.Index]), Font,
            new Rectangle(textX, e.Bounds.Y, Math.Max(0, e.Bounds.Right - textX), e.Bounds.Height),
            Enabled ? Theme.TextSoft : Theme.Disabled, selected ? Theme.Selected : BackColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix
            | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}

/// <summary>The dialog button row: right-aligned, buttons keep their order.</summary>
internal sealed class DialogFooter : Panel, IThemed
{
    /// <summary>
    /// Buttons are added in the order given, and that order is how they appear from left to right.
    /// </summary>
    public DialogFooter(params Control[] buttons)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Height = 68;
        Margin = Padding.Empty;
        Controls.AddRange(buttons);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int cursorX = Width - LogicalToDeviceUnits(20);
        // Walking in reverse puts the last button at the right edge with each earlier one to its
        // left, with 8 units between buttons and a 20-unit right margin. Example at 96 DPI, width
        // 400 and preferred widths 80 and 90: the second button lands at x = 380 − 90 = 290 and
        // the first at 282 − 80 = 202.
        foreach (var button in Controls.Cast<Control>().Reverse())
        {
            // Visible reports false while any parent is hidden, so hidden buttons are skipped only
            // once the form is shown. Before that, every button is given a position.
            if (!button.Visible && IsHandleCreated && FindForm() is Form f && f.Visible) { continue; }
            var preferred = button.GetPreferredSize(Size.Empty);
            cursorX -= preferred.Width;
            button.SetBounds(cursorX, (Height - preferred.Height) / 2, preferred.Width, preferred.Height);
            cursorX -= LogicalToDeviceUnits(8);
        }
    }

    /// <summary>
    /// The footer draws only its flat background; the buttons paint themselves.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) => e.Graphics.Clear(BackColor);
}

/// <summary>Shared dialog-body helpers (titles / eyebrows / hints / dividers).</summary>
internal static class DialogText
{
    /// <summary>
    /// MaximumSize with a height of 0 lets the title wrap at the given width and grow in height as
    /// needed. UseMnemonic false shows ampersands literally, as in every label here.
    /// </summary>
    public static Label Title(string text, int width) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(width, 0),
        Font = Theme.SemiboldFont(15), ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 2), UseMnemonic = false,
    };

    /// <summary>
    /// Section headings are uppercased with the invariant culture, so the result does not depend on
    /// the user's locale.
    /// </summary>
    public static Label Section(string text) => new()
    {
        Text = text.ToUpperInvariant(), AutoSize = true, Font = Theme.SemiboldFont(8.25f),
        ForeColor = Theme.Faint, Margin = new Padding(0, 18, 0, 8), UseMnemonic = false,
    };

    public static Label Hint(string text, int width) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(width, 0),
        Font = Theme.Font(8.25f), ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 6), UseMnemonic = false,
    };

    /// <summary>
    /// The divider is a 1-pixel-high panel whose colour is a mix of the window and divider colours.
    /// </summary>
    public static Control Divider(int width) => new Panel
    {
        Size = new Size(width, 1), BackColor = Theme.Mix(Theme.Window, Theme.Divider, 0.7),
        Margin = new Padding(0, 10, 0, 10),
    };
}

/// <summary>Header mark: gold rounded tile with a monitor glyph.</summary>
internal sealed class LogoMark : Control, IThemed
{
    public LogoMark(int size)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // A decoration only: it can't be selected or reached with Tab.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Size = new Size(size, size);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Window);
        var bounds = new RectangleF(0, 0, Width, Height);
        var previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The corner radius is 28% of the width (about 12.3 px for a 44-pixel tile), filled with a
        // gold gradient at 45°.
        using (var path = Theme.RoundedRectangle(bounds, Width * 0.28f))
        using (var brush = new LinearGradientBrush(bounds, Theme.GoldHover, Theme.GoldPressed, 45f))
        {
            g.FillPath(brush, path);
        }
        g.SmoothingMode = previous;
        // The monitor glyph takes up 56% of the tile and is centred: for a 44-pixel tile it is
        // about 24.6 px square, starting about 9.7 px in.
        float gl = Width * 0.56f;
        Icons.Draw(g, Glyph.Monitor, new RectangleF((Width - gl) / 2, (Height - gl) / 2, gl, gl), Theme.OnGold, 2.2f);
    }
}

/// <summary>
/// Full-bleed rounded raster surface. The corners show the parent's backdrop,
/// the rounded area is filled with the card's own colour.
/// </summary>
internal sealed class RoundedCard : TableLayoutPanel
{
    public RoundedCard()
    {
        // UserPaint is not set, so the panel still paints normally; only the background is
        // replaced.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clears to the parent's colour first so the areas outside the 10-unit corners show the
        // backdrop, then fills the rounded shape with the card's own BackColor.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Base);
        Theme.FillRounded(e.Graphics, BackColor, new RectangleF(0, 0, Width, Height),
            LogicalToDeviceUnits(10));
    }
}

/// <summary>Thin dark-gold progress bar with rounded ends, and a moving gold
/// segment for marquee mode.</summary>
internal sealed class GoldProgressBar : ProgressBar, IThemed
{
    /// <summary>
    /// The phase moves 0.012 every 30 ms tick and wraps at 1.5, so one marquee cycle is 125 ticks,
    /// about 3.75 seconds.
    /// </summary>
    private float _phase;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };

    public GoldProgressBar()
    {
        // UserPaint replaces the native bar drawing entirely with the rounded track and fill.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Height = 6;
        _timer.Tick += (_, _) =>
        {
            // The timer runs whenever a handle exists, but it only advances and repaints in
            // marquee style; switching to another style freezes the phase without stopping the
            // timer.
            if (Style == ProgressBarStyle.Marquee) { _phase = (_phase + 0.012f) % 1.5f; Invalidate(); }
        };
    }

    /// <summary>
    /// The timer starts and stops with the window handle and is disposed with the control.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); _timer.Start(); }
    protected override void OnHandleDestroyed(EventArgs e) { _timer.Stop(); base.OnHandleDestroyed(e); }
    protected override void Dispose(bool disposing) { if (disposing) { _timer.Dispose(); } base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Window);
        var track = new RectangleF(0, 0, Width, Height);
        float radius = Height / 2f;
        Theme.FillRounded(g, Theme.Mix(Theme.Base, Theme.Divider, 0.6), track, radius);
        RectangleF fill;
        if (Style == ProgressBarStyle.Marquee)
        {
            // One moving gold segment, 30 % of the width, sweeping across the
            // track and cut off at its edges.
            float width = Width * 0.3f;
            // The segment's left edge is at (phase − 0.3) × Width, so at phase 0 it sits just off
            // the left edge and at 1.3 just off the right, leaving a blank pause until 1.5.
            // Example with a width of 200 and phase 0.5: the segment spans 40–100.
            fill = RectangleF.Intersect(new RectangleF((_phase - 0.3f) * Width, 0, width, Height), track);
        }
        else
        {
            // A range where the maximum is not above the minimum yields 0 instead of dividing by
            // zero. Example: minimum 0, maximum 200, value 50 gives 0.25 of the width.
            float fraction = Maximum <= Minimum ? 0f : (Value - Minimum) / (float)(Maximum - Minimum);
            fraction = Math.Clamp(fraction, 0f, 1f);
            fill = new RectangleF(0, 0, Width * fraction, Height);
        }
        // A fill narrower than one pixel is skipped. The fill uses the track's radius so its ends
        // are rounded like the track's.
        if (fill.Width >= 1) { Theme.FillRounded(g, Theme.Gold, fill, radius); }
    }
}

/// <summary>
/// Shared fixed geometry for the update progress window.
/// </summary>
internal static class ProgressLayout
{
    /// <summary>
    /// The fixed canvas size that Place lays its controls out in.
    /// </summary>
    public const int Width = 460, Height = 112;

    /// <summary>Places the logo mark, two non-wrapping text lines, and the progress
    /// bar at fixed coordinates in a 460×112 canvas.</summary>
    public static void Place(Control parent, Label title, Label detail, ProgressBar bar)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(detail);
        ArgumentNullException.ThrowIfNull(bar);

        // The 44-unit mark at (24, 24) spans 24–68 vertically. The text column starts at x = 84,
        // 16 units past the mark, and its width of 352 ends at 436, leaving a 24-unit right margin
        // that matches the left one.
        var mark = new LogoMark(44) { Location = new Point(24, 24) };
        // The title has fixed bounds with an ellipsis, so long text is cut off rather than
        // resizing the label.
        title.AutoSize = false;
        title.AutoEllipsis = true;
        title.Font = Theme.SemiboldFont(11.25f);
        title.ForeColor = Theme.Text;
        title.Bounds = new Rectangle(84, 20, 352, 24);
        title.UseMnemonic = false;
        detail.AutoSize = false;
        detail.Font = Theme.Font(9f);
        detail.ForeColor = Theme.Muted;
        detail.Bounds = new Rectangle(84, 45, 352, 34);
        detail.UseMnemonic = false;
        // The 6-unit bar sits at y = 84, just below the detail label, which ends at 79.
        bar.Bounds = new Rectangle(84, 84, 352, 6);
        parent.Controls.AddRange(new Control[] { mark, title, detail, bar });
    }
}
