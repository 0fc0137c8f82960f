using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// A capture camera with what it can do and how it answers when asked properly.
/// </summary>
/// <param name="Id">An identifier that is the same for the same device from one time to the next.</param>
/// <param name="Name">The name by which the camera is presented, for example in Windows Camera.</param>
/// <param name="Modes">The resolution and frame rate combinations that can be lent, one per distinct size.</param>
/// <param name="NativeModes">The combinations as the camera answers when it is asked properly, one entry per combination, in the order in which the camera answers.</param>
/// <param name="Problem">A reason the camera cannot be used, or null when there is none.</param>
public sealed record CameraInfo(string Id, string Name, IReadOnlyList<CameraMode> Modes,
    IReadOnlyList<NativeCameraMode> NativeModes, string? Problem = null)
{
    /// <summary>
    /// Whether this camera is offered for sharing at all. A camera without modes is listed anyway, so that whatever asks can be told why rather than finding nothing.
    /// </summary>
    public bool CanBeLent => Modes.Count > 0;
}
