// Stands in for the SharpIpp package (not served here): the IPP "printer-state" enum.
namespace SharpIpp.Protocol.Models;

/// <summary>The states of a printer (RFC 8011 5.4.11), with their enum values on the wire.</summary>
public enum PrinterState
{
    Idle = 3,
    Processing = 4,
    Stopped = 5,
}
