/*
 * Picks an integer between Minimum and Maximum, one step per integer, drawn as a track with a mark
 * per step and the number under each. Value clamps every write into the range and raises
 * ValueChanged only when the value moves. Keys, clicks and drags all write through Value. XOf maps
 * a step to an x between Start and End, and ValueAt maps a pointer x back to the nearest step, so
 * painting and hit testing share one geometry. Mouse capture during a drag keeps move events
 * arriving after the pointer leaves the control.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>
/// The Smoothness control (index.md §16.2, item 11): a track with a gold
/// indicator up to the knob, a mark per step, and the step numbers under
/// the track.
/// </summary>
///
/// <remarks>
/// <para>
/// The track is inset to the knob's radius on each side; the marks are
/// filled discs, those before the knob over the gold indicator. The knob is
/// a 20 px white disc; under keyboard focus an ink ring surrounds it. The
/// chosen number is semibold in gold, the others muted.
/// </para>
/// <para>
/// Arrows, Home and End move the knob and raise the change the window's
/// persistence listens for; dragging does the same, only while dragging.
/// </para>
/// </remarks>
internal sealed class StepSlider : Control, IThemed
{
	/// <summary>
	/// These sizes are logical pixels, scaled with LogicalToDeviceUnits when painting.
	/// </summary>
	private const int KnobSize = 20;
	private const int TrackHeight = 6;
	private const int MarkSize = 6;

	private int _minimum;
	private int _maximum;
	/// <summary>
	/// Starts at 0, and the constructor's SetRange clamps it into range without an event: a 1 to 5
	/// slider starts at 1.
	/// </summary>
	private int _value;
	private bool _hover, _dragging;

	public StepSlider(int minimum, int maximum)
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.ResizeRedraw | ControlStyles.UserPaint
			| ControlStyles.Selectable, true);
		TabStop = true;
		Font = Theme.Font(9f);
		Cursor = Cursors.Hand;
		// 50 px: the knob plus room below it for the step numbers, set directly rather than
		// scaled.
		Height = KnobSize + 30;
		AccessibleRole = AccessibleRole.Slider;
		SetRange(minimum, maximum);
	}

	public event EventHandler? ValueChanged;

	public int Minimum => _minimum;
	public int Maximum => _maximum;

	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int Value
	{
		get => _value;
		set
		{
			var clamped = Math.Clamp(value, _minimum, _maximum);
			if (clamped == _value)
				return;
			_value = clamped;
			Invalidate();
			ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public void SetRange(int minimum, int maximum)
	{
		// Equal bounds are allowed and give a single-step slider.
		ArgumentOutOfRangeException.ThrowIfLessThan(maximum, minimum);
		_minimum = minimum;
		_maximum = maximum;
		// The value is written directly, so narrowing the range can move it without raising
		// ValueChanged.
		_value = Math.Clamp(_value, minimum, maximum);
		Invalidate();
	}

	protected override bool IsInputKey(Keys keyData)
		=> keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End
			|| base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		// Down and Up act like Left and Right. A step past either end is clamped by Value and
		// raises nothing.
		int? next = e.KeyCode switch
		{
			Keys.Left or Keys.Down => _value - 1,
			Keys.Right or Keys.Up => _value + 1,
			Keys.Home => _minimum,
			Keys.End => _maximum,
			_ => null,
		};
		if (next is { } value)
		{
			Value = value;
			e.Handled = true;
		}

		base.OnKeyDown(e);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			Focus();
			_dragging = true;
			// Capture keeps move and release events coming to this control while the button is
			// held outside it.
			Capture = true;
			Value = ValueAt(e.X);
			// This repaint is needed even when the value did not change, because _dragging
			// switches the indicator to its hover gold.
			Invalidate();
		}

		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (_dragging)
			Value = ValueAt(e.X);
		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		// Any button's release ends a drag.
		_dragging = false;
		Capture = false;
		Invalidate();
		base.OnMouseUp(e);
	}

	protected override void OnMouseCaptureChanged(EventArgs e)
	{
		// Losing capture mid-drag ends the drag, as a release would.
		_dragging = false;
		Invalidate();
		base.OnMouseCaptureChanged(e);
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
		Invalidate();
		base.OnMouseLeave(e);
	}

	protected override void OnGotFocus(EventArgs e)
	{
		Invalidate();
		base.OnGotFocus(e);
	}

	protected override void OnLostFocus(EventArgs e)
	{
		Invalidate();
		base.OnLostFocus(e);
	}

	protected override void OnEnabledChanged(EventArgs e)
	{
		Cursor = Enabled ? Cursors.Hand : Cursors.Default;
		Invalidate();
		base.OnEnabledChanged(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		var canvas = Parent?.BackColor ?? Theme.Window;
		g.Clear(canvas);

		var knob = LogicalToDeviceUnits(KnobSize);
		var track = LogicalToDeviceUnits(TrackHeight);
		// The track's centre line sits 2 logical px plus half a knob below the top, 12 px at 96
		// DPI, so the knob touches neither edge.
		var y = LogicalToDeviceUnits(2) + knob / 2f;
		var start = Start;
		var end = End;
		var knobX = XOf(_value);

		var ground = Enabled ? Theme.Base : Theme.Mix(canvas, Theme.Base, 0.5);
		var indicator = !Enabled ? Theme.GoldDisabled
			: _hover || _dragging ? Theme.GoldHover : Theme.Gold;
		// The ground reaches half a track past Start and End so its round caps centre on the end
		// marks.
		Theme.FillRounded(g, ground, new RectangleF(start - track / 2f, y - track / 2f,
			end - start + track, track), track / 2f);
		// The indicator runs from the same left cap to the knob's centre; at the minimum value it
		// is just a track-wide cap.
		Theme.FillRounded(g, indicator, new RectangleF(start - track / 2f, y - track / 2f,
			knobX - start + track, track), track / 2f);

		// The marks: discs before the knob over the gold indicator, dimmed
		// towards the ink on gold; the rest faint, or disabled grey.
		var saved = g.SmoothingMode;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		var mark = LogicalToDeviceUnits(MarkSize);
		// Marks before the knob use the indicator colour mixed toward OnGold by 0.35.
		using (var on = new SolidBrush(Theme.Mix(indicator, Theme.OnGold, 0.35)))
		using (var off = new SolidBrush(Enabled ? Theme.Faint : Theme.Disabled))
		{
			for (var number = _minimum; number <= _maximum; number++)
			{
				var x = XOf(number);
				// The mark under the knob is skipped because the knob covers it.
				if (number == _value)
					continue;
				g.FillEllipse(number < _value ? on : off,
					x - mark / 2f, y - mark / 2f, mark, mark);
			}
		}

		// The knob: a white disc; under keyboard focus an ink ring around it.
		var rect = new RectangleF(knobX - knob / 2f, y - knob / 2f, knob, knob);
		using (var fill = new SolidBrush(Enabled ? Color.White
			: Theme.Mix(canvas, Color.White, 0.5)))
			g.FillEllipse(fill, rect);
		if (Focused && ShowFocusCues)
		{
			using var ring = new Pen(Theme.Text, 1.5f);
			// The 3 px spacing and 1.5 px pen are device pixels, not scaled with DPI.
			g.DrawEllipse(ring, RectangleF.Inflate(rect, 3, 3));
		}

		g.SmoothingMode = saved;

		// The step numbers under the track: the chosen one semibold in gold,
		// the others in muted ink; disabled, every number in the disabled ink.
		var labelY = (int)(y + knob / 2f) + LogicalToDeviceUnits(6);
		var selectedFont = Theme.SemiboldFont(Font.SizeInPoints);
		for (var number = _minimum; number <= _maximum; number++)
		{
			var chosen = number == _value;
			var text = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
			var labelFont = chosen ? selectedFont : Font;
			var size = TextRenderer.MeasureText(text, labelFont, Size.Empty,
				TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
			// Each number is centred on its mark's x using its own measured width, so the wider
			// semibold label stays centred too.
			var left = (int)Math.Round(XOf(number) - size.Width / 2f);
			var ink = !Enabled ? Theme.Disabled
				: chosen ? Theme.GoldHover : Theme.Muted;
			TextRenderer.DrawText(g, text, labelFont, new Point(left, labelY), ink, canvas,
				TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
		}
	}

	/// <summary>
	/// Half a knob plus 4 px, 14 px at 96 DPI, so the knob at either end stays fully inside the
	/// control.
	/// </summary>
	private float Start => LogicalToDeviceUnits(KnobSize) / 2f + LogicalToDeviceUnits(4);
	/// <summary>
	/// End never falls below Start, so a control too narrow for a track collapses to a single
	/// point.
	/// </summary>
	private float End => Math.Max(Start, Width - Start);

	/// <summary>
	/// Example: range 1 to 5 with Width 228 at 96 DPI gives Start 14 and End 214, and XOf(3) = 14 +
	/// 200 × 2 / 4 = 114.
	/// </summary>
	private float XOf(int number) => _maximum == _minimum
		? Start
		: Start + (End - Start) * (number - _minimum) / (_maximum - _minimum);

	private int ValueAt(int x)
	{
		var range = End - Start;
		// An empty range or a track under 1 px has no positions to pick from and returns the
		// minimum.
		if (_maximum == _minimum || range < 1)
			return _minimum;
		var fraction = Math.Clamp((x - Start) / range, 0f, 1f);
		// With the example above, x = 64 gives fraction 0.25, 0.25 × 4 = 1, value 2. Math.Round
		// rounds halves to even, so x = 39 gives 0.5, which rounds to 0 and selects the minimum.
		return _minimum + (int)Math.Round(fraction * (_maximum - _minimum));
	}
}
