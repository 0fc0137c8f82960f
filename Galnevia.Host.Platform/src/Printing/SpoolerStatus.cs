/*
 * Reads the spooler's state in three steps: it opens the service control manager with connect
 * rights, opens the spooler service from it with query-status rights, and reads the service's
 * process status. FromServiceState then maps the raw state number to a SpoolerState. Both handles
 * exist only for one Read call and are closed in the finally block, so failures surface as state
 * values and no handle outlives the call.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Services;

namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// Reads the state of the print spooler service (<c>Spooler</c>).
/// </summary>
/// <remarks>
/// The reads are plain <c>QueryServiceStatusEx</c> calls on the spooler service. There is no
/// background polling; the answer is computed when it is asked for.
/// </remarks>
internal static class SpoolerStatus
{
    /// <summary>
    /// The name of the print spooler service.
    /// </summary>
    public const string ServiceName = "Spooler";

    /// <summary>
    /// <c>SC_MANAGER_CONNECT</c>, the right to open a handle to the service control manager, onto
    /// which the service objects are opened and queried.
    /// </summary>
    private const uint ServiceManagerConnect = 0x0001;

    /// <summary>
    /// <c>SERVICE_QUERY_STATUS</c>, the right to read the state of a service.
    /// </summary>
    private const uint ServiceQueryStatus = 0x0004;

    /// <summary>
    /// <c>ERROR_SERVICE_DOES_NOT_EXIST</c>.
    /// </summary>
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// Reads the current state of the spooler service.
    /// </summary>
    /// <returns>
    /// The state of the service. When the service control manager or the service itself cannot
    /// be opened the state is reported as <see cref="SpoolerState.Unknown"/> rather than as an
    /// exception; a missing service is reported as <see cref="SpoolerState.NotInstalled"/>.
    /// </returns>
    public static unsafe SpoolerState Read()
    {
        // Both handles start as zero so the finally block can tell which were really opened,
        // whichever return path is taken.
        Windows.Win32.System.Services.SC_HANDLE manager = default;
        Windows.Win32.System.Services.SC_HANDLE service = default;
        try
        {
            manager = PInvoke.OpenSCManager(default(PCWSTR), default(PCWSTR), ServiceManagerConnect);
            if ((nint)manager.Value == 0)
            {
                return SpoolerState.Unknown;
            }

            // Pinning the constant string gives a null-terminated UTF-16 pointer that is valid
            // only inside this block, which covers the one call that reads it.
            fixed (char* name = ServiceName)
            {
                service = PInvoke.OpenService(manager, new PCWSTR(name), ServiceQueryStatus);
            }

            if ((nint)service.Value == 0)
            {
                // The last error must be read straight after the failed open, before another
                // platform call can replace it. Only the does-not-exist code is told apart, so a
                // denied open also reads as Unknown.
                return Marshal.GetLastPInvokeError() == ErrorServiceDoesNotExist
                    ? SpoolerState.NotInstalled
                    : SpoolerState.Unknown;
            }

            SERVICE_STATUS_PROCESS status;
            uint needed;
            unsafe
            {
                // The status buffer is the stack structure itself, passed with its exact size, so
                // a successful call fills dwCurrentState in place. The bytes-needed output is
                // required by the call but not used otherwise.
                return PInvoke.QueryServiceStatusEx(
                    service,
                    Windows.Win32.System.Services.SC_STATUS_TYPE.SC_STATUS_PROCESS_INFO,
                    (byte*)&status,
                    (uint)sizeof(SERVICE_STATUS_PROCESS),
                    &needed)
                    ? FromServiceState((uint)status.dwCurrentState)
                    : SpoolerState.Unknown;
            }
        }
        finally
        {
            // The service handle is closed before the manager handle it was opened through.
            if ((nint)service.Value != 0)
            {
                _ = PInvoke.CloseServiceHandle(service);
            }

            if ((nint)manager.Value != 0)
            {
                _ = PInvoke.CloseServiceHandle(manager);
            }
        }
    }

    /// <summary>
    /// Maps a raw service control manager state to the spooler state.
    /// </summary>
    /// <remarks>
    /// Starting, stopping, continuing and pausing are transitional states of the service control
    /// manager and all of them are reported as <see cref="SpoolerState.Changing"/>.
    /// </remarks>
    internal static SpoolerState FromServiceState(uint state)
    {
        // Worked mapping: a raw state of 4 gives Running, 1 gives Stopped, 2 or 3 give Changing,
        // and 0 or anything above 7 falls through to Unknown.
        return state switch
        {
            1u => SpoolerState.Stopped,
            4u => SpoolerState.Running,
            2u or 3u or 5u or 6u or 7u => SpoolerState.Changing,
            _ => SpoolerState.Unknown,
        };
    }
}
