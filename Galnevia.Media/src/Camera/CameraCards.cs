/*
 * Draws the two placeholder pictures the camera section shows instead of live ones, straight into
 * an NV12 plane pair at the canvas size: the paused card, two upright bars on dark grey, and the
 * no-signal card, a box crossed by a diagonal on black. Both are grey only, so the chroma plane is
 * neutral throughout.
 */
namespace Galnevia.Media.Camera;

/// <summary>The placeholder pictures of the camera section.</summary>
internal static class CameraCards
{
    private const byte Dark = 40;
    private const byte Light = 200;

    /// <summary>Paints <paramref name="card"/> into <paramref name="nv12"/>, a picture of <paramref name="width"/> by
    /// <paramref name="height"/> with its chroma plane right after the luma plane.</summary>
    public static void Render(CameraCard card, int width, int height, Span<byte> nv12)
    {
        if (width < 2 || height < 2 || (width & 1) != 0 || (height & 1) != 0 || nv12.Length < width * height * 3 / 2)
            throw new ArgumentException("A card needs an even size and room for its NV12 picture.");
        var luma = nv12[..(width * height)];
        nv12.Slice(width * height, width * height / 2).Fill(CameraSectionLayout.Nv12BlackUv);

        // The symbol sits in a centred square a third of the shorter side wide.
        var side = Math.Max(2, Math.Min(width, height) / 3);
        var left = (width - side) / 2;
        var top = (height - side) / 2;
        var line = Math.Max(1, side / 16);
        switch (card)
        {
            case CameraCard.Paused:
                luma.Fill(Dark);
                // Two bars, each a quarter of the square wide, with a quarter between them.
                var bar = Math.Max(1, side / 4);
                FillRect(luma, width, left + bar / 2, top, bar, side, Light);
                FillRect(luma, width, left + side - bar - bar / 2, top, bar, side, Light);
                break;
            case CameraCard.NoSignal:
                luma.Fill(CameraSectionLayout.Nv12BlackY);
                FillRect(luma, width, left, top, side, line, Light);
                FillRect(luma, width, left, top + side - line, side, line, Light);
                FillRect(luma, width, left, top, line, side, Light);
                FillRect(luma, width, left + side - line, top, line, side, Light);
                for (var i = 0; i < side; i++)
                    FillRect(luma, width, left + i, top + side - 1 - i - line / 2, 1, line, Light);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(card), card, "There is no such card.");
        }
    }

    /// <summary>Fills a rectangle of the luma plane, clipped to the picture's rows.</summary>
    private static void FillRect(Span<byte> luma, int width, int x, int y, int w, int h, byte value)
    {
        var rows = luma.Length / width;
        for (var row = Math.Max(0, y); row < Math.Min(rows, y + h); row++)
            luma.Slice(row * width + x, w).Fill(value);
    }
}
