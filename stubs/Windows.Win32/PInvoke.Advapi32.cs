/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the advapi32.dll functions:
 * P/Invoke declarations of the service control manager, process token, token information,
 * privilege and object security calls. Off Windows
 * the DLL is absent and each call throws DllNotFoundException.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Services;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    /// <summary>
    /// The generated declarations also carry
    /// DefaultDllImportSearchPaths(DllImportSearchPath.System32), which limits loading to the
    /// system folder. These externs lack it, so the DLL is found by the default search order.
    /// </summary>
    private const string Advapi32 = "ADVAPI32.dll";

    /// <summary>
    /// The generator adds a friendly overload of this call that takes string arguments. The stub
    /// has only the PCWSTR form, so callers must pass pinned or literal pointers.
    /// </summary>
    [DllImport(Advapi32, ExactSpelling = true, EntryPoint = "OpenSCManagerW", SetLastError = true)]
    public static extern SC_HANDLE OpenSCManager(PCWSTR lpMachineName, PCWSTR lpDatabaseName, uint dwDesiredAccess);

    [DllImport(Advapi32, ExactSpelling = true, EntryPoint = "OpenServiceW", SetLastError = true)]
    public static extern SC_HANDLE OpenService(SC_HANDLE hSCManager, PCWSTR lpServiceName, uint dwDesiredAccess);

    [DllImport(Advapi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL QueryServiceStatusEx(SC_HANDLE hService, SC_STATUS_TYPE InfoLevel, byte* lpBuffer, uint cbBufSize, uint* pcbBytesNeeded);

    [DllImport(Advapi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL CloseServiceHandle(SC_HANDLE hSCObject);

    [DllImport(Advapi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetTokenInformation(HANDLE TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, void* TokenInformation, uint TokenInformationLength, uint* ReturnLength);

    [DllImport(Advapi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL OpenProcessToken(HANDLE ProcessHandle, TOKEN_ACCESS_MASK DesiredAccess, HANDLE* TokenHandle);

    [DllImport(Advapi32, ExactSpelling = true, EntryPoint = "LookupPrivilegeValueW", SetLastError = true)]
    public static extern BOOL LookupPrivilegeValue(PCWSTR lpSystemName, PCWSTR lpName, LUID* lpLuid);

    [DllImport(Advapi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL AdjustTokenPrivileges(HANDLE TokenHandle, BOOL DisableAllPrivileges, TOKEN_PRIVILEGES* NewState, uint BufferLength, TOKEN_PRIVILEGES* PreviousState, uint* ReturnLength);

    [DllImport(Advapi32, ExactSpelling = true)]
    public static extern WIN32_ERROR GetSecurityInfo(HANDLE handle, SE_OBJECT_TYPE ObjectType, OBJECT_SECURITY_INFORMATION SecurityInfo, PSID* ppsidOwner, PSID* ppsidGroup, ACL** ppDacl, ACL** ppSacl, PSECURITY_DESCRIPTOR* ppSecurityDescriptor);

    [DllImport(Advapi32, ExactSpelling = true)]
    public static extern WIN32_ERROR SetSecurityInfo(HANDLE handle, SE_OBJECT_TYPE ObjectType, OBJECT_SECURITY_INFORMATION SecurityInfo, PSID psidOwner, PSID psidGroup, ACL* pDacl, ACL* pSacl);
}
