/*
 * Makes the devices a session lends, one call per kind, so LentDevices decides which to make and
 * how a failure reads without holding a device itself. SystemDeviceMaker makes the Windows ones.
 */
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;

namespace Galnevia.Client.Redirection;

/// <summary>Makes this computer's devices for a session.</summary>
internal interface IDeviceMaker
{
    /// <summary>A speaker on the endpoint, or on the Windows default when null.</summary>
    ISpeakerDevice Speaker(string? endpointId);

    /// <summary>A microphone on the endpoint, or on the Windows default when null.</summary>
    IMicrophoneDevice Microphone(string? endpointId);

    /// <summary>The camera, with the modes it was seen to open in and who hears the modes it reads.</summary>
    ICameraDevice Camera(CameraEntry camera,
        IReadOnlyList<NativeCameraMode> knownModes,
        Action<IReadOnlyList<NativeCameraMode>>? modesRead);

    /// <summary>One printer of this computer.</summary>
    IPrinterDevice Printer(PrinterEntry printer);
}
