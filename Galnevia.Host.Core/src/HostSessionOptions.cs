/*
 * The session orchestrator's tunables: how long each step may take, how often the lock state is
 * polled, the windows that attribute an unlock or a console switch to the remote user, the local
 * challenge's limits, and the placard and secure-cleanup switches. A record, so the host's
 * configuration can override single values with `with`. Validate refuses values the orchestrator
 * cannot run with: a time that is not positive, or a negative pointer-travel threshold.
 */
namespace Galnevia.Host.Core;

/// <summary>
/// The settings one <see cref="SessionOrchestrator"/> runs with; the defaults are the built-in values.
/// </summary>
public sealed record HostSessionOptions
{
    /// <summary>How long creating or removing the virtual displays may take.</summary>
    public TimeSpan VirtualDisplayTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a display topology step or a read of the physical monitors may take.</summary>
    public TimeSpan TopologyTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long an input step (guard, injector, panel, placard) may take.</summary>
    public TimeSpan InputTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long starting or switching the streams may take, and how long the client has to
    /// show a selected monitor.</summary>
    public TimeSpan StreamStartTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>How long pausing, resuming or stopping the streams may take.</summary>
    public TimeSpan StreamTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a step of device redirection may take.</summary>
    public TimeSpan DeviceTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a notice to the client may take.</summary>
    public TimeSpan NotifyTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long locking may take until the locked Winlogon desktop is reached; also how
    /// long after a remote key an unlock may still be the remote user's.</summary>
    public TimeSpan LockTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How often the lock state is read while waiting for the lock.</summary>
    public TimeSpan LockPollInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>How long the local challenge waits after the last physical input.</summary>
    public TimeSpan ChallengeIdleTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the local challenge may last in all.</summary>
    public TimeSpan ChallengeMaxDuration { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>How recent a remote key must be for a console switch to count as the remote user's.</summary>
    public TimeSpan MoveInputWindow { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a client told to come back waits before it does.</summary>
    public TimeSpan ReturnWait { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Whether a shown (Open Mode) session always locks the PC at its start.</summary>
    public bool OpenAlwaysLocks { get; init; }

    /// <summary>How often the PC's lock state is polled while a shown session runs.</summary>
    public TimeSpan OpenLockPoll { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How long to wait before locking again when the lock at the end of a shown session failed.</summary>
    public TimeSpan OpenFinalLockRetry { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How near an unlock a keystroke must be to have caused it.</summary>
    public TimeSpan OpenUnlockWindow { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How near a logon a keystroke must be to have caused it, when nobody was signed in.</summary>
    public TimeSpan OpenLogonWindow { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Whether the physical outputs show the placard during a hidden session.</summary>
    public bool Placard { get; init; } = true;

    /// <summary>Whether a hidden session fails when the placard cannot be shown.</summary>
    public bool RequirePlacard { get; init; }

    /// <summary>Whether the cleanup of a session waits until the host's own console is locked.</summary>
    public bool RequireSecureCleanup { get; init; } = true;

    /// <summary>How long to wait between attempts of a pending secure cleanup.</summary>
    public TimeSpan SecureCleanupRetryInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How far the physical pointer must travel within <see cref="PointerTravelWindow"/> to
    /// take the PC back.</summary>
    public int PointerTravelThresholdPixels { get; init; } = 50;

    /// <summary>The window over which the physical pointer's travel is summed.</summary>
    public TimeSpan PointerTravelWindow { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Throws when a value cannot be run with: a time that is not positive, a negative
    /// pointer-travel threshold, or a challenge whose total is shorter than its idle time.</summary>
    public void Validate()
    {
        Positive(VirtualDisplayTimeout, nameof(VirtualDisplayTimeout));
        Positive(TopologyTimeout, nameof(TopologyTimeout));
        Positive(InputTimeout, nameof(InputTimeout));
        Positive(StreamStartTimeout, nameof(StreamStartTimeout));
        Positive(StreamTimeout, nameof(StreamTimeout));
        Positive(DeviceTimeout, nameof(DeviceTimeout));
        Positive(NotifyTimeout, nameof(NotifyTimeout));
        Positive(LockTimeout, nameof(LockTimeout));
        Positive(LockPollInterval, nameof(LockPollInterval));
        Positive(ChallengeIdleTimeout, nameof(ChallengeIdleTimeout));
        Positive(ChallengeMaxDuration, nameof(ChallengeMaxDuration));
        Positive(MoveInputWindow, nameof(MoveInputWindow));
        Positive(ReturnWait, nameof(ReturnWait));
        Positive(OpenLockPoll, nameof(OpenLockPoll));
        Positive(OpenFinalLockRetry, nameof(OpenFinalLockRetry));
        Positive(OpenUnlockWindow, nameof(OpenUnlockWindow));
        Positive(OpenLogonWindow, nameof(OpenLogonWindow));
        Positive(SecureCleanupRetryInterval, nameof(SecureCleanupRetryInterval));
        Positive(PointerTravelWindow, nameof(PointerTravelWindow));
        ArgumentOutOfRangeException.ThrowIfNegative(PointerTravelThresholdPixels, nameof(PointerTravelThresholdPixels));
        if (ChallengeMaxDuration < ChallengeIdleTimeout)
            throw new ArgumentOutOfRangeException(nameof(ChallengeMaxDuration), ChallengeMaxDuration,
                "The challenge may not last less than its idle time.");
    }

    private static void Positive(TimeSpan value, string name) =>
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(value, TimeSpan.Zero, name);
}
