/*
 * Passes each catalogue question straight to the matching audio, camera or printer catalogue.
 * Instance is the shared object. PrintersAsync passes null as the first argument and forwards the
 * cancellation token.
 */
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;

namespace Galnevia.Client.Redirection;

/// <summary>Reads the enumerations and answers fresh on every call.</summary>
internal sealed class SystemDeviceCatalogues : IDeviceCatalogues
{
    public static SystemDeviceCatalogues Instance { get; } = new();

    public IReadOnlyList<AudioEndpoint> Endpoints(AudioEndpointKind kind) =>
        AudioEndpointCatalog.List(kind);

    public IReadOnlyList<CameraEntry> Cameras() => CameraCatalog.Names();

    public Task<IReadOnlyList<PrinterEntry>> PrintersAsync(CancellationToken cancellationToken) =>
        PrinterCatalogue.ListAsync(null, cancellationToken);
}
