/*
 * Paints a square button holding a single glyph that never takes focus. Hover and pressed flags
 * set by the mouse handlers pick the tile fill and the ink in OnPaint. Rest and Accent let the
 * owner replace the fill and ink shown at rest. Press raises Click only while the button is
 * enabled.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>A titlebar or keypad icon button (index.md §17.2).</summary>
///
/// <remarks>
/// <para>
/// 32 x 32 (index.md decision 8), the glyph 18 px by default. At rest the
/// glyph draws in the muted ink (or the accent) over the rest fill; hover
/// turns the mark to ink over a lifted tile, a press over the selected tile.
/// A disabled button keeps its rest fill and dims its mark.
/// </para>
/// <para>
/// The button never takes focus; its hint is the caption a screen reader
/// gives it.
/// </para>
/// </remarks>
internal sealed class IconButton : Control, IThemed
{
	private bool _hover;
	private bool _pressed;

	private Glyph _glyph;

	/// <summary>
	/// The fill at rest; Empty leaves the parent's canvas showing.
	/// </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Color Rest { get; set; } = Color.Empty;

	/// <summary>The mark's measure in logical pixels, scaled to the control's DPI.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int GlyphSize { get; set; } = 18;

	/// <summary>The mark's colour at rest where it is not the muted default.</summary>
	/// <remarks>
	/// Unset keeps the muted ink.
	/// </remarks>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Color Accent { get; set; } = Color.Empty;

	public IconButton(Glyph glyph, string hint)
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		// Never a focus target.
		SetStyle(ControlStyles.Selectable, false);
		// With Selectable off and TabStop false, the button stays out of the tab order and a click
		// leaves focus where it was.
		TabStop = false;
		_glyph = glyph;
		Hint = hint;
		// The hint is also the caption a screen reader gives the button.
		AccessibleName = hint;
		AccessibleRole = AccessibleRole.PushButton;
		Cursor = Cursors.Hand;
		// The 32 × 32 size is set directly, while the glyph inside is scaled through
		// LogicalToDeviceUnits in OnPaint.
		Size = new Size(32, 32);
		Margin = Padding.Empty;
	}

	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string Hint { get; set; }

	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Glyph Glyph
	{
		get => _glyph;
		set { _glyph = value; Invalidate(); }
	}

	/// <summary>A press for the tests and the accessibility owner.</summary>
	internal void Press()
	{
		// Unlike ThemedButton.Press, this one checks Enabled, so a disabled button ignores a
		// programmatic press.
		if (Enabled)
			OnClick(EventArgs.Empty);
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

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			_pressed = true;
			Invalidate();
		}

		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		_pressed = false;
		Invalidate();
		base.OnMouseUp(e);
	}

	protected override void OnEnabledChanged(EventArgs e)
	{
		Invalidate();
		base.OnEnabledChanged(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		var canvas = Parent?.BackColor ?? Theme.Window;
		g.Clear(canvas);

		// Disabled comes first, so a disabled button never shows hover or press. An empty Rest
		// falls back to the canvas, both at rest and when disabled.
		var fill = !Enabled
			? (Rest.IsEmpty ? canvas : Rest)
			: _pressed ? Theme.Selected
			: _hover ? Theme.Hover
			: (Rest.IsEmpty ? canvas : Rest);
		// When the chosen fill is the canvas itself, no tile is drawn and the glyph sits directly
		// on the parent.
		if (fill != canvas)
			Theme.FillRounded(g, fill, new RectangleF(0, 0, Width, Height),
				LogicalToDeviceUnits(4));

		// Hover turns the ink to Text even when an Accent is set; the accent shows only at rest or
		// while pressed without hover.
		var ink = !Enabled ? Theme.Disabled
			: _hover ? Theme.Text
			: ForeColorOrDefault();
		// GlyphSize is logical, so the default 18 becomes 27 px at 150% scaling, centred in the
		// tile.
		var size = LogicalToDeviceUnits(GlyphSize);
		Icons.Draw(g, Glyph,
			new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size), ink, 2f);
	}

	private Color ForeColorOrDefault()
	{
		// A set Accent always wins over the muted default.
		if (!Accent.IsEmpty)
			return Accent;
		return Theme.Muted;
	}
}
