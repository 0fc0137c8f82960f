/*
 * One-byte codes for why a connection ended, running from None at 0 to LocalDisconnect at 12.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Why a connection ended.</summary>
public enum EndReason : byte
{
    /// <summary>
    /// None, 0, is the value that default(EndReason) and a zeroed field give.
    /// </summary>
    None = 0,

    /// <summary>The client chose <i>Disconnect</i>.</summary>
    ClientRequested = 1,

    /// <summary>Another client has taken the host's only client seat.</summary>
    Superseded = 2,

    LocalSignIn = 3,

    LocalUserPresent = 4,

    /// <summary>An error on the host ended the connection.</summary>
    Error = 5,

    /// <summary>The host is shutting down.</summary>
    HostShuttingDown = 6,

    /// <summary>The host stopped hearing from the client for too long.</summary>
    Timeout = 7,

    /// <summary>The host's plan does not allow the connection.</summary>
    PlanLimit = 8,

    /// <summary>The host cannot offer the mode the client asked for.</summary>
    ModeUnavailable = 9,

    /// <summary>The host's monitors changed.</summary>
    MonitorsChanged = 10,

    TrustRemoved = 11,

    LocalDisconnect = 12,
}
