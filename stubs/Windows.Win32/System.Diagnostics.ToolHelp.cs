/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.System.Diagnostics.ToolHelp: the snapshot flags and the process entry that the
 * Toolhelp calls take, as tlhelp32.h declares them.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.ToolHelp;

/// <summary>What CreateToolhelp32Snapshot includes.</summary>
[Flags]
public enum CREATE_TOOLHELP_SNAPSHOT_FLAGS : uint
{
    TH32CS_SNAPPROCESS = 0x00000002,
}

/// <summary>One process of a snapshot.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct PROCESSENTRY32W
{
    /// <summary>Must hold the structure's size before the walk starts.</summary>
    public uint dwSize;
    public uint cntUsage;
    public uint th32ProcessID;
    public nuint th32DefaultHeapID;
    public uint th32ModuleID;
    public uint cntThreads;
    public uint th32ParentProcessID;
    public int pcPriClassBase;
    public uint dwFlags;
    public fixed char szExeFile[260];
}
