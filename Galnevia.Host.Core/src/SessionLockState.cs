namespace Galnevia.Host.Core;

/// <summary>
/// A snapshot of the session's lock and input-desktop state: whether
/// the session is locked and which desktop currently receives input.
/// </summary>
public readonly record struct SessionLockState(bool IsLocked, InputDesktop InputDesktop)
{
    /// <summary>
    /// The session is locked and input is on the Winlogon desktop, or
    /// no input desktop applies.
    /// </summary>
    public bool IsSecure => IsLocked
        && (InputDesktop is InputDesktop.Winlogon or InputDesktop.NotApplicable);
}
