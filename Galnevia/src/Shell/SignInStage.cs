/*
 * The stages of signing in and the problems a try can end in, for SignInState: the server is
 * asked how its users sign in, the person finishes in the browser, the server is asked whether
 * this user may use it.
 */
namespace Galnevia.Client.Shell;

/// <summary>Where signing in stands.</summary>
internal enum SignInStage
{
    /// <summary>Nobody is signed in; the form waits for a server.</summary>
    SignedOut,

    /// <summary>The server is asked how its users sign in.</summary>
    AskingServer,

    /// <summary>The person finishes signing in in the browser.</summary>
    InBrowser,

    /// <summary>The server is asked whether this user may use it.</summary>
    Checking,

    /// <summary>Signed in.</summary>
    SignedIn
}

/// <summary>What went wrong with the latest try, if anything.</summary>
internal enum SignInProblem
{
    /// <summary>Nothing.</summary>
    None,

    /// <summary>The server could not be reached or did not answer as one.</summary>
    ServerUnreachable,

    /// <summary>The server names an identity service that is not the own one.</summary>
    NotOurIdentityService,

    /// <summary>The identity service cannot be used.</summary>
    UnusableIdentityService,

    /// <summary>The person closed or cancelled the browser sign-in.</summary>
    BrowserCancelled,

    /// <summary>The server does not accept this user.</summary>
    NotAccepted
}
