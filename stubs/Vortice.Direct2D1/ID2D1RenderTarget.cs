/*
 * Stand-in for the Vortice.Direct2D1 package: ID2D1RenderTarget, drawing in software. Draw calls
 * are taken between BeginDraw and EndDraw, as Direct2D requires; a call outside them, or on a
 * target with nothing to draw into, leaves D2DERR_WRONG_STATE for EndDraw to report. Clear fills
 * the target; DrawBitmap samples the bitmap at each covered pixel's centre, by the nearest pixel
 * or bilinearly, and blends it over the target with premultiplied alpha. Coordinates are in
 * device-independent pixels, 96 to the inch, scaled by the target's resolution.
 */
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.Mathematics;
using AlphaMode = Vortice.DCommon.AlphaMode;
using PixelFormat = Vortice.DCommon.PixelFormat;

namespace Vortice.Direct2D1;

/// <summary>
/// Something Direct2D draws on.
/// </summary>
public class ID2D1RenderTarget : ComObject
{
    private readonly PixelSurface? _surface;
    private readonly float _scaleX;
    private readonly float _scaleY;
    private bool _drawing;
    private Result _failure = Result.Ok;

    /// <param name="surface">What is drawn into, or null when a subclass supplies it.</param>
    /// <param name="dpiX">The horizontal resolution; 0 takes the default of 96.</param>
    /// <param name="dpiY">The vertical resolution; 0 takes the default of 96.</param>
    internal ID2D1RenderTarget(PixelSurface? surface, float dpiX = 96, float dpiY = 96)
    {
        _surface = surface;
        _scaleX = (dpiX == 0 ? 96 : dpiX) / 96;
        _scaleY = (dpiY == 0 ? 96 : dpiY) / 96;
    }

    /// <summary>What drawing goes into at the moment; null when there is nothing.</summary>
    private protected virtual PixelSurface? Surface => _surface;

    /// <summary>
    /// Starts drawing.
    /// </summary>
    public void BeginDraw()
    {
        if (_drawing)
            Fail(Direct2DResults.WrongState);
        _drawing = true;
    }

    /// <summary>
    /// Ends drawing.
    /// </summary>
    /// <returns>The first failure since <see cref="BeginDraw"/>; <c>D2DERR_WRONG_STATE</c> when drawing was not begun.</returns>
    public Result EndDraw()
    {
        if (!_drawing)
            return Direct2DResults.WrongState;

        _drawing = false;
        var failure = _failure;
        _failure = Result.Ok;
        return failure;
    }

    /// <summary>
    /// Fills the whole target with <paramref name="clearColor"/>.
    /// </summary>
    public void Clear(Color4 clearColor)
    {
        if (TargetForDrawing() is not { } surface)
            return;

        var alpha = surface.IgnoreAlpha ? 1f : Math.Clamp(clearColor.A, 0f, 1f);
        Span<byte> pixel =
        [
            ToByte(clearColor.B * alpha),
            ToByte(clearColor.G * alpha),
            ToByte(clearColor.R * alpha),
            ToByte(alpha),
        ];

        for (var y = 0; y < surface.Height; y++)
        {
            var row = surface.Pixels.AsSpan(y * surface.Stride, surface.Width * 4);
            for (var x = 0; x < row.Length; x += 4)
                pixel.CopyTo(row[x..]);
        }
    }

    /// <summary>
    /// A bitmap of <paramref name="size"/> pixels that this target can draw, all pixels zero.
    /// </summary>
    /// <exception cref="SharpGenException">
    /// The size is negative, or the format is not BGRA with premultiplied or ignored alpha.
    /// </exception>
    public ID2D1Bitmap CreateBitmap(SizeI size, BitmapProperties bitmapProperties)
    {
        if (size.Width < 0 || size.Height < 0)
            throw Direct2DResults.Failure(Result.InvalidArg, $"A bitmap cannot be {size.Width}x{size.Height} pixels.");

        var ignoreAlpha = IgnoresAlpha(bitmapProperties.PixelFormat);
        return new ID2D1Bitmap(new PixelSurface(size.Width, size.Height, ignoreAlpha));
    }

    /// <summary>
    /// Draws <paramref name="bitmap"/>, or its <paramref name="sourceRectangle"/>, scaled into
    /// <paramref name="destinationRectangle"/>.
    /// </summary>
    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode, RawRectF? sourceRectangle)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        if (TargetForDrawing() is not { } target)
            return;

        var source = bitmap.Surface;
        var from = sourceRectangle ?? new RawRectF(0, 0, source.Width, source.Height);
        float left = destinationRectangle.Left * _scaleX, top = destinationRectangle.Top * _scaleY;
        float right = destinationRectangle.Right * _scaleX, bottom = destinationRectangle.Bottom * _scaleY;
        if (right <= left || bottom <= top || from.Right <= from.Left || from.Bottom <= from.Top || source.Width == 0 || source.Height == 0)
            return;

        // Source pixels per target pixel.
        var stepX = (from.Right - from.Left) / (right - left);
        var stepY = (from.Bottom - from.Top) / (bottom - top);
        opacity = Math.Clamp(opacity, 0f, 1f);

        // The pixels whose centres lie in the destination.
        var firstX = Math.Max(0, (int)MathF.Ceiling(left - 0.5f));
        var endX = Math.Min(target.Width, (int)MathF.Ceiling(right - 0.5f));
        var firstY = Math.Max(0, (int)MathF.Ceiling(top - 0.5f));
        var endY = Math.Min(target.Height, (int)MathF.Ceiling(bottom - 0.5f));

        Span<float> sample = stackalloc float[4];
        for (var y = firstY; y < endY; y++)
        {
            var v = from.Top + (y + 0.5f - top) * stepY;
            for (var x = firstX; x < endX; x++)
            {
                var u = from.Left + (x + 0.5f - left) * stepX;
                if (interpolationMode == BitmapInterpolationMode.NearestNeighbor)
                    Read(source, (int)MathF.Floor(u), (int)MathF.Floor(v), 1, sample, clear: true);
                else
                    SampleLinear(source, u, v, sample);

                Blend(target, x, y, sample, opacity);
            }
        }
    }

    /// <summary>
    /// Whether a bitmap of <paramref name="format"/> ignores alpha; any format other than BGRA
    /// with premultiplied or ignored alpha fails.
    /// </summary>
    internal static bool IgnoresAlpha(PixelFormat format)
    {
        if (format.Format is not (Format.Unknown or Format.B8G8R8A8_UNorm)
            || format.AlphaMode is not (AlphaMode.Unknown or AlphaMode.Premultiplied or AlphaMode.Ignore))
        {
            throw Direct2DResults.Failure(Direct2DResults.UnsupportedPixelFormat, $"Direct2D has no pixel format {format.Format} with alpha {format.AlphaMode}.");
        }

        return format.AlphaMode == AlphaMode.Ignore;
    }

    /// <summary>
    /// What a draw call may draw into now, or null with the failure recorded.
    /// </summary>
    private PixelSurface? TargetForDrawing()
    {
        if (_drawing && Surface is { } surface)
            return surface;

        Fail(Direct2DResults.WrongState);
        return null;
    }

    /// <summary>Keeps the first failure until EndDraw reports it.</summary>
    private void Fail(Result failure)
    {
        if (_failure.Success)
            _failure = failure;
    }

    private static void SampleLinear(PixelSurface source, float u, float v, Span<float> sample)
    {
        // Texel centres lie at half pixels; the four nearest are weighted by distance, and the
        // edge pixels repeat beyond the bitmap.
        var fx = u - 0.5f;
        var fy = v - 0.5f;
        var x0 = (int)MathF.Floor(fx);
        var y0 = (int)MathF.Floor(fy);
        var tx = fx - x0;
        var ty = fy - y0;

        sample.Clear();
        Read(source, x0, y0, (1 - tx) * (1 - ty), sample, clear: false);
        Read(source, x0 + 1, y0, tx * (1 - ty), sample, clear: false);
        Read(source, x0, y0 + 1, (1 - tx) * ty, sample, clear: false);
        Read(source, x0 + 1, y0 + 1, tx * ty, sample, clear: false);
    }

    /// <summary>
    /// Adds <paramref name="weight"/> times the premultiplied BGRA of the pixel at
    /// (<paramref name="x"/>, <paramref name="y"/>), clamped to the bitmap, to <paramref name="sample"/>.
    /// </summary>
    private static void Read(PixelSurface source, int x, int y, float weight, Span<float> sample, bool clear)
    {
        if (clear)
            sample.Clear();

        x = Math.Clamp(x, 0, source.Width - 1);
        y = Math.Clamp(y, 0, source.Height - 1);
        var offset = y * source.Stride + x * 4;
        for (var channel = 0; channel < 4; channel++)
        {
            var value = channel == 3 && source.IgnoreAlpha ? 255 : source.Pixels[offset + channel];
            sample[channel] += value * weight;
        }
    }

    /// <summary>
    /// Puts a premultiplied sample, faded by <paramref name="opacity"/>, over the target's pixel.
    /// </summary>
    private static void Blend(PixelSurface target, int x, int y, ReadOnlySpan<float> sample, float opacity)
    {
        var offset = y * target.Stride + x * 4;
        var cover = sample[3] * opacity / 255;
        for (var channel = 0; channel < 4; channel++)
        {
            var under = target.Pixels[offset + channel] * (1 - cover);
            target.Pixels[offset + channel] = (byte)Math.Clamp(MathF.Round(sample[channel] * opacity + under), 0, 255);
        }

        if (target.IgnoreAlpha)
            target.Pixels[offset + 3] = 255;
    }

    private static byte ToByte(float unit) => (byte)MathF.Round(Math.Clamp(unit, 0f, 1f) * 255);
}
