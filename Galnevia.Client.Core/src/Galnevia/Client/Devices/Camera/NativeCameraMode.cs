/*
 * Holds one format a camera offers as an immutable value and renders it as culture-independent
 * text such as "1280x720 30 fps YUY2", with a default Index of -1 when no device position is
 * given.
 */
using Galnevia.Protocol;

namespace Galnevia.Client.Devices.Camera;

/// <summary>A native camera format the device offers.</summary>
/// <param name="Index">The position in the device's own list of formats.</param>
/// <param name="FormatName">The name the device gives the format in its own terms (e.g. "YUY2"). If it is not one of the names <see cref="CameraPixelFormat"/> has, this mode does not say what the format is.</param>
public readonly record struct NativeCameraMode(int Width, int Height, CameraPixelFormat Format, double FramesPerSecond, string FormatName = "", int Index = -1)
{
    /// <summary>
    /// The "0.##" pattern shows 30.0 as 30 and 29.97 as 29.97. The device's own name is shown only
    /// when Format is Other and a name was given. Otherwise the enum name is shown in upper case,
    /// so an Other format with no name shows as OTHER.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"{Width}x{Height} {FramesPerSecond:0.##} fps {(Format == CameraPixelFormat.Other && FormatName.Length > 0 ? FormatName : Format.ToString().ToUpperInvariant())}");
}
