using System.Threading;

namespace Galnevia.Client.Devices.Printing;

/// <summary>A print to do: the named document on the named printer, with its setup.</summary>
internal sealed record PrintRequest(string PrinterName, string DocumentName, string OutputFile,
    PrinterSetup Setup, CancellationToken Token, Action Started, Action<string> Log);
