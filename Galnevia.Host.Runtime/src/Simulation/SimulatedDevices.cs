/*
 * Holds one instance of each simulated device backend for the life of the object and hands them to
 * a session host as one DeviceBackends value. Because the properties always return the same
 * instances, a test that sets gates or FailNext on, say, Microphone affects the very backend the
 * session opens devices from. Backends builds a new bundle on each read, but always over the same
 * instances, and passes the microphone's occupancy tracker along.
 */
namespace Galnevia.Host.Runtime.Simulation;

using Devices;

/// <summary>
/// The simulated device capabilities and a <see cref="Backends"/> bundle wired
/// to them – the catalogue the work-session tests open devices from.
/// </summary>
/// <remarks>
/// Deliberately a component composition, not the integration surface of the
/// host: there is no wire, session, graph or DLL simulation behind it
/// (platform spec §12). Switching a capability to real hardware will replace
/// that capability's backend, never the composition.
/// </remarks>
public sealed class SimulatedDevices
{
    /// <summary>
    /// Creates all four capabilities.
    /// </summary>
    public SimulatedDevices()
    {
        // The backends are created once, here, so every Backends value and every property read
        // share them.
        this.Microphone = new SimulatedMicrophoneBackend();
        this.Speaker = new SimulatedSpeakerBackend();
        this.Camera = new SimulatedCameraBackend();
        this.Printers = new SimulatedPrinterBackend();
    }

    /// <summary>Gets the microphone capability – backend and observable probe.</summary>
    public SimulatedMicrophoneBackend Microphone { get; }

    /// <summary>Gets the speaker capability.</summary>
    public SimulatedSpeakerBackend Speaker { get; }

    /// <summary>Gets the camera capability.</summary>
    public SimulatedCameraBackend Camera { get; }

    /// <summary>Gets the printer capability.</summary>
    public SimulatedPrinterBackend Printers { get; }

    /// <summary>
    /// Gets the four backends as one value for constructing a session host –
    /// including the <see cref="SimulatedMicrophoneBackend.Occupants">
    /// occupancy tracking</see> the session closes previous occupants through.
    /// </summary>
    public DeviceBackends Backends =>
        new(this.Microphone, this.Speaker, this.Camera, this.Printers, this.Microphone.Occupants);
}
