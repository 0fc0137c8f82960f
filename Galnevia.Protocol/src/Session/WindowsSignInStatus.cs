/*
 * One-byte outcome of a Windows sign-in; SignedIn, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

/// <summary>The host's answer to a <see cref="SessionMessageType.WindowsSignIn"/>.</summary>
public enum WindowsSignInStatus : byte
{
    SignedIn = 0,
    WrongPassword = 1,
    CannotSignIn = 2,
}
