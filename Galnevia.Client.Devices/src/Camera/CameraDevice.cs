namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// A capture camera as the platform sees it, before it is known whether a Client can be shown it and what it can be lent as.
/// </summary>
/// <param name="Id">An identifier that is the same for the same camera from one time to the next.</param>
/// <param name="Name">The name by which the camera is presented in Windows Camera and Zoom.</param>
/// <param name="IsGalneviaCamera">Whether the camera is the program's own virtual camera.</param>
internal sealed record CameraDevice(string Id, string Name, bool IsGalneviaCamera = false);
