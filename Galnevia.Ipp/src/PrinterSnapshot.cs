namespace Galnevia.Ipp;

/// <summary>
/// Per-request printer state used to render printer attributes.
/// </summary>
internal sealed class PrinterSnapshot
{
    public required IppPrinterDescription Description { get; init; }
    public required bool Accepting { get; init; }
    public required string StopReason { get; init; }
    /// <summary>Request-scoped authority (<c>host:port</c>) for the printer URIs.</summary>
    public required string Authority { get; init; }
    public required DateTimeOffset Now { get; init; }
    public required int UpTimeSeconds { get; init; }
    /// <summary>Printer configuration change time.</summary>
    public required DateTimeOffset ConfigChangedAt { get; init; }
    public required int ConfigChangeSeconds { get; init; }
    /// <summary>Printer state change time.</summary>
    public required DateTimeOffset StateChangedAt { get; init; }
    public required int StateChangeSeconds { get; init; }
    public required int WaitingJobs { get; init; }
    /// <summary>Job incoming timeout in seconds.</summary>
    public required int JobIncomingTimeoutSeconds { get; init; }

    /// <summary>
    /// Built from the request's Authority, not from a fixed host, so the URIs reflect the host:port
    /// each request was sent to.
    /// </summary>
    public string PrinterUri =>
        "ipp://" + Authority + IppRoutes.PrinterPath(Description.Id);

    public string InfoUri => "http://" + Authority + IppRoutes.PrinterPath(Description.Id);
}
