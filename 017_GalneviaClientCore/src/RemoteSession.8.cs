/*
 * Enums describing a remote session: its lifecycle states, the errors that can refuse or end it,
 * how ready pointer input is, and the result of a trust request.
 */
namespace Galnevia.Client.Core;

public enum RemoteSessionState
{
    Connecting,
    Active,
    Paused,
    Ended,
}

public enum RemoteSessionError
{
    Signaling,
    Refused,
    HostIdentityChanged,
    Transport,
    Handshake,
    Ended,
    Timeout,
    SignedOut,
    Authentication,
    Ticket,
    Plan,
    TrustRemoved,
}

public enum MouseCondition
{
    Unavailable,
    Paused,
    Released,
    Quiet,
    WrongWindow,
    Filtered,
    Ready,
    Refused,
    Sent,
}

public enum TrustRequestStatus
{
    Given,
    Declined,
    Refused,
    Failed,
}
