using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// The client-facing view of the host's `ssh_access_result` reply to a `ssh_access`
/// request: whether a granted tunnel is live, and — once it is — the values the `ssh`
/// command needs to reach the port the host forwarded through it.
/// </summary>
///
/// <param name="Status">Whether a tunnel is now open, and why not when it isn't.</param>
/// <param name="Text">The host's human-readable explanation — a status line, or the reason
///     a please-wait or "not available" reply gives the operator.</param>
/// <param name="Access">The tunnel's addresses — where to connect, and the port the user's
///     account listens on inside the host — or <c>null</c> when nothing is open.</param>
public sealed record SshAccessResult(
    TunnelOpenStatus Status,
    string Text,
    SshAccessParameters? Access = null)
{
    /// <summary>True when a tunnel is now open — <see cref="Access"/> is meaningful.</summary>
    public bool IsOpen => Status == TunnelOpenStatus.Open;
}
