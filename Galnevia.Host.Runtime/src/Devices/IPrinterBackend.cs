/*
 * Declares the factory that asynchronously adds a local printer standing in for one a client
 * names.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Adds the printer a client names to this Host.
/// </summary>
public interface IPrinterBackend
{
    ValueTask<IPrinterDevice> AddPrinterAsync(PrinterRequest request, CancellationToken cancellationToken);
}
