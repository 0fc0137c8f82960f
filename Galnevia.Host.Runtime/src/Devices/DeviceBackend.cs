/*
 * Holds the types that carry local device backends and redirection failures. DeviceBackends groups
 * the optional backends, DeviceFailure and DeviceBackendException carry a wire failure code with
 * optional occupancy, and MicrophoneRequest describes the microphone to create.
 */
using System;
using Galnevia.Audio;
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
///     The local operating-system backends for the devices that can be redirected: the microphone, the speaker, the
///     camera and printers, and the closer of occupants.
///     A backend that is not supplied leaves its device to the operating system.
/// </summary>
public sealed record DeviceBackends(
    IMicrophoneBackend? Microphone = null,
    ISpeakerBackend? Speaker = null,
    ICameraBackend? Camera = null,
    IPrinterBackend? Printers = null,
    IOccupantCloser? OccupantCloser = null);

/// <summary>A redirection failure, with the code that goes out on the wire.</summary>
public readonly record struct DeviceFailure(
    DeviceFailureCode Code,
    string Text,
    DeviceOccupancy? Occupancy = null);

/// <summary>
///     An exception carrying the failure code to send for a device.
/// </summary>
public sealed class DeviceBackendException : Exception
{
    /// <summary>
    /// The code and occupancy are kept alongside the normal message and inner exception, so a
    /// catcher can send the code on the wire without parsing the message text.
    /// </summary>
    public DeviceBackendException(DeviceFailureCode code, string message, Exception? innerException = null,
        DeviceOccupancy? occupancy = null)
        : base(message, innerException)
    {
        Code = code;
        Occupancy = occupancy;
    }

    /// <summary>
    /// The code that is sent on the wire for this failure.
    /// </summary>
    public DeviceFailureCode Code { get; }

    /// <summary>The occupancy report that belongs to this failure, when it has one.</summary>
    public DeviceOccupancy? Occupancy { get; }
}

/// <summary>The operating-system microphone as the answer came out: what it will be named and what arrives in it.</summary>
public readonly record struct MicrophoneRequest(string DisplayName, PcmFormat Format, IPcmSource Source);
