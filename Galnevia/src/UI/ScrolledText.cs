/*
 * Draws text through TextRenderer and always adds PreserveGraphicsTranslateTransform to the
 * caller's flags. Text drawn inside a translated Graphics therefore moves with that translation.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

// Text drawing shared by custom-drawn dialog parts. The Graphics' translate transform is
// honoured, so text lands where the caller's drawing has been moved to.
internal static class ScrolledText
{
    /// <summary>Wrapped text as an edit box lays it out, with no mnemonic prefix.</summary>
    public const TextFormatFlags TextFormat = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

    /// <summary>One line, centred in the height of its bounds, cut with an ellipsis when too long.</summary>
    public const TextFormatFlags VerticallyCentred = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
        | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

    public static void Draw(Graphics graphics, string text, Font font, Rectangle bounds, Color colour, Color back, TextFormatFlags flags) =>
        TextRenderer.DrawText(graphics, text, font, bounds, colour, back, flags | TextFormatFlags.PreserveGraphicsTranslateTransform);
}
