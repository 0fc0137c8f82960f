/*
 * Holds the side steps the session flow calls: lighting and hiding the placard on the physical
 * outputs, removing virtual displays and running their keepalive timer, pausing and resuming
 * device redirection, and gating remote input and client video. Video and device data are shut
 * together by ShutVideoHeld and reopened only by OpenVideoUnlessHeld, once no unlock hold, pressed
 * disconnect or lost panel remains. The hold and input methods change their flags, the injector
 * and the client under _inputGate, so each sees one consistent picture. Every external step goes
 * through StepAsync or BestEffortAsync, which bound it by a timeout and turn it into a StepFailure
 * or a bool. The monitor-selection methods publish a numbered list of physical outputs and switch
 * the streamed one only on a request that already holds input.
 */
using Microsoft.Extensions.Logging;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>
/// Drives a remote session through its lifecycle.
/// </summary>
/// <remarks>
/// One class, not one per state: the operations share everything, and
/// <see cref="SetState"/> is the only writer of the state, so remote and local
/// events cannot tread on each other's transition.
/// </remarks>
public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    /// <summary>
    /// Returns null when the session may go on and a StepFailure only when RequirePlacard is set.
    /// In the optional mode a missing placard display or implementation, or an unsecured console,
    /// just skips the placard. Both modes first apply the placard topology and then show the
    /// placard.
    /// </summary>
    private async Task<StepFailure?> LightPlacardAsync(SessionContext session)
    {
        var placard = session.Placard;
        if (placard is null || _placard is null)
            return _options.RequirePlacard
                ? Fail("show placard", StepResult.Failure("A physical-screen placard is required but its display or implementation is missing."))
                : null;
        // The placard is lit only on a console whose lock state reads as secure; otherwise the
        // physical outputs are left as they are.
        var secure = ReadLockState().IsSecure;
        if (!secure)
            _logger.LogWarning("The placard is not lit: the session is not locked");
        if (!secure)
            return _options.RequirePlacard
                ? Fail("show placard", StepResult.Failure("The required placard cannot be shown before the console is locked."))
                : null;
        if (_options.RequirePlacard)
        {
            // For this mode (placard) the host owns the physical panel before input
            // can arrive; the computer stays locked.
            var topology = await StepAsync("topology placard", _options.TopologyTimeout,
                ct => _topology.ApplyPlacardAsync(placard, ct), watchLate: true).ConfigureAwait(false);
            if (topology is not null) return topology;
            // Set after the topology step but before showing, so HidePlacardBestEffortAsync still
            // hides a placard whose show step failed or ran late after the outputs were already
            // lit.
            session.PlacardAttempted = true;
            var shown = await StepAsync("show placard", _options.InputTimeout, ct =>
                _placard.ShowAsync(placard, new PlacardContent(session.Request.ClientName, _time.GetUtcNow()), ct), watchLate: true).ConfigureAwait(false);
            if (shown is not null) return shown;
            session.PlacardLit = true;
            _logger.LogInformation("The required placard covers the physical outputs");
            return null;
        }

        // Best-effort placard: light the screen, then show the placard.
        if (!await BestEffortAsync("topology placard", _options.TopologyTimeout,
                ct => _topology.ApplyPlacardAsync(placard, ct)).ConfigureAwait(false))
        {
            // Returns null, so the session goes on with the physical outputs dark.
            _logger.LogWarning("The physical outputs could not be lit with the placard; they stay dark, and any physical input pauses the session");
            return null;
        }
        // Show the screen: without it, a person at the PC does not know that the screen is waiting for them.
        var content = new PlacardContent(session.Request.ClientName, _time.GetUtcNow());
        if (!await BestEffortAsync("show placard", _options.InputTimeout,
                ct => _placard.ShowAsync(placard, content, ct)).ConfigureAwait(false))
        {
            _logger.LogWarning("The placard could not be shown; the physical outputs go dark again");
            // The outputs were lit but show nothing, so the virtual topology is applied again and
            // its result becomes this step's result.
            return await ApplyVirtualTopologyAsync(session).ConfigureAwait(false);
        }

        session.PlacardLit = true;
        _logger.LogInformation("The physical outputs show the placard: a person at the PC presses Enter to sign in there");
        return null;
    }

    /// <summary>
    /// With no session it always calls HideAsync. With a session it hides only when the placard was
    /// lit or attempted, and it clears both flags first, so a second call returns at once.
    /// </summary>
    private async Task HidePlacardBestEffortAsync()
    {
        var session = _session;
        if (_placard is null || session is not null && !session.PlacardLit && !session.PlacardAttempted) return;
        if (session is not null)
        {
            session.PlacardLit = false;
            session.PlacardAttempted = false;
        }
        await BestEffortAsync("hide placard", _options.InputTimeout, _placard.HideAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the best-effort steps, a guard failure is returned to the caller, and the step runs
    /// with watchLate set.
    /// </summary>
    private Task<StepFailure?> SetGuardAsync(InputGuardMode mode) =>
        StepAsync($"input guard {mode}", _options.InputTimeout, ct => _guard.SetModeAsync(mode, ct), watchLate: true);

    private Task<StepFailure?> RemoveDisplaysAsync()
    {
        // The keepalive timer is stopped first, so it does not keep calling KeepAlive on displays
        // that are being removed.
        StopKeepAlive();
        return StepAsync("remove virtual displays", _options.VirtualDisplayTimeout,
            _displays.RemoveAllAsync, watchLate: true);
    }

    /// <summary>
    /// Same removal as RemoveDisplaysAsync, but it only reports success as a bool, for restore
    /// paths that must go on with their other steps.
    /// </summary>
    private Task<bool> RemoveDisplaysBestEffortAsync()
    {
        StopKeepAlive();
        return BestEffortAsync("remove virtual displays", _options.VirtualDisplayTimeout,
            _displays.RemoveAllAsync);
    }

    private Task<bool> StopStreamsBestEffortAsync()
    {
        // _streamEpoch is bumped before the stop, which marks the streams running now as an older
        // generation.
        Interlocked.Increment(ref _streamEpoch);
        return BestEffortAsync("stop streams", _options.StreamTimeout, _streams.StopAsync);
    }

    /// <summary>
    /// The device methods report success at once when no device redirection is configured, so
    /// callers treat its absence like a step that worked.
    /// </summary>
    private Task<bool> StartDevicesBestEffortAsync(RemoteSessionRequest request)
    {
        var devices = _devices;
        return devices is null ? Task.FromResult(true) :
            BestEffortAsync("start device redirection", _options.DeviceTimeout,
                ct => devices.StartAsync(new DeviceSessionStart(request.SessionId, request.ClientName), ct));
    }

    private Task<bool> PauseDevicesBestEffortAsync()
    {
        var devices = _devices;
        return devices is null ? Task.FromResult(true) :
            BestEffortAsync("pause device redirection", _options.DeviceTimeout, devices.PauseAsync);
    }

    private Task<bool> ResumeDevicesBestEffortAsync()
    {
        var devices = _devices;
        return devices is null ? Task.FromResult(true) :
            BestEffortAsync("resume device redirection", _options.DeviceTimeout, devices.ResumeAsync);
    }

    private Task<bool> StopDevicesBestEffortAsync()
    {
        var session = _session;
        var devices = _devices;
        // Stopped once per session: the flag, like PlacardLit, keeps a second
        // call from stopping the redirection again.
        if (devices is null || session is not null && session.DevicesStopped) return Task.FromResult(true);
        // Without a session there is no flag to set, so every such call stops the redirection
        // again.
        if (session is not null) session.DevicesStopped = true;
        return BestEffortAsync("stop device redirection", _options.DeviceTimeout, devices.StopAsync);
    }

    /// <summary>
    /// Replaces any earlier timer. A null or non-positive interval leaves no timer at all. The
    /// timer first fires after one interval and then repeats at that interval, and a KeepAlive
    /// exception is logged instead of escaping the callback.
    /// </summary>
    private void StartKeepAlive()
    {
        StopKeepAlive();
        if (_displays.KeepAliveInterval is not { } every || every <= TimeSpan.Zero) return;
        _keepAliveTimer = _time.CreateTimer(_ =>
        {
            try { _displays.KeepAlive(); }
            catch (Exception exception) { _logger.LogWarning(exception, "Virtual display keepalive failed"); }
        }, null, every, every);
    }

    private void StopKeepAlive()
    {
        _keepAliveTimer?.Dispose();
        _keepAliveTimer = null;
    }

    /// <summary>
    /// Opens input with a fresh epoch from _nextInputEpoch; for example, 4 makes both counters 5.
    /// The increment is checked, so it throws rather than wrap around to 0, the value
    /// DisableRemoteInput uses for closed input.
    /// </summary>
    private void EnableRemoteInput(SessionId sessionId)
    {
        using (_inputGate.EnterScope())
        {
            _inputEpoch = checked(++_nextInputEpoch);
            _positionedInput = new();
            var session = _session;
            // Positioned input is taken only when the session's request carries the
            // PositionedInput feature flag.
            _takesPositionedInput = session is not null && (session.Request.Features & ClientFeatures.PositionedInput) != 0;
            _inputSession = sessionId;
            _clientModifiers = ClientModifiers.None;
            _unlockHold = false;
            _unlockHeldAt = -1;
            // The pointer watch starts after the gate is released, once every input field is set.
            _remoteInputOpen = true;
        }
        StartPointerWatch();
    }

    /// <summary>
    /// Sets the unlock hold. The client's keys are released only when hold is true, HeldForUnlock
    /// read false before the write, and some session holds input.
    /// </summary>
    private void HoldRemoteInput(bool hold)
    {
        using (_inputGate.EnterScope())
        {
            var wasHeld = HeldForUnlock;
            _unlockHold = hold;
            if (!hold || wasHeld || _inputSession is not { } holder) return;
            LetGoOfTheKeysOfTheClient();
        }
    }

    /// <summary>
    /// Acts only in an active, open session whose Who is not Allowed. _unlockHeldAt keeps the
    /// latest hold time: a hold at 40 followed by one at 30 leaves 40. OpenVideoUnlessHeld compares
    /// that time with the moment of its own decision.
    /// </summary>
    private void HoldForUnlock(long at)
    {
        var session = _session;
        if (session is null || !session.Open || session.Who == VisibleWho.Allowed
            || State != HostSessionState.Active)
            return;
        using (_inputGate.EnterScope())
        {
            if (_inputSession is not { } holder) return;
            var wasHeld = HeldForUnlock;
            _unlockHeldAt = Math.Max(_unlockHeldAt, at);
            // Already held: a later decision extends the hold but re-enters nothing.
            if (!wasHeld) LetGoOfTheKeysOfTheClient();
            ShutVideoHeld(session.Request.SessionId);
        }
    }

    private void HoldForDisconnect(SessionId sessionId)
    {
        // Ignored unless the id names the current open session.
        var session = _session;
        if (session is null || !session.Open || session.Request.SessionId != sessionId) return;
        using (_inputGate.EnterScope())
        {
            var wasHeld = HeldForUnlock;
            // This flag blocks OpenVideoUnlessHeld.
            _disconnectPressed = true;
            if (!wasHeld && _inputSession is { } holder) LetGoOfTheKeysOfTheClient();
            ShutVideoHeld(sessionId);
        }
    }

    /// <summary>
    /// Like HoldForDisconnect, but it counts panel losses in _panelLosses, so each loss adds to the
    /// count.
    /// </summary>
    private void HoldForPanel(SessionId sessionId)
    {
        var session = _session;
        if (session is null || !session.Open || session.Request.SessionId != sessionId) return;
        using (_inputGate.EnterScope())
        {
            var wasHeld = HeldForUnlock;
            _panelLosses++;
            if (!wasHeld && _inputSession is { } holder) LetGoOfTheKeysOfTheClient();
            ShutVideoHeld(sessionId);
        }
    }

    /// <summary>
    /// Shuts the client's video without touching who has input.
    /// </summary>
    private void ShutVideo(SessionId sessionId)
    {
        using (_inputGate.EnterScope()) ShutVideoHeld(sessionId);
    }

    /// <summary>
    /// The caller must hold _inputGate. _videoShut makes repeated calls send nothing more, and
    /// device data is paused together with the video.
    /// </summary>
    private void ShutVideoHeld(SessionId sessionId)
    {
        if (_videoShut) return;
        _videoShut = true;
        _client.SetVideo(sessionId, false);
        GateDevicesHeld(false);
    }

    /// <summary>
    /// Opens the client's video once nothing is withholding it.
    /// </summary>
    private void OpenVideoUnlessHeld(SessionId sessionId, long decidedUpTo = -1)
    {
        // For example, with an unlock held at 120, a decision made up to 100 leaves the video
        // shut, since 120 > 100, while one made up to 130 opens it, unless a disconnect or panel
        // hold is pending.
        using (_inputGate.EnterScope())
        {
            // Only the moment it was decided: a panel pulled, or an unlock
            // held, after that decision vetoes it.
            if (!_videoShut || _unlockHeldAt > decidedUpTo || _disconnectPressed || PanelHeld) return;
            _videoShut = false;
            // Devices are resumed before the video is turned back on, the reverse of the order in
            // ShutVideoHeld.
            GateDevicesHeld(true);
            _client.SetVideo(sessionId, true);
        }
    }

    /// <summary>
    /// While video is shut, shuts the client's video or the device data again.
    /// </summary>
    private void ShutAgainIfHeld(SessionId sessionId, bool video)
    {
        using (_inputGate.EnterScope())
        {
            // Repeats one of the two shut actions without touching _videoShut; once the video is
            // open it does nothing.
            if (!_videoShut) return;
            if (video) _client.SetVideo(sessionId, false);
            else GateDevicesHeld(false);
        }
    }

    /// <summary>
    /// Holds and resumes device data without waiting for the step to finish;
    /// a failure is only logged.
    /// </summary>
    private void GateDevicesHeld(bool open)
    {
        // Fire-and-forget: the continuation runs synchronously and logs a fault or a non-success
        // result, while a cancelled task is not logged. The catch below logs a call that throws
        // before it returns a task.
        var devices = _devices;
        if (devices is null) return;
        var step = open ? "resume device redirection" : "pause device redirection";
        try
        {
            var done = open ? devices.ResumeAsync(CancellationToken.None) : devices.PauseAsync(CancellationToken.None);
            done.AsTask().ContinueWith(settled =>
            {
                if (settled.IsFaulted)
                {
                    // The faulted task wraps the step's exception, so InnerException logs the
                    // step's own error.
                    _logger.LogWarning(settled.Exception?.InnerException, "Step '{Step}' failed", step);
                    return;
                }
                if (settled.IsCompletedSuccessfully && !settled.Result.Succeeded)
                    _logger.LogWarning("Step '{Step}' {Status}: {Error}", step, settled.Result.Status, settled.Result.Error);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        catch (Exception exception) { _logger.LogWarning(exception, "Step '{Step}' failed", step); }
    }

    /// <summary>
    /// Clears the tracked client modifiers and then releases every key the injector holds. A
    /// failure is only logged, so the callers under _inputGate go on.
    /// </summary>
    private void LetGoOfTheKeysOfTheClient()
    {
        _clientModifiers = ClientModifiers.None;
        try { _injector.ReleaseAll(); }
        catch (Exception exception) { _logger.LogWarning(exception, "Releasing injected keys failed"); }
    }

    /// <summary>
    /// The pointer watch stops before the gate is taken. All monitor-switch state, the ready timer,
    /// the epoch and the unlock hold are reset even when no session holds input.
    /// </summary>
    private void DisableRemoteInput()
    {
        StopPointerWatch();
        using (_inputGate.EnterScope())
        {
            _remoteInputOpen = false;
            _monitorInputHeld = false;
            _monitorSwitchRequest = 0;
            _lastMonitorRequest = 0;
            _monitorReadyTimer?.Dispose();
            _monitorReadyTimer = null;
            _inputEpoch = 0;
            _unlockHold = false;
            _unlockHeldAt = -1;
            // Only the key release depends on a session holding input.
            if (_inputSession is not { } sessionId) return;
            _inputSession = null;
            _clientModifiers = ClientModifiers.None;
            // Nothing must outlast the session: not a key the client had
            // pressed, not a held button.
            try { _injector.ReleaseAll(); }
            catch (Exception exception) { _logger.LogWarning(exception, "Releasing injected keys failed"); }
        }
    }

    /// <summary>
    /// Runs one setup step under <paramref name="timeout"/> and turns
    /// the outcome into a failure naming <paramref name="name"/>.
    /// </summary>
    /// <param name="watchLate">
    /// <see langword="false"/> for the restore steps, so a late result is not
    /// chased with another attempt.
    /// </param>
    private async Task<StepFailure?> StepAsync(
        string name, TimeSpan timeout,
        Func<CancellationToken, ValueTask<StepResult>> step, bool watchLate = true)
    {
        // Adapts the plain step to the generic RunStepAsync by wrapping its result in a
        // StepResult<bool>; WithoutValue drops that value again before Fail. watchLate defaults to
        // true.
        var result = await RunStepAsync(timeout, async ct =>
        {
            var done = await step(ct).ConfigureAwait(false);
            return new StepResult<bool>(done.Status, done.Succeeded, done.Error);
        }, watchLate).ConfigureAwait(false);
        return result.Succeeded ? null : Fail(name, result.WithoutValue());
    }

    /// <summary>
    /// Best-effort cleanup: reports whether it succeeded, so a whole-host restore
    /// can still finish its other steps when one of them fails.
    /// </summary>
    private async Task<bool> BestEffortAsync(
        string name, TimeSpan timeout,
        Func<CancellationToken, ValueTask<StepResult>> step) =>
        await StepAsync(name, timeout, step, watchLate: false).ConfigureAwait(false) is null;

    /// <summary>
    /// Logs the failed step and builds the failure. isLockStep is false unless a caller passes it,
    /// and no call in this part does.
    /// The reason and the plain flag, when given, are what RollbackAsync ends with and tells the client.
    /// </summary>
    private StepFailure Fail(string step, StepResult result, bool isLockStep = false, EndReason? reason = null, bool plain = false)
    {
        _logger.LogWarning("Step '{Step}' {Status}: {Error}", step, result.Status, result.Error);
        return new StepFailure(step, result.Status, result.Error, IsLockStep: isLockStep, Reason: reason, Plain: plain);
    }

    /// <summary>The only writer of the state.</summary>
    private void SetState(HostSessionState next, EndReason reason, string detail, SessionContext? session = null)
    {
        // Setting the state it already has raises no event.
        var previous = State;
        if (previous == next) return;
        // The write is volatile, so State read on another thread sees the new value.
        Volatile.Write(ref _state, (int)next);

        // Session-scoped: the context decides, not the aggregate state. A
        // client reading the event sees SessionId and Mode at the same instant as
        // the state change.
        session ??= _session;
        // With no session, the event carries a null SessionId and the default Mode.
        var request = session?.Request;
        var change = new SessionStateChange(previous, next, request?.SessionId, reason, detail, _time.GetUtcNow())
        {
            Mode = request?.Mode ?? default,
        };
        _logger.LogInformation(
            "Session state {Previous} -> {Current} ({Reason}: {Detail})",
            previous, next, reason, detail);

        // A handler is the consumer's code, not the orchestrator's concern: one
        // that throws must not skip the rest of the invocation.
        if (StateChanged is { } handlers)
            foreach (var handler in handlers.GetInvocationList().Cast<Action<SessionStateChange>>())
            {
                // Each handler is called on its own, so one that throws is logged and the rest
                // still run.
                try { handler(change); }
                catch (Exception exception) { _logger.LogWarning(exception, "A state change handler failed"); }
            }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>
    /// Requires source switching, a physical-monitor reader, an open session with a one-monitor
    /// layout and exactly one display, a matching id, and both the MonitorSelection and
    /// PositionedInput flags. The mask compare fails when only one of the two flags is set.
    /// </summary>
    public bool CanSelectMonitor(SessionId sessionId) =>
        _streams.CanSwitchSource && _physicalMonitors is not null && _session is { Open: true } session && session.Request is { Layout.Count: 1 } &&
        session.Displays is { Count: 1 } && session.Request.SessionId == sessionId && (session.Request.Features & (ClientFeatures.MonitorSelection | ClientFeatures.PositionedInput)) == (ClientFeatures.MonitorSelection | ClientFeatures.PositionedInput);

    public void OnSelectMonitor(SessionId sessionId, SelectMonitorMessage request)
    {
        var hold = false;
        using (_inputGate.EnterScope())
        {
            if (!CanSelectMonitor(sessionId)) return;
            // Drops a zero id, a sender that does not hold input, and an id not later than the
            // last one by signed difference: after 7, another 7 gives 0 and is dropped, while 8
            // gives 1 and is kept.
            if (request.RequestId == 0 || _inputSession != sessionId || _lastMonitorRequest != 0 && (int)(request.RequestId - _lastMonitorRequest) <= 0) return;
            _lastMonitorRequest = request.RequestId;
            // Input is held only when the session is active, no switch is in flight and no unlock
            // hold applies. Otherwise the event is still queued with hold false, and
            // HandleSelectMonitorAsync answers it Busy.
            if (State == HostSessionState.Active && _monitorSwitchRequest == 0 && !HeldForUnlock)
            {
                _monitorSwitchRequest = request.RequestId;
                _monitorInputHeld = true;
                LetGoOfTheKeysOfTheClient();
                hold = true;
            }
        }
        Enqueue(new SelectMonitorEvent(sessionId, request, hold));
    }
    /// <summary>
    /// Only queues the message; the ready reply is handled with the other queued events.
    /// </summary>
    public void OnMonitorReady(SessionId sessionId, MonitorReadyMessage ready) =>
        Enqueue(new MonitorReadyEvent(sessionId, ready));

    // The first sixteen physical outputs; when the selected source lies past
    // them, it takes the last place, so it is always among the offered sources.
    private static PhysicalMonitor[] AvailableSources(SessionContext session, IReadOnlyList<PhysicalMonitor> monitors)
    {
        var take = monitors.Take(16).ToArray();
        if (monitors.Count > take.Length && session.Displays is { Count: 1 } &&
            !take.Any(m => SameSource(m, session.Displays[0])))
        {
            // For example, with 20 outputs and the streamed source at index 17, the list holds
            // indices 0 to 14 and then 17 in the sixteenth place.
            var enter = monitors.FirstOrDefault(m => SameSource(m, session.Displays[0]));
            if (enter is not null) take[^1] = enter;
        }
        return take;
    }
    /// <summary>
    /// Precondition: Displays is non-null and not empty. A source missing from the list yields 0,
    /// the same index as the first entry.
    /// </summary>
    private static byte SelectedSource(SessionContext session)
    {
        var selected = session.Displays![0];
        for (var i = 0; i < session.SelectionMonitors.Count; i++)
            if (SameSource(session.SelectionMonitors[i], selected))
                return (byte)i;
        return 0;
    }
    private static bool SameSource(PhysicalMonitor monitor, VirtualDisplay display) =>
        monitor.AdapterLuid == display.AdapterLuid && monitor.TargetId == display.TargetId;
    /// <summary>
    /// With changed set, an unchanged list sends nothing and keeps the revision. Without it, the
    /// list is stored and sent under the current revision.
    /// </summary>
    private async Task PublishPhysicalMonitorsAsync(SessionContext session, IReadOnlyList<PhysicalMonitor> monitors, bool changed)
    {
        var available = AvailableSources(session, monitors);
        if (changed && session.SelectionMonitors.SequenceEqual(available)) return;
        session.SelectionMonitors = available;
        // The revision wraps from uint.MaxValue to 1, skipping 0.
        if (changed) session.SelectionRevision = session.SelectionRevision == uint.MaxValue ? 1u : session.SelectionRevision + 1;
        // The message carries sizes as ushort, so a list with an empty result or any size outside
        // 1 to 65535 is stored but not sent.
        if (available.Length == 0 || available.Any(m => m.Width is < 1 or > ushort.MaxValue || m.Height is < 1 or > ushort.MaxValue)) return;
        var catalogue = new PhysicalMonitorsMessage(session.SelectionRevision, SelectedSource(session),
            available.Select((m, i) => new SessionMonitor((byte)i, SessionMessageCodec.LimitText(m.DeviceName, 256), (ushort)m.Width, (ushort)m.Height)).ToArray());
        await BestEffortAsync("notify physical monitors", _options.NotifyTimeout, ct => _client.NotifyPhysicalMonitorsAsync(session.Request.SessionId, catalogue, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks run in order. An unheld request is refused Busy with nothing to release. A held one
    /// is refused StopFailed while inactive or suspended, SelectionChanged on a stale revision, id
    /// or list, StopFailed when the fresh read fails, and SameMonitor for the source already
    /// streamed. A missing display ends the session.
    /// </summary>
    private async Task HandleSelectMonitorAsync(SelectMonitorEvent select)
    {
        if (!CanSelectMonitor(select.SessionId) || _session is not { } session) return;
        var request = select.Request;
        if (!select.Held || State != HostSessionState.Active || SelectionSuspended)
        {
            await RefuseMonitorAsync(session, request, select.Held ? MonitorSelectionStatus.Refused : MonitorSelectionStatus.Busy, select.Held).ConfigureAwait(false);
            return;
        }
        if (request.Revision != session.SelectionRevision || request.MonitorId >= session.SelectionMonitors.Count)
        { await RefuseMonitorAsync(session, request, MonitorSelectionStatus.Stale, release: true).ConfigureAwait(false); return; }
        var chosen = session.SelectionMonitors[request.MonitorId];
        // Reads the outputs afresh, because the published list may no longer match them.
        var fresh = await RunStepAsync(_options.TopologyTimeout, _physicalMonitors!.ReadNowAsync, watchLate: false).ConfigureAwait(false);
        if (fresh.Succeeded is not true
            || fresh.Value is not { } monitors) { await RefuseMonitorAsync(session, request, MonitorSelectionStatus.Refused, true).ConfigureAwait(false); return; }
        if (HasMissingDisplay(session, monitors))
        { await TerminateAsync(EndReason.MonitorsChanged, MonitorsChangedDetail).ConfigureAwait(false); return; }
        if (!session.SelectionMonitors.SequenceEqual(AvailableSources(session, monitors)))
        {
            // The list moved: publish the new revision and refuse this request.
            await PublishPhysicalMonitorsAsync(session, monitors, true).ConfigureAwait(false);
            await RefuseMonitorAsync(session, request, MonitorSelectionStatus.Stale, true).ConfigureAwait(false); return;
        }
        if (SameSource(chosen, session.Displays![0])) { await RefuseMonitorAsync(session, request, MonitorSelectionStatus.Unchanged, true).ConfigureAwait(false); return; }
        // AvailableSources always puts the streamed source in the list, and the comparison above
        // confirmed that list equals SelectionMonitors, so First finds it. The source streamed now
        // is kept as the rollback target before the switch.
        session.SelectionRollback = session.SelectionMonitors.First(m => SameSource(m, session.Displays[0]));
        await ReplaceMonitorAsync(session, request.RequestId, chosen, MonitorSelectionStatus.Changed).ConfigureAwait(false);
    }

    private async Task RefuseMonitorAsync(SessionContext session, SelectMonitorMessage request, MonitorSelectionStatus status, bool release)
    {
        // A released switch keeps no rollback state.
        if (release)
        {
            session.SelectionRollback = null;
            ReleaseMonitorHold(request.RequestId);
        }
        // The reply describes the current selection and the first layout monitor, along with the
        // current InputEpoch.
        var monitor = session.Layout.Monitors[0];
        var result = new MonitorSelectedMessage(request.RequestId, status, SelectedSource(session), new(monitor.Id, monitor.Width, monitor.Height), 0, InputEpoch);
        // A reply that cannot be delivered ends the session, since the client would otherwise keep
        // waiting for it.
        if (!await BestEffortAsync("notify monitor selection", _options.NotifyTimeout, ct => _client.NotifyMonitorSelectedAsync(session.Request.SessionId, result, ct)).ConfigureAwait(false))
            await TerminateAsync(EndReason.Error, "the monitor selection response could not be delivered").ConfigureAwait(false);
    }
}
