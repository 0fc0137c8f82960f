/*
 * The reads and the window walk WindowsProcessSystem leaves to this file: the image path of an open
 * process, the account its token runs as, and the walk over the top-level windows of the desktop
 * that posts WM_CLOSE to the visible ones the given processes own.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Threading;

namespace Galnevia.Host.Platform.Processes;

internal sealed partial class WindowsProcessSystem
{
    /// The full Win32 path of the file the process runs; null when it cannot be read.
    private static unsafe string? ImagePathOf(HANDLE process)
    {
        var buffer = new char[ImagePathCapacity];
        fixed (char* start = buffer)
        {
            var length = (uint)buffer.Length;
            if (!PInvoke.QueryFullProcessImageName(process, PROCESS_NAME_FORMAT.PROCESS_NAME_WIN32, start, &length))
            {
                // ErrorInsufficientBuffer cannot happen with the longest path Windows holds; any
                // failure reads as unknown.
                return null;
            }

            return new string(start, 0, (int)length);
        }
    }

    /// The SID and name of the account the process's token runs as; both empty when the token
    /// cannot be read, which Judge refuses as another account.
    private static unsafe (string Sid, string Name) AccountOf(HANDLE process)
    {
        HANDLE token;
        if (!PInvoke.OpenProcessToken(process, TOKEN_ACCESS_MASK.TOKEN_QUERY, &token))
        {
            return (string.Empty, string.Empty);
        }

        try
        {
            // TOKEN_USER starts with the pointer to the SID, which lies in the same buffer.
            var buffer = stackalloc byte[TokenUserCapacity];
            uint length;
            if (!PInvoke.GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, buffer, TokenUserCapacity, &length))
            {
                return (string.Empty, string.Empty);
            }

            var sid = new SecurityIdentifier(*(nint*)buffer);
            return (sid.Value, NameOf(sid));
        }
        finally
        {
            PInvoke.CloseHandle(token);
        }
    }

    /// Walks the top-level windows of the thread's desktop and asks the visible ones of the owners
    /// to close; the number of windows asked.
    private static unsafe int PostCloseToWindowsOf(HashSet<uint> owners)
    {
        var asking = new WindowAsking(owners);
        var handle = GCHandle.Alloc(asking);
        try
        {
            PInvoke.EnumWindows(&EnumerateWindow, GCHandle.ToIntPtr(handle));
            return asking.Asked;
        }
        finally
        {
            handle.Free();
        }
    }
}
