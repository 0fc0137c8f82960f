/*
 * Draws a push button entirely by hand. The mouse handlers keep two flags, hover and pressed, and
 * invalidate on every change. OnPaint reads those flags through Colours to pick a fill and a
 * foreground for the current kind. GetPreferredSize and OnPaint measure the label the same way,
 * with NoPrefix, so AutoSize grows the button to the width the painter centres glyph and label in.
 * A text change also asks the parent to lay out again. All lengths pass through
 * LogicalToDeviceUnits, so the same logical sizes hold at every DPI.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>The themed push button the dialogs use.</summary>
///
/// <remarks>
/// <para>
/// ``design/file/index.md``, "Buttons": the mark behind a control, 4 px radii, 18
/// px of horizontal padding (10 around a glyph alone), the label semibold at
/// 9.75 pt, at least 36 px tall. The weights:
/// </para>
/// <list type="bullet">
/// <item><description>primary, gold behind ink;</description></item>
/// <item><description>danger, red behind white;</description></item>
/// <item><description>secondary, lifted behind white;</description></item>
/// <item><description>ghost, no mark behind a muted label.</description></item>
/// </list>
/// <para>
/// Each weight has its hover and pressed marks; a disabled button keeps its
/// shape in dimmed tones.
/// </para>
/// </remarks>
internal sealed class ThemedButton : Button, IThemed
{
	private ButtonKind _kind;
	private Glyph _glyph;
	/// <summary>
	/// _pressed is set only by a left press. It clears on any release or when the pointer leaves,
	/// so dragging off the button drops the pressed mark.
	/// </summary>
	private bool _hover, _pressed;

	public ThemedButton(string text, ButtonKind kind = ButtonKind.Secondary,
		Glyph glyph = Glyph.None)
	{
		// UserPaint with AllPaintingInWmPaint hands every pixel to OnPaint. ResizeRedraw is needed
		// because the content is centred and moves with the size.
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Text = text;
		_kind = kind;
		_glyph = glyph;
		Font = Theme.SemiboldFont(9.75f);
		Cursor = Cursors.Hand;
		AutoSize = true;
		// GrowAndShrink lets the size follow GetPreferredSize both ways when the text or glyph
		// changes.
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		// The 8 px right margin spaces buttons laid out in a row.
		Margin = new Padding(0, 0, 8, 0);
		UseVisualStyleBackColor = false;
	}

	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public ButtonKind Kind { get => _kind; set { _kind = value; Invalidate(); } }

	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Glyph Glyph { get => _glyph; set { _glyph = value; Invalidate(); Parent?.PerformLayout(); } }

	/// <remarks>
	/// Internal so the layout tests can operate a control the way a user does
	/// (index.md §18): a click through the mouse and a "press" for the
	/// accessibility owner are the same, and clicking through the mouse needs a
	/// real session.
	/// </remarks>
	internal void Press() => OnClick(EventArgs.Empty);

	public override Size GetPreferredSize(Size proposedSize)
	{
		// In device units: the label measured at the control's own DPI, padding
		// added after, so the text is never squeezed whatever the scale.
		var label = TextRenderer.MeasureText(Text, Font, Size.Empty,
			TextFormatFlags.NoPrefix);
		// At 96 DPI a glyph beside text adds 16 + 8 = 24 px, a glyph alone adds 16, and no glyph
		// adds nothing.
		var glyph = Glyph == Glyph.None ? 0
			: LogicalToDeviceUnits(16) + (Text.Length > 0 ? LogicalToDeviceUnits(8) : 0);
		var paddingX = LogicalToDeviceUnits(Text.Length > 0 ? 18 : 10);
		// Example at 96 DPI: a 60 px label with a glyph gives 60 + 24 + 18 × 2 = 120 px wide. A 17
		// px tall label gives max(36, 31) = 36 px high, so the 36 px floor usually decides the
		// height.
		return new Size(label.Width + glyph + paddingX * 2,
			Math.Max(LogicalToDeviceUnits(36), label.Height + LogicalToDeviceUnits(14)));
	}

	protected override void OnMouseEnter(EventArgs e)
	{
		_hover = true;
		Invalidate();
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		_hover = false;
		_pressed = false;
		Invalidate();
		base.OnMouseLeave(e);
	}

	protected override void OnMouseDown(MouseEventArgs mevent)
	{
		if (mevent.Button == MouseButtons.Left)
		{
			_pressed = true;
			Invalidate();
		}

		base.OnMouseDown(mevent);
	}

	protected override void OnMouseUp(MouseEventArgs mevent)
	{
		// Cleared on every button's release, not only the left one.
		_pressed = false;
		Invalidate();
		base.OnMouseUp(mevent);
	}

	protected override void OnEnabledChanged(EventArgs e)
	{
		Invalidate();
		base.OnEnabledChanged(e);
	}

	protected override void OnTextChanged(EventArgs e)
	{
		Invalidate();
		base.OnTextChanged(e);
		// The preferred size depends on the text, so the parent must lay the row out again for
		// AutoSize to take effect.
		Parent?.PerformLayout();
	}

	protected override void OnPaint(PaintEventArgs pevent)
	{
		var g = pevent.Graphics;
		// The parent's colour is the canvas, so the corners outside the rounded fill blend into
		// whatever the button sits on.
		var canvas = Parent?.BackColor ?? Theme.Window;
		g.Clear(canvas);
		var (fill, foreground) = Colours();

		var surface = new RectangleF(0, 0, Width, Height);
		// A ghost at rest gets the canvas as its fill, so nothing is drawn and it sits flat.
		if (fill != canvas)
			Theme.FillRounded(g, fill, surface, LogicalToDeviceUnits(4));

		if (Focused && ShowFocusCues)
		{
			// A push button's focus is an ink outline just inside its edge.
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// The width is half of 2 logical px: 1 px at 96 DPI, 1.5 px at 144 DPI. The 1.5 px
			// inset keeps the stroke inside the control's bounds.
			using var ring = new Pen(Theme.Text, LogicalToDeviceUnits(2) / 2f);
			using var path = Theme.RoundedRectangle(
				new RectangleF(1.5f, 1.5f, Width - 3, Height - 3), LogicalToDeviceUnits(4));
			g.DrawPath(ring, path);
		}

		var label = TextRenderer.MeasureText(Text, Font, Size.Empty,
			TextFormatFlags.NoPrefix);
		var glyphSize = LogicalToDeviceUnits(16);
		var gap = Glyph != Glyph.None && Text.Length > 0 ? LogicalToDeviceUnits(8) : 0;
		var content = (Glyph == Glyph.None ? 0 : glyphSize + gap) + (Text.Length > 0 ? label.Width : 0);
		// Example: Width 120 with a 60 px label and a glyph at 96 DPI gives content 84 and left
		// 18.
		var left = (Width - content) / 2;

		if (Glyph != Glyph.None)
		{
			// Play passes 1.2 as the last argument; every other glyph passes 2.
			Icons.Draw(g, Glyph,
				new RectangleF(left, (Height - glyphSize) / 2f, glyphSize, glyphSize), foreground,
				Glyph == Glyph.Play ? 1.2f : 2f);
			left += glyphSize + gap;
		}

		if (Text.Length > 0)
		{
			// The text rectangle runs from after the glyph to the right edge without
			// HorizontalCenter, so the label follows the glyph directly. The width floors at 0
			// when the control is narrower than its content, and EndEllipsis trims an overlong
			// label.
			var textBounds = new Rectangle(left, 0, Math.Max(0, Width - left), Height);
			TextRenderer.DrawText(g, Text, Font, textBounds, foreground, fill,
				TextFormatFlags.VerticalCenter
				| TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
				| TextFormatFlags.EndEllipsis);
		}
	}

	/// <summary>
	/// Disabled is checked first, so a disabled button never shows hover or press. Secondary and
	/// any other unlisted kind take the last arm of each switch. A pressed danger button is
	/// DangerHover mixed toward black by 0.15, and a ghost's label turns to Text only while
	/// hovered.
	/// </summary>
	private (Color Fill, Color Foreground) Colours()
	{
		var canvas = Parent?.BackColor ?? Theme.Window;
		if (!Enabled)
		{
			return Kind switch
			{
				ButtonKind.Primary => (Theme.GoldDisabled,
					Theme.Mix(Theme.GoldDisabled, Theme.OnGold, 0.55)),
				ButtonKind.Ghost => (canvas, Theme.Disabled),
				_ => (Theme.Hover, Theme.Disabled),
			};
		}

		return Kind switch
		{
			ButtonKind.Primary => (_pressed ? Theme.GoldPressed : _hover ? Theme.GoldHover : Theme.Gold,
				Theme.OnGold),
			ButtonKind.Danger => (_pressed
					? Theme.Mix(Theme.DangerHover, Color.Black, 0.15)
					: _hover ? Theme.DangerHover : Theme.Danger, Color.White),
			ButtonKind.Ghost => (_pressed ? Theme.Selected : _hover ? Theme.Hover : canvas,
				_hover ? Theme.Text : Theme.Muted),
			_ => (_pressed ? Theme.SecondaryPressed : _hover ? Theme.SecondaryHover : Theme.Secondary,
				Color.White),
		};
	}
}
