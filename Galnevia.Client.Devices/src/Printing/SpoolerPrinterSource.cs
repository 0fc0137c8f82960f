/*
 * Adapts the static WinSpool calls, PrinterDescriptionReader and GalneviaQueues to IPrinterSource,
 * so the catalogue's shared lister reaches the real spooler only through this class.
 */
using Galnevia.Client.Devices.Printing.Native;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// The real printer source: the spooler's enumeration, a queue's declared port
/// values and each printer's driver.
/// </summary>
internal sealed class SpoolerPrinterSource : IPrinterSource
{
    public IReadOnlyList<SpoolerQueue> EnumerateQueues() => WinSpool.EnumerateQueues();

    public string? GetDefaultPrinterName() => WinSpool.GetDefaultPrinterName();

    public PrinterDescription ReadDescription(string printerName) => PrinterDescriptionReader.Read(printerName);

    public IReadOnlyList<string> ReadPortValues(string port) => GalneviaQueues.ReadPortValues(port);
}
