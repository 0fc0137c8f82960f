/*
 * Stand-in for the Vortice.Direct2D1 package: D2D1CreateFactory, and the factories and device it
 * makes (ID2D1Factory, ID2D1Factory1, ID2D1Device). Factories are made, and draw in software into
 * WIC bitmaps. What needs a graphics card or a window (a device over a DXGI device, a window
 * target) fails with D2DERR_NO_HARDWARE_DEVICE, as Direct2D does where no such device is.
 */
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.WIC;

namespace Vortice.Direct2D1;

/// <summary>
/// Direct2D's functions.
/// </summary>
public static class D2D1
{
    /// <summary>
    /// A factory of the type <typeparamref name="T"/> asks for.
    /// </summary>
    /// <remarks>
    /// Both factory types draw on the calling thread, and no two targets share drawing state, so
    /// the type changes nothing here.
    /// </remarks>
    public static T D2D1CreateFactory<T>(FactoryType factoryType, DebugLevel debugLevel = DebugLevel.None)
        where T : ID2D1Factory =>
        (T)(ID2D1Factory)new ID2D1Factory1();
}

/// <summary>
/// Makes Direct2D's render targets.
/// </summary>
public class ID2D1Factory : ComObject
{
    internal ID2D1Factory()
    {
    }

    /// <summary>
    /// A target that draws into <paramref name="target"/>, a 32bpp premultiplied BGRA bitmap, in its
    /// own pixel format or in BGRA with premultiplied or ignored alpha.
    /// </summary>
    /// <exception cref="SharpGenException"><c>D2DERR_UNSUPPORTED_PIXEL_FORMAT</c> for any other format.</exception>
    public ID2D1RenderTarget CreateWicBitmapRenderTarget(IWICBitmap target, RenderTargetProperties renderTargetProperties)
    {
        ArgumentNullException.ThrowIfNull(target);

        if (target.Format != WIC.PixelFormat.Format32bppPBGRA)
            throw Direct2DResults.Failure(Direct2DResults.UnsupportedPixelFormat, $"Direct2D draws into no bitmap of the WIC format {target.Format}.");

        var ignoreAlpha = ID2D1RenderTarget.IgnoresAlpha(renderTargetProperties.PixelFormat);
        var surface = new PixelSurface(target.Pixels, target.Width, target.Height, target.Stride, ignoreAlpha);
        return new ID2D1RenderTarget(surface, renderTargetProperties.DpiX, renderTargetProperties.DpiY);
    }

    /// <summary>
    /// A target that presents to a window.
    /// </summary>
    /// <exception cref="SharpGenException"><c>D2DERR_NO_HARDWARE_DEVICE</c>: there is no display to present to.</exception>
    public ID2D1HwndRenderTarget CreateHwndRenderTarget(RenderTargetProperties renderTargetProperties, HwndRenderTargetProperties hwndProperties) =>
        throw Direct2DResults.NoHardware("A window render target");
}

/// <summary>
/// A factory that also makes devices over Direct3D devices.
/// </summary>
public class ID2D1Factory1 : ID2D1Factory
{
    internal ID2D1Factory1()
    {
    }

    /// <summary>
    /// A Direct2D device that draws with <paramref name="dxgiDevice"/>'s graphics card.
    /// </summary>
    /// <exception cref="SharpGenException"><c>D2DERR_NO_HARDWARE_DEVICE</c>: this stand-in draws on no graphics card.</exception>
    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => throw Direct2DResults.NoHardware("A Direct2D device");
}

/// <summary>
/// A Direct2D device, from which device contexts are made.
/// </summary>
public class ID2D1Device : ComObject
{
    internal ID2D1Device()
    {
    }

    /// <summary>
    /// A new device context, with no target yet.
    /// </summary>
    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new();
}
