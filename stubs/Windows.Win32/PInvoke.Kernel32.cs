/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the kernel32.dll functions:
 * P/Invoke declarations of the process, handle, wait, Toolhelp, file, device I/O, session, time,
 * power, memory, section and event calls, with the out overloads that callers use. Off Windows the DLL is absent and
 * each call throws DllNotFoundException.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Diagnostics.ToolHelp;
using Windows.Win32.System.Memory;
using Windows.Win32.System.Power;
using Windows.Win32.System.SystemInformation;
using Windows.Win32.System.Threading;
using Windows.Win32.UI.WindowsAndMessaging;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    /// <summary>
    /// Unlike the generated declarations, these externs have no
    /// DefaultDllImportSearchPaths(DllImportSearchPath.System32) attribute, so KERNEL32.dll is
    /// found by the default DLL search order rather than only from the system folder.
    /// </summary>
    private const string Kernel32 = "KERNEL32.dll";

    [DllImport(Kernel32, ExactSpelling = true)]
    public static extern uint GetCurrentProcessId();

    [DllImport(Kernel32, ExactSpelling = true)]
    public static extern uint GetCurrentThreadId();

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL CloseHandle(HANDLE hObject);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern WAIT_EVENT WaitForSingleObject(HANDLE hHandle, uint dwMilliseconds);

    // Processes

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern HANDLE OpenProcess(PROCESS_ACCESS_RIGHTS dwDesiredAccess, BOOL bInheritHandle, uint dwProcessId);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL TerminateProcess(HANDLE hProcess, uint uExitCode);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetExitCodeProcess(HANDLE hProcess, uint* lpExitCode);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetProcessTimes(HANDLE hProcess, FILETIME* lpCreationTime, FILETIME* lpExitTime, FILETIME* lpKernelTime, FILETIME* lpUserTime);

    /// <summary>
    /// The generator's friendly overloads take the process as a SafeHandle. This one and the
    /// IsProcessCritical overload below keep the raw HANDLE. This overload copies all four locals
    /// to the out arguments after the call, whatever BOOL comes back.
    /// </summary>
    public static BOOL GetProcessTimes(HANDLE hProcess, out FILETIME lpCreationTime, out FILETIME lpExitTime, out FILETIME lpKernelTime, out FILETIME lpUserTime)
    {
        FILETIME creation, exit, kernel, user;
        BOOL result = GetProcessTimes(hProcess, &creation, &exit, &kernel, &user);
        (lpCreationTime, lpExitTime, lpKernelTime, lpUserTime) = (creation, exit, kernel, user);
        return result;
    }

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL IsProcessCritical(HANDLE hProcess, BOOL* Critical);

    public static BOOL IsProcessCritical(HANDLE hProcess, out BOOL Critical)
    {
        BOOL critical;
        BOOL result = IsProcessCritical(hProcess, &critical);
        Critical = critical;
        return result;
    }

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL ProcessIdToSessionId(uint dwProcessId, uint* pSessionId);

    public static BOOL ProcessIdToSessionId(uint dwProcessId, out uint pSessionId)
    {
        uint session;
        BOOL result = ProcessIdToSessionId(dwProcessId, &session);
        pSessionId = session;
        return result;
    }

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern HANDLE CreateToolhelp32Snapshot(CREATE_TOOLHELP_SNAPSHOT_FLAGS dwFlags, uint th32ProcessID);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL Process32FirstW(HANDLE hSnapshot, PROCESSENTRY32W* lppe);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL Process32NextW(HANDLE hSnapshot, PROCESSENTRY32W* lppe);

    // Sessions

    [DllImport(Kernel32, ExactSpelling = true)]
    public static extern uint WTSGetActiveConsoleSessionId();

    // Files, devices and sections

    [DllImport(Kernel32, ExactSpelling = true, EntryPoint = "CreateFileW", SetLastError = true)]
    public static extern HANDLE CreateFile(PCWSTR lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, HANDLE hTemplateFile);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL DeviceIoControl(HANDLE hDevice, uint dwIoControlCode, void* lpInBuffer, uint nInBufferSize, void* lpOutBuffer, uint nOutBufferSize, uint* lpBytesReturned, NativeOverlapped* lpOverlapped);

    [DllImport(Kernel32, ExactSpelling = true, EntryPoint = "OpenFileMappingW", SetLastError = true)]
    public static extern HANDLE OpenFileMapping(uint dwDesiredAccess, BOOL bInheritHandle, PCWSTR lpName);

    // System state

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetSystemTimes(FILETIME* lpIdleTime, FILETIME* lpKernelTime, FILETIME* lpUserTime);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS* lpSystemPowerStatus);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX* lpBuffer);

    [DllImport(Kernel32, ExactSpelling = true, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    public static extern BOOL QueryFullProcessImageName(HANDLE hProcess, PROCESS_NAME_FORMAT dwFlags, PWSTR lpExeName, uint* lpdwSize);

    // Sections and events, created with a security descriptor.

    [DllImport(Kernel32, ExactSpelling = true)]
    public static extern HANDLE GetCurrentProcess();

    [DllImport(Kernel32, ExactSpelling = true, EntryPoint = "CreateFileMappingW", SetLastError = true)]
    public static extern HANDLE CreateFileMapping(HANDLE hFile, SECURITY_ATTRIBUTES* lpFileMappingAttributes, PAGE_PROTECTION_FLAGS flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, PCWSTR lpName);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern MEMORY_MAPPED_VIEW_ADDRESS MapViewOfFile(HANDLE hFileMappingObject, FILE_MAP dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, nuint dwNumberOfBytesToMap);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL UnmapViewOfFile(MEMORY_MAPPED_VIEW_ADDRESS lpBaseAddress);

    [DllImport(Kernel32, ExactSpelling = true, EntryPoint = "CreateEventW", SetLastError = true)]
    public static extern HANDLE CreateEvent(SECURITY_ATTRIBUTES* lpEventAttributes, BOOL bManualReset, BOOL bInitialState, PCWSTR lpName);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetEvent(HANDLE hEvent);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern HLOCAL LocalFree(HLOCAL hMem);

    [DllImport(Kernel32, ExactSpelling = true, EntryPoint = "GetModuleHandleW", SetLastError = true)]
    public static extern HINSTANCE GetModuleHandle(PCWSTR lpModuleName);
}
