/*
 * Maps each IDeviceMaker request onto the matching Windows speaker, microphone, camera or printer
 * object and passes the caller's identifiers through.
 */
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;

namespace Galnevia.Client.Redirection;

/// <summary>Creates the Windows redirectors.</summary>
internal sealed class SystemDeviceMaker : IDeviceMaker
{
    public static SystemDeviceMaker Instance { get; } = new();

    public ISpeakerDevice Speaker(string endpointId) => new WindowsSpeaker(endpointId);

    public IMicrophoneDevice Microphone(string endpointId) => new WindowsMicrophone(endpointId);

    public ICameraDevice Camera(CameraEntry camera,
        IReadOnlyList<NativeCameraMode> knownModes,
        Action<IReadOnlyList<NativeCameraMode>>? modesRead)
    {
        // A null camera throws before any device is made. The optional modesRead handler is
        // attached before the device is returned, so it is in place when the caller gets the
        // device.
        ArgumentNullException.ThrowIfNull(camera);
        var device = WindowsCamera.ForCamera(camera.Id, camera.Name, knownModes);
        if (modesRead is not null)
        {
            device.ModesRead += modesRead;
        }
        return device;
    }

    public IPrinterDevice Printer(PrinterEntry printer) => new WindowsPrinter(printer);
}
