/*
 * Sign-in results: internal identity failure kinds, the step a sign-in failed at, the overall
 * outcome, and why a user is signed out.
 */
namespace Galnevia.Client.Core;

internal enum IdentityFailure
{
    Network,
    Http,
    InvalidResponse,
}

public enum SignInFailure
{
    None,
    NoFreePort,
    BrowserFailed,
    IdentityServiceUnreachable,
    TokenRequestFailed,
}

public enum SignInOutcome
{
    Succeeded,
    Cancelled,
    TimedOut,
    Refused,
    Failed,
}

public enum SignedOutReason
{
    NotSignedIn,
    UserRequested,
    RefreshRejected,
    NoRefreshToken,
}
