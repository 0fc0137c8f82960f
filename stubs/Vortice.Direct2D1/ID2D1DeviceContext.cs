/*
 * Stand-in for the Vortice.Direct2D1 package: ID2D1DeviceContext, a render target that draws into
 * whichever bitmap is its Target, and ID2D1HwndRenderTarget, a target over a window. Bitmaps over
 * DXGI surfaces live on a graphics card, which this stand-in does not have: making one fails with
 * D2DERR_NO_HARDWARE_DEVICE.
 */
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>
/// A render target that draws into the bitmap it is given as <see cref="Target"/>.
/// </summary>
public class ID2D1DeviceContext : ID2D1RenderTarget
{
    internal ID2D1DeviceContext()
        : base(null)
    {
    }

    /// <summary>
    /// What is drawn into; drawing with none fails.
    /// </summary>
    public ID2D1Image? Target { get; set; }

    private protected override PixelSurface? Surface => (Target as ID2D1Bitmap)?.Surface;

    /// <summary>
    /// A bitmap over the memory of a DXGI surface.
    /// </summary>
    /// <exception cref="SharpGenException"><c>D2DERR_NO_HARDWARE_DEVICE</c>: the surface is on a graphics card.</exception>
    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 bitmapProperties) =>
        throw Direct2DResults.NoHardware("A bitmap over a DXGI surface");
}

/// <summary>
/// A render target that presents to a window, as large as <see cref="Resize"/> last made it.
/// </summary>
public class ID2D1HwndRenderTarget : ID2D1RenderTarget
{
    private PixelSurface _surface;

    internal ID2D1HwndRenderTarget(SizeI pixelSize, bool ignoreAlpha)
        : base(null)
    {
        _surface = new PixelSurface(pixelSize.Width, pixelSize.Height, ignoreAlpha);
    }

    private protected override PixelSurface? Surface => _surface;

    /// <summary>
    /// Makes the target <paramref name="pixelSize"/> pixels large; what was drawn is dropped.
    /// </summary>
    public void Resize(SizeI pixelSize) =>
        _surface = new PixelSurface(Math.Max(0, pixelSize.Width), Math.Max(0, pixelSize.Height), _surface.IgnoreAlpha);
}
