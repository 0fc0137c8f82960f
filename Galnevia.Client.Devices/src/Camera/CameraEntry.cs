/*
 * One camera of this PC as the device pages list it: the identifier it is opened by and the name
 * it is shown under. CameraCatalog makes them, WindowsCamera.ForCamera opens one.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>A camera that can be chosen for a session.</summary>
/// <param name="Id">The device's symbolic link, the same for the same camera from one time to the next.</param>
/// <param name="Name">The name Windows shows the camera under.</param>
public sealed record CameraEntry(string Id, string Name);
