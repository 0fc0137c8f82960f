/*
 * How long a link allowed by the person at the PC, or by trust over another account, may take for
 * the one thing it was allowed: opening its SSH connection, attaching its key, taking keys away,
 * and how long the SSH connection itself may last.
 */
namespace Galnevia.Host.Runtime;

/// <summary>The time limits of an asked client's link, by the purpose it was allowed for.</summary>
internal static class AskedLimits
{
    /// <summary>An "ssh" link must open its SSH connection within this time.</summary>
    public static readonly TimeSpan SshOpenWithin = TimeSpan.FromMinutes(1);

    /// <summary>An "ssh-key" link must attach its key within this time.</summary>
    public static readonly TimeSpan KeyWithin = TimeSpan.FromMinutes(2);

    /// <summary>An "ssh-key-detach" link may take keys away for this long.</summary>
    public static readonly TimeSpan DetachFor = TimeSpan.FromMinutes(5);

    /// <summary>The allowed SSH connection lasts at most this long once it is open.</summary>
    public static readonly TimeSpan SshFor = TimeSpan.FromHours(8);
}
