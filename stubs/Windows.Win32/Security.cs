/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Security: the
 * token information classes GetTokenInformation reads, the token rights OpenProcessToken asks for
 * and the security attributes CreateFile takes.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Security;

/// <summary>What GetTokenInformation reads from a token.</summary>
public enum TOKEN_INFORMATION_CLASS : int
{
    /// <summary>A TOKEN_USER.</summary>
    TokenUser = 1,
    /// <summary>A TOKEN_GROUPS.</summary>
    TokenGroups = 2,
}

/// <summary>A security descriptor and whether a handle is inherited.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct SECURITY_ATTRIBUTES
{
    public uint nLength;
    public void* lpSecurityDescriptor;
    public BOOL bInheritHandle;
}

/// <summary>The rights asked for when a token is opened.</summary>
[Flags]
public enum TOKEN_ACCESS_MASK : uint
{
    TOKEN_QUERY = 0x00000008,
}
