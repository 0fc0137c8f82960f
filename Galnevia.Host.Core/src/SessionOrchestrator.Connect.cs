/*
 * Takes the session's events one at a time and sends each to its handler, dropping stale events by
 * comparing the epoch or session they carry with the current ones. A connect runs its steps in a
 * fixed order: lock, create the virtual displays with an optional placard, apply the topology,
 * block input, configure the injector, then start the streams. The first step that fails is rolled
 * back. An unlock is judged against the current session, a fresh lock reading, the host state and
 * how recently a remote key was seen, and it can relock the PC or end the session. Input flags are
 * reset under _inputGate, and timestamps such as _lockedAt and _lastRemoteKeyAt are read and
 * written with Volatile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Core;

public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    /// <summary>The events the schedule handles, one at a time, in order.</summary>
    private Task HandleAsync(Event e)
    {
        // Cases are tried in order, so an event whose guard fails falls to later cases and,
        // matching none, completes without effect.
        switch (e)
        {
            case SelectMonitorEvent s:
                return HandleSelectMonitorAsync(s);
            case MonitorReadyEvent r:
                return HandleMonitorReadyAsync(r);
            case MonitorReadyTimeoutEvent t:
                return HandleMonitorReadyTimeoutAsync(t);
            case ConnectEvent c:
                return ConnectAsync(c.Request);
            // A disconnect whose session id is not the current session's matches no other case and
            // is dropped.
            case DisconnectEvent d when _session is { } s && s.Request.SessionId == d.SessionId:
                return TerminateAsync(d.Reason, "remote disconnect", true, false, false);
            case InputEvent i:
                // _queuedInputs counts input events still waiting and drops by one as each is
                // taken, before it is handled.
                Interlocked.Decrement(ref _queuedInputs);
                return HandlePhysicalInputAsync(i.Observation);
            case UnlockedEvent u:
                return HandleUnlockAsync(u);
            // Only a change from not-locked to locked during an active open session is noted, and
            // only when a fresh reading confirms it; stamp: false leaves _lockedAt as it was.
            case LockedEvent when _session is { } s && s.Open && State == HostSessionState.Active
                    && s.LastPc != PcLock.Locked && ReadPcLock() == PcLock.Locked:
                NoteLocked(s, stamp: false);
                break;
            // A poll carries the session it was started for, so ReferenceEquals drops polls left
            // over from an ended or replaced session.
            case LockPollEvent p when ReferenceEquals(_session, p.Session) && State == HostSessionState.Active:
                PollLock(p.Session);
                break;
            case ConsoleChangedEvent when _session is not null:
                return HandleConsoleChangeAsync();
            // ConnectAsync increments _streamEpoch, so a stream event raised under an earlier
            // epoch no longer matches and is dropped; a failed stream ends a session that is not
            // open as an error.
            case StreamFailedEvent f when _session is { } s && f.Epoch == Volatile.Read(ref _streamEpoch):
                if (!s.Open)
                {
                    return TerminateAsync(EndReason.Error, "stream failed: " + f.Error, false, false, false);
                }
                return HandleOpenStreamFailedAsync(s, f.Error);
            // Only a monitor change newer than the revision the session read is handled.
            case MonitorsChangedEvent m when ReferenceEquals(_session, m.Session) && State == HostSessionState.Active
                    && m.Revision > m.Session.MonitorRevisionAtRead:
                return HandleMonitorsChangedAsync(m.Session, m.Monitors);
            case PanelDisconnectEvent d when _session is { } s && s.Open && s.Request.SessionId == d.SessionId
                    && State == HostSessionState.Active:
                _logger.LogInformation("The person at the PC ended the session of '{Client}' with Disconnect on the panel",
                    s.Request.ClientName);
                return TerminateAsync(EndReason.LocalDisconnect, LocalDisconnectDetail, false, false, false);
            case PanelLostEvent l when _session is { } s && s.Open && s.Request.SessionId == l.SessionId
                    && State == HostSessionState.Active:
                return KeepPanelAsync(s, l.Why);
            case StreamResizedEvent r when _session is { } s && r.Epoch == Volatile.Read(ref _streamEpoch):
                return HandleStreamResizedAsync(s, r.Monitor);
            // Pointer events are checked against their own _pointerEpoch, and only while
            // _pointerWatched is set.
            case PointerEvent p when _session is { } s && _pointerWatched
                    && p.Epoch == Volatile.Read(ref _pointerEpoch):
                return HandlePointerAsync(s, p.Pointer);
            // The shape is offered only to a client that asked for it, and only while its stream is mounted.
            case PointerShapeEvent s when _session is { } session && s.Epoch == Volatile.Read(ref _streamEpoch)
                    && (session.Request.Features & ClientFeatures.LocalPointer) != 0:
                return HandlePointerShapeAsync(session, s.Shape);
            // Scale and stall notices go to the client through BestEffortAsync, bounded by
            // NotifyTimeout.
            case StreamScaledEvent s when _session is { } current && s.Epoch == Volatile.Read(ref _streamEpoch):
                return BestEffortAsync("notify scaled", _options.NotifyTimeout,
                    ct => _client.NotifyScaledAsync(current.Request.SessionId, s.Picture, ct));
            case StreamStalledEvent s when _session is { } current && s.Epoch == Volatile.Read(ref _streamEpoch):
                return BestEffortAsync("notify stalled", _options.NotifyTimeout,
                    ct => _client.NotifyStalledAsync(current.Request.SessionId, s.Stall, ct));
            case ChallengeTimerEvent c:
                return HandleChallengeTimerAsync(c.Generation);
            // A late step is cleaned up only when no session exists; otherwise the next case just
            // logs it.
            case LateStepEvent l when _session is null:
                return CleanUpAfterLateStepAsync(l.Open);
            case LateStepEvent:
                _logger.LogWarning("A step abandoned at its timeout completed while a session exists; nothing is cleaned up");
                break;
            // A stop with no session only marks the host stopped.
            case StopEvent x:
                _stopped = true;
                if (_session is not null)
                {
                    return TerminateAsync(x.Reason, "host stopping", false, false, !_lock.HasConsole());
                }
                break;
            // Events run in order, so this completion fires once every event queued before the
            // flush has been handled; TrySetResult tolerates a completion that is already set.
            case FlushEvent f:
                f.Completion.TrySetResult();
                break;
        }

        return Task.CompletedTask;
    }

    private async Task HandleUnlockAsync(UnlockedEvent unlocked)
    {
        try
        {
            // The finally block below releases the unlock hold even when deciding throws.
            await DecideUnlockAsync(unlocked).ConfigureAwait(false);
        }
        finally
        {
            // A newer unlock is the one being guarded.
            lock (_inputGate)
            {
                // -1 means no hold, and only a hold taken at or before this unlock is cleared; for
                // example, a hold at 500 stays when the unlock is at 400.
                if (_unlockHeldAt >= 0 && _unlockHeldAt <= unlocked.At)
                {
                    _unlockHeldAt = -1;
                }
            }
            _session?.ForgetUnlockReported(unlocked.At);
        }
    }

    /// <summary>What an unlock means, depending on what it found.</summary>
    private Task DecideUnlockAsync(UnlockedEvent unlocked)
    {
        if (_session is { Open: true } open)
        {
            // A shown session decides its unlocks on its own path; everything below covers a
            // session that is not open, or no session.
            return HandleOpenUnlockAsync(open, unlocked);
        }

        // The lock is read again here, and a console that still reads locked makes the report a
        // no-op.
        if (ReadLockState().IsLocked)
        {
            return Task.CompletedTask; // The guard said Unlocked, but the console reads otherwise.
        }

        switch (State)
        {
            // In LocalChallenge, a recent remote key means the unlock may come from remote input,
            // so the PC is relocked; otherwise the person at the PC signed in.
            case HostSessionState.LocalChallenge when RemoteUnlockMayBeInFlight():
                return RelockAsync();
            case HostSessionState.LocalChallenge:
                return EndForLocalSignInAsync();
            // An active session ends as a local sign-in when remote input was closed or no remote
            // key came since resume; otherwise the unlock counts as remote and scaling is applied
            // again.
            case HostSessionState.Active when !unlocked.RemoteInputOpen || _noRemoteKeysSinceResume:
                return TerminateAsync(EndReason.LocalSignIn, "local sign-in");
            case HostSessionState.Active:
                _unlockMayBeRemote = false;
                return _session is { } current ? ApplyScaleBestEffortAsync(current) : Task.CompletedTask;
            // With no session running, a late remote unlock is locked back as well.
            case HostSessionState.Idle when RemoteUnlockMayBeInFlight():
                return RelockAsync();
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// True when remote input may have produced the unlock just reported: a remote key
    /// was seen within the lock timeout while a remote unlock was possible.
    /// </summary>
    private bool RemoteUnlockMayBeInFlight()
    {
        var at = Volatile.Read(ref _lastRemoteKeyAt);
        // _lastRemoteKeyAt is -1 when no key was seen. With a LockTimeout of 5 s, a key 3 s ago
        // gives true and a key 6 s ago gives false.
        return _unlockMayBeRemote && at >= 0 && _time.GetElapsedTime(at) <= _options.LockTimeout;
    }

    /// <summary>Locks the desktop back after a remote unlock that completed after remote input had stopped.</summary>
    private async Task RelockAsync()
    {
        // The flag is cleared before locking, so an unlock that follows this relock is not taken
        // as remote again.
        _unlockMayBeRemote = false;
        _logger.LogWarning("The session was unlocked by a remote sign-in that completed after remote input was stopped; locking again");
        var locked = await LockAndWaitAsync().ConfigureAwait(false);
        // A failed lock is rolled back only when a session exists by then.
        if (locked is { } failure && _session is not null)
        {
            await RollbackAsync(failure).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cleans up after a step that was abandoned at its timeout and completed late, once
    /// no session exists: stops devices and streams, hides the placard or panel, removes
    /// the virtual displays and turns the input guard off.
    /// </summary>
    private async Task CleanUpAfterLateStepAsync(bool open)
    {
        _logger.LogWarning("A step abandoned at its timeout completed late; repeating the clean-up");
        // The secure clean-up applies only to a late step of a session that was not open, and only
        // when the options require it; the state is Terminating throughout and ends Idle.
        var secureCleanup = !open && _options.RequireSecureCleanup;
        if (secureCleanup)
        {
            SetState(HostSessionState.Terminating, EndReason.Error, "late step cleanup");
        }

        // Devices and streams stop before the displays are removed.
        await StopDevicesBestEffortAsync().ConfigureAwait(false);
        await StopStreamsBestEffortAsync().ConfigureAwait(false);
        if (secureCleanup)
        {
            await WaitForSecureCleanupAsync().ConfigureAwait(false);
        }
        if (!open)
        {
            await HidePlacardBestEffortAsync().ConfigureAwait(false);
        }
        else
        {
            await HidePanelBestEffortAsync().ConfigureAwait(false);
        }
        // The topology is marked physical only when the displays were actually removed.
        if (await RemoveDisplaysBestEffortAsync().ConfigureAwait(false))
        {
            _topologyState = TopologyState.Physical;
        }
        await BestEffortAsync("input guard off", _options.InputTimeout,
            ct => _guard.SetModeAsync(InputGuardMode.Off, ct)).ConfigureAwait(false);
        if (secureCleanup)
        {
            FinishIdle(EndReason.Error, "late step cleanup completed");
        }
    }

    private async Task ConnectAsync(RemoteSessionRequest request)
    {
        // A new request always supersedes: the most recent valid client owns the session.
        if (_session is not null)
        {
            // The previous session is fully terminated before the new context is created.
            await TerminateAsync(EndReason.Superseded, "superseded by another client").ConfigureAwait(false);
        }

        var session = new SessionContext(request);
        lock (_inputGate)
        {
            // The per-session input flags are reset together under _inputGate. Setting
            // _panelLossesAnswered to _panelLosses counts every panel loss seen so far as already
            // answered.
            _videoShut = false;
            _disconnectPressed = false;
            _panelLossesAnswered = _panelLosses;
            Volatile.Write(ref _typingAt, -1);
            _clientModifiers = default;
            _keptLoginSince = -1;
            _keptLoginTakenSince = -1;
            _keptLoginTakenAt = -1;
        }
        Volatile.Write(ref _physicalAt, -1);
        // _session is published before any step runs, so events arriving during the connect are
        // judged against the new session.
        _session = session;
        YieldPointer(session, PointerYield.Of(request, WindowsAccountMatch.Same));
        _unlockMayBeRemote = false;
        _noRemoteKeysSinceResume = false;
        Volatile.Write(ref _sessionKeyAt, -1);
        // A new epoch makes stream events from the previous session stale.
        Interlocked.Increment(ref _streamEpoch);
        SetState(HostSessionState.Connecting, EndReason.None, "remote connect");

        var failure = await RunConnectStepsAsync(session).ConfigureAwait(false);
        if (failure is { } f)
        {
            // On failure the rollback decides the final state, and Active is never set.
            await RollbackAsync(f).ConfigureAwait(false);
            return;
        }

        SetState(HostSessionState.Active, EndReason.None, "session started");

        // The lock poll runs only for a shown session whose visible person is not Allowed.
        if (session.Open && session.Who != VisibleWho.Allowed)
        {
            StartLockPoll(session);
        }
    }

    private async Task<StepFailure?> RunConnectStepsAsync(SessionContext session)
    {
        if (session.Open)
        {
            // A shown session takes its own steps; the rest of this method is the private path.
            return await OpenPhysicalMonitorsAndLockAsync(session).ConfigureAwait(false);
        }

        var request = session.Request;

        // Private, from the beginning: lock first, then replace the physical displays.
        if (await LockAndWaitAsync().ConfigureAwait(false) is { } lockFailure)
        {
            // A failed lock stops the connect before any display is created.
            return lockFailure;
        }

        if (RequireSecure("create virtual displays") is { } secureRequired)
        {
            return secureRequired;
        }

        // The physical topology is recorded best effort, so a failure here does not stop the
        // connect.
        await BestEffortAsync("topology record", _options.TopologyTimeout,
            _topology.RecordPhysicalAsync).ConfigureAwait(false);

        // A monitor asked for above the highest rate the virtual monitors can run at is
        // capped here, so every later reader sees the rate actually being used.
        int limit;

        try
        {
            limit = _displays.MostRefreshHz;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "The refresh rate limit of the virtual monitors could not be read");
            // An unreadable limit is passed to RefreshCap.Cap as 0.
            limit = 0;
        }

        var clientLayout = RefreshCap.Cap(request.Layout, limit);
        // A different instance means Cap changed at least one monitor's rate.
        if (!ReferenceEquals(clientLayout, request.Layout))
        {
            _logger.LogInformation("The monitors of session {SessionId} get at most {Hz} Hz: this PC draws its desktop in software (asked {Asked})",
                request.SessionId, limit, string.Join("/", request.Layout.Monitors.Select(m => m.RefreshHz)));
        }

        var placard = await ChoosePlacardAsync(clientLayout).ConfigureAwait(false);
        // With no placard monitor chosen, the connect goes on without one unless RequirePlacard is
        // set.
        if (_options.RequirePlacard && placard is null)
        {
            return Fail("choose placard", StepResult.Failure(
                "A physical-screen placard is required, but no placard monitor could be chosen."), isLockStep: false);
        }

        // The placard extends the copy handed to the controller: the client's own
        // description of its monitors keeps its indices.
        var layout = placard is { } chosenPlacard ? PlacardPlan.Extend(clientLayout, chosenPlacard) : clientLayout;

        var created = await RunStepAsync(_options.VirtualDisplayTimeout,
            ct => _displays.CreateAsync(layout, ct), watchLate: true).ConfigureAwait(false);
        if (!created.Succeeded)
        {
            return Fail("create virtual displays", created.WithoutValue());
        }

        var displays = created.Value;
        // The layout includes any placard, so two client monitors plus a placard must give exactly
        // three displays.
        if (displays is null || displays.Count != layout.Count)
        {
            return Fail("create virtual displays", StepResult.Failure(
                "the controller did not return one display per monitor"));
        }

        // The video displays leave the placard out, so the streams and the injector see only the
        // client's monitors, while the topology fields keep the full set.
        var videoDisplays = placard.HasValue ? PlacardPlan.WithoutPlacard(displays) : displays;
        session.Displays = videoDisplays;
        session.Layout = clientLayout;
        session.TopologyLayout = layout;
        session.TopologyDisplays = displays;
        session.Placard = placard is null ? null : PlacardPlan.Find(displays);
        session.Scales = ScalesFor(request, videoDisplays);
        StartKeepAlive();

        if (await ApplyVirtualTopologyAsync(session).ConfigureAwait(false) is { } topologyFailure)
        {
            return topologyFailure;
        }

        if (await LightPlacardAsync(session).ConfigureAwait(false) is { } placardFailure)
        {
            return placardFailure;
        }

        if (await SetGuardAsync(InputGuardMode.Blocking).ConfigureAwait(false) is { } guardFailure)
        {
            return guardFailure;
        }

        // The injector gets the request's own layout, not the capped copy, paired with the video
        // displays.
        if (await StepAsync("configure injector", _options.InputTimeout,
                ct => _injector.ConfigureAsync(request.Layout, videoDisplays, ct), watchLate: true).ConfigureAwait(false) is { } injectorFailure)
        {
            return injectorFailure;
        }

        // The streams start last, after the topology, placard, guard and injector are all in
        // place.
        return await StartStreamsAndNotifyAsync(session).ConfigureAwait(false);
    }

    /// <summary>True when a panel can be shown for this session at the PC.</summary>
    private bool PanelFor(SessionContext session) => _panel is not null && session.Open;

    /// <summary>
    /// Decides whether a shown session locks the PC at its start, logs that decision, and
    /// locks when it was decided so. Records whether the PC was locked before and whether
    /// it locks at the end.
    /// </summary>
    private async Task<StepFailure?> LockAtTheStartAsync(SessionContext session)
    {
        // One reading feeds both the decision and LockedBefore, so the two cannot differ.
        var reading = ReadPcLock();

        // Compared at most once, so the decision and its log line cannot disagree.
        ConsoleComparison? compared = null;
        // CompareConsole runs only if Decide invokes the lambda, which leaves compared null
        // otherwise.
        var decision = VisibleStart.Decide(session.Who, reading, PanelFor(session),
            () => (compared = CompareConsole(session)).Value.Match, _options.OpenAlwaysLocks);
        var console = decision.Console is { } at ? "; " + ConsoleWords(at) + " is at the console" : "";
        var how = decision.BySwitch ? " (options.openModeAlwaysLocks)" : decision.Lock && decision.NoPanel ? " (no panel at the PC)" : "";
        _logger.LogInformation("Session {SessionId}, shown, {Who}: the PC {Pc}{Console}: {Decision}{Why}",
            session.Request.SessionId, WhoWords(decision.Who),
            decision.Pc switch { PcLock.Locked => "was locked", PcLock.Unlocked => "was unlocked", _ => "could not be read" },
            console, decision.Lock ? "locked at the start" : "not locked", how);
        // Expired pairs are logged only when the PC is locked and the comparison ran without a
        // Same match.
        if (decision.Lock && compared is { Match: not WindowsAccountMatch.Same } expired)
        {
            LogExpiredPairs(session, expired);
        }
        session.LockedBefore = reading == PcLock.Locked;
        // On a lock failure the method returns before LockAtEnd is set.
        if (decision.Lock && await LockAndWaitAsync().ConfigureAwait(false) is { } lockFailure)
        {
            return lockFailure;
        }
        session.LockAtEnd = decision.LockAtEnd;
        // A session that locks at the end is noted locked now; otherwise the unlock decision is
        // stamped with the current time.
        if (session.LockAtEnd)
        {
            NoteLocked(session);
        }
        else
        {
            NoteUnlocked(session, _time.GetTimestamp());
        }

        return null;
    }

    /// <summary>Reads whether the PC is locked; a state that cannot be read is unknown.</summary>
    private PcLock ReadPcLock(bool quiet = false)
    {
        try
        {
            // A known unlock wins; otherwise only a secure state counts as locked, and any other
            // state is Unknown rather than Unlocked.
            if (_lock.IsKnownUnlocked())
            {
                return PcLock.Unlocked;
            }

            return _lock.GetState().IsSecure ? PcLock.Locked : PcLock.Unknown;
        }
        catch (Exception e)
        {
            // quiet suppresses only the warning; the result is Unknown either way.
            if (!quiet)
            {
                _logger.LogWarning(e, "Lock state could not be read");
            }
            return PcLock.Unknown;
        }
    }

    /// <summary>Remembers the locked state of the PC, and when that was seen last.</summary>
    private void NoteLocked(SessionContext session, bool stamp = true)
    {
        session.LastPc = PcLock.Locked;
        if (stamp)
        {
            // Math.Max keeps _lockedAt from moving backwards when an older stamp arrives late.
            Volatile.Write(ref _lockedAt, Math.Max(Volatile.Read(ref _lockedAt), _time.GetTimestamp()));
        }
        // NobodySignedIn is true only when the console read succeeded and returned no account; a
        // failed read gives false.
        session.NobodySignedIn = TryReadConsoleAccount(out var account, bySid: true) && account is null;
    }

    private static void NoteUnlocked(SessionContext session, long at, PcLock pc = PcLock.Unlocked)
    {
        session.LastPc = pc;
        // LockedSinceDecided compares against this stamp: with UnlockDecidedAt at 100 and
        // _lockedAt at 150 the PC counts as locked since then.
        session.UnlockDecidedAt = at;
    }

    /// <summary>True when the PC has been seen locked since this session last decided the PC was not.</summary>
    private bool LockedSinceDecided(SessionContext session) => Volatile.Read(ref _lockedAt) > session.UnlockDecidedAt;

    /// <summary>
    /// The account of Windows at the console. A machine that cannot say — or a hosting run
    /// that was given no reader — returns false, unlike a machine that answered with no
    /// account.
    /// </summary>
    private bool TryReadConsoleAccount(out WindowsAccount? account, bool bySid = false)
    {
        account = null;
        // The SID read falls back to the account reader when no SID reader was given.
        var reader = bySid ? _consoleSid ?? _consoleAccount : _consoleAccount;
        if (reader is null)
        {
            return false;
        }

        try
        {
            account = reader();
            return true;
        }
        catch (Exception e)
        {
            // Only the exception's type name is logged, not its message.
            _logger.LogWarning("The account of Windows at the console could not be read ({Error})", e.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The accounts of Windows the client claims, and whatever is at the console now,
    /// handed to <see cref="WindowsAccounts.MatchForOpening"/>. A client whose accounts
    /// could not be read matches nothing.
    /// </summary>
    private ConsoleComparison CompareConsole(SessionContext session)
    {
        IReadOnlyList<ClientAccount> claimed;

        try
        {
            claimed = session.Request.ClientWindowsAccounts();
        }
        catch (Exception e)
        {
            _logger.LogWarning("Session {SessionId}: the accounts of Windows of the client could not be read ({Error})",
                session.Request.SessionId, e.GetType().Name);
            // An unreadable client claim gives Unknown with no records and no console account.
            return new(WindowsAccountMatch.Unknown, [], null);
        }

        // The console is read by SID only when every claim carries one.
        var console = TryReadConsoleAccount(out var c, bySid: claimed.All(account => !string.IsNullOrWhiteSpace(account.Account.Sid))) ? c : null;
        // All is true on an empty list, so a client with no claims reads the console by SID.
        return new(WindowsAccounts.MatchForOpening(claimed, console), claimed, console);
    }

    /// <summary>Logs each expired claim that would have matched the console account had it not expired.</summary>
    private void LogExpiredPairs(SessionContext session, ConsoleComparison comparison)
    {
        foreach (var claim in comparison.Records)
        {
            if (claim.ExpiredOn is not { } ended)
            {
                continue;
            }

            // Each expired claim is retried with its expiry removed, to see whether it alone would
            // have matched.
            var current = claim with { ExpiredOn = null };
            if (WindowsAccounts.MatchForOpening([current], comparison.Console) is WindowsAccountMatch.Same)
            {
                // The account key is cut to its first eight characters, or kept whole when
                // shorter.
                _logger.LogInformation("Session {SessionId}: the pair of the console account with the account {Account} expired on {Expired}: locked",
                    session.Request.SessionId, session.Request.Owner?.AccountKey is { } key ? key[..Math.Min(8, key.Length)] : "(none)", ended.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>Who caused a locked-to-unlocked transition, from what the person had just done.</summary>
    private UnlockBy WhoUnlocked(SessionContext session, long unlockAt)
    {
        // The logon window when nobody was signed in, the unlock window otherwise.
        var window = session.NobodySignedIn ? _options.OpenLogonWindow : _options.OpenUnlockWindow;
        // The logon window is used when nobody was signed in, the unlock window otherwise, and the
        // same window goes to GuardBlind.
        return VisibleStart.WhoUnlocked(unlockAt, TypingAtFor(unlockAt), Volatile.Read(ref _physicalAt),
            GuardBlind(session, unlockAt, window), window, _time);
    }

    /// <summary>Whether the guard could not have seen the console for the whole window being waited out.</summary>
    private bool GuardBlind(SessionContext session, long unlockAt, TimeSpan window)
    {
        if (session.GuardWatchingSince is not { } since)
        {
            return true; // It never started watching this session.
        }

        var watched = _time.GetElapsedTime(since, unlockAt);
        // When nobody was signed in, the guard must have watched at least OpenUnlockWindow before
        // the unlock; otherwise at least the window.
        if (watched < (session.NobodySignedIn ? _options.OpenUnlockWindow : window))
        {
            return true; // It began watching not long before the unlock.
        }

        try
        {
            // The guard is asked about the span from the shorter of window and watch time before
            // the unlock up to now. For example, an unlock 1 s ago with a 5 s window and 10 s
            // watched asks about 6 s.
            return _guard.BlindWithin(_time.GetElapsedTime(unlockAt) + Min(window, watched));
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "The input guard could not say whether it saw the PC");
            return true; // An unreadable watch counts as blind.
        }
    }
}
