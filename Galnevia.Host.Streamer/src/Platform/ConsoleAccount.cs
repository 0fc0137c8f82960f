/*
 * Answers who is at the console through ConsoleSession. SignedInUser and Current never throw and
 * fall back to empty or null. Read and ReadSid instead require this process to run in the console
 * session. The delegate-taking Read overload holds the logic, and ReadSid reuses it with a lookup
 * that finds nothing, so the account carries only the identifier.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Sessions;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The account of the session that is at the console.
/// </summary>
internal static class ConsoleAccount
{
    /// <summary>
    /// The user name of the session at the console, or empty when there is none.
    /// </summary>
    internal static string SignedInUser() => Current()?.UserName ?? string.Empty;

    /// <summary>
    /// The account of the session at the console, or null when that session has no user. Throws when the
    /// process is not in that session.
    /// </summary>
    internal static WindowsAccount? Read() => Read(
        static () => ConsoleSession.CurrentProcessSessionId,
        static () => ConsoleSession.ActiveSessionId,
        ConsoleSession.UserSid,
        ConsoleSession.AccountOf);

    /// <summary>
    /// The identifier alone, without looking up the name. Throws when the process is not in the session at
    /// the console.
    /// </summary>
    internal static WindowsAccount? ReadSid() => ReadSid(
        static () => ConsoleSession.CurrentProcessSessionId,
        static () => ConsoleSession.ActiveSessionId,
        ConsoleSession.UserSid);

    /// <summary>
    /// The lookup always yields null, so UserName comes back empty and DomainName null.
    /// </summary>
    internal static WindowsAccount? ReadSid(
        Func<uint> currentSession,
        Func<uint> activeSession,
        Func<uint, string> userSid) => Read(
        currentSession,
        activeSession,
        userSid,
                        static _ => null);

    internal static WindowsAccount? Read(
        Func<uint> currentSession,
        Func<uint> activeSession,
        Func<uint, string> userSid,
        Func<string, (string UserName, string? DomainName)?> lookup)
    {
        var current = currentSession();
        // uint.MaxValue marks no console session. A process in session 2 while the console is
        // session 1 throws as well.
        if (current is uint.MaxValue || current != activeSession())
        {
            throw new InvalidOperationException("the session of this process is not at the console");
        }

        var sid = userSid(current);
        // A null or empty identifier means the session has no user.
        if (sid is not { Length: > 0 })
        {
            return null;
        }

        var account = lookup(sid);
        var domain = account?.DomainName;
        // A failed lookup gives an empty user name, and an empty domain is stored as null.
        return new WindowsAccount(account?.UserName ?? string.Empty, sid, string.IsNullOrEmpty(domain) ? null : domain);
    }

    /// <summary>
    /// The session at the console, or null when there is none or reading it fails.
    /// </summary>
    internal static ConsoleSessionInfo? Current()
    {
        try
        {
            var consoleSession = ConsoleSession.ActiveSessionId;
            // The same uint.MaxValue marker means there is no console, answered as null instead of
            // being queried.
            return consoleSession is uint.MaxValue ? null : ConsoleSession.Query(consoleSession);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
