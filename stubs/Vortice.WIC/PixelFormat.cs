/*
 * Stand-in for the Vortice.WIC package: the pixel formats of Windows Imaging Component that the
 * renderer names (GUID_WICPixelFormat*, wincodec.h), and the enums of its calls.
 */
namespace Vortice.WIC;

/// <summary>
/// WIC pixel formats.
/// </summary>
public static class PixelFormat
{
    /// <summary><c>GUID_WICPixelFormat32bppPBGRA</c>: blue, green, red, alpha, a byte each, colour premultiplied by alpha.</summary>
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
}

/// <summary>
/// <c>WICBitmapCreateCacheOption</c>: when a bitmap made from another source copies its pixels.
/// </summary>
public enum BitmapCreateCacheOption
{
    CacheOnLoad = 2,
}

/// <summary>
/// <c>WICBitmapLockFlags</c>: what a lock of a bitmap is for.
/// </summary>
[Flags]
public enum BitmapLockFlags
{
    Read = 0x1,
}
