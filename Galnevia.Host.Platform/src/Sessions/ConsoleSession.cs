/*
 * Answers which session holds the console and what the operating system says about a session: the
 * active console id, the calling process's own id, and, from one WTSSessionInfoEx read, a
 * session's connect state, user, domain and lock state. UserSid opens the session's user token,
 * retrying once after enabling SeTcbPrivilege, and NobodyOr turns a missing token into null while
 * any other failure throws. AccountOf maps such a SID back to a user and domain name, or null
 * where it has none.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Galnevia.Host.Platform.Camera;
using Galnevia.Host.Platform.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.RemoteDesktop;

namespace Galnevia.Host.Platform.Sessions;

/// <summary>
///     Which of the machine's sessions is the console one - the one with the screen in front of it -
///     and who is logged on to it.
/// </summary>
public static partial class ConsoleSession
{
    /// <summary>
    ///     The session id's sentinel for no session at all - a console with no one at it, or a process that isn't attached to one.
    /// </summary>
    public const uint NoSession = 0xFFFFFFFF;

    // WTS_SESSIONSTATE_LOCK and WTS_SESSIONSTATE_UNLOCK, the values WTSINFOEX_LEVEL1_W::SessionFlags
    // reports the session as being in.
    private const int WtsSessionStateLock = 0;
    private const int WtsSessionStateUnlock = 1;

    // ERROR_PRIVILEGE_NOT_HELD: the call wants TCB privilege the process doesn't have enabled.
    private const int ErrorPrivilegeNotHeld = 1314;

    // ERROR_NO_TOKEN: no user is logged on to the session.
    private const int ErrorNoToken = 1008;

    private const int TokenUserCapacity = 512;

    /// <summary>
    ///     The session id of the session whose desktop is on the machine's console.
    /// </summary>
    public static uint ActiveSessionId => PInvoke.WTSGetActiveConsoleSessionId();

    /// <summary>
    ///     The session id of the process asking, or <see cref="NoSession" /> where it can't be read.
    /// </summary>
    public static unsafe uint CurrentProcessSessionId =>
        PInvoke.ProcessIdToSessionId(PInvoke.GetCurrentProcessId(), out var sessionId)
            ? sessionId
            : NoSession;

    /// <summary>
    ///     Who and what is logged in to <paramref name="sessionId" />.
    /// </summary>
    /// <remarks>
    ///     WTSINFOEXW is the one class that says the lock state, the user name and the domain name in a
    ///     single read. The session, not the calling process, is what is asked about.
    /// </remarks>
    public static unsafe ConsoleSessionInfo Query(uint sessionId)
    {
        PWSTR buffer = default;
        uint bytes = 0;
        // HANDLE.Null stands for the local server. On failure no buffer was handed out, so the
        // throw comes before the try whose finally frees it.
        if (!PInvoke.WTSQuerySessionInformation(HANDLE.Null, sessionId, WTS_INFO_CLASS.WTSSessionInfoEx,
                out buffer, out bytes))
        {
            throw Win32.LastError("WTSQuerySessionInformation");
        }

        try
        {
            var info = (WTSINFOEXW*)buffer.Value;
            // The size check keeps the cast from reading past what was returned, and Level tells
            // which union member is filled; only level 1 is understood here.
            if (bytes < sizeof(WTSINFOEXW) || info->Level != 1)
            {
                // No usable level-1 data: still name the session, say nothing else was learnt.
                return new ConsoleSessionInfo(sessionId, "Unknown",
                    string.Empty, string.Empty, SessionLockState.Unknown, -1);
            }

            // The ref reads the level-1 fields in place inside the returned buffer, which stays
            // valid only until the free in finally.
            ref var level = ref info->Data.WTSInfoExLevel1;
            var rawFlags = level.SessionFlags;
            // Flags 0 give Locked, 1 Unlocked and anything else Unknown; the raw value is passed
            // on either way, so a log can still show an unmapped one.
            var lockState = rawFlags switch
            {
                WtsSessionStateLock => SessionLockState.Locked,
                WtsSessionStateUnlock => SessionLockState.Unlocked,
                _ => SessionLockState.Unknown
            };
            // SessionState is written as its enum member name, not as its number.
            return new ConsoleSessionInfo(sessionId, level.SessionState.ToString(),
                level.UserName.ToString(), level.DomainName.ToString(), lockState, rawFlags);
        }
        finally
        {
            // Runs on every path out of the try, the early Unknown return included.
            PInvoke.WTSFreeMemory(buffer.Value);
        }
    }

    /// <summary>
    ///     Who and what is logged in to the screen in front of the machine.
    /// </summary>
    public static ConsoleSessionInfo QueryActive()
    {
        return Query(ActiveSessionId);
    }

    /// <summary>
    ///     What a <see cref="UserSid" /> answers when the session's token could not be opened.
    /// </summary>
    /// <remarks>
    ///     A session with no token at all means no one is logged on to it, and the answer is
    ///     <c>null</c>. Any other failure to open the token is still an exception: an unreadable fact
    ///     must not be allowed to decide anything.
    /// </remarks>
    public static string? NobodyOr(int error)
    {
        // Only error 1008 means nobody: 1008 gives null, while 5 or any other error throws a
        // Win32Exception carrying that code.
        return error == ErrorNoToken
            ? null
            : throw new Win32Exception(error, "the token of the session could not be had");
    }

    /// <summary>
    ///     The SID of the user logged on to <paramref name="sessionId" />.
    /// </summary>
    /// <returns>
    ///     The user's SID, or <c>null</c> where the answer genuinely is nobody - see <see cref="NobodyOr" />.
    /// </returns>
    public static unsafe string? UserSid(uint sessionId)
    {
        // The sentinel is answered as nobody without asking the system.
        if (sessionId == NoSession)
        {
            return null;
        }

        HANDLE token = default;
        if (!PInvoke.WTSQueryUserToken(sessionId, &token))
        {
            // Read straight away, before another call can overwrite the last error.
            var error = Marshal.GetLastPInvokeError();
            // Reading the user token of a session takes the SE_TCB_NAME privilege; where it is held
            // but not enabled, it is enabled and the token asked for again.
            if (error != ErrorPrivilegeNotHeld || !VirtualCameraSection.EnablePrivilege("SeTcbPrivilege"))
            {
                return NobodyOr(error);
            }

            // The retry's own error is the one judged, not the first.
            if (!PInvoke.WTSQueryUserToken(sessionId, &token))
            {
                return NobodyOr(Marshal.GetLastPInvokeError());
            }
        }

        try
        {
            // A token that yields no SID throws, so a null result only ever means no one is logged
            // on; the token is closed either way.
            return TokenUserSid(token) ?? throw new Win32Exception("the user of the token of the session could not be read");
        }
        finally
        {
            PInvoke.CloseHandle(token);
        }
    }

    /// <summary>
    ///     The user name and domain of the account a <see cref="UserSid" /> names; the domain is empty
    ///     where the translated account name carries none.
    /// </summary>
    public static (string UserName, string DomainName)? AccountOf(string sid)
    {
        try
        {
            var account = new SecurityIdentifier(sid)
                .Translate(typeof(NTAccount)).Value;
            var slash = account.IndexOf('\\', StringComparison.Ordinal);
            return slash < 0 ? (account, string.Empty) : (account[(slash + 1)..], account[..slash]);
        }
        catch (SystemException)
        {
            return null; // no name for the SID
        }
    }

}
