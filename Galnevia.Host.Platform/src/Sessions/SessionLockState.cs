namespace Galnevia.Host.Platform.Sessions;

/// <summary>Whether a session is locked, as WTS reports it.</summary>
public enum SessionLockState
{
    /// <summary>Windows did not say.</summary>
    Unknown,
    Locked,
    Unlocked,
}
