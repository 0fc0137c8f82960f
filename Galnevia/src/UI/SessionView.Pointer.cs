/*
 * The view's own pointer pieces: the dot that stands for the host's pointer while the host has
 * sent no shape, and the buttons of Windows Forms as the host's pointer buttons.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Galnevia.Client.Input;
using Galnevia.Protocol.Session;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace Galnevia.Client.UI;

internal sealed partial class SessionView
{
    /// <summary>
    /// A small light dot with a dark ring, readable on any picture; made once, its hot spot in the middle,
    /// where an icon's is.
    /// </summary>
    private static readonly Lazy<Cursor> Dot = new(MakeDotCursor);

    internal static Cursor DotCursor => Dot.Value;

    private static Cursor MakeDotCursor()
    {
        using var picture = new Bitmap(16, 16);
        using (var graphics = Graphics.FromImage(picture))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            using var ring = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
            using var fill = new SolidBrush(Color.White);
            graphics.FillEllipse(ring, 4, 4, 8, 8);
            graphics.FillEllipse(fill, 5.5f, 5.5f, 5, 5);
        }

        return new Cursor(picture.GetHicon());
    }

    /// <summary>The host's button for a button of this PC's mouse; false for none or a combination.</summary>
    internal static bool TryMapButton(MouseButtons buttons, out PointerButton button)
    {
        (var mapped, button) = buttons switch
        {
            MouseButtons.Left => (true, PointerButton.Left),
            MouseButtons.Right => (true, PointerButton.Right),
            MouseButtons.Middle => (true, PointerButton.Middle),
            MouseButtons.XButton1 => (true, PointerButton.X1),
            MouseButtons.XButton2 => (true, PointerButton.X2),
            _ => (false, default),
        };
        return mapped;
    }
}
