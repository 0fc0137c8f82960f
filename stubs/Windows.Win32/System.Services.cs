/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.System.Services:
 * the service control manager handle and the process status record QueryServiceStatusEx fills, as
 * winsvc.h declares them.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Services;

/// <summary>A handle to the service control manager or to one service (SC_HANDLE).</summary>
public readonly struct SC_HANDLE
{
    public readonly nint Value;

    public SC_HANDLE(nint value) => Value = value;
}

/// <summary>What QueryServiceStatusEx reports.</summary>
public enum SC_STATUS_TYPE : int
{
    /// <summary>A SERVICE_STATUS_PROCESS.</summary>
    SC_STATUS_PROCESS_INFO = 0,
}

/// <summary>A service's state and the process it runs in.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SERVICE_STATUS_PROCESS
{
    public uint dwServiceType;
    /// <summary>SERVICE_STOPPED (1) to SERVICE_PAUSED (7); 4 is SERVICE_RUNNING.</summary>
    public uint dwCurrentState;
    public uint dwControlsAccepted;
    public uint dwWin32ExitCode;
    public uint dwServiceSpecificExitCode;
    public uint dwCheckPoint;
    public uint dwWaitHint;
    public uint dwProcessId;
    public uint dwServiceFlags;
}
