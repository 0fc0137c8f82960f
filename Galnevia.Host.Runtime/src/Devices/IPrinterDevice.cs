namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// What was added on this Host to stand in for a client's printer.
/// </summary>
public interface IPrinterDevice : IRedirectedDevice
{
    /// <summary>A job was spooled for the client.</summary>
    event Action<SpooledPrintJob> JobSpooled;

    /// <summary>
    /// Whether this printer accepts jobs right now.
    /// </summary>
    void SetAcceptingJobs(bool accepting);
}
