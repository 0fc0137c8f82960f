/*
 * Raised when a camera is asked for a picture size and rate and offers nothing that comes near
 * it, or nothing that can be read at all. CameraFailureText words it for the user.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>The camera has no mode that can be used for what was asked.</summary>
internal sealed class CameraHasNoModeException(string message) : Exception(message);
