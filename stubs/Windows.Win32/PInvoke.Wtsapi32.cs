/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the wtsapi32.dll functions:
 * P/Invoke declarations of the session token, session information and free calls, with the out
 * overload of WTSQuerySessionInformation that callers use. Off Windows the DLL is absent and each
 * call throws DllNotFoundException.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.RemoteDesktop;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    private const string Wtsapi32 = "WTSAPI32.dll";

    [DllImport(Wtsapi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL WTSQueryUserToken(uint SessionId, HANDLE* phToken);

    [DllImport(Wtsapi32, ExactSpelling = true, EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    public static extern BOOL WTSQuerySessionInformation(HANDLE hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass, PWSTR* ppBuffer, uint* pBytesReturned);

    /// <summary>The buffer handed out here is freed with <see cref="WTSFreeMemory"/>.</summary>
    public static BOOL WTSQuerySessionInformation(HANDLE hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass, out PWSTR ppBuffer, out uint pBytesReturned)
    {
        PWSTR buffer;
        uint bytes;
        BOOL result = WTSQuerySessionInformation(hServer, SessionId, WTSInfoClass, &buffer, &bytes);
        (ppBuffer, pBytesReturned) = (buffer, bytes);
        return result;
    }

    [DllImport(Wtsapi32, ExactSpelling = true)]
    public static extern void WTSFreeMemory(void* pMemory);
}
