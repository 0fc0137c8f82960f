/*
 * The two lines every kept-secret row draws: a name in the semibold font over a second line in the
 * faint one, both cut with an ellipsis, the pair centred in the height given; a row without the
 * second line centres the name alone. Day writes the day a login or key was kept.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>The title and detail lines of the login, key and attachment rows.</summary>
internal static class LoginLines
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
        | TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.NoPadding;

    /// <summary>The day of a moment, in this PC's time, in the form the language writes days in.</summary>
    public static string Day(DateTimeOffset at)
        => at.ToLocalTime().ToString(Tr.T("yyyy-MM-dd"), CultureInfo.InvariantCulture);

    /// <summary>Draws <paramref name="title"/> over <paramref name="detail"/> in <paramref name="bounds"/>.</summary>
    public static void Draw(Graphics graphics, Control control, string title, string detail, Rectangle bounds, Color back, Color titleColour)
    {
        var titleFont = Theme.SemiboldFont(control, 9.75f);
        var detailFont = Theme.Font(control, 8.25f);
        var titleHeight = TextRenderer.MeasureText(graphics, "Ag", titleFont, Size.Empty, Flags).Height;
        if (string.IsNullOrEmpty(detail))
        {
            TextRenderer.DrawText(graphics, title, titleFont,
                new Rectangle(bounds.X, bounds.Y + (bounds.Height - titleHeight) / 2, bounds.Width, titleHeight), titleColour, back, Flags);
            return;
        }

        var detailHeight = TextRenderer.MeasureText(graphics, "Ag", detailFont, Size.Empty, Flags).Height;
        var gap = control.LogicalToDeviceUnits(2);
        var top = bounds.Y + (bounds.Height - titleHeight - gap - detailHeight) / 2;
        TextRenderer.DrawText(graphics, title, titleFont, new Rectangle(bounds.X, top, bounds.Width, titleHeight), titleColour, back, Flags);
        TextRenderer.DrawText(graphics, detail, detailFont,
            new Rectangle(bounds.X, top + titleHeight + gap, bounds.Width, detailHeight), Theme.Faint, back, Flags);
    }
}
