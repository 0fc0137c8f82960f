namespace Galnevia.Client.Devices.Printing;

/// <summary>Reads a printer's queue and traits and runs a print.</summary>
internal interface IPrintBackend
{
    /// <summary>The current state of the printer's queue.</summary>
    QueueState ReadQueue(string printerName);

    /// <summary>What the printer supports.</summary>
    PrinterTraits ReadTraits(string printerName);

    /// <summary>Prints the pages as the request describes.</summary>
    void Print(PrintRequest request, IPageSource pages);
}
