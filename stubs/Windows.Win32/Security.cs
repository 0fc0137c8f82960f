/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Security: the
 * token information classes GetTokenInformation reads, the token rights OpenProcessToken asks for,
 * the security attributes CreateFile, CreateFileMapping and CreateEvent take, the privileges
 * AdjustTokenPrivileges sets and the SID, ACL and descriptor pointers of GetSecurityInfo and
 * SetSecurityInfo.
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
    TOKEN_ADJUST_PRIVILEGES = 0x00000020,
    TOKEN_QUERY = 0x00000008,
}

/// <summary>A privilege and its attributes.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct LUID_AND_ATTRIBUTES
{
    public LUID Luid;
    public TOKEN_PRIVILEGES_ATTRIBUTES Attributes;
}

/// <summary>What AdjustTokenPrivileges sets a privilege to.</summary>
[Flags]
public enum TOKEN_PRIVILEGES_ATTRIBUTES : uint
{
    SE_PRIVILEGE_ENABLED = 0x00000002,
}

/// <summary>A count of privileges and the first of them; one is all the callers set.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct TOKEN_PRIVILEGES
{
    public uint PrivilegeCount;
    public LUID_AND_ATTRIBUTES Privileges;
}

/// <summary>A pointer to a SID.</summary>
public readonly unsafe struct PSID
{
    public readonly void* Value;

    public PSID(void* value) => Value = value;

    public bool IsNull => Value == null;
}

/// <summary>A pointer to a security descriptor.</summary>
public readonly unsafe struct PSECURITY_DESCRIPTOR
{
    public readonly void* Value;

    public PSECURITY_DESCRIPTOR(void* value) => Value = value;
}

/// <summary>An access control list's header; the entries follow it.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ACL
{
    public byte AclRevision;
    public byte Sbz1;
    public ushort AclSize;
    public ushort AceCount;
    public ushort Sbz2;
}

/// <summary>The kinds of object GetSecurityInfo and SetSecurityInfo work on.</summary>
public enum SE_OBJECT_TYPE : int
{
    SE_KERNEL_OBJECT = 6,
}

/// <summary>Which parts of a security descriptor are read or set.</summary>
[Flags]
public enum OBJECT_SECURITY_INFORMATION : uint
{
    OWNER_SECURITY_INFORMATION = 0x00000001,
    DACL_SECURITY_INFORMATION = 0x00000004,
    PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000,
}
