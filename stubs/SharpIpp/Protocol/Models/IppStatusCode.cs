// Stands in for the SharpIpp package (not served here): the IPP status codes.
namespace SharpIpp.Protocol.Models;

/// <summary>The status-code of a response (RFC 8011 B.1).</summary>
public enum IppStatusCode : short
{
    SuccessfulOk = 0x0000,
    ClientErrorBadRequest = 0x0400,
    ClientErrorNotPossible = 0x0404,
    ClientErrorNotFound = 0x0406,
    ClientErrorDocumentFormatNotSupported = 0x040A,
    ClientErrorAttributesOrValuesNotSupported = 0x040B,
    ServerErrorOperationNotSupported = 0x0501,
    ServerErrorVersionNotSupported = 0x0503,
    ServerErrorNotAcceptingJobs = 0x0506,
    ServerErrorBusy = 0x0507,
    ServerErrorJobCanceled = 0x0508,
    ServerErrorMultipleDocumentJobsNotSupported = 0x0509,
}
