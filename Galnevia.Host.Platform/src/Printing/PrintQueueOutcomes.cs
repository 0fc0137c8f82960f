/*
 * Turns a raw status code, either an HRESULT from WMI or COM or a bare Win32 error, into one of
 * five outcomes and a readable description. Both Classify and Describe first widen a positive code
 * below 0x10000 into its 0x8007xxxx HRESULT, so the same failure compares and prints alike however
 * it arrived. Classify checks access first, then unsupported queries, then missing components,
 * then an unresponsive service, and anything unmatched is Failed. Describe prefers a known
 * symbolic name and falls back to the runtime's message for the HRESULT.
 */
namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// What a WMI call and an RPC can say, reduced to what the caller is here to decide.
/// <para />
/// The spooler answers in HRESULTs. A number that is not one is a Win32 error, whose HRESULT
/// is <c>0x8007 0000 | (code &amp; 0xFFFF)</c>; the same error reaches here either way, and
/// <see cref="FromWin32(int)" /> restores it.
/// </summary>
public static class PrintQueueOutcomes
{
    /// <summary>
    /// The WMI error constants all have the failure bit set, so they are negative as int;
    /// WbemTimedOut is the one exception.
    /// </summary>
    private const int WbemFailed = unchecked((int)0x80041001);
    private const int WbemNotFound = unchecked((int)0x80041002);
    private const int WbemAccessDenied = unchecked((int)0x80041003);
    private const int WbemInvalidNamespace = unchecked((int)0x8004100E);
    private const int WbemInvalidClass = unchecked((int)0x80041010);
    private const int WbemProviderNotFound = unchecked((int)0x80041011);
    private const int WbemInvalidProviderRegistration = unchecked((int)0x80041012);
    private const int WbemProviderLoadFailure = unchecked((int)0x80041013);
    private const int WbemTransportFailure = unchecked((int)0x80041015);
    private const int WbemCallCancelled = unchecked((int)0x80041032);
    private const int WbemShuttingDown = unchecked((int)0x80041033);
    private const int WbemInvalidMethod = unchecked((int)0x8004102E);
    private const int WbemInvalidMethodParameters = unchecked((int)0x8004102F);
    private const int WbemNotSupported = unchecked((int)0x8004100C);
    /// <summary>
    /// WBEM_S_TIMEDOUT is a success-severity code, so it is positive; at 0x40004 it sits above
    /// 0xFFFF and is never widened as if it were a Win32 error.
    /// </summary>
    private const int WbemTimedOut = 0x00040004;

    // E_ACCESSDENIED, which is also ERROR_ACCESS_DENIED as an HRESULT; WMI's own access-denied
    // is a different code.
    public const int AccessDenied = unchecked((int)0x80070005);
    public const int NotImplemented = unchecked((int)0x80004001);

    // A Win32 error as the HRESULT that wraps it.
    public static int FromWin32(int error) => error <= 0 ? error : unchecked((int)(0x80070000 | (error & 0xFFFF)));

    // E_FAIL.
    public const int Fail = unchecked((int)0x80004005);

    /// <summary>
    /// Reduces a code, an HRESULT or a Win32 error, to the outcome the caller acts on.
    /// </summary>
    public static PrintQueueOutcome Classify(int code)
    {
        // Zero is success and is checked before any widening. Otherwise a value from 1 to 0xFFFF
        // is read as a Win32 error: 1722 becomes 0x800706BA and lands in ServiceUnavailable, and 5
        // becomes 0x80070005, which is AccessDenied. Negative codes and larger positive ones are
        // taken unchanged as HRESULTs.
        if (code == 0)
            return PrintQueueOutcome.Ok;

        // A Win32 error that has not been restored to its SCODE.
        int scode = code > 0 && code < 0x10000 ? FromWin32(code) : code;

        // Access is not something retrying can answer.
        if (scode == AccessDenied || scode == WbemAccessDenied)
            return PrintQueueOutcome.AccessDenied;

        // The query's own errors: the namespace, the class, a method, a value.
        if (scode == WbemInvalidNamespace
            || scode == WbemInvalidClass
            || scode == WbemInvalidMethod
            || scode == WbemNotSupported
            || scode == NotImplemented)
            return PrintQueueOutcome.UnsupportedSystem;

        // A provider, a module or a driver that is not installed.
        if (scode == WbemProviderNotFound
            || scode == WbemInvalidProviderRegistration
            || scode == WbemProviderLoadFailure
            || scode == FromWin32(0x7E)     // 126 ERROR_MOD_NOT_FOUND
            || scode == FromWin32(0x7F)     // 127 ERROR_PROC_NOT_FOUND
            || scode == FromWin32(1797))    // 1797: ERROR_UNKNOWN_PRINTER_DRIVER
            return PrintQueueOutcome.ComponentMissing;

        // The service or the call not answering.
        if (scode == WbemTransportFailure
            || scode == WbemCallCancelled
            || scode == WbemShuttingDown
            || scode == WbemTimedOut
            || scode == FromWin32(1053)     // ERROR_SERVICE_REQUEST_TIMEOUT
            || scode == FromWin32(1058)     // ERROR_SERVICE_DISABLED
            || scode == FromWin32(1060)     // ERROR_SERVICE_DOES_NOT_EXIST
            || scode == FromWin32(1062)     // ERROR_SERVICE_NOT_ACTIVE
            || scode == FromWin32(1460)     // ERROR_TIMEOUT
            || scode == FromWin32(1722)     // RPC_S_SERVER_UNAVAILABLE
            || scode == FromWin32(1726))    // RPC_S_CALL_FAILED
            return PrintQueueOutcome.ServiceUnavailable;

        // Everything else ends here, including E_FAIL, WBEM_E_FAILED, WBEM_E_NOT_FOUND and
        // WBEM_E_INVALID_METHOD_PARAMETERS; these codes have names for Describe but no outcome of
        // their own.
        return PrintQueueOutcome.Failed;
    }

    /// <summary>
    /// Symbolic names for Describe, keyed by HRESULT. The indexer form lets a later entry replace
    /// an earlier one: FromWin32(5) equals AccessDenied, so that code is described as
    /// ERROR_ACCESS_DENIED instead of E_ACCESSDENIED.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [AccessDenied] = "E_ACCESSDENIED",
        [NotImplemented] = "E_NOTIMPL",
        [Fail] = "E_FAIL",
        [WbemFailed] = "WBEM_E_FAILED",
        [WbemNotFound] = "WBEM_E_NOT_FOUND",
        [WbemAccessDenied] = "WBEM_E_ACCESS_DENIED",
        [WbemNotSupported] = "WBEM_E_NOT_SUPPORTED",
        [WbemInvalidNamespace] = "WBEM_E_INVALID_NAMESPACE",
        [WbemInvalidClass] = "WBEM_E_INVALID_CLASS",
        [WbemProviderNotFound] = "WBEM_E_PROVIDER_NOT_FOUND",
        [WbemInvalidProviderRegistration] = "WBEM_E_INVALID_PROVIDER_REGISTRATION",
        [WbemProviderLoadFailure] = "WBEM_E_PROVIDER_LOAD_FAILURE",
        [WbemTransportFailure] = "WBEM_E_TRANSPORT_FAILURE",
        [WbemCallCancelled] = "WBEM_E_CALL_CANCELLED",
        [WbemShuttingDown] = "WBEM_E_SHUTTING_DOWN",
        [WbemInvalidMethod] = "WBEM_E_INVALID_METHOD",
        [WbemInvalidMethodParameters] = "WBEM_E_INVALID_METHOD_PARAMETERS",
        [WbemTimedOut] = "WBEM_S_TIMEDOUT",

        // The same failures, spelled as they arrive: as Win32 errors and not HRESULTs.
        [FromWin32(5)] = "ERROR_ACCESS_DENIED",
        [FromWin32(0x7E)] = "ERROR_MOD_NOT_FOUND",
        [FromWin32(0x7F)] = "ERROR_PROC_NOT_FOUND",
        [FromWin32(1053)] = "ERROR_SERVICE_REQUEST_TIMEOUT",
        [FromWin32(1058)] = "ERROR_SERVICE_DISABLED",
        [FromWin32(1060)] = "ERROR_SERVICE_DOES_NOT_EXIST",
        [FromWin32(1062)] = "ERROR_SERVICE_NOT_ACTIVE",
        [FromWin32(1460)] = "ERROR_TIMEOUT",
        [FromWin32(1722)] = "RPC_S_SERVER_UNAVAILABLE",
        [FromWin32(1726)] = "RPC_S_CALL_FAILED",
        [FromWin32(1797)] = "ERROR_UNKNOWN_PRINTER_DRIVER",
        [FromWin32(1801)] = "ERROR_INVALID_PRINTER_NAME",
        [FromWin32(1802)] = "ERROR_PRINTER_ALREADY_EXISTS",
    };

    /// <summary>The code and its name, in the same words for every stage.</summary>
    public static string Describe(int code)
    {
        // The code is widened the same way as in Classify, so Describe(1797) and
        // Describe(0x80070705) both print 0x80070705 (ERROR_UNKNOWN_PRINTER_DRIVER).
        int scode = code > 0 && code < 0x10000 ? FromWin32(code) : code;
        if (Names.TryGetValue(scode, out var name))
            return $"0x{scode:X8} ({name})";

        // For a code with no name, the runtime's exception for that HRESULT supplies the message.
        // A code without the failure bit yields no exception, so an unnamed positive code prints
        // as bare hex.
        var text = System.Runtime.InteropServices.Marshal.GetExceptionForHR(scode)?.Message;
        return !string.IsNullOrEmpty(text)
            ? $"0x{scode:X8} ({text})"
            : $"0x{scode:X8}";
    }
}
