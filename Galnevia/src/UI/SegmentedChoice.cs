/*
 * Shows a row of equal-width cells, one per item, and keeps exactly one of them chosen.
 * SelectedIndex clamps every write into the item range and raises SelectedIndexChanged only on a
 * real change. The arrow keys, mouse clicks and Choose all go through that setter. Cell splits the
 * inset width evenly, and both OnPaint and the hit test IndexAt use it, so what is drawn and what
 * is clicked always agree. _hover holds the cell under the pointer, or -1 for none.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>
/// A segmented choice: one element whose rule is that exactly one of its
/// segments is chosen (index.md §16.3).
/// </summary>
///
/// <remarks>
/// <para>
/// The chosen segment is drawn recessed behind a faint gold ring, its name
/// semibold in gold; the others are muted, lighter on hover. Arrows move the
/// choice between the segments, the shape's own "only one selectable at a
/// time".
/// </para>
/// <para>
/// Under keyboard focus the whole control carries a faint outline.
/// </para>
/// </remarks>
internal sealed class SegmentedChoice : Control, IThemed
{
	private readonly string[] _items;
	/// <summary>
	/// _selected starts at 0, so the first item is chosen from construction without the event being
	/// raised.
	/// </summary>
	private int _selected, _hover = -1;

	public SegmentedChoice(params string[] items)
	{
		ArgumentNullException.ThrowIfNull(items);
		// An empty list is refused because the setter clamps to Length - 1, which would put the
		// upper bound below zero and make Math.Clamp throw.
		if (items.Length == 0)
			throw new ArgumentException("A choice needs something to choose.", nameof(items));
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.ResizeRedraw | ControlStyles.UserPaint
			| ControlStyles.Selectable, true);
		_items = items;
		TabStop = true;
		Font = Theme.Font(9.75f);
		Cursor = Cursors.Hand;
		// The height is set directly in pixels; the cell insets and radii scale in paint.
		Height = 38;
		AccessibleRole = AccessibleRole.PageTabList;
	}

	public event EventHandler? SelectedIndexChanged;

	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int SelectedIndex
	{
		get => _selected;
		set
		{
			// With 3 items, a value of 5 becomes 2 and -1 becomes 0. An arrow pressed at either
			// end therefore changes nothing and raises no event.
			var clamped = Math.Clamp(value, 0, _items.Length - 1);
			if (clamped == _selected)
				return;
			_selected = clamped;
			Invalidate();
			// The event fires after the field is updated, so handlers read the new SelectedIndex.
			SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Always a valid index, because the list is never empty and every write is clamped.
	/// </summary>
	internal string SelectedText => _items[_selected];

	/// <summary>A choice for the tests and the accessibility owner.</summary>
	internal void Choose(int index) => SelectedIndex = index;

	/// <summary>
	/// Without this, Left and Right would go to the dialog's focus navigation instead of reaching
	/// OnKeyDown.
	/// </summary>
	protected override bool IsInputKey(Keys keyData)
		=> keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Left)
		{
			// There is no wrap: the clamp holds the choice at the first or last segment.
			SelectedIndex = _selected - 1;
			e.Handled = true;
		}
		else if (e.KeyCode == Keys.Right)
		{
			SelectedIndex = _selected + 1;
			e.Handled = true;
		}

		base.OnKeyDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		var hover = IndexAt(e.Location);
		// Repaints only when the pointer crosses into another cell (or into the gutter, -1), not
		// on every move.
		if (hover != _hover)
		{
			_hover = hover;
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

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			var index = IndexAt(e.Location);
			// A click in the inset gutter hits no cell and changes neither focus nor the choice.
			if (index >= 0)
			{
				Focus();
				SelectedIndex = index;
			}
		}

		base.OnMouseDown(e);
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

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		// The fallback here is Surface, where the other controls fall back to Window.
		g.Clear(Parent?.BackColor ?? Theme.Surface);
		var radius = LogicalToDeviceUnits(6);
		var inset = LogicalToDeviceUnits(3);

		// The recessed fill and the segments.
		Theme.FillRounded(g, Theme.Base, new RectangleF(0, 0, Width, Height), radius);
		for (var i = 0; i < _items.Length; i++)
		{
			var cell = Cell(i);
			Color fill, ink;
			if (i == _selected)
			{
				fill = Theme.Selected;
				ink = Theme.GoldHover;
				// The pill's radius is the outer radius less the inset, so its corners nest inside
				// the trough: 6 - 3 = 3 px at 96 DPI.
				Theme.FillRounded(g, fill, cell, radius - inset);
				g.SmoothingMode = SmoothingMode.AntiAlias;
				// Shrinking by half a pixel puts the 1 px stroke on pixel centres inside the cell.
				using var ring = Theme.RoundedRectangle(RectangleF.Inflate(cell, -0.5f, -0.5f), radius - inset);
				// Gold at alpha 115 of 255 gives the faint ring.
				using var stroke = new Pen(Color.FromArgb(115, Theme.Gold), 1f);
				g.DrawPath(stroke, ring);
			}
			else
			{
				fill = Theme.Base;
				ink = Theme.Muted;
				if (i == _hover)
				{
					fill = Theme.Hover;
					ink = Theme.TextSoft;
					Theme.FillRounded(g, fill, cell, radius - inset);
				}
			}

			// The chosen name in the semibold weight (index.md §17.2), drawn
			// matte over its own pill so the antialiased ink can blend against
			// its true fill.
			TextRenderer.DrawText(g, _items[i],
				i == _selected ? Theme.SemiboldFont(Font.SizeInPoints) : Font,
				System.Drawing.Rectangle.Round(cell), ink, fill,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
				| TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
				| TextFormatFlags.EndEllipsis);
		}

		// Keyboard focus: a faint hairline around the whole control.
		if (Focused && ShowFocusCues)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			using var path = Theme.RoundedRectangle(
				new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), radius);
			using var pen = new Pen(Theme.Faint, 1f);
			g.DrawPath(pen, path);
		}
	}

	private RectangleF Cell(int index)
	{
		var inset = LogicalToDeviceUnits(3);
		// Example: Width 300, inset 3 and 3 items give cells (300 - 6) / 3 = 98 wide, starting at
		// x = 3, 101 and 199.
		var width = (float)(Width - inset * 2) / _items.Length;
		return new RectangleF(inset + index * width, inset, width, Height - inset * 2);
	}

	private int IndexAt(Point point)
	{
		// RectangleF.Contains includes the left edge and excludes the right, so a point on a
		// shared border belongs to the right-hand cell.
		for (var i = 0; i < _items.Length; i++)
			if (Cell(i).Contains(point))
				return i;
		return -1;
	}
}
