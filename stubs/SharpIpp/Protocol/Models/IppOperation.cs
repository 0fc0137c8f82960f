// Stands in for the SharpIpp package (not served here): the IPP operation ids.
namespace SharpIpp.Protocol.Models;

/// <summary>The operation-id of a request (RFC 8011 5.4.15).</summary>
public enum IppOperation : short
{
    PrintJob = 0x0002,
    ValidateJob = 0x0004,
    CreateJob = 0x0005,
    SendDocument = 0x0006,
    CancelJob = 0x0008,
    GetJobAttributes = 0x0009,
    GetJobs = 0x000A,
    GetPrinterAttributes = 0x000B,
}
