/*
 * Paints a thin rounded bar: a ground mixed from the parent's colour toward Base at 0.7, then a
 * gold fill covering the Value fraction of the width. Value clamps into 0 to 1 and repaints only
 * on a change. The control takes no focus.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>
/// The verification bar a progress strip carries (index.md §17.2,
/// "Progress strip"): a gold line on its low stroke, 3 px round caps.
/// </summary>
///
/// <remarks>
/// <para>
/// The caller paints this control on its own canvas: its ground is the
/// parent's back colour, so a row above the strip sets the parent's colour
/// to its own canvas.
/// </para>
/// </remarks>
internal sealed class ProgressLine : Control, IThemed
{
	private double _value;

	public ProgressLine()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		SetStyle(ControlStyles.Selectable, false);
		TabStop = false;
		// Paint takes the radius from Height, so 6 px gives fully round 3 px ends.
		Height = 6;
	}

	/// <summary>The verified fraction, 0 to 1.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public double Value
	{
		get => _value;
		set
		{
			var clamped = Math.Clamp(value, 0, 1);
			// Setting an unchanged value does not repaint.
			if (clamped != _value)
			{
				_value = clamped;
				Invalidate();
			}
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(Parent?.BackColor ?? Theme.Window);
		var radius = Height / 2f;
		Theme.FillRounded(g, Theme.Mix(Parent?.BackColor ?? Theme.Window, Theme.Base, 0.7),
			new RectangleF(0, 0, Width, Height), radius);
		var filled = (float)(Width * _value);
		// Zero draws no fill. Any positive fraction is widened to at least Height so the caps form
		// a full pill: Width 200 at 0.01 gives 2 px, drawn as 6.
		if (filled > 0)
			Theme.FillRounded(g, Theme.Gold, new RectangleF(0, 0,
				Math.Max(filled, Height), Height), radius);
	}
}
