/*
 * Paints a rounded card with a title, one hosted control beneath it and an optional hint under
 * that control. HeightFor and OnLayout share ContentHeight, so the height the page reserves
 * matches where the control is placed. The hint's top follows the control's bottom, so painting
 * depends on layout having placed Content first.
 */
using System.ComponentModel;

namespace Galnevia.Client.UI;

/// <summary>
/// A panel that names a thing, gives it a control, and says underneath what the
/// control does: the shape of the optional Windows sign-in and the saved SSH
/// settings above the connect choices. Its <see cref="Content"/> is a control
/// the card does not own the look of; the card lays it out below the title and
/// paints the title and the hint itself.
/// </summary>
internal sealed class ChoiceCard : Panel, IThemed
{
    private const int Pad = 16;
    private const int TitleHeight = 24;
    private const int HintGap = 10;

    private readonly string _title;
    /// <summary>
    /// In logical pixels; zero or less means the content's own preferred height is used instead.
    /// </summary>
    private readonly int _contentHeight;
    private bool _hintIsError;
    private string _hint = string.Empty;

    public ChoiceCard(string title, Control content, int contentHeight = 38)
    {
        ArgumentNullException.ThrowIfNull(content);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Surface;
        _title = title;
        _contentHeight = contentHeight;
        Content = content;
        Controls.Add(content);
    }

    /// <summary>The control the card exists to show; the host lays out what it holds.</summary>
    internal Control Content { get; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Hint
    {
        get => _hint;
        // Setting a hint only repaints. The card's height comes from HeightFor, so the page has to
        // lay out again for a longer or shorter hint to change the card's size.
        set { _hint = value ?? string.Empty; Invalidate(); }
    }

    /// <summary>Whether the hint is a warning, drawn in the danger colour.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HintIsError
    {
        get => _hintIsError;
        set { _hintIsError = value; Invalidate(); }
    }

    /// <summary>
    /// The height the card needs at <paramref name="width"/>: the title, the
    /// content's height (the configured one, or the content's own measured one
    /// when none is configured), the hint when there is one, and the same inset
    /// all round.
    /// </summary>
    internal int HeightFor(int width)
    {
        int pad = LogicalToDeviceUnits(Pad);
        // Kept at least 1 so the word-wrapped measure always gets a positive width.
        int contentWidth = Math.Max(1, width - pad * 2);
        // The hint is measured with the same font and word breaking as OnPaint draws it, so the
        // reserved height fits the drawn text.
        int hintHeight = _hint.Length == 0
            ? 0
            : LogicalToDeviceUnits(HintGap) + TextRenderer.MeasureText(_hint, Theme.Font(this, 8.25f), new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        // At 96 DPI with the default content height of 38 and a 30 px hint: 16 + 24 + 38 + (10 +
        // 30) + 16 = 134; with no hint, 94.
        return pad + LogicalToDeviceUnits(TitleHeight) + ContentHeight(contentWidth) + hintHeight + pad;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int pad = LogicalToDeviceUnits(Pad);
        int contentWidth = Math.Max(0, Width - pad * 2);
        // Content sits below the title area at the full inner width, at the same height HeightFor
        // counted.
        Content.SetBounds(pad, pad + LogicalToDeviceUnits(TitleHeight), contentWidth, ContentHeight(contentWidth));
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Window);
        Theme.FillRounded(e.Graphics, BackColor, new RectangleF(0, 0, Width, Height), LogicalToDeviceUnits(8));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int pad = LogicalToDeviceUnits(Pad);
        TextRenderer.DrawText(e.Graphics, _title, Theme.SemiboldFont(this, 8.25f), new Rectangle(pad, pad - LogicalToDeviceUnits(2), Math.Max(0, Width - pad * 2), LogicalToDeviceUnits(18)), Theme.Faint, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // The hint starts one gap below wherever layout left Content. Its box stops 8 short of the
        // card's bottom, and overlong text ends in an ellipsis.
        int top = Content.Bottom + LogicalToDeviceUnits(HintGap);
        TextRenderer.DrawText(e.Graphics, _hint, Theme.Font(this, 8.25f), new Rectangle(pad, top, Math.Max(0, Width - pad * 2), Math.Max(0, Height - top - LogicalToDeviceUnits(8))), _hintIsError ? Theme.DangerText : Theme.Faint, BackColor, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Zero or less asks Content for its preferred height at this width; otherwise the configured
    /// logical height is scaled to the display.
    /// </summary>
    private int ContentHeight(int width) => _contentHeight <= 0
        ? Content.GetPreferredSize(new Size(width, 0)).Height
        : LogicalToDeviceUnits(_contentHeight);
}
