/*
 * Answers the streamer's questions about the Windows session (whether this process runs on the
 * console session, whether the workstation is locked, and which desktop takes input) and locks it
 * on request. Each answer comes through a delegate, so tests can pass their own in place of the
 * Windows calls.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Sessions;
using SessionLockState = Galnevia.Host.Core.SessionLockState;
using InputDesktop = Galnevia.Host.Core.InputDesktop;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Points <see cref="ISessionLock"/> at the Windows ones: the Winlogon desktop is visible,
/// <see cref="LockWorkStation"/> really locks, and that the computer is locked is asked of Windows
/// rather than inferred.
/// </summary>
internal sealed class SessionLockAdapter : ISessionLock
{
    /// <summary>
    /// The four delegates are fixed at construction. The public constructor binds them to
    /// WorkstationLock and the input-desktop reader, and asks for the lock with a zero span.
    /// </summary>
    private readonly Func<bool> _isLocked;
    private readonly Func<string> _inputDesktopName;
    private readonly Func<LockResult> _requestLock;
    private readonly Func<bool> _isKnownUnlocked;

    public SessionLockAdapter()
        : this(
            WorkstationLock.IsLocked,
            Galnevia.Host.Platform.Sessions.InputDesktop.CurrentName,
            static () => WorkstationLock.EnsureLocked(TimeSpan.Zero),
            WorkstationLock.IsKnownUnlocked)
    {
    }

    /// <summary>For tests.</summary>
    internal SessionLockAdapter(
        Func<bool> isLocked,
        Func<string> inputDesktopName,
        Func<LockResult> requestLock,
        Func<bool>? isKnownUnlocked = null)
    {
        _isLocked = isLocked;
        _inputDesktopName = inputDesktopName;
        _requestLock = requestLock;
        // When no known-unlocked check is given, it is the negation of the locked check, so the
        // two answers cannot disagree.
        _isKnownUnlocked = isKnownUnlocked ?? (() => !isLocked());
    }

    /// <summary>
    /// True only when the active console session's id equals this process's session id.
    /// </summary>
    public bool HasConsole() => ConsoleSession.ActiveSessionId == ConsoleSession.CurrentProcessSessionId;

    public ValueTask<StepResult> LockAsync(CancellationToken cancellationToken) =>
        DedicatedThread.RunStep("lock", () =>
        {
            var result = _requestLock();

            // The step succeeds when the computer is locked or the lock call itself succeeded.
            // Only when both are false does it fail and report the call's error code.
            return result.Locked || result.LockCallSucceeded
                ? StepResult.Success
                : StepResult.Failure($"LockWorkStation failed (error {result.LockCallError})");
        }, cancellationToken);

    public SessionLockState GetState()
    {
        // Whether the computer is locked is asked of Windows first; a locked computer is on the
        // Winlogon desktop whatever its name reads. Only otherwise is the input desktop read.
        if (_isLocked())
        {
            return new SessionLockState(IsLocked: true, InputDesktop.Winlogon);
        }

        string desktop = _inputDesktopName();

        return new SessionLockState(IsLocked: false, Map(desktop));
    }

    /// <summary>True when the computer is known not to be locked.</summary>
    public bool IsKnownUnlocked() => _isKnownUnlocked();

    /// <summary>
    /// Names compare without regard to case: "default" maps to Default and "WINLOGON" to Winlogon.
    /// Null or empty maps to Unknown, and any other name maps to Other.
    /// </summary>
    internal static InputDesktop Map(string name) => name switch
    {
        _ when string.IsNullOrEmpty(name) => InputDesktop.Unknown,
        _ when string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase) => InputDesktop.Default,
        _ when string.Equals(name, "Winlogon", StringComparison.OrdinalIgnoreCase) => InputDesktop.Winlogon,
        _ => InputDesktop.Other,
    };
}
