/*
 * Pixel layouts a camera mode can report, with Other for any not listed.
 */
namespace Galnevia.Client.Devices.Camera;

public enum CameraPixelFormat
{
    Other,
    Nv12,
    Yuy2,
    Uyvy,
    I420,
    Yv12,
    Rgb24,
    Rgb32,
    Argb32,
    Mjpg,
}
