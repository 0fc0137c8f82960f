using Galnevia.Client.Devices.Printing.Native;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// The printer-side queries: the default printer, the spooler queues, a printer's description and port values.
/// </summary>
internal interface IPrinterSource
{
    /// <summary>The default printer's name, or null when there is none.</summary>
    string? GetDefaultPrinterName();

    /// <summary>Every installed printer with its spooler queue.</summary>
    IReadOnlyList<SpoolerQueue> EnumerateQueues();

    /// <summary>The printer's description.</summary>
    PrinterDescription ReadDescription(string printerName);

    /// <summary>The values behind a port, or <c>null</c> for an unknown port.</summary>
    IReadOnlyList<string>? ReadPortValues(string port);
}
