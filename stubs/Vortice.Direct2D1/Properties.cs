/*
 * Stand-in for the Vortice.Direct2D1 package: the property structs of Direct2D that the renderer
 * fills in (D2D1_BITMAP_PROPERTIES, D2D1_BITMAP_PROPERTIES1, D2D1_RENDER_TARGET_PROPERTIES,
 * D2D1_HWND_RENDER_TARGET_PROPERTIES).
 */
using Vortice.DCommon;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>
/// The pixel format and resolution of a bitmap.
/// </summary>
public struct BitmapProperties(PixelFormat pixelFormat, float dpiX, float dpiY)
{
    public PixelFormat PixelFormat = pixelFormat;
    public float DpiX = dpiX;
    public float DpiY = dpiY;
}

/// <summary>
/// The pixel format, resolution and uses of a bitmap.
/// </summary>
public struct BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
{
    public PixelFormat PixelFormat = pixelFormat;
    public float DpiX = dpiX;
    public float DpiY = dpiY;
    public BitmapOptions BitmapOptions = bitmapOptions;
}

/// <summary>
/// How a render target draws: where, in which pixel format, at which resolution.
/// </summary>
public struct RenderTargetProperties(RenderTargetType type, PixelFormat pixelFormat, float dpiX, float dpiY, RenderTargetUsage usage, FeatureLevel minLevel)
{
    public RenderTargetType Type = type;
    public PixelFormat PixelFormat = pixelFormat;
    public float DpiX = dpiX;
    public float DpiY = dpiY;
    public RenderTargetUsage Usage = usage;
    public FeatureLevel MinLevel = minLevel;
}

/// <summary>
/// The window a window render target presents to, and its size in pixels.
/// </summary>
public struct HwndRenderTargetProperties
{
    public nint Hwnd;
    public SizeI PixelSize;
    public PresentOptions PresentOptions;
}
