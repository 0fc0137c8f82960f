/*
 * Lists the devices this computer could lend: its sound endpoints, cameras and printers. The
 * device pages and the self-check ask through it; SystemDeviceCatalogues asks Windows.
 */
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;

namespace Galnevia.Client.Redirection;

/// <summary>The devices of this computer, read fresh on every call.</summary>
internal interface IDeviceCatalogues
{
    /// <summary>The sound endpoints of one direction.</summary>
    IReadOnlyList<AudioEndpoint> Endpoints(AudioEndpointKind kind);

    /// <summary>The cameras.</summary>
    IReadOnlyList<CameraEntry> Cameras();

    /// <summary>The printers.</summary>
    Task<IReadOnlyList<PrinterEntry>> PrintersAsync(CancellationToken cancellationToken);
}
