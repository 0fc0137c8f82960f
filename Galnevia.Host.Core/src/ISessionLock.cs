/*
 * Implementers supply locking and a state snapshot; IsKnownUnlocked derives from that snapshot
 * unless overridden.
 */
namespace Galnevia.Host.Core;

/// <summary>
/// Locks the session and reports its current lock state.
/// </summary>
public interface ISessionLock
{
    ValueTask<StepResult> LockAsync(CancellationToken cancellationToken);
    SessionLockState GetState();

    bool IsKnownUnlocked() => !GetState().IsLocked;
    bool HasConsole() => true;
}
