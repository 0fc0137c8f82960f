/*
 * Answers two questions about a session from outside it: whether its workstation is locked, read
 * through ConsoleSession.Query, and whether an explorer process belongs to it, found by listing
 * processes by name and reading each one's session. Neither method lets an exception out for the
 * failures it expects. A lock query that throws gives null, and a refused shell listing gives
 * false. The shell check disposes every process object it obtained, whatever the outcome.
 */
using System.Diagnostics;

using Galnevia.Host.Platform.Sessions;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   Asserts the session-state conditions that the streamer cannot detect on its own.
/// </summary>
/// <remarks>
///   <para>
///     Detecting these here rather than in the streamer is deliberate: when the desktop is absent
///     the evidence that would be needed to produce the assertion is absent too.
///   </para>
/// </remarks>
internal static class SessionStates
{
    /// <summary>
    ///   Reports whether the workstation in the given session is locked.
    /// </summary>
    /// <param name="sessionId">The session to inspect.</param>
    /// <returns>
    ///   <see langword="true"/> for a locked workstation, <see langword="false"/> for an unlocked
    ///   one, or <see langword="null"/> when the answer cannot be determined.
    /// </returns>
    public static bool? IsLocked(int sessionId)
    {
        try
        {
            // Only the two known lock states map to a value; any other state the query reports
            // comes out as null, the same as a query that failed.
            return ConsoleSession.Query((uint)sessionId).LockState switch
            {
                SessionLockState.Locked => true, SessionLockState.Unlocked => false, _ => null
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    ///   Reports whether the interactive <c>explorer.exe</c> shell runs in the given session.
    /// </summary>
    /// <param name="sessionId">The session to inspect.</param>
    /// <returns>
    ///   <see langword="true"/> when a shell belongs to the session, otherwise
    ///   <see langword="false"/>, including when the enumeration itself is refused.
    /// </returns>
    public static bool ShellRuns(int sessionId)
    {
        // Starting from an empty array lets the finally block loop safely when GetProcessesByName
        // throws before anything is assigned.
        Process[] shells = [];
        try
        {
            shells = Process.GetProcessesByName("explorer");
            // SessionOf returns null for an exited or inaccessible process, and null never equals
            // an int, so such a process counts as not in the session instead of ending the search
            // with an exception.
            return shells.Any(shell => SessionOf(shell) == sessionId);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        finally
        {
            foreach (Process shell in shells)
            {
                shell.Dispose();
            }
        }
    }

    /// <summary>
    ///   Reads the session a process belongs to, treating an exited or inaccessible process as
    ///   belonging to none.
    /// </summary>
    /// <param name="process">The process to ask.</param>
    /// <returns>
    ///   The session, or <see langword="null"/> when the process is no longer running or the
    ///   operating system refuses to say.
    /// </returns>
    private static int? SessionOf(Process process)
    {
        try
        {
            // Reading SessionId can fail for a process that has exited since the listing or whose
            // details the system will not give; only those two exception types become null.
            return process.SessionId;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
