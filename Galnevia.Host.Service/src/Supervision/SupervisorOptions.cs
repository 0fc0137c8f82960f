/*
 * Holds every timing budget, hook and access rule for the supervisor as one immutable record, set
 * through object initializers and read-only afterwards. StreamerPath and DataDirectory are
 * required, so the compiler rejects any initializer that omits them. Most other members fall back
 * to the defaults shown. ShutdownIntent, BackOffDelays, Keyboard, Cleanup and PipeSecurity have no
 * initializer, so they keep their type's default unless the caller sets them. Because it is a
 * record, a `with` expression can copy it while overriding single values, for example shorter
 * timeouts.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Galnevia.Host.Service.Keyboard;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// Every tunable of the supervisor. Defaults are the documented production
/// values.
/// </summary>
public sealed record SupervisorOptions
{
    /// <summary>
    /// Maps a point in time to a yes-or-no intent. It has no initializer, so an instance built
    /// without setting it holds null despite the non-nullable type.
    /// </summary>
    public Func<DateTimeOffset, bool> ShutdownIntent
    {
        get;
        init;
    }

    /// <summary>
    /// How long to wait for the intent line once the broker re-accepts.
    /// </summary>
    public TimeSpan ShutdownConfirmationTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Measured against the 500 ms probe interval below, the 3-second default spans six intervals.
    /// That is far shorter than the 15-second confirmation timeout above.
    /// </summary>
    public TimeSpan ShutdownIntentDiscoveryTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(3);

    public TimeSpan ShutdownIntentProbeInterval
    {
        get;
        init;
    } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The headless streamer executable. Mandatory: a misconfigured service
    /// must fail loudly rather than guess a path.
    /// </summary>
    public required string StreamerPath
    {
        get;
        init;
    }

    /// <summary>
    /// The service's own data directory (X-DATA). Mandatory, the same rationale.
    /// </summary>
    public required string DataDirectory
    {
        get;
        init;
    }

    /// <summary>
    /// The streamer's first heartbeat may lag launch. This deadline is kept
    /// deliberately generous relative to the child's one-second wake.
    /// </summary>
    public TimeSpan FirstHeartbeatTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Once the binding is negotiated the intended cadence is one heartbeat
    /// per second, so this is seconds: staleness MUST be measured, never
    /// assumed absent.
    /// </summary>
    public TimeSpan HeartbeatTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The ceiling on a single lock attempt, polls included. Past it the
    /// server lock gives up and the supervisor goes straight to termination.
    /// </summary>
    public TimeSpan EmergencyLockTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(2);

    /// <summary>The idle pause between lock-settle observation probes.</summary>
    public TimeSpan LockSettlePoll
    {
        get;
        init;
    } = TimeSpan.FromMilliseconds(500);

    /// <summary>The minimum observation duration for settled-desktop evidence.</summary>
    public TimeSpan LockSettleSteady
    {
        get;
        // At the 500 ms LockSettlePoll default, 2.5 seconds of steady observation spans five poll
        // intervals.
        init;
    } = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// The minimum observation duration for shell-only desktop evidence.
    /// </summary>
    public TimeSpan LockSettleShell
    {
        get;
        init;
    } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The ceiling on fallback proof that the desktop owner has gone from a
    /// fully covered output sample. It is distinct from the shell wait and
    /// from EmergencyLockTimeout.
    /// </summary>
    public TimeSpan LockSettleSignInLimit
    {
        // Ten minutes by default, which is over three times the 3-minute LockSettleLimit below and
        // ten times the 60-second shell wait.
        get;
        init;
    } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Total durable stability ceiling for the known, uninterrupted stale
    /// evidence state.
    /// </summary>
    public TimeSpan LockSettleLimit
    {
        get;
        init;
    } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// This is a const int of whole seconds rather than an init TimeSpan. It cannot be changed per
    /// instance and is read as SupervisorOptions.DisplayWatchdogSeconds.
    /// </summary>
    public const int DisplayWatchdogSeconds = 6;

    /// <summary>
    /// How long a termination waits for its handle to close. Above it the
    /// supervisor logs and moves on: cold stop never blocks on a process it
    /// could not reap.
    /// </summary>
    public TimeSpan StopTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A separate budget from StopTimeout, although both default to 5 seconds, so each can be tuned
    /// without affecting the other.
    /// </summary>
    public TimeSpan TerminateTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The minimum cadence of the credential path's repeated native emission of
    /// secure attention.
    /// </summary>
    public TimeSpan SecureAttentionInterval
    {
        get;
        init;
    } = TimeSpan.FromSeconds(1);

    public TimeSpan EnrollmentPollInterval
    {
        get;
        init;
    } = TimeSpan.FromSeconds(2);

    public TimeSpan ConsolePollInterval
    {
        get;
        init;
    } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Has no default list; left unset it is null, not empty, so readers cannot assume a
    /// zero-length sequence.
    /// </summary>
    public IReadOnlyList<TimeSpan> BackOffDelays
    {
        get;
        init;
    }

    /// <summary>
    /// The desktop resources the supervisor releases on shutdown. Absent in
    /// sessions that own no such resources; bounded by
    /// <see cref="StopTimeout"/>.
    /// </summary>
    public Func<Task>? Cleanup
    {
        get;
        init;
    }

    /// <summary>
    /// Has no initializer, so it holds the default of KeyboardSlots unless set.
    /// </summary>
    public Keyboard.KeyboardSlots Keyboard
    {
        get;
        init;
    }

    public TimeSpan PulseTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// With a 5-second PulseTimeout and 1-second checks, a missed pulse is examined about five
    /// times before the timeout elapses.
    /// </summary>
    public TimeSpan PulseCheckInterval
    {
        get;
        init;
    } = TimeSpan.FromSeconds(1);

    // ---- no-input policy (spec: supervision, no-input policy) ----

    public TimeSpan BlindAfter
    {
        get;
        init;
    } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Pairs with BlindAfter: 15 seconds of blindness against a 3-second window for input, both
    /// expressed as plain durations.
    /// </summary>
    public TimeSpan BlindInputWithin
    {
        get;
        init;
    } = TimeSpan.FromSeconds(3);

    // ---- evidence probe deadlines ----

    public TimeSpan EvidenceTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// At 1.5 seconds, the desktop budget is under a fifth of the 8-second EvidenceTimeout.
    /// </summary>
    public TimeSpan DesktopEvidenceBudget
    {
        get;
        init;
    } = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// The pipe's security descriptor.
    /// </summary>
    public PipeSecurity PipeSecurity
    {
        get;
        init;
    }
}
