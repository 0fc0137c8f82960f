namespace Galnevia.Host.Platform.Sessions;

/// <summary>
///     A session as the operating system reports it, nothing here of what the product makes of it.
/// </summary>
/// <remarks>
///     ConnectState is the WTS_CONNECTSTATE_CLASS the session is in - Active, Connected, Disconnected
///     and the rest - as a name rather than a number so that a state added to the operating system
///     after this was written is something a log can still say rather than something a switch misses.
///     LockState is read from the session flags, and RawSessionFlags is the value it was read from.
///     HasUser is whether anyone is logged on.
/// </remarks>
public sealed record ConsoleSessionInfo(
    uint SessionId,
    string ConnectState,
    string UserName,
    string DomainName,
    SessionLockState LockState,
    int RawSessionFlags)
{
    /// <summary>
    ///     Whether anyone is logged on to this session.
    /// </summary>
    public bool HasUser => UserName.Length > 0;
}
