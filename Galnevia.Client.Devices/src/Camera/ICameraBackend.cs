/*
 * Describes the camera operations the program relies on: listing devices, reading a device's
 * modes, opening one in a mode, and checking its kind. Implementations need not supply the chooser
 * overload of Open.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Windows, reduced to the questions this program asks of it.
/// </summary>
internal interface ICameraBackend
{
    /// <summary>
    /// Every camera this user can open, in the order Windows lists them in.
    /// </summary>
    IReadOnlyList<CameraDevice> ListDevices();

    /// <summary>
    /// What the camera can produce, in the order Windows lists it in.
    /// </summary>
    IReadOnlyList<NativeCameraMode> ReadModes(string id);

    /// <summary>
    /// The camera, delivering media type <paramref name="mode"/>.
    /// </summary>
    ICameraSource Open(string id, NativeCameraMode mode);

    /// <summary>
    /// The camera, delivering the mode <paramref name="choose"/> picks from those it offers.
    /// </summary>
    ICameraSource Open(string id, Func<IReadOnlyList<NativeCameraMode>, NativeCameraMode> choose)
    {
        ArgumentNullException.ThrowIfNull(choose);

        // The modes are read before choose runs, and the mode it returns goes to Open unchecked.
        return Open(id, choose(ReadModes(id)));
    }

    /// <summary>
    /// Whether the camera identified by <paramref name="id"/>/<paramref name="name"/> is a Galnevia camera.
    /// </summary>
    bool IsGalneviaCamera(string id, string name);
}
