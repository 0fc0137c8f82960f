/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.System.SystemInformation: the memory status GlobalMemoryStatusEx fills.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.SystemInformation;

/// <summary>Physical and virtual memory in bytes; dwLength must hold the structure's size.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MEMORYSTATUSEX
{
    public uint dwLength;
    /// <summary>Percent of physical memory in use.</summary>
    public uint dwMemoryLoad;
    public ulong ullTotalPhys;
    public ulong ullAvailPhys;
    public ulong ullTotalPageFile;
    public ulong ullAvailPageFile;
    public ulong ullTotalVirtual;
    public ulong ullAvailVirtual;
    public ulong ullAvailExtendedVirtual;
}
