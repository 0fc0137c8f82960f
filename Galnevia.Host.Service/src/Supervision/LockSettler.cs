/*
 * Runs one lock watch for a single console session as a polling loop on an injected clock. Each
 * poll checks whether the session is still at the console, whether it reads locked, whether its
 * shell runs and whether a remote session is served into it. From that it either locks the session
 * again through the emergency lock, counts a steady locked spell, or ends the watch. The caller
 * passes in the starting lock state, a served probe and a token. All progress of a watch lives in
 * locals, so each SettleAsync call stands alone and the class keeps only its bound collaborators.
 */
using Galnevia.Host.Runtime.Supervisor;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// Settles the lock of a session: polls it, locks it again whenever it reads open, and leaves it once its sign-in is over and it has stayed locked for a steady spell. The watch also ends when the session leaves the console, when a remote session is served there after the sign-in, or when a time limit runs out.
/// </summary>
internal sealed class LockSettler {
    private readonly ISessionSource sessions;
    private readonly IEmergencyLock locker;
    private readonly SupervisorOptions options;
    private readonly TimeProvider clock;
    private readonly ILogger logger;

    /// <summary>
    /// Binds the settling to the sessions, the lock, the timing, a clock, and a log.
    /// </summary>
    public LockSettler(ISessionSource sessions, IEmergencyLock locker, SupervisorOptions options, TimeProvider clock, ILogger logger) {
        this.sessions = sessions;
        this.locker = locker;
        this.options = options;
        this.clock = clock;
        this.logger = logger;
    }

    /// <summary>
    /// Watches the session over the lock, every <see cref="SupervisorOptions.LockSettlePoll"/>. A session that reads open or unknown is locked again. The sign-in counts as over once the session reads open after a lock that lay, or once its shell has run for <see cref="SupervisorOptions.LockSettleShell"/>. After that, a session that stays locked for <see cref="SupervisorOptions.LockSettleSteady"/> is left alone, and the watch gives up after <see cref="SupervisorOptions.LockSettleLimit"/>. Before that, it gives up after <see cref="SupervisorOptions.LockSettleSignInLimit"/>, a wait that starts anew while a remote session is served there.
    /// </summary>
    /// <param name="session">The session the lock is settled for.</param>
    /// <param name="why">A word of why the lock came, for the log.</param>
    /// <param name="locked">Whether <paramref name="session"/> stands locked going in.</param>
    /// <param name="servedAgain">Asked once per poll: whether a remote session is served into the session. While it is, the session is not locked again; once the sign-in is over, it ends the watch.</param>
    /// <param name="cancellationToken">Ends the watch.</param>
    public async Task SettleAsync(int session, string why, bool locked, Func<bool> servedAgain, CancellationToken cancellationToken) {
        // servedAgain is called on every poll, so a null probe is refused before any waiting
        // starts.
        ArgumentNullException.ThrowIfNull(servedAgain);

        // began times the log entries. waitingSince starts the sign-in limit and moves forward on
        // every poll that finds a remote session served.
        var began = clock.GetTimestamp();
        var waitingSince = began;
        // lockLay records whether a lock is known to have lain: true going in when locked, or set
        // once a new lock reports success. Once true it never turns false, and only then can an
        // open read count as the sign-in.
        var lockLay = locked;
        // overSince marks when the sign-in counted as over. shellSince marks the first poll of an
        // unbroken run of shell reads, and steadySince the first poll of an unbroken run of locked
        // reads after the sign-in. Null means not yet, or broken.
        long? overSince = null;
        long? shellSince = null;
        long? steadySince = null;
        // served only remembers whether the previous poll found a remote session served, so the
        // start and the end of a served spell are each logged once.
        var served = false;
        try {
            // at is declared outside the loop for the closing log after break. Every path to that
            // break has set it after a poll.
            double at;
            while (true) {
                // Both limits are checked before waiting, so the first pass checks them at zero
                // elapsed time. The sign-in limit applies only until overSince is set, and the
                // settle limit only after it.
                if (overSince == null && clock.GetElapsedTime(waitingSince) >= options.LockSettleSignInLimit) {
                    logger.LogError("The lock of session {SessionId} ({Why}): its sign-in was not over within {Limit} s, the session read locked all that time; it is left", session, why, options.LockSettleSignInLimit.TotalSeconds);
                    return;
                }

                if (overSince is { } over && clock.GetElapsedTime(over) >= options.LockSettleLimit) {
                    logger.LogError("The lock of session {SessionId} ({Why}) did not stay locked within {Limit} s after the sign-in in it was over", session, why, options.LockSettleLimit.TotalSeconds);
                    return;
                }

                // The delay runs on the injected TimeProvider and is the only awaited call that
                // takes the token, so a cancellation lands here. A lock attempt already under way
                // is not cut short.
                System.Runtime.CompilerServices.ConfiguredTaskAwaitable delay = Task.Delay(options.LockSettlePoll, clock, cancellationToken).ConfigureAwait(false);
                await delay;
                at = clock.GetElapsedTime(began).TotalMilliseconds;

                // A session that has left the console ends the watch before its lock is read or
                // touched again.
                if (sessions.ActiveConsoleSessionId != session) {
                    logger.LogInformation("The lock of session {SessionId} ({Why}) is left at {At:0} ms: the session is no longer at the console", session, why, at);
                    return;
                }

                // read is a nullable bool. Null means the lock state could not be read, and below
                // it is handled like an open read.
                var read = sessions.IsLocked(session);
                // The shell run keeps its first timestamp while polls keep seeing the shell, and
                // starts over on any poll that does not. It is updated before OverBy, so it is
                // judged on this poll's reading.
                shellSince = sessions.ShellRuns(session) ? shellSince ?? clock.GetTimestamp() : null;
                // overSince is never cleared once set, so the sign-in counts as over for the rest
                // of the watch.
                if (overSince == null && OverBy(read, lockLay, shellSince) is { } soon) {
                    overSince = clock.GetTimestamp();
                    logger.LogInformation("The lock of session {SessionId} ({Why}): its sign-in is over at {At:0} ms, {Sign}", session, why, at, soon);
                }

                // The probe is asked after the sign-in check. A poll that both ends the sign-in
                // and finds a remote session served therefore ends the watch at once.
                if (servedAgain()) {
                    steadySince = null;
                    if (overSince != null) {
                        logger.LogInformation("The lock of session {SessionId} ({Why}) is left at {At:0} ms: a remote session is served there, its sign-in over", session, why, at);
                        return;
                    }

                    if (!served) {
                        served = true;
                        logger.LogInformation("The lock of session {SessionId} ({Why}): a remote session is served there at {At:0} ms while its sign-in goes on; not locked meanwhile", session, why, at);
                    }

                    // Moving waitingSince here makes the sign-in limit count only time without a
                    // served session. With a 60 s limit, a served spell that starts after 40 s of
                    // waiting leaves the full 60 s again once it ends.
                    waitingSince = clock.GetTimestamp();
                    continue;
                }

                if (served) {
                    served = false;
                    logger.LogInformation("The lock of session {SessionId} ({Why}): the remote session served there is over at {At:0} ms, its sign-in is not; the settling goes on", session, why, at);
                }

                if (read != true) {
                    // Not read locked: lock it again.
                    steadySince = null;
                    // A lock that lay earlier stays on record whatever this attempt does.
                    // Otherwise only a lock that reports locked sets lockLay, so a failed attempt
                    // cannot make a later open read count as the sign-in.
                    var lockLayBefore = lockLay;
                    var landed = await LockAgainAsync(session, why, at, read).ConfigureAwait(false);
                    lockLay = lockLayBefore || landed;
                    continue;
                }

                logger.LogDebug("The lock of session {SessionId} ({Why}): read locked at {At:0} ms, the sign-in in it over: {Over}", session, why, at, overSince != null);
                // Before the sign-in is over, locked polls do not count towards the steady spell.
                if (overSince == null) {
                    steadySince = null;
                    continue;
                }

                // The spell starts on the first locked poll and is measured at once. With a 500 ms
                // poll and a 2 s steady time, the fifth locked poll in a row (at 0, 0.5, 1, 1.5
                // and 2 s) ends the watch. Any open, unknown or served poll in between resets the
                // spell.
                var since = steadySince ?? clock.GetTimestamp();
                steadySince = since;
                if (clock.GetElapsedTime(since) >= options.LockSettleSteady) {
                    break;
                }
            }

            logger.LogInformation("The lock of session {SessionId} ({Why}) stays locked at {At:0} ms, its sign-in over: it is left alone now", session, why, at);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Only a cancellation of this watch's own token counts as leaving. An
            // OperationCanceledException while the token is not cancelled is not caught here.
            logger.LogInformation("The lock of session {SessionId} ({Why}) is left: the service stops, or a newer lock settles it", session, why);
        }
    }

    /// <summary>
    /// Why the sign-in counts as over, or <see langword="null"/> while it does not: the session read open after a lock that lay, or its shell has run for <see cref="SupervisorOptions.LockSettleShell"/>.
    /// </summary>
    private string? OverBy(bool? read, bool lockLay, long? shellSince) {
        // An open read counts only after a lock that lay. An unknown read (null) never counts, and
        // an open read with no lock on record leads to a new lock instead.
        if (read == false && lockLay) {
            return "read open after a lock that lay";
        }

        // The shell rule uses the run timed by SettleAsync. With a 10 s setting, the shell must
        // have been seen on every poll for at least 10 s.
        if (shellSince is { } since && clock.GetElapsedTime(since) >= options.LockSettleShell) {
            return "its shell ran without a break";
        }

        return null;
    }

    /// <summary>
    /// Locks the session again, timed and logged; returns whether the lock reported the session locked.
    /// </summary>
    private async Task<bool> LockAgainAsync(int session, string why, double at, bool? read) {
        var started = clock.GetTimestamp();
        try {
            // The lock call gets its own EmergencyLockTimeout and no cancellation token. Its
            // reported result is what SettleAsync uses to set lockLay.
            var locked = await locker.LockAsync(session, options.EmergencyLockTimeout).ConfigureAwait(false);
            logger.LogInformation("The lock of session {SessionId} ({Why}) read {Read} at {At:0} ms: locked again, {Result} in {Elapsed:0} ms", session, why, read == null ? "unknown" : "open", at, locked ? "reported locked" : "not reported locked", clock.GetElapsedTime(started).TotalMilliseconds);
            return locked;
        } catch (Exception ex) {
            // Any failure is logged by type name only and reported as not locked, so the loop
            // polls on rather than ending the watch.
            logger.LogWarning("The lock of session {SessionId} ({Why}) read {Read} at {At:0} ms: the lock could not be started again ({Error})", session, why, read == null ? "unknown" : "open", at, ex.GetType().Name);
            return false;
        }
    }
}
