/*
 * Locks the console session with LockWorkStation, then polls every 5 ms until the lock is seen,
 * reporting whether the call succeeded, its error, and the elapsed time. Lock state comes from
 * ConsoleSession for the active session id, and the desktop name comes from InputDesktop.
 * EnsureLocked waits only for the session lock, while LockAndWait also waits for the Winlogon
 * input desktop and timestamps each separately.
 */
using Galnevia.Host.Platform.Native;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Win32;

namespace Galnevia.Host.Platform.Sessions;

/// <summary>
/// Reached is true only when both milestones were seen; an offset stays null if its milestone was
/// not seen before the timeout, and all times are zero when the state already held.
/// </summary>
public sealed record LockWaitResult(
    bool Reached,
    bool AlreadySatisfied,
    bool LockCallSucceeded,
    int LockCallError,
    TimeSpan? SessionLockedAfter,
    TimeSpan? WinlogonDesktopAfter,
    TimeSpan Elapsed);

public sealed record LockResult(
    bool Locked,
    bool AlreadyLocked,
    bool LockCallSucceeded,
    int LockCallError,
    TimeSpan Elapsed);

public static class WorkstationLock
{
    /// <summary>
    /// The host is in the protected state when the effective secure desktop is
    /// the sign-in desktop and the console session either has the lock flag or
    /// has no loaded user profile.
    /// </summary>
    public static bool IsSecured(out ConsoleSessionInfo? session, out string? desktop)
    {
        // This is read before the session check, so the caller gets the desktop name even when
        // false is returned.
        desktop = InputDesktop.CurrentName();
        session = null;

        var sessionId = ConsoleSession.ActiveSessionId;
        // uint.MaxValue is treated as no active console session, and session stays null then.
        if (sessionId == uint.MaxValue)
        {
            return false;
        }

        session = ConsoleSession.Query(sessionId);
        return (session.LockState == SessionLockState.Locked || !session.HasUser)
            && desktop == "Winlogon";
    }

    public static bool IsLocked() =>
        ConsoleSession.ActiveSessionId is var sessionId
        && sessionId != uint.MaxValue
        && ConsoleSession.Query(sessionId) is { LockState: SessionLockState.Locked } or { HasUser: false };

    public static bool IsKnownUnlocked() =>
        IsKnownUnlocked(ConsoleSession.ActiveSessionId, ConsoleSession.Query);

    /// <summary>
    /// When there is no active session or the state is anything but Unlocked, this returns false,
    /// so an unknown state is never reported as unlocked; the delegate lets the lookup be replaced.
    /// </summary>
    internal static bool IsKnownUnlocked(uint activeSessionId, Func<uint, ConsoleSessionInfo> query)
    {
        if (activeSessionId == uint.MaxValue)
        {
            return false;
        }

        var session = query(activeSessionId);
        return session.HasUser && session.LockState == SessionLockState.Unlocked;
    }

    public static LockResult EnsureLocked(TimeSpan timeout)
    {
        // LockCallSucceeded is false because no lock call is made.
        if (IsLocked())
        {
            return new LockResult(true, true, false, 0, TimeSpan.Zero);
        }

        var sw = Stopwatch.StartNew();
        var ok = (bool)PInvoke.LockWorkStation();
        // The error is read right after the call, so a later native call cannot overwrite it.
        var error = ok ? 0 : Marshal.GetLastPInvokeError();
        var locked = false;
        // IsLocked is tested before the timeout, so even a zero timeout gets one check after the
        // call.
        while (!(locked = IsLocked()) && sw.Elapsed < timeout)
        {
            Thread.Sleep(5);
        }
        return new LockResult(locked, false, ok, error, sw.Elapsed);
    }

    /// <summary>
    /// Locks the workstation and records when the session lock and the sign-in
    /// desktop were each first observed.
    /// </summary>
    public static LockWaitResult LockAndWait(TimeSpan timeout)
    {
        if (IsSecured(out _, out _))
        {
            return new LockWaitResult(
                true,
                true,
                false,
                0,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero);
        }

        var sw = Stopwatch.StartNew();
        var ok = (bool)PInvoke.LockWorkStation();
        var error = ok ? 0 : Marshal.GetLastPInvokeError();
        TimeSpan? sessionLocked = null;
        TimeSpan? winlogonDesktop = null;
        while (sw.Elapsed < timeout)
        {
            var sessionId = ConsoleSession.ActiveSessionId;
            // Each milestone keeps the first time it was seen, and later polls skip it.
            if (sessionLocked is null
                && sessionId != uint.MaxValue
                && ConsoleSession.Query(sessionId) is { } session
                && (session.LockState == SessionLockState.Locked || !session.HasUser))
            {
                sessionLocked = sw.Elapsed;
            }
            if (winlogonDesktop is null && InputDesktop.CurrentName() == "Winlogon")
            {
                winlogonDesktop = sw.Elapsed;
            }
            if (sessionLocked is not null && winlogonDesktop is not null)
            {
                break;
            }
            Thread.Sleep(5);
        }

        return new LockWaitResult(
            sessionLocked is not null && winlogonDesktop is not null,
            false,
            ok,
            error,
            sessionLocked,
            winlogonDesktop,
            sw.Elapsed);
    }
}
