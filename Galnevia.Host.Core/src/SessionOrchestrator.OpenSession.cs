/*
 * Handles the open-session side of the host state machine: unlock reports, the panel at the PC,
 * monitor and stream changes, pointer relay, and the pause when someone uses the PC's own keyboard
 * or mouse. Timer callbacks never act directly: the lock poll and the challenge timer only enqueue
 * events, and the event loop runs the handlers. An unlock report first holds video and remote
 * input, then decides who unlocked, shows the panel, and either resumes the session or ends it,
 * with session.LockAtEnd deciding whether the PC is locked at the end. Physical input moves an
 * active session into LocalChallenge, whose timer is tied to _challengeGeneration so that stale
 * expiries are ignored. The challenge ends in ResumeAsync when its deadline runs out.
 */
using System.Threading.Channels;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Core;

/// <summary>
/// The host session state machine. Heavy work (stream start, the challenge wait, termination) runs on worker
/// tasks so the event loop stays responsive. Closing while unlocked: a confirmed close of the remote session
/// hides the panel at the PC, yields the pointer and locks Windows if it is safe and permitted.
/// </summary>
public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    /// <summary>
    /// Decides an unlock seen during an active session. An Allowed session only records it. Every
    /// other session shuts video, holds remote input, and settles the lock state before it decides
    /// who unlocked. Every exit either releases the hold and reopens video, or terminates the
    /// session.
    /// </summary>
    private async Task HandleOpenUnlockAsync(
        SessionOrchestrator.SessionContext session,
        SessionOrchestrator.UnlockedEvent unlocked)
    {
        // An unlock event that was queued before the state left Active is dropped here.
        if (State != HostSessionState.Active)
        {
            return;
        }

        var sessionId = session.Request.SessionId;
        if (session.Who == VisibleWho.Allowed)
        {
            // For an Allowed session, a PC that reads Locked again makes the report stale, so
            // nothing is recorded.
            if (ReadPcLock(quiet: false) == PcLock.Locked)
            {
                return;
            }

            NoteUnlocked(session, unlocked.At, PcLock.Unlocked);
            var byClient = WhoUnlocked(session, unlocked.At) == UnlockBy.Client;

            ForgetTakenKeptLogin();

            // LockAtEnd only ever goes from false to true on this path, so the log line appears
            // once per session.
            if (byClient && !session.LockAtEnd)
            {
                session.LockAtEnd = true;
                _logger.LogInformation(
                    "Session {SessionId}, shown, {Who}: the PC was unlocked by the client: it is locked at the end",
                    sessionId, WhoWords(session.Who));
            }
            return;
        }

        // A repeated unlock report with no lock in between: there is no unlock to decide.
        if (session.LastPc == PcLock.Unlocked && !LockedSinceDecided(session))
        {
            OpenVideoUnlessHeld(sessionId, unlocked.At);
            return;
        }

        // Video is shut and input held before any await, so the client neither sees nor drives the
        // desktop while the unlock is decided.
        ShutVideo(sessionId);

        HoldRemoteInput(hold: true);

        var pc = ReadPcLock(quiet: false);
        // Up to three rereads: at most four reads and three waits of LockRereadInterval. A state
        // still Unknown after that becomes UnlockBy.Unclear.
        var reread = 0;
        while (pc == PcLock.Unknown && reread < 3)
        {
            await Task.Delay(LockRereadInterval, _time).ConfigureAwait(false);
            pc = ReadPcLock(quiet: false);
            reread++;
        }

        // The PC turned out to be locked, so the report is treated as stale: the hold is released
        // and video reopens.
        if (pc == PcLock.Locked)
        {
            HoldRemoteInput(hold: false);
            OpenVideoUnlessHeld(sessionId, unlocked.At);
            return;
        }

        // A kept sign-in that is still in flight is waited out, a bounded number of times.
        var reshown = 0;
        // The lock state is not reread inside this loop, so it only waits, for at most
        // KeptLoginWaits intervals.
        while (pc == PcLock.Unlocked && KeptLoginInFlight() && reshown < KeptLoginWaits)
        {
            await Task.Delay(KeptLoginWaitInterval, _time).ConfigureAwait(false);
            reshown++;
        }

        // An unreadable lock state is never attributed to anyone, and WhoUnlocked is not asked.
        var by = pc == PcLock.Unknown ? UnlockBy.Unclear : WhoUnlocked(session, unlocked.At);
        ForgetTakenKeptLogin();

        NoteUnlocked(session, unlocked.At, pc);
        var localConsole = CompareConsole(session).Match;
        var panel = PanelFor(session);

        // The panel shows first, whoever unlocked: the person at the PC reaches its Disconnect.
        if (panel)
        {
            // When the client or nobody certain unlocked, the PC is locked at the end. An unlock
            // by the person at the PC leaves LockAtEnd as it was.
            if (by != UnlockBy.PersonWithEvidence)
            {
                // Unless the person at the PC unlocked it, the PC is locked at the end.
                session.LockAtEnd = true;
            }

            var panelFailure = await ShowPanelAsync(session).ConfigureAwait(false);
            if (panelFailure is { } shown)
            {
                // A panel that could not be shown forces the lock at the end, whoever unlocked.
                session.LockAtEnd = true;
                LogUnlock(session, by, localConsole, goesOn: false, panel, panelFailed: true);
                await TerminateAsync(
                    EndReason.Error,
                    SessionOrchestrator.PanelNotShownAtUnlockDetail + shown.Error,
                    clientGone: false).ConfigureAwait(false);
                return;
            }

            // The person at the PC pressed Disconnect on the panel: what they pressed wins.
            if (_disconnectPressed)
            {
                _logger.LogInformation(
                    "Session {SessionId}, shown, {Who}: the person at the PC pressed Disconnect on the panel " +
                    "while an unlock was decided: the session ends, and nothing opened",
                    sessionId, WhoWords(session.Who));
                await TerminateAsync(
                    EndReason.LocalDisconnect,
                    SessionOrchestrator.LocalDisconnectDetail,
                    clientGone: false).ConfigureAwait(false);
                return;
            }
        }

        // With a panel the session always goes on. Without one it goes on only when the client
        // unlocked. For example, no panel with an unlock by the person at the PC gives goesOn
        // false, and the branch below sets LockAtEnd to false, so the PC stays unlocked.
        var goesOn = panel || by == UnlockBy.Client;

        // Unclear locks at the end even when the panel was shown and the session goes on.
        if (by == UnlockBy.Unclear)
        {
            session.LockAtEnd = true;
        }
        else if (!goesOn)
        {
            session.LockAtEnd = by != UnlockBy.PersonWithEvidence;
        }

        LogUnlock(session, by, localConsole, goesOn, panel);

        if (goesOn)
        {
            // The pointer is handed over according to the console account before input is released
            // and video opens.
            YieldPointer(session, PointerYield.Of(session.Request, localConsole));
            HoldRemoteInput(hold: false);
            OpenVideoUnlessHeld(sessionId, unlocked.At);
            return;
        }

        // The session ends without telling the client here, with the reason Disconnected.
        await TerminateAsync(EndReason.LocalSignIn, SessionOrchestrator.OpenLocalSignInDetail, clientGone: false).ConfigureAwait(false);
    }

    // Remembers the pointer's side per session and changes it only when it changes.
    private void YieldPointer(SessionOrchestrator.SessionContext session, PointerYield yield)
    {
        // On the first yield PointerYield is null, so the injector is always called once. After
        // that it is called only when PointerYield's equality says the value differs.
        if (session.PointerYield is { } yielded && yielded == yield)
        {
            return;
        }

        session.PointerYield = yield;
        _injector.YieldPointer(yield.Name, yield.WhenBlind);
    }

    /// <summary>
    /// Writes one line per unlock decision. The suffix prefers the panel failure. " (no panel at
    /// the PC)" appears only when the session ends without a panel while an account of the client
    /// is at the console.
    /// </summary>
    private void LogUnlock(
        SessionOrchestrator.SessionContext session,
        UnlockBy by,
        WindowsAccountMatch localConsole,
        bool goesOn,
        bool panel,
        bool panelFailed = false)
    {
        _logger.LogInformation(
            "Session {SessionId}, shown, {Who}: the PC was unlocked {By}; {Console} is at the console: {Outcome}{Why}",
            session.Request.SessionId,
            SessionOrchestrator.WhoWords(session.Who),
            by switch
            {
                UnlockBy.Client => "by the client",
                UnlockBy.PersonWithEvidence => "at the PC",
                _ => "by nobody that is sure"
            },
            SessionOrchestrator.ConsoleWords(localConsole),
            goesOn
                ? "the session goes on"
                : session.LockAtEnd
                    ? "the session ends, and the PC is locked"
                    : "the session ends, and the PC stays unlocked",
            panelFailed ? " (the panel at the PC could not be shown)"
                : !goesOn && !panel && localConsole == WindowsAccountMatch.Same ? " (no panel at the PC)"
                : "");
    }

    /// <summary>
    /// Every value other than Owner and Trusted, including Allowed, reads as "let in at the PC".
    /// </summary>
    private static string WhoWords(VisibleWho who) => who switch
    {
        VisibleWho.Owner => "owner",
        VisibleWho.Trusted => "trusted",
        _ => "let in at the PC"
    };

    /// <summary>
    /// Any match other than Same or Other is reported as unreadable.
    /// </summary>
    private static string ConsoleWords(WindowsAccountMatch match) => match switch
    {
        WindowsAccountMatch.Same => "an account of the client",
        WindowsAccountMatch.Other => "another account",
        _ => "an account that could not be read"
    };

    // The periodic poll of the PC's lock state while a session is open.
    private void StartLockPoll(SessionOrchestrator.SessionContext session)
    {
        // Stopping first keeps a single poll timer alive. A restart disposes the previous timer.
        StopLockPoll();
        // The static callback gets the orchestrator and session through its state tuple. It runs
        // on a timer thread and only enqueues, so PollLock runs on the event loop. The first poll
        // comes one OpenLockPoll after the start, not at once.
        _lockPoll = _time.CreateTimer(
            static state =>
            {
                var (orchestrator, current) = ((SessionOrchestrator, SessionOrchestrator.SessionContext))state!;
                orchestrator.Enqueue(new SessionOrchestrator.LockPollEvent(current));
            },
            state: (this, session),
            dueTime: _options.OpenLockPoll,
            period: _options.OpenLockPoll);
    }

    private void StopLockPoll()
    {
        _lockPoll?.Dispose();
        _lockPoll = null;
    }

    private void PollLock(SessionOrchestrator.SessionContext session)
    {
        var pc = ReadPcLock(quiet: true);
        if (pc == PcLock.Locked)
        {
            // Only the transition into Locked is recorded, so repeated locked reads note nothing.
            if (session.LastPc != PcLock.Locked)
            {
                NoteLocked(session, stamp: true);
            }

            return;
        }

        // An unreadable token is not evidence either way; only an unlock after a seen lock is reported.
        if (pc == PcLock.Unlocked && session.LastPc == PcLock.Locked)
        {
            _logger.LogInformation(
                "Session {SessionId}, shown: the PC was found unlocked",
                session.Request.SessionId);
            // One timestamp is shared by the session note, the hold and the event, so all three
            // agree on when the unlock was seen. A repeated unlocked read while LastPc is already
            // Unlocked enqueues nothing.
            var at = _time.GetTimestamp();
            session.NoteUnlockReported(at);
            HoldForUnlock(at);
            Enqueue(new SessionOrchestrator.UnlockedEvent(_remoteInputOpen, at));
        }
    }

    // A step that needs the PC to be the client's desktop, for a caller other than Allow; null = still the
    // client's desktop; a StepFailure = the console moved on.
    private SessionOrchestrator.StepFailure? RequireTheDesktopOfTheClient(SessionOrchestrator.SessionContext session, string step)
    {
        // A client let in with Allow always passes this check.
        if (session.Who == VisibleWho.Allowed)
        {
            return null;
        }

        WindowsAccountMatch localConsole;
        bool panel;
        long at;
        switch (ReadPcLock(quiet: false))
        {
            case PcLock.Unlocked:
                var compared = CompareConsole(session);
                localConsole = compared.Match;
                panel = PanelFor(session);
                at = _time.GetTimestamp();
                NoteUnlocked(session, at, PcLock.Unlocked);
                // The step passes only when an account of the client is at the console and the
                // panel is shown. Any other unlocked console sets LockAtEnd from who unlocked and
                // fails the step as a plain Disconnected.
                if (localConsole == WindowsAccountMatch.Same && panel)
                {
                    return null;
                }

                var by = WhoUnlocked(session, at);
                session.LockAtEnd = by != UnlockBy.PersonWithEvidence;

                LogUnlock(session, by, localConsole, goesOn: false, panel, panelFailed: false);
                return Fail(
                    step,
                    StepResult.Failure(SessionOrchestrator.OpenStartUnlockedDetail),
                    isLockStep: !session.LockAtEnd)
                    with
                    { Reason = EndReason.LocalSignIn, Plain = true };

            case PcLock.Unknown:
                // An unreadable lock state fails the step and never allows a lock on failure.
                return Fail(step, StepResult.Failure("the lock state could not be read"), isLockStep: true);
        }

        // A locked PC still counts as the client's desktop.
        return null;
    }

    // A panel that went away is shown again, at most three times within PanelReshowWindow; after that the
    // session ends.
    private async Task KeepPanelAsync(SessionOrchestrator.SessionContext session, string why)
    {
        _logger.LogWarning("The panel at the PC went away: {Why}", why);
        var sessionId = session.Request.SessionId;

        long losses;
        // The loss count is read under _inputGate before the show. The answered count then covers
        // only losses seen up to this moment.
        using (_inputGate.EnterScope())
        {
            losses = _panelLosses;
        }

        var now = _time.GetTimestamp();
        // Only reshows inside PanelReshowWindow count. With three in the window, the next loss
        // skips the show and ends the session. Once the oldest ages out, a reshow is allowed
        // again.
        session.PanelReshowsAt.RemoveAll(at => _time.GetElapsedTime(at, now) >= PanelReshowWindow);
        if (session.PanelReshowsAt.Count < 3)
        {
            session.PanelReshowsAt.Add(now);
            if (await ShowPanelAsync(session).ConfigureAwait(false) is null)
            {
                using (_inputGate.EnterScope())
                {
                    // Max keeps the answered count from moving backwards when a later answer was
                    // already recorded.
                    _panelLossesAnswered = Math.Max(_panelLossesAnswered, losses);
                }

                OpenVideoUnlessHeld(sessionId, decidedUpTo: -1);
                return;
            }
        }

        // An Allowed session keeps its LockAtEnd, and every other session is locked at the end.
        if (session.Who != VisibleWho.Allowed)
        {
            session.LockAtEnd = true;
        }

        _logger.LogWarning(
            "Session {SessionId}: the panel at the PC could not be kept up: the session ends{Lock}",
            sessionId,
            session.LockAtEnd ? ", and the PC is locked" : "; the PC is not locked for it (the client was let in with Allow)");
        await TerminateAsync(EndReason.Error, "the panel at the PC could not be kept up: " + why, clientGone: false).ConfigureAwait(false);
    }

    // Panel Hide, best effort: a failure is not reported as a step failure.
    private Task<bool> HidePanelBestEffortAsync()
        => _panel is null
            ? Task.FromResult(true)
            : BestEffortAsync("hide panel", _options.InputTimeout, token => _panel.HideAsync(token));

    /// <summary>
    /// Starts the streams, then the devices, then remote input, then tells the client, and finally
    /// publishes monitors when selection is allowed. It checks again after each awaited start
    /// whether the session may still proceed. It returns the first StepFailure, or null when
    /// streaming is up.
    /// </summary>
    private async Task<SessionOrchestrator.StepFailure?> StartStreamsAndNotifyAsync(SessionOrchestrator.SessionContext session)
    {
        if (await CheckStreamStartAsync(session, "start streams").ConfigureAwait(false) is { } beforeStart)
        {
            return beforeStart;
        }

        var request = session.Request;
        var streamRequest = StreamRequest(session);
        var started = await RunStepAsync(
            _options.StreamStartTimeout,
            token => _streams.StartAsync(streamRequest, token),
            watchLate: true).ConfigureAwait(false);
        if (!started.Succeeded)
        {
            // A failed stream start never allows a lock on failure.
            return Fail("start streams", started.WithoutValue(), isLockStep: true);
        }

        var monitors = started.Value;
        if (monitors is null)
        {
            return Fail("start streams", StepResult.Failure("the stream controller did not report the started monitors"), isLockStep: true);
        }

        // The session may have ended while the start was in flight.
        if (await CheckStreamStartAsync(session, "start streams").ConfigureAwait(false) is { } afterStart)
        {
            return afterStart;
        }

        await StartDevicesBestEffortAsync(request).ConfigureAwait(false);
        ShutAgainIfHeld(request.SessionId, false);
        if (await CheckStreamStartAsync(session, "start streams").ConfigureAwait(false) is { } afterDevices)
        {
            return afterDevices;
        }

        // The watch starts clean before any remote input can arrive.
        _monitor.Reset();
        // Remote input opens only after the input watch is reset and before the client hears that
        // streams started.
        EnableRemoteInput(request.SessionId);

        await BestEffortAsync(
            "notify started",
            _options.NotifyTimeout,
            token => _client.NotifyStartedAsync(request.SessionId, monitors, token)).ConfigureAwait(false);
        ShutAgainIfHeld(request.SessionId, true);

        if (CanSelectMonitor(request.SessionId))
        {
            // The false flag here differs from the true passed when monitors change during a
            // session.
            await PublishPhysicalMonitorsAsync(session, session.SelectionMonitors, false).ConfigureAwait(false);
        }

        return null;
    }

    // The physical layout of a connected display changed while the remote session is open. A display that
    // vanished ends the session; otherwise the injector is reconfigured and the monitor list is published.
    private async Task HandleMonitorsChangedAsync(
        SessionOrchestrator.SessionContext session, IReadOnlyList<PhysicalMonitor> monitors)
    {
        // Any streamed display missing from the new list ends the session before the injector is
        // touched.
        if (HasMissingDisplay(session, monitors))
        {
            await TerminateAsync(EndReason.MonitorsChanged, SessionOrchestrator.MonitorsChangedDetail, clientGone: false).ConfigureAwait(false);
            return;
        }

        LogChangedRates(session, monitors);
        // A failed injector reconfiguration is logged by BestEffortAsync and does not end the
        // session.
        await BestEffortAsync("configure injector", _options.InputTimeout, token => _injector.ConfigureAsync(session.Layout, session.Displays, token)).ConfigureAwait(false);

        if (CanSelectMonitor(session.Request.SessionId))
        {
            await PublishPhysicalMonitorsAsync(session, monitors, true).ConfigureAwait(false);
        }
    }

    // Every kept display whose refresh rate changed is logged once, with both rates and the stream's rate.
    private void LogChangedRates(SessionOrchestrator.SessionContext session, IReadOnlyList<PhysicalMonitor> monitors)
    {
        foreach (var display in session.Displays)
        {
            var key = (display.AdapterLuid, display.TargetId);
            var current = monitors.FirstOrDefault(m => m.AdapterLuid == display.AdapterLuid && m.TargetId == display.TargetId);
            // A display is skipped when it is absent from the list, has no recorded rate, or kept
            // its rate. A display with no entry in PcRates is never logged.
            if (current is null || !session.PcRates.TryGetValue(key, out var was) || was == current.RefreshHz)
            {
                continue;
            }

            // The stored rate is updated, so each change is logged once and the next one is
            // compared with the new rate.
            session.PcRates[key] = current.RefreshHz;
            // If no layout monitor has that id, fps is the default value.
            var fps = session.Layout.Monitors.Where(m => m.Id == display.MonitorId)
                .Select(m => m.RefreshHz).FirstOrDefault();
            _logger.LogInformation(
                "Session {SessionId}: the refresh rate of monitor {MonitorId} of the PC changed from {Was} to {Now} Hz; its stream keeps {Fps} frames a second until the next connection",
                session.Request.SessionId, display.MonitorId, was, current.RefreshHz, fps);
        }
    }

    // A fatal capture error while streaming: a vanished display ends the session as a display change; any
    // other capture failure is a host failure.
    private async Task HandleOpenStreamFailedAsync(SessionOrchestrator.SessionContext session, string error)
    {
        // The new read decides the reason. An unreadable monitor list counts as no vanished
        // display, so the failure ends as HostError.
        var displayVanished = await MissingOpenDisplayAsync(session).ConfigureAwait(false);
        await TerminateAsync(
            displayVanished ? EndReason.MonitorsChanged : EndReason.Error,
            displayVanished ? SessionOrchestrator.MonitorsChangedDetail : "stream failed: " + error,
            clientGone: false).ConfigureAwait(false);
    }

    // Whether a display the session is streaming is gone, judged by a fresh read of the physical monitors.
    private async ValueTask<bool> MissingOpenDisplayAsync(SessionOrchestrator.SessionContext session)
    {
        // Without a monitor reader, nothing is ever judged missing.
        if (_physicalMonitors is null)
        {
            return false;
        }

        var read = await RunStepAsync(_options.TopologyTimeout, _physicalMonitors.ReadNowAsync, watchLate: false).ConfigureAwait(false);
        return read is { Succeeded: true, Value: { } monitors } && HasMissingDisplay(session, monitors);
    }

    /// <summary>
    /// Displays are matched by the pair of adapter LUID and target id. An empty Displays list never
    /// counts as missing.
    /// </summary>
    private static bool HasMissingDisplay(SessionOrchestrator.SessionContext session, IReadOnlyList<PhysicalMonitor> monitors)
        => session.Displays.Any(
            display => !monitors.Any(monitor => monitor.AdapterLuid == display.AdapterLuid && monitor.TargetId == display.TargetId));

    // A stream changed its resolution: an active session reconfigures the injector, and the client is told.
    private async Task HandleStreamResizedAsync(SessionOrchestrator.SessionContext session, StartedMonitor monitor)
    {
        var request = session.Request;
        // The injector is reconfigured only while Active, but the client is told of the resize in
        // any state.
        if (State == HostSessionState.Active)
        {
            await BestEffortAsync(
                "configure injector", _options.InputTimeout,
                token => _injector.ConfigureAsync(session.Layout, session.Displays, token)).ConfigureAwait(false);
        }

        await BestEffortAsync(
            "notify resized",
            _options.NotifyTimeout,
            token => _client.NotifyResizedAsync(request.SessionId, monitor, token)).ConfigureAwait(false);
    }

    // The PC's pointer appearance changed: the new shape is relayed to the client.
    private async Task HandlePointerShapeAsync(SessionOrchestrator.SessionContext session, PointerShapeMessage shape)
    {
        var sessionId = session.Request.SessionId;
        // A failed relay is best effort and does not end the session.
        await BestEffortAsync(
            "notify pointer shape",
            _options.NotifyTimeout,
            token => _client.NotifyPointerShapeAsync(sessionId, shape, token)).ConfigureAwait(false);
    }

    private async Task HandlePointerAsync(SessionOrchestrator.SessionContext session, PointerState pointer)
    {
        var sessionId = session.Request.SessionId;
        await BestEffortAsync(
            "notify pointer",
            _options.NotifyTimeout,
            token => _client.NotifyPointerAsync(sessionId, pointer, token)).ConfigureAwait(false);
    }

    // The pointer is watched only while a session that asked for the pointer overlay is open; every start
    // and stop enters a new epoch.
    private void StartPointerWatch()
    {
        // Nothing starts without a pointer watcher, without a session, or when the request lacks
        // the PointerOverlay feature.
        if (_pointer is null || _session is not { } session || (session.Request.Features & ClientFeatures.PointerState) == 0)
        {
            return;
        }

        // The epoch moves and the flag is set even if Start throws, so StopPointerWatch still runs
        // its stop and moves the epoch again.
        Interlocked.Increment(ref _pointerEpoch);
        _pointerWatched = true;
        try
        {
            _pointer.Start();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Starting the watch of the pointer failed");
        }
    }

    private void StopPointerWatch()
    {
        if (!_pointerWatched)
        {
            return;
        }

        // The flag is cleared first, so a second stop returns early. The flag is only set when
        // _pointer exists.
        _pointerWatched = false;
        Interlocked.Increment(ref _pointerEpoch);
        try
        {
            _pointer.Stop();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Stopping the watch of the pointer failed");
        }
    }

    // Physical input at the PC: ignored while the session is open. While active, it pauses the session; while
    // a challenge is pending, any observation extends its timer.
    private Task HandlePhysicalInputAsync(PhysicalInputObservation observation)
    {
        if (_session is { Open: true })
        {
            return Task.CompletedTask;
        }

        switch (State)
        {
            case HostSessionState.Active:
                // While the panel is lit, only Enter at the physical keyboard pauses the session.
                if (_session is { PlacardLit: true })
                {
                    if (observation.IsEnterPress)
                    {
                        _logger.LogInformation("Enter at the PC: the PC gets its own monitors with the sign-in of Windows, and the session is paused");
                        return EnterLocalChallengeAsync("Enter at the PC");
                    }
                }
                else if (_monitor.Observe(observation))
                {
                    return EnterLocalChallengeAsync("physical input");
                }

                break;

            case HostSessionState.LocalChallenge:
                // Only input the monitor counts extends the challenge. Other states ignore
                // physical input.
                if (_monitor.Observe(observation))
                {
                    ExtendChallenge();
                }

                break;
        }

        return Task.CompletedTask;
    }

    private async Task EnterLocalChallengeAsync(string detail)
    {
        // Device side first: remote input is shut and the devices are paused before the client is told.
        var sessionId = _session!.Request.SessionId;
        // The state changes before any await, so physical input that arrives meanwhile extends the
        // challenge instead of entering it again.
        SetState(HostSessionState.LocalChallenge, EndReason.LocalUserPresent, detail, session: null);
        DisableRemoteInput();
        await PauseDevicesBestEffortAsync().ConfigureAwait(false);
        await BestEffortAsync(
            "notify paused",
            _options.NotifyTimeout,
            token => _client.NotifyPausedAsync(sessionId, EndReason.LocalUserPresent, "physical input at the host", token)).ConfigureAwait(false);

        // Cleared before the lock step. After a successful sequence its value is copied into
        // _unlockMayBeRemote.
        _lockWasAlreadySecure = false;

        // A failure to pause the streams means the lock cannot be assumed.
        var pause = await StepAsync(
            "pause streams",
            _options.StreamTimeout,
            _streams.PauseAsync,
            watchLate: true).ConfigureAwait(false);
        // The lock is only attempted after the streams paused. Each later step runs only while
        // failure is still null, and the first failure is rolled back.
        StepFailure? failure = pause ?? await LockAndWaitAsync().ConfigureAwait(false);
        if (failure is null)
        {
            await HidePlacardBestEffortAsync().ConfigureAwait(false);
            failure = await ApplyPhysicalTopologyAsync(requireSecure: true).ConfigureAwait(false);
            failure ??= await SetGuardAsync(InputGuardMode.PassThrough).ConfigureAwait(false);
        }

        if (failure is not null)
        {
            await RollbackAsync(failure.Value).ConfigureAwait(false);
            return;
        }

        _unlockMayBeRemote = _lockWasAlreadySecure;

        // A stale input before the challenge is not challenge input; the watch starts clean.
        _monitor.Reset();
        StartChallengeTimer();
    }

    /// <summary>
    /// A new generation makes any earlier queued expiry stale. The first deadline is the smaller of
    /// the idle timeout and the maximum duration. For example, with an idle timeout of 30 s and a
    /// maximum of 120 s, it fires at 30 s.
    /// </summary>
    private void StartChallengeTimer()
    {
        var generation = ++_challengeGeneration;
        _challengeStartedAt = _time.GetTimestamp();
        _challengeDeadline = Min(_options.ChallengeIdleTimeout, _options.ChallengeMaxDuration);

        _challengeTimer?.Dispose();
        _challengeTimer = _time.CreateTimer(
            static state =>
            {
                var (orchestrator, current) = ((SessionOrchestrator, long))state!;
                orchestrator.Enqueue(new SessionOrchestrator.ChallengeTimerEvent(current));
            },
            state: (this, generation),
            dueTime: _challengeDeadline,
            period: Timeout.InfiniteTimeSpan);
    }

    private void ExtendChallenge()
    {
        var elapsed = _time.GetElapsedTime(_challengeStartedAt);
        // The deadline moves to the elapsed time plus the idle timeout, capped at the maximum. For
        // example, at 100 s elapsed: min(130, 120) = 120, so the timer is re-armed for 20 s. At
        // 125 s elapsed the delay is negative and the timer is left as it is.
        var remaining = Min(elapsed + _options.ChallengeIdleTimeout, _options.ChallengeMaxDuration);
        _challengeDeadline = remaining;
        var delay = remaining - elapsed;
        if (delay > TimeSpan.Zero)
        {
            _challengeTimer?.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    // Cancels an armed timer and invalidates any expiry enqueued but not yet processed.
    private void StopChallengeTimer()
    {
        // Bumping the generation makes an expiry that is already queued fail the check in
        // HandleChallengeTimerAsync.
        _challengeGeneration++;
        _challengeTimer?.Dispose();
        _challengeTimer = null;
    }

    private Task HandleChallengeTimerAsync(long generation)
    {
        // Expiries from an older generation, or those arriving after the challenge ended, do
        // nothing.
        if (State != HostSessionState.LocalChallenge || generation != _challengeGeneration)
        {
            return Task.CompletedTask;
        }

        // ExtendChallenge may have moved the deadline without changing the generation. For
        // example, if the timer fires at 30 s but the deadline is now 50 s, it is re-armed for 20
        // s and the session resumes only when no time remains.
        var remaining = _challengeDeadline - _time.GetElapsedTime(_challengeStartedAt);
        if (remaining > TimeSpan.Zero)
        {
            _challengeTimer?.Change(remaining, Timeout.InfiniteTimeSpan);
            return Task.CompletedTask;
        }

        return ResumeAsync();
    }
}
