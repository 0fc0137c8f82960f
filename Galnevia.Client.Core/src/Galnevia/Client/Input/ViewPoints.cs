/*
 * Converts in both directions between window pixels, whose y grows downward, and view points,
 * whose y grows upward, giving zero results until both sizes are positive.
 */
using System.Drawing;

namespace Galnevia.Client.Input;

/// <summary>
/// Window pixels to and from the view rectangle's points.
///
/// The view's y axis points up, the window's down. While the view size is not known yet, these routines report 0.
///
/// Coordinates cross with a nudge of one millionth of a point before flooring, so a value that should be a whole number but comes back one ulp
/// low still lands on the right pixel.
/// </summary>
public static class ViewPoints
{
	/// <summary>Added before flooring; see the class summary.</summary>
	private const double Nudge = 1e-6;

	/// <summary>A view point to the window pixel it falls in. <see cref="Point.Empty"/> when the view is not known yet.</summary>
	public static Point ToPixel(double x, double yUp, double viewWidth, double viewHeight, Size pixels)
	{
		// The negated comparisons also reject NaN view sizes.
		if (!(viewWidth > 0) || !(viewHeight > 0) || pixels.Width <= 0 || pixels.Height <= 0 || double.IsNaN(x) || double.IsNaN(yUp))
			return Point.Empty;

		// Example: a 100 by 50 view in 200 by 100 pixels; x = 50, yUp = 50 gives pixel (100, 0),
		// and x = 100 gives 200, clamped to 199.
		double px = Math.Floor(x * pixels.Width / viewWidth + Nudge);
		double py = Math.Floor((viewHeight - yUp) * pixels.Height / viewHeight + Nudge);

		// The right and bottom edges classify as the last pixel.
		return new Point((int)Math.Clamp(px, 0, pixels.Width - 1), (int)Math.Clamp(py, 0, pixels.Height - 1));
	}

	/// <summary>Window pixel to the view point at the middle of the pixel; the pixel is clamped to the window first.</summary>
	public static (double X, double Yup) ToPoint(Point pixel, double viewWidth, double viewHeight, Size pixels)
	{
		if (!(viewWidth > 0) || !(viewHeight > 0) || pixels.Width <= 0 || pixels.Height <= 0) return (0, 0);

		int px = Math.Clamp(pixel.X, 0, pixels.Width - 1);
		int py = Math.Clamp(pixel.Y, 0, pixels.Height - 1);

		// In that setup pixel (0, 0) maps to (0.25, 49.75), the centre of the top-left pixel.
		return ((px + 0.5) * viewWidth / pixels.Width, (pixels.Height - py - 0.5) * viewHeight / pixels.Height);
	}
}
