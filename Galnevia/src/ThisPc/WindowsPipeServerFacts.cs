/*
 * Asks Windows who holds the server end of a pipe: the session its process runs in
 * (GetNamedPipeServerSessionId) and the owner of the pipe object (GetSecurityInfo). What Windows
 * does not tell, off Windows included, is null.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Galnevia.Client.ThisPc;

/// <summary>The facts of a pipe's server end, from Windows.</summary>
internal sealed partial class WindowsPipeServerFacts : IPipeServerFacts
{
    private const int SeKernelObject = 6;
    private const uint OwnerSecurityInformation = 0x1;

    public uint? SessionOf(SafePipeHandle pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        return GetNamedPipeServerSessionId(pipe, out uint session) ? session : null;
    }

    public SecurityIdentifier? OwnerOf(SafePipeHandle pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        int error = GetSecurityInfo(pipe, SeKernelObject, OwnerSecurityInformation,
            out IntPtr owner, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out IntPtr descriptor);
        try
        {
            // The owner points into the descriptor, which is freed once the SID is copied out.
            return error == 0 && owner != IntPtr.Zero ? new SecurityIdentifier(owner) : null;
        }
        finally
        {
            if (descriptor != IntPtr.Zero)
            {
                LocalFree(descriptor);
            }
        }
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerSessionId(SafePipeHandle pipe, out uint serverSessionId);

    [LibraryImport("advapi32.dll")]
    private static partial int GetSecurityInfo(SafePipeHandle handle, int objectType, uint securityInfo,
        out IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr securityDescriptor);

    [LibraryImport("kernel32.dll")]
    private static partial IntPtr LocalFree(IntPtr memory);
}
