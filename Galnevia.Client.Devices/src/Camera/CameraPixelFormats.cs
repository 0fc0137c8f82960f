using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Ranks and classifies the pixel formats a camera can deliver.
/// </summary>
internal static class CameraPixelFormats
{
    /// <summary>
    /// Where each format stands in the order of preference, lowest first: the YUV formats, then the RGB formats, then MJPG, and any other format last.
    /// </summary>
    public static int Rank(CameraPixelFormat format) => format switch
    {
        CameraPixelFormat.Nv12 => 0,
        CameraPixelFormat.I420 => 1,
        CameraPixelFormat.Yv12 => 2,
        CameraPixelFormat.Yuy2 => 3,
        CameraPixelFormat.Uyvy => 4,
        CameraPixelFormat.Rgb32 => 5,
        CameraPixelFormat.Rgb24 => 6,
        CameraPixelFormat.Argb32 => 7,
        CameraPixelFormat.Mjpg => 8,
        _ => int.MaxValue
    };

    /// <summary>
    /// Whether a frame in this format can be delivered, which is every known format but Other.
    /// </summary>
    public static bool IsUsable(CameraPixelFormat format) =>
        format != CameraPixelFormat.Other && Enum.IsDefined(format);

    /// <summary>
    /// Whether a format is usable and raw, which every usable format but MJPG is.
    /// </summary>
    public static bool IsConverted(CameraPixelFormat format) =>
        IsUsable(format) && !IsCompressed(format);

    /// <summary>
    /// Whether a frame in this format is compressed rather than raw.
    /// </summary>
    public static bool IsCompressed(CameraPixelFormat format) => format == CameraPixelFormat.Mjpg;

    /// <summary>
    /// Whether a frame in this format is a video signal in YUV.
    /// </summary>
    public static bool IsYuv(CameraPixelFormat format) =>
        format is CameraPixelFormat.Yuy2 or CameraPixelFormat.Uyvy
            or CameraPixelFormat.Nv12 or CameraPixelFormat.I420 or CameraPixelFormat.Yv12;
}
