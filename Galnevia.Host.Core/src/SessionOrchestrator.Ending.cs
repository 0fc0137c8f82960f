/*
 * Coordinates the resume and the ends of one remote session, with all methods sharing the current
 * session, the topology state, the lock flags and the time of the last remote key. A resume runs
 * topology, placard, input guard and streams in order, and any failed step goes to RollbackAsync.
 * Ends go through EndForLocalSignInAsync, TerminateAsync or RollbackAsync. Each of these sets
 * Terminating first, stops timers, remote input and devices, then tells the client and stops the
 * streams. It then restores displays, guard and lock according to whether the session was open and
 * whether the console is this host's. Every path finishes in FinishIdle, which clears the session.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Core;

public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    private async Task ResumeAsync()
    {
        // Callers must only resume while a session exists; the null-forgiving read throws
        // otherwise.
        var session = _session!;
        var sessionId = session.Request.SessionId;
        StopChallengeTimer();
        // A PC that is no longer locked means a person signed in during the challenge, so the
        // resume turns into a local-sign-in end instead of rebuilding the session.
        if (!ReadLockState().IsLocked)
        {
            await EndForLocalSignInAsync().ConfigureAwait(false);
            return;
        }
        // Each build step returns null on success or a StepFailure, and the first failure rolls
        // back to Idle and stops the resume, so later steps never run on top of a half-built
        // state.
        var topology = await ApplyVirtualTopologyAsync(session).ConfigureAwait(false);
        if (topology is not null) { await RollbackAsync(topology.Value).ConfigureAwait(false); return; }
        var placard = await LightPlacardAsync(session).ConfigureAwait(false);
        if (placard is not null) { await RollbackAsync(placard.Value).ConfigureAwait(false); return; }
        // The shield is raised to Blocking before the streams resume, so the physical keyboard and
        // mouse are held off while remote input is restored.
        var guard = await SetGuardAsync(InputGuardMode.Blocking).ConfigureAwait(false);
        if (guard is not null) { await RollbackAsync(guard.Value).ConfigureAwait(false); return; }
        // Before the streams are resumed: a stream failure reported meanwhile, or somebody who
        // signed in at the PC, ends the attempt.
        var beforeResume = RequireNothingReported("resume streams") ?? RequireNoLocalSignIn("resume streams");
        if (beforeResume is not null) { await RollbackAsync(beforeResume.Value).ConfigureAwait(false); return; }
        var resumed = await StepAsync("resume streams", _options.StreamTimeout,
            ct => _streams.ResumeAsync(ct), watchLate: true).ConfigureAwait(false);
        if (resumed is not null) { await RollbackAsync(resumed.Value).ConfigureAwait(false); return; }
        // The same two checks run again because a stream failure or a local sign-in may have
        // arrived while the resume was awaited.
        var failure = RequireNothingReported("resume streams") ?? RequireNoLocalSignIn("resume streams");
        if (failure is not null) { await RollbackAsync(failure.Value).ConfigureAwait(false); return; }
        await ResumeDevicesBestEffortAsync().ConfigureAwait(false);
        // What was decided while the physical keyboard and mouse were not listened to is not
        // evidence of anything done afterwards: listening starts afresh with this resume.
        _monitor.Reset();
        _unlockMayBeRemote = false;
        _noRemoteKeysSinceResume = true;
        // Minus one marks that no remote key has been seen since this resume, which
        // RemoteUserJustActed treats as no recent remote input.
        Volatile.Write(ref _sessionKeyAt, -1);
        // The client is told last: after the remote input path is open again.
        EnableRemoteInput(sessionId);
        await BestEffortAsync("notify resumed", _options.NotifyTimeout,
            ct => _client.NotifyResumedAsync(sessionId, ct)).ConfigureAwait(false);
        // The state returns to Active, with Expired recorded as the reason for the change.
        SetState(HostSessionState.Active, EndReason.None, "local challenge expired");
    }

    /// <summary>
    /// A person signed in here while the session was shown: the session is no longer needed, its screens and shields are taken
    /// down for good, and the client is told its session has ended.
    /// </summary>
    private async Task EndForLocalSignInAsync()
    {
        // Terminating is set before any teardown, so events arriving meanwhile see a session
        // already ending.
        SetState(HostSessionState.Terminating, EndReason.LocalSignIn, "local sign-in");
        StopChallengeTimer();
        DisableRemoteInput();
        // Devices stop before the client is told, and the streams stop only after the notice, so
        // the client hears why before its streams go away.
        await StopDevicesBestEffortAsync().ConfigureAwait(false);
        await NotifyEndedAsync(EndReason.LocalSignIn, "a user signed in at the host").ConfigureAwait(false);
        await StopStreamsBestEffortAsync().ConfigureAwait(false);
        await HidePlacardBestEffortAsync().ConfigureAwait(false);
        // The physical layout is restored without requiring a secure lock, since a person is
        // signed in and the PC is not locked; an Unknown topology is left alone.
        if (_topologyState != TopologyState.Unknown) await ApplyPhysicalTopologyAsync(requireSecure: false).ConfigureAwait(false);
        // The topology counts as Physical only when the virtual displays were really removed.
        if (await RemoveDisplaysBestEffortAsync().ConfigureAwait(false)) _topologyState = TopologyState.Physical;
        await BestEffortAsync("input guard off", _options.InputTimeout,
            ct => _guard.SetModeAsync(InputGuardMode.Off, ct)).ConfigureAwait(false);
        FinishIdle(EndReason.LocalSignIn, "local sign-in");
    }

    /// <summary>
    /// Picks how a console switch ends the session: an Active session with a fresh remote key asks
    /// the client to come back, a challenge ends as a local sign-in or waits for secure cleanup,
    /// and every other case, Active without recent remote input included, terminates with
    /// ConsoleSessionChanged.
    /// </summary>
    private Task HandleConsoleChangeAsync()
    {
        switch (State)
        {
            case HostSessionState.Active:
                if (RemoteUserJustActed())
                {
                    // The remote user just acted: the client is told to come back.
                    _logger.LogInformation("The console went to another session of Windows right after input of the remote user: the client is told to come back");
                    // consoleGone is true when this host no longer holds the console, which later
                    // makes TerminateAsync leave the displays to the other session.
                    return TerminateAsync(EndReason.LocalSignIn, "console session changed", clientGone: false, comeBack: true, consoleGone: !_lock.HasConsole());
                }
                break;
            case HostSessionState.LocalChallenge:
                // Without a console of its own under the secure-cleanup policy, the attempt ends and waits for the
                // host's own console to be locked; otherwise it ends as a local sign-in.
                return _options.RequireSecureCleanup && !_lock.HasConsole()
                    ? TerminateAsync(EndReason.LocalSignIn, "console session changed", clientGone: false, consoleGone: true)
                    : EndForLocalSignInAsync();
        }
        return TerminateAsync(EndReason.LocalSignIn, "console session changed", clientGone: false, consoleGone: !_lock.HasConsole());
    }

    /// <summary>True while the remote user certainly is the one at the console: within the window of a key of theirs.</summary>
    private bool RemoteUserJustActed()
    {
        var keyAt = Volatile.Read(in _sessionKeyAt);
        // Example: with a window of two seconds, a key recorded 1.5 seconds ago while remote input
        // is open gives true; a key time of minus one, set on resume, always gives false.
        return _remoteInputOpen && keyAt >= 0 && _time.GetElapsedTime(keyAt) <= _options.MoveInputWindow;
    }

    /// <summary>
    /// Tears down a session for a given reason; clientGone skips notifying, comeBack first sends a
    /// moved notice with the return wait, and consoleGone decides whether the displays are restored
    /// here or left as they are.
    /// </summary>
    private async Task TerminateAsync(EndReason reason, string detail, bool clientGone = false, bool comeBack = false, bool consoleGone = false)
    {
        var session = _session!;
        SetState(HostSessionState.Terminating, reason, detail);
        StopChallengeTimer();
        StopLockPoll();
        DisableRemoteInput();
        await StopDevicesBestEffortAsync().ConfigureAwait(false);
        // Marking the client as already told makes every later NotifyEndedAsync for this session
        // do nothing.
        if (clientGone) session.ClientToldEnded = true;
        else
        {
            if (comeBack)
            {
                var sessionId = session.Request.SessionId;
                await BestEffortAsync("notify moved", _options.NotifyTimeout,
                    ct => _client.NotifyMovedAsync(sessionId, ReadOnlyMemory<byte>.Empty, _options.ReturnWait, ct)).ConfigureAwait(false);
            }
            await NotifyEndedAsync(reason, detail).ConfigureAwait(false);
        }
        await StopStreamsBestEffortAsync().ConfigureAwait(false);

        // An open session gets its own cleanup and never waits for secure cleanup.
        if (session.Open)
        {
            await CleanUpOpenSessionAsync(session, consoleGone).ConfigureAwait(false);
            FinishIdle(reason, detail);
            return;
        }

        // With secure cleanup asked for, the cleanup waits until the host's own console is locked, and the displays are then restored here.
        if (_options.RequireSecureCleanup)
        {
            await WaitForSecureCleanupAsync().ConfigureAwait(false);
            // The wait only ends once this host's own console is locked, so the console can no
            // longer be gone and the displays are restored here.
            consoleGone = false;
        }

        await HidePlacardBestEffortAsync().ConfigureAwait(false);
        if (consoleGone)
        {
            LeaveDisplays();
            await BestEffortAsync("input guard off", _options.InputTimeout,
                ct => _guard.SetModeAsync(InputGuardMode.Off, ct)).ConfigureAwait(false);
        }
        else
        {
            StepFailure? failure = null;
            if (_topologyState != TopologyState.Unknown)
            {
                // Locking comes before restoring the physical topology, because that restore
                // demands a secure lock.
                failure = await LockAndWaitAsync().ConfigureAwait(false)
                       ?? await ApplyPhysicalTopologyAsync(requireSecure: true).ConfigureAwait(false);
                // The unlock may only be remote when the restore succeeded and the lock found the
                // PC already secure.
                _unlockMayBeRemote = failure is null && _lockWasAlreadySecure;
            }
            // With ??= and ??, displays are removed only if the steps before succeeded, and the
            // shield is turned off only if the removal succeeded.
            failure ??= await RemoveDisplaysAsync().ConfigureAwait(false) ?? await SetGuardAsync(InputGuardMode.Off).ConfigureAwait(false);
            // A failure of this teardown is itself rolled back, which ends Idle through
            // RollbackAsync.
            if (failure is { } rollback) { await RollbackAsync(rollback).ConfigureAwait(false); return; }
        }
        FinishIdle(reason, detail);
    }

    private async Task RollbackAsync(StepFailure failure)
    {
        // Example: a lock timeout with no reason of its own gives StepTimedOut and the text "lock
        // timed out: the session did not reach the locked Winlogon desktop".
        var reason = failure.Reason ?? (failure.Status == StepStatus.TimedOut ? EndReason.Timeout : EndReason.Error);
        var text = failure.Status == StepStatus.TimedOut ? $"{failure.Step} timed out" : $"{failure.Step} failed";
        if (!string.IsNullOrEmpty(failure.Error)) text += ": " + failure.Error;
        // For a plain failure with an error message, the client gets only that message, while the
        // log and the state keep the full text.
        var told = failure.Plain && !string.IsNullOrEmpty(failure.Error) ? failure.Error! : text;
        _logger.LogWarning("Rolling back to Idle: {Text}", text);
        SetState(HostSessionState.Terminating, reason, text);
        StopChallengeTimer();
        StopLockPoll();
        DisableRemoteInput();
        await StopDevicesBestEffortAsync().ConfigureAwait(false);

        var open = _session;
        // An open session is told first and then cleaned up; otherwise the client is told only
        // after the cleanup below.
        if (open is { Open: true })
        {
            await NotifyEndedAsync(reason, told).ConfigureAwait(false);
            await StopStreamsBestEffortAsync().ConfigureAwait(false);
            await CleanUpOpenSessionAsync(open, consoleGone: false).ConfigureAwait(false);
            FinishIdle(reason, text);
            return;
        }

        await StopStreamsBestEffortAsync().ConfigureAwait(false);
        if (_options.RequireSecureCleanup) await WaitForSecureCleanupAsync().ConfigureAwait(false);
        await HidePlacardBestEffortAsync().ConfigureAwait(false);
        if (!_lock.HasConsole()) LeaveDisplays();
        else
        {
            if (_topologyState != TopologyState.Unknown)
            {
                // Already secure counts as locked; otherwise a lock is tried, except when the
                // failed step was the lock itself, so a failing lock is not repeated.
                var secure = ReadLockState().IsSecure || !failure.IsLockStep && await LockAndWaitAsync().ConfigureAwait(false) is null;
                // The physical topology is not reapplied when restoring it is what failed.
                if (secure && failure.Step != PhysicalTopologyStep) await ApplyPhysicalTopologyAsync(requireSecure: true).ConfigureAwait(false);
            }
            // Removal runs even when the lock could not be reached, but the topology is marked
            // Physical only if it succeeded.
            if (await RemoveDisplaysBestEffortAsync().ConfigureAwait(false)) _topologyState = TopologyState.Physical;
        }
        await BestEffortAsync("input guard off", _options.InputTimeout,
            ct => _guard.SetModeAsync(InputGuardMode.Off, ct)).ConfigureAwait(false);
        await NotifyEndedAsync(reason, told).ConfigureAwait(false);
        FinishIdle(reason, text);
    }

    /// <summary>
    /// Ends an open session: the panel, the displays and the shield are removed, and the PC is locked when the session asks for it at its end
    /// or when it is unclear who unlocked it; the lock is tried again as long as the console is this host's own.
    /// </summary>
    private async Task CleanUpOpenSessionAsync(SessionContext session, bool consoleGone)
    {
        StopLockPoll();
        // Evaluated before the panel, displays and shield are taken down, from the session's
        // recorded unlock; a lock requested at the end or a lost console skips it.
        var byPerson = !session.LockAtEnd && !consoleGone && UnlockedByPersonUndecided(session);
        await HidePanelBestEffortAsync().ConfigureAwait(false);
        await RemoveDisplaysBestEffortAsync().ConfigureAwait(false);
        await BestEffortAsync("input guard off", _options.InputTimeout,
            ct => _guard.SetModeAsync(InputGuardMode.Off, ct)).ConfigureAwait(false);
        _unlockMayBeRemote = false;
        // An undecided unlock is kept only when it was put down to a person with evidence;
        // otherwise the session is switched to lock at its end.
        if (!session.LockAtEnd && !consoleGone && UnlockUndecided(session))
        {
            if (byPerson) _logger.LogInformation(
                "Session {SessionId}, shown, {Who}: the PC was unlocked at the PC, and that unlock was not decided before the end: the PC stays unlocked",
                session.Request.SessionId, WhoWords(session.Who));
            else
            {
                session.LockAtEnd = true;
                _logger.LogInformation(
                    "Session {SessionId}, shown, {Who}: the PC was unlocked, and that unlock was not decided before the end: it is unclear who unlocked it, and the PC is locked",
                    session.Request.SessionId, WhoWords(session.Who));
            }
        }
        // Without a lock at the end, the PC is handed back as it is.
        if (!session.LockAtEnd)
        {
            // Without a final lock the flag is set only when the console is here and the PC reads
            // as locked now.
            _unlockMayBeRemote = !consoleGone && ReadPcLock(quiet: true) == PcLock.Locked;
            return;
        }
        // The lock is only tried while the console is this host's own.
        while (!consoleGone && _lock.HasConsole())
        {
            if (await LockAndWaitAsync().ConfigureAwait(false) is null)
            {
                // The flag records whether the lock found the PC already secure, as set by
                // LockAndWaitAsync.
                _unlockMayBeRemote = _lockWasAlreadySecure;
                return;
            }
            _logger.LogWarning("The PC could not be locked at the end of the open session {SessionId}; trying again in {Retry}", session.Request.SessionId, _options.OpenFinalLockRetry);
            await Task.Delay(_options.OpenFinalLockRetry, _time).ConfigureAwait(false);
        }
    }

    /// <summary>True when the session was not of an allowed user and the PC is found not locked at the end.</summary>
    private bool UnlockUndecided(SessionContext session)
    {
        // An allowed user's session never counts as undecided, nor does one whose recorded PC
        // value is set but which has not been locked since that decision.
        if (session.Who == VisibleWho.Allowed || session.LastPc != default && !LockedSinceDecided(session)) return false;
        return ReadPcLock(quiet: true) != default;
    }

    /// <summary>True when the unlock reported during the session is put down to a person at the PC, with evidence.</summary>
    private bool UnlockedByPersonUndecided(SessionContext session)
    {
        // A negative UnlockReportedAt means no unlock was recorded during the session, so nothing
        // is put down to a person.
        if (session.Who == VisibleWho.Allowed || session.UnlockReportedAt < 0) return false;
        return WhoUnlocked(session, session.UnlockReportedAt) == UnlockBy.PersonWithEvidence;
    }

    // The cleanup waits until this host's own console is locked.
    private async Task WaitForSecureCleanupAsync()
    {
        // The loop has no exit but a confirmed secure state of this host's own console; every
        // other outcome, a failed lock or an exception included, waits the retry interval and
        // tries again.
        while (true)
        {
            try
            {
                if (_lock.HasConsole())
                {
                    // Checking first: an already locked host needs no attempt at locking it.
                    if (ReadLockState().IsSecure) break;
                    // The console is checked again after locking, since it may have moved to
                    // another session during the wait.
                    if (await LockAndWaitAsync().ConfigureAwait(false) is null && _lock.HasConsole())
                    {
                        // A check after a successful lock decides the outcome.
                        if (ReadLockState().IsSecure) break;
                    }
                }
            }
            catch (Exception exception)
            {
                // Very early in the host's life the desktops may not yet be observable; keep the cleanup pending rather than losing the exception.
                _logger.LogWarning(exception, "Secure cleanup cannot yet confirm the host's locked console");
            }
            _logger.LogWarning("Cleanup remains pending: the host's own console is not confirmed locked; its shields and displays are retained");
            await Task.Delay(_options.SecureCleanupRetryInterval, _time).ConfigureAwait(false);
        }
    }

    // The console is in another session of Windows: the displays are left to the host there.
    private void LeaveDisplays() =>
        _logger.LogInformation("The console is in another session of Windows: the displays are left as they are, for the host there, which locks before it removes them");

    private void FinishIdle(EndReason reason, string detail)
    {
        // The session is cleared before the Idle state is set, and the ended session is passed
        // along so the state change still carries it.
        var previous = _session;
        _session = null;
        SetState(HostSessionState.Idle, reason, detail, previous);
    }

    private async Task NotifyEndedAsync(EndReason reason, string text)
    {
        var session = _session;
        // Telling the client at most once per session: the flag is set before the send, so a
        // failing send is not repeated either.
        if (session is null || session.ClientToldEnded) return;
        session.ClientToldEnded = true;
        var sessionId = session.Request.SessionId;
        await BestEffortAsync("notify ended", _options.NotifyTimeout,
            ct => _client.NotifyEndedAsync(sessionId, reason, text, ct)).ConfigureAwait(false);
    }

    /// <summary>Locks the session and waits, bounded, until the Winlogon desktop is part of the session; null on success, a failure otherwise.</summary>
    private async Task<StepFailure?> LockAndWaitAsync()
    {
        // One timeout, measured on the injected time provider, bounds both the lock request and
        // the polling for the secure state.
        using var timeout = new CancellationTokenSource(_options.LockTimeout, _time);
        try
        {
            // An already locked PC is not locked again, and that is remembered.
            if (_lock.GetState().IsSecure)
            {
                // Callers read this flag after a successful return to tell an existing lock from
                // one made here.
                _lockWasAlreadySecure = true;
                return null;
            }
            _lockWasAlreadySecure = false;

            // WaitAsync stops the wait at the timeout even if the lock call itself does not honour
            // the token.
            var result = await _lock.LockAsync(timeout.Token).AsTask().WaitAsync(timeout.Token).ConfigureAwait(false);
            if (!result.Succeeded) return Fail("lock", result, true);
            // The lock request returning is not enough: the state is polled until it reads secure
            // or the timeout cancels the delay.
            while (!_lock.GetState().IsSecure)
                await Task.Delay(_options.LockPollInterval, _time, timeout.Token).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            return Fail("lock", StepResult.Timeout("the session did not reach the locked Winlogon desktop"), true);
        }
        catch (Exception exception)
        {
            return Fail("lock", StepResult.Failure(exception.Message), true);
        }
    }

    /// <summary>
    /// Steps that need a locked PC fail plainly when it is not, including when the state could not
    /// be read and the default is returned.
    /// </summary>
    private StepFailure? RequireSecure(string step) =>
        ReadLockState().IsSecure ? null : Fail(step, StepResult.Failure("the session is not locked"));

    /// <summary>A person at the PC while the session's panel was being taken down ends the attempt as a local sign-in, the same as one while the panel was shown (<see cref="EndForLocalSignInAsync"/>).</summary>
    private StepFailure? RequireNoLocalSignIn(string step)
    {
        SessionLockState lockState;
        // Unlike ReadLockState, an unreadable lock state here fails the step rather than falling
        // back to the default.
        try { lockState = _lock.GetState(); }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Lock state could not be read");
            return Fail(step, StepResult.Failure("the lock state could not be read"));
        }
        // Failing with the LocalSignIn reason makes RollbackAsync report a local sign-in instead
        // of a generic step failure.
        return lockState.IsSecure ? null : Fail(step, StepResult.Failure("somebody signed in at the PC while the session was being built"), reason: EndReason.LocalSignIn);
    }

    /// <summary>A failure of the streams reported in the current stream epoch fails the step.</summary>
    private StepFailure? RequireNothingReported(string step)
    {
        var reported = Volatile.Read(in _reported);
        // Example: a failure reported in epoch 3 is ignored once the current epoch is 4, so only
        // failures of the running streams end the attempt.
        return reported is not null && reported.Epoch == Volatile.Read(in _streamEpoch)
            ? Fail(step, StepResult.Failure(reported.Error))
            : null;
    }

    private SessionLockState ReadLockState()
    {
        // Read errors are logged and turned into the default state, which callers then test like
        // any other reading.
        try { return _lock.GetState(); } catch (Exception exception)
        {
            _logger.LogWarning(exception, "Lock state could not be read");
            return default;
        }
    }

    /// <summary>Sets the topology to the remote layout; on success the topology counts as virtual and the scales are applied.</summary>
    private async Task<StepFailure?> ApplyVirtualTopologyAsync(SessionContext session)
    {
        if (RequireSecure("topology virtual") is { } unsecure) return unsecure;
        // Unknown until it succeeds.
        _topologyState = TopologyState.Unknown;
        var failure = await StepAsync("topology virtual", _options.TopologyTimeout,
            ct => _topology.ApplyVirtualOnlyAsync(session.TopologyLayout, session.TopologyDisplays, ct), watchLate: true).ConfigureAwait(false);
        if (failure is null)
        {
            _topologyState = TopologyState.Virtual;
            // Scales are applied only after the virtual layout is in place, and their failure does
            // not fail this step.
            await ApplyScaleBestEffortAsync(session).ConfigureAwait(false);
        }
        return failure;
    }

    /// <summary>
    /// One percentage per virtual monitor, in the order of the displays: what the client asked for that monitor,
    /// or 100 when it asked for none above zero.
    /// </summary>
    internal static IReadOnlyList<DisplayScale> ScalesFor(RemoteSessionRequest request, IReadOnlyList<VirtualDisplay> displays)
    {
        var scales = new DisplayScale[displays.Count];
        for (var i = 0; i < scales.Length; i++)
        {
            var display = displays[i];
            // Example: displays on monitors 1 and 2 with requested scales {2: 150, 1: 0} give 100
            // for monitor 1 and 150 for monitor 2; null scales give 100 everywhere, and with
            // duplicate ids the first wins.
            var scale = request.Scales?.FirstOrDefault(scale => scale.Id == display.MonitorId);
            scales[i] = new DisplayScale(display, scale is { Percent: > 0 } asked ? asked.Percent : 100);
        }
        return scales;
    }

    /// <summary>The percentages of the session, once the displays are there; a failure is not fatal.</summary>
    private async Task ApplyScaleBestEffortAsync(SessionContext session)
    {
        // A session without scales has nothing to log or apply.
        if (session.Scales.Count == 0) return;
        _logger.LogInformation("Scale of the monitors of the session: {Scales}{Asked}",
            string.Join(", ", session.Scales.Select(scale => $"monitor {scale.Display.MonitorId} {scale.Percent} %")),
            session.Request.Scales is null ? " (the client asked for none: 100 %)" : "");
        await BestEffortAsync("topology scale", _options.TopologyTimeout, ct => _topology.ApplyScaleAsync(session.Scales, ct)).ConfigureAwait(false);
    }

    private async Task<StepFailure?> ApplyPhysicalTopologyAsync(bool requireSecure = true)
    {
        // Callers pass false when a person is signed in and the PC cannot be locked, as on a local
        // sign-in.
        if (requireSecure && RequireSecure(PhysicalTopologyStep) is { } unsecure) return unsecure;
        _topologyState = TopologyState.Unknown;
        var failure = await StepAsync(PhysicalTopologyStep, _options.TopologyTimeout, _topology.ApplyPhysicalAsync, watchLate: true).ConfigureAwait(false);
        if (failure is null) _topologyState = TopologyState.Physical;
        return failure;
    }

    /// <summary>Chooses the placard display among the physical outputs; null when no display can carry it (the outputs stay dark).</summary>
    private async Task<MonitorDescriptor?> ChoosePlacardAsync(MonitorLayout layout)
    {
        // Without a placard component or with the placard option off, no display query is made.
        if (_placard is null || !_options.Placard) return null;
        var paths = await RunStepAsync(_options.TopologyTimeout, _topology.QueryAsync).ConfigureAwait(false);
        if (!paths.Succeeded || paths.Value is null)
        {
            _logger.LogWarning("The displays could not be listed for the placard ({Error}); the outputs stay dark", paths.Error);
            return null;
        }
        // A null choice leaves the physical outputs dark for the session.
        var chosen = PlacardPlan.Choose(layout, paths.Value);
        if (chosen is null) _logger.LogInformation("No placard for this session: no physical output is on, or the layout leaves no room for one");
        return chosen;
    }
}
