/*
 * Answers "which cameras does this PC have" for the device pages: the capture devices Media
 * Foundation lists, in its order, less the program's own virtual camera, which would only show a
 * host's picture back to it. A failure to list comes out as one sentence for the user.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>The cameras that can be lent to a session.</summary>
public static class CameraCatalog
{
    /// <summary>Every camera of this PC that can be lent, in the order Windows lists them.</summary>
    /// <exception cref="InvalidOperationException">The cameras could not be listed; the message says why.</exception>
    public static IReadOnlyList<CameraEntry> Names() => Names(MediaFoundationCameraBackend.Instance);

    /// <summary>The cameras <paramref name="backend"/> lists, less the Galnevia camera.</summary>
    internal static IReadOnlyList<CameraEntry> Names(ICameraBackend backend)
    {
        IReadOnlyList<CameraDevice> devices;
        try
        {
            devices = backend.ListDevices();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new InvalidOperationException(CameraFailureText.Describe(exception), exception);
        }

        return [.. devices.Where(device => !device.IsGalneviaCamera).Select(device => new CameraEntry(device.Id, device.Name))];
    }
}
