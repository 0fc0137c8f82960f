/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.System.Threading:
 * the process access rights OpenProcess takes, as winnt.h numbers them, and the path format
 * QueryFullProcessImageName writes.
 */
namespace Windows.Win32.System.Threading;

/// <summary>The rights asked for when a process is opened.</summary>
[Flags]
public enum PROCESS_ACCESS_RIGHTS : uint
{
    PROCESS_TERMINATE = 0x00000001,
    PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000,
    PROCESS_SYNCHRONIZE = 0x00100000,
}

/// <summary>How QueryFullProcessImageName writes the path.</summary>
public enum PROCESS_NAME_FORMAT : uint
{
    /// <summary>A Win32 path.</summary>
    PROCESS_NAME_WIN32 = 0,
}
