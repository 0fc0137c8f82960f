/*
 * Printer offered to the session: it advertises capabilities and prints a document file with a
 * format, settings, title and copy count, returning an outcome.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

public interface IPrinterDevice : IClientDevice
{
    PrinterOfferParameters Capabilities { get; }

    Task<PrintOutcome> PrintAsync(
        string documentPath,
        PrintJobFormat format,
        PrintJobParameters settings,
        string title,
        int copies,
        CancellationToken cancellationToken);
}
