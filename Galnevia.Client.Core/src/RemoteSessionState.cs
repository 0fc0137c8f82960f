/*
 * Enums describing a remote session: its lifecycle states, the errors that can refuse or end it,
 * and how ready pointer input is.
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

// TrustRequestStatus stood here a second time; the copy built is the one in TrustRequest.cs
// (Given, Refused = declined, NotReached, Failed).
