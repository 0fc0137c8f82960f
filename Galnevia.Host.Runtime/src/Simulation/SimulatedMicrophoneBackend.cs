/*
 * Opens simulated microphones through the shared CreateAsync path. The occupancy check runs inside
 * the factory, so it comes after the create stall and after a pending FailNext has been taken. If
 * the check throws, the exception leaves OpenAsync and no device is recorded.
 */
namespace Galnevia.Host.Runtime.Simulation;

using Devices;

/// <summary>
/// The simulated microphone. Opening fails while another capture occupies the
/// microphone; the occupancy is the one the session installs, so closing
/// previous owners and the at-most-one-capture rule can be observed.
/// </summary>
public sealed class SimulatedMicrophoneBackend : SimulatedBackend<SimulatedMicrophoneDevice>, IMicrophoneBackend
{
    /// <inheritdoc />
    public async ValueTask<IMicrophoneDevice> OpenAsync(
        MicrophoneRequest request,
        CancellationToken cancellationToken)
    {
        // The awaited SimulatedMicrophoneDevice is returned as the interface type the session
        // expects.
        return await this.CreateAsync(
            () =>
            {
                this.Occupants.ThrowIfOccupied();
                // AutoPull is passed as a value at open time, so changing it affects only later
                // opens.
                return new SimulatedMicrophoneDevice(request, this.AutoPull);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets or sets a value indicating whether opened devices pull their audio
    /// themselves – the default. Simulations that want to hold a capture open
    /// without pulling switch this off.
    /// </summary>
    public bool AutoPull { get; set; } = true;

    /// <summary>
    /// Gets the occupancy tracking of the microphone that the session
    /// installs.
    /// </summary>
    public SimulatedOccupants Occupants { get; } = new();
}
