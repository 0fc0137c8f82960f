/*
 * Finds the security identity of the current process's session as a SID string. It gets the
 * session's user token, enabling SeTcbPrivilege and retrying once when the first query is refused
 * for lack of privilege. It prefers the logon SID from the token's groups and falls back to the
 * token user's SID. Token data is read with the usual size-query-then-fill pair of calls. The file
 * also holds the options record for the use-pipe listener.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Galnevia.Host.Platform.Sessions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

namespace Galnevia.Host.Platform.Camera;

/// <summary>
/// Reads the security id of this session's log-on from the session's user token,
/// or the user's own security id when the token carries no logon id.
/// </summary>
public static class CameraReader
{
    /// <summary>
    /// The loop masks with the full value, so a group counts only when both bits are set.
    /// </summary>
    private const uint SeGroupLogonId = 0xC000_0000; // SE_GROUP_LOGON_ID

    // ERROR_PRIVILEGE_NOT_HELD
    private const int ErrorPrivilegeNotHeld = 1314;

    public static unsafe string? OfThisSession()
    {
        uint session = ConsoleSession.CurrentProcessSessionId;
        // With no known session there is no token to query, so the method returns null.
        if (session == uint.MaxValue) return null;

        HANDLE token = default;
        if (!PInvoke.WTSQueryUserToken(session, &token))
        {
            // Querying the session's token needs SeTcbPrivilege: enable it and ask once more.
            if (Marshal.GetLastPInvokeError() != ErrorPrivilegeNotHeld
                || !VirtualCameraSection.EnablePrivilege("SeTcbPrivilege")
                || !PInvoke.WTSQueryUserToken(session, &token))
                return null;
        }
        // The token is closed on every path, including when building a SecurityIdentifier throws.
        try
        {
            // The logon SID first; the user's own SID when a token carries none,
            // so a caller is never left without an answer.
            return LogonSid(token) ?? UserSid(token);
        }
        finally { PInvoke.CloseHandle(token); }
    }

    private static unsafe string? LogonSid(HANDLE token)
    {
        byte[]? buffer = Read(token, TOKEN_INFORMATION_CLASS.TokenGroups);
        if (buffer is null || buffer.Length < 4) return null;   // - not even a count
        fixed (byte* p = buffer)
        {
            // TOKEN_GROUPS is a count and the array: the array begins at the
            // first pointer-aligned address behind the count.
            uint count = *(uint*)p;
            // On 64-bit this is 16: an 8-byte pointer, a 4-byte attribute word and 4 bytes of
            // padding. On 32-bit it is 8.
            int stride = 2 * nint.Size;                          // SID_AND_ATTRIBUTES
            for (int i = 0; i < count; i++)
            {
                // On 64-bit, entry 2 begins at 8 + 2 * 16 = 40 bytes into the buffer.
                byte* entry = p + nint.Size + i * stride;
                if (entry + stride > p + buffer.Length) break;   // - the rest is cut off
                // The SID pointer points into this same buffer, so it is read only while the
                // buffer is pinned by fixed.
                nint sid = *(nint*)entry;
                // SE_GROUP_LOGON_ID
                if ((*(uint*)(entry + nint.Size) & SeGroupLogonId) == SeGroupLogonId && sid != 0)
                    return new SecurityIdentifier(sid).Value;
            }
        }
        return null;
    }

    private static unsafe string? UserSid(HANDLE token)
    {
        byte[]? buffer = Read(token, TOKEN_INFORMATION_CLASS.TokenUser);
        // TOKEN_USER begins with a SID_AND_ATTRIBUTES, so its SID pointer comes first.
        if (buffer is null || buffer.Length < nint.Size) return null;
        fixed (byte* p = buffer)
        {
            nint sid = *(nint*)p;                                // the SID comes first
            return sid == 0 ? null : new SecurityIdentifier(sid).Value;
        }
    }

    private static unsafe byte[]? Read(HANDLE token, TOKEN_INFORMATION_CLASS what)
    {
        uint needed = 0;
        // This call passes no buffer and fails, but it sets needed to the size required, so its
        // return value is ignored.
        PInvoke.GetTokenInformation(token, what, null, 0, &needed);
        // A needed size of zero means the first call reported no size, so there is nothing to
        // read.
        if (needed == 0) return null;
        var buffer = new byte[(int)needed];
        fixed (byte* p = buffer)
            return PInvoke.GetTokenInformation(token, what, p, needed, &needed) ? buffer : null;
    }
}
/// <summary>
/// How the host is asked: on which pipe, and how many asks are listened to at once.
/// </summary>
public sealed record DirectShowUseListenerOptions
{
    /// <summary>
    /// Defaults to the production pipe name, and a listener can set UsePipeNameTest instead.
    /// </summary>
    public string PipeName { get; init; } = DirectShowCamera.UsePipeName;
    public Func<uint, bool>? CountsProcess { get; init; }
    /// <summary>
    /// The default allows 5 seconds per connection for the hello.
    /// </summary>
    public TimeSpan HelloTimeout { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The default is 32 connections listened to at once.
    /// </summary>
    public int MaxConnections { get; init; } = 32;

    /// <summary>`null` lets the pipe keep the DACL of its creator.</summary>
    internal string? Sddl { get; init; }
    public Action<string>? Log { get; init; }
}
