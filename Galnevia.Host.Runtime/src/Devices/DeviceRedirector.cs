/*
 * Receives a client's device offers, close notices, print results and requests to close programs,
 * and runs one device scope at a time for the armed session. StartAsync swaps in a new scope under
 * _gate and ends the old one in the background. Handlers read the scope lock-free, then lock its
 * Sync and recheck Ended before touching slots. An accepted offer is prepared outside the lock,
 * then registered and answered Pending under it, then queued for the single creation loop. Pause
 * and resume flip the scope's gate and make every relay, live or still retiring, follow it. An
 * occupied device is answered with the programs in the way and tokens a client can later name to
 * close them.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Galnevia.Audio;
using Galnevia.Host.Core;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>The part of a host that opens the local devices a client lets a session use.</summary>
/// <remarks>
/// <see cref="StartAsync"/> turns it on for a session, <see cref="PauseAsync"/>/<see cref="ResumeAsync"/>
/// follow the session, <see cref="StopAsync"/> turns it off. It keeps the newest version of a
/// <see cref="DeviceOfferMessage"/> per redirect id and makes at most one device per id.
/// </remarks>
public sealed partial class DeviceRedirector : IDeviceRedirection, IDeviceMessageHandler, IAsyncDisposable
{
    /// <summary>
    /// MaxOffersPerWindow is quoted in the Busy answer HandleOffer sends when the scope's offer
    /// limiter refuses an offer.
    /// </summary>
    internal const int MaxOffersPerWindow = 8;
    internal const int MaxCloseRequestsPerWindow = 8;

    /// <summary>Upper limit for creations waiting together. A device can take up to a few seconds to become ready.</summary>
    private const int QueueCapacity = 64;
    internal static readonly TimeSpan OfferWindow = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan CloseRequestWindow = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan KeyframeRequestInterval = TimeSpan.FromMilliseconds(250);

    internal const string CannotTellUseText = "this PC cannot tell when a program uses its camera, which the camera of the client waits for";

    private readonly DeviceBackends _backends;
    private readonly ISessionLock? _sessionLock;
    /// <summary>
    /// _gate serialises replacing _scope together with _generation and _disposed; every other read
    /// of _scope uses Volatile.Read without taking _gate.
    /// </summary>
    private readonly object _gate = new();
    private readonly Task _creationLoop;
    /// <summary>
    /// The current scope, or null between sessions. A reader that got one must still check Ended
    /// under scope.Sync, because StopAsync or StartAsync can end it at any moment.
    /// </summary>
    private DeviceScope? _scope;
    /// <summary>
    /// Set in EndScope, so ReportOf can still answer for the session that ended last.
    /// </summary>
    private DeviceSessionDiagnostics? _lastDiagnostics;
    /// <summary>
    /// Each StartAsync gives the new scope the next value, 1 for the first scope.
    /// </summary>
    private long _generation;
    private bool _disposed;

    internal DeviceCounters Counters { get; } = new();
    /// <param name="backends">The way to open each kind of device.</param>
    /// <param name="channel">The way an answer or an error is moved.</param>
    public DeviceRedirector(DeviceBackends backends, IDeviceChannel channel,
        DeviceRedirectorOptions? options = null, ILogger<DeviceRedirector>? logger = null,
        ISessionLock? sessionLock = null)
    {
        _backends = backends ?? throw new ArgumentNullException(nameof(backends));
        _sessionLock = sessionLock;
        ClientChannel = channel ?? throw new ArgumentNullException(nameof(channel));
        Options = options ?? new DeviceRedirectorOptions();
        // Options are validated before the loop starts, so bad options throw from the constructor
        // with nothing running yet.
        Options.Validate();
        Logger = logger ?? NullLogger<DeviceRedirector>.Instance;
        Time = Options.TimeProvider ?? TimeProvider.System;
        // The one creation loop starts here and reads until DisposeAsync completes the channel;
        // the channel and the removal lists are field initialisers, so they already exist.
        _creationLoop = Task.Run(CreationLoopAsync);
    }

    /// <summary>How an answer or an error is moved.</summary>
    internal IDeviceChannel ClientChannel { get; }
    /// <summary>Where a stopped speaker diagnostic stream is closed. Set by the host.</summary>
    internal HostDiagnosticCapture? DiagnosticCapture { get; set; }

    /// <summary>The live redirected speaker of the session while it is playing, if any.</summary>
    /// <param name="session">The session the sample is asked for.</param>
    internal object? DiagnosticSpeaker(SessionId session)
    {
        // Only a session that is armed and playing has a speaker to sample; a paused, ended or
        // other session gets null.
        var scope = Volatile.Read(ref _scope);
        if (scope is null || !scope.GateOpen || scope.SessionId != session) return null;
        // The slot table is read under Sync, and the first live SpeakerRelay found is returned.
        lock (scope.Sync)
            return scope.Slots.Values.Select(slot => slot.Relay).OfType<SpeakerRelay>().FirstOrDefault(s => s.IsLive);
    }
    internal DeviceRedirectorOptions Options { get; }
    internal ILogger Logger { get; }
    internal TimeProvider Time { get; }

    /// <summary>The session that has devices prepared for it, or <see langword="null"/> when none are.</summary>
    public SessionId? ArmedSessionId => Volatile.Read(ref _scope)?.SessionId;

    /// <summary>Whether devices have been prepared for a session that the host has paused.</summary>
    public bool IsPaused
    {
        get
        {
            // Paused means a scope exists, its gate is closed and it has not ended; with no scope
            // this is false.
            var scope = Volatile.Read(ref _scope);
            return scope is { GateOpen: false, Ended: false };
        }
    }

    /// <summary>The cumulative counts since the host started.</summary>
    public DeviceRedirectorStatistics Statistics => Counters.Snapshot();

    /// <summary>How the redirection of a session has gone, or <see langword="null"/> outside one.</summary>
    /// <param name="sessionId">The session the report is asked for.</param>
    /// <remarks>
    /// The report of the last session stays available after it has stopped, so the host can ask
    /// for it once the service has stopped.
    /// </remarks>
    public DevicesReport? ReportOf(SessionId sessionId)
    {
        // The live scope's diagnostics answer first; the saved ones of the last ended scope answer
        // only when their session id matches, so any other session gets null.
        var scope = Volatile.Read(ref _scope)?.Diagnostics;
        var last = Volatile.Read(ref _lastDiagnostics);
        if (scope is not null && scope.SessionId == sessionId) return scope.Report();
        return last is not null && last.SessionId == sessionId ? last.Report() : null;
    }

    /// <summary>The devices that have been offered to the session, in redirect id order.</summary>
    /// <remarks>
    /// The same set as the statistics, with the name of every one rather than a count, which lets
    /// a caller say the devices of a machine are <em>being used</em> rather than <em>available</em>.
    /// Outside a session the result is empty.
    /// </remarks>
    public IReadOnlyList<RedirectedDeviceInfo> Devices
    {
        get
        {
            var scope = Volatile.Read(ref _scope);
            if (scope is null) return [];
            lock (scope.Sync)
            {
                // Copied inside the lock, which the session worker holds while it edits the slot table.
                return [.. scope.Slots.Values.OrderBy(s => s.RedirectId)
                    .Select(s => new RedirectedDeviceInfo(s.RedirectId, s.Kind, s.State, s.DisplayName))];
            }
        }
    }

    /// <summary>How many devices of one kind are released but not yet finished being released.</summary>
    /// <param name="kind">The kind of device a caller wants to open a local one of.</param>
    /// <remarks>
    /// A caller that opens a local device right after a redirected one was released can ask this
    /// and treat the kind as busy while the count is not zero, without blocking on the release.
    /// </remarks>
    public int Removing(DeviceKind kind)
    {
        // Kinds map to removal lists by their numeric value and only 1 to 4 have one, so any other
        // value reads as nothing being removed. The count also covers given-up opens and creations
        // cancelled by a detach.
        var index = (int)kind;
        if (index is < 1 or > 4) return 0;
        lock (_removalGate) return _removals[index].Count;
    }

    public ValueTask<StepResult> StartAsync(DeviceSessionStart session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        DeviceScope? old;
        // The disposal check and the swap share _gate, so a StartAsync racing DisposeAsync either
        // fails or has its scope ended by the StopAsync there.
        lock (_gate)
        {
            if (_disposed) return ValueTask.FromResult(StepResult.Failure("the redirector is disposed"));
            old = _scope;
            Volatile.Write(ref _scope, new DeviceScope(this, session, ++_generation));
        }
        // The old session is taken away in the background instead of blocking this call.
        if (old is not null) EndScope(old).AsTask();
        Logger.LogInformation("Device redirection armed for session {SessionId}", session.SessionId);
        return ValueTask.FromResult(StepResult.Success);
    }

    public ValueTask<StepResult> PauseAsync(CancellationToken cancellationToken)
    {
        var scope = Volatile.Read(ref _scope);
        if (scope is null) return ValueTask.FromResult(StepResult.Success);
        DeviceRelay[] relays;
        lock (scope.Sync)
        {
            // A second pause, or a pause of an ended scope, succeeds without doing anything.
            if (scope.Ended || !scope.GateOpen) return ValueTask.FromResult(StepResult.Success);
            scope.SetGate(false);
            DiagnosticCapture?.Stop(DiagnosticMediaStopReason.Paused, scope.SessionId);
            // The occupant tokens handed out so far are not honoured after a pause.
            scope.Occupants.Clear();
            // Relays are collected under the lock but reconciled outside it, so a slow device does
            // not hold the slot table.
            relays = ReadyRelays(scope);
        }
        Logger.LogInformation("Device redirection paused for session {SessionId}", scope.SessionId);
        // The caller waits at most PauseTimeout for every relay, retiring ones included, to follow
        // the closed gate.
        return ReconcileAsync(relays, "pause");
    }

    public ValueTask<StepResult> ResumeAsync(CancellationToken cancellationToken)
    {
        var scope = Volatile.Read(ref _scope);
        if (scope is null) return ValueTask.FromResult(StepResult.Success);
        DeviceRelay[] relays;
        var recorded = new List<DeviceSlot>();
        lock (scope.Sync)
        {
            // Resuming an open gate or an ended scope succeeds without doing anything.
            if (scope.Ended || scope.GateOpen) return ValueTask.FromResult(StepResult.Success);
            scope.SetGate(true);
            relays = ReadyRelays(scope);
            // An offer recorded while the gate was closed has been answered but not started, so it
            // is queued now. Every other state is a device in flight or already open.
            foreach (var slot in scope.Slots.Values)
                if (slot.State == DeviceState.Recorded) { slot.State = DeviceState.Queued; recorded.Add(slot); }
        }
        Logger.LogInformation("Device redirection resumed for session {SessionId}, {Recorded} recorded offer(s)", scope.SessionId, recorded.Count);
        // Recorded slots are queued only after the lock is released; when the queue is full such a
        // slot is failed and answered there.
        foreach (var slot in recorded) QueueCreation(scope, slot);
        // The print service, if the session has one, is woken once the gate is open again.
        scope.Printing?.Wake();
        return ReconcileAsync(relays, "resume");
    }

    public ValueTask<StepResult> StopAsync(CancellationToken cancellationToken)
    {
        DeviceScope? scope;
        lock (_gate)
        {
            // Taking the scope and clearing the field under _gate means two concurrent stops end a
            // scope only once; the second sees null and succeeds.
            scope = _scope;
            Volatile.Write(ref _scope, null);
        }
        if (scope is null) return ValueTask.FromResult(StepResult.Success);
        // EndScope has already saved the diagnostics as _lastDiagnostics, so this report also
        // stays available to ReportOf after the stop.
        var result = EndScope(scope);
        var report = scope.Diagnostics.Report();
        Logger.LogInformation("Device outcomes for session {SessionId}: {Offered} offered, {Opened} opened, {Failed} failed",
            scope.SessionId, report?.Offered ?? 0, report?.Opened ?? 0, report?.Failed ?? 0);
        // These totals are cumulative since the host started, not per session.
        var totals = Counters.Snapshot();
        Logger.LogInformation("Device redirection stopped for session {SessionId}: {Offers} offers, {Created} devices made, {Microphone} microphone packets, {Speaker} speaker packets, {Pictures} camera pictures, {Jobs} print jobs sent (totals since the host started)",
            scope.SessionId, totals.Offers.Received, totals.Offers.Created,
            totals.Microphone.PacketsPushed, totals.Speaker.PacketsSent, totals.Camera.FramesPresented,
            totals.Printers.JobsSent);
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Only the first call goes on; later calls return at once, even while the first is
            // still shutting down.
            if (_disposed) return;
            _disposed = true;
        }
        // The flag is set before the stop, so a StartAsync in between fails rather than arming a
        // scope that nothing would end.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        // Completing the writer lets the loop drain what is queued; every queued item now belongs
        // to an ended scope and returns at once in CreateAsync.
        _creations.Writer.TryComplete();
        var clock = Stopwatch.StartNew();
        try
        {
            await _creationLoop.WaitAsync(Options.ShutdownTimeout).ConfigureAwait(false);
            Task[] movements;
            lock (_removalGate) movements = [.. _removals.SelectMany(list => list)];
            // Both waits share one ShutdownTimeout: with 5 s allowed and 3 s spent on the loop,
            // the removals get 2 s. A negative remainder becomes zero, which throws
            // TimeoutException at once unless every removal has already ended.
            var left = Options.ShutdownTimeout - clock.Elapsed;
            await Task.WhenAll(movements).WaitAsync(left > TimeSpan.Zero ? left : TimeSpan.Zero).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Logger.LogWarning("Devices were still being created or removed at shutdown and are left behind");
        }
    }

    /// <summary>Every relay that should follow the gate: the live ones and the ones still being released.</summary>
    private static DeviceRelay[] ReadyRelays(DeviceScope scope) =>
        scope.Slots.Values.Where(s => s.Relay is not null).Select(s => s.Relay!).Concat(scope.Retiring).ToArray();

    private async ValueTask<StepResult> ReconcileAsync(DeviceRelay[] relays, string what)
    {
        // With no relays there is nothing to wait for, which keeps StartEffects cheap for an empty
        // set.
        if (relays.Length == 0) return StepResult.Success;
        try
        {
            // Each Reconcile runs on the thread pool so one blocking device does not stall the
            // others; on timeout they keep running and only the waiting stops.
            await Task.WhenAll(relays.Select(relay => Task.Run(relay.Reconcile))).WaitAsync(Options.PauseTimeout).ConfigureAwait(false);
            return StepResult.Success;
        }
        catch (TimeoutException)
        {
            Logger.LogWarning("The devices did not finish the {What} in time", what);
            return StepResult.Timeout($"the devices did not finish the {what} in time");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "The {What} of the devices failed", what);
            // Awaiting WhenAll rethrows only the first relay exception, and its message becomes
            // the step's failure text.
            return StepResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// The step result is dropped; a timeout or a failure is still logged by ReconcileAsync.
    /// </summary>
    private void StartEffects(DeviceRelay[] relays, string what)
    {
        // The effect of a pause, a stop or a failure is carried out on the device's own thread and
        // does not need to hold the caller back.
        ReconcileAsync(relays, what).AsTask();
    }

    public void OnDeviceOffer(SessionId sessionId, DeviceOfferMessage offer)
    {
        // Every offer counts as received, including replay queries, unarmed offers and offers
        // whose handling throws.
        DeviceCounters.Add(ref Counters.OffersReceived);
        try
        {
            var scope = Volatile.Read(ref _scope);
            // A scope of another session, or one that has ended, is treated like no scope at all.
            if (scope is null || scope.SessionId != sessionId || scope.Ended)
            {
                DeviceCounters.Add(ref Counters.OffersUnarmed);
                Reply(sessionId, offer.RedirectId, DeviceAnswerStatus.Failed, "device redirection is not ready for this session", DeviceFailureCode.ServiceUnavailable);
                return;
            }
            // Replay queries leave the diagnostics alone; a real offer is logged at information
            // only when the diagnostics record returns true for it.
            if ((offer.Flags & DeviceOfferFlags.ReplayOnly) == 0 && scope.Diagnostics.Offer(offer.RedirectId, offer.Kind))
                Logger.LogInformation("Device session {SessionId}: offer {RedirectId} ({Kind}), flags {Flags}, gate {GateOpen}",
                    sessionId, offer.RedirectId, offer.Kind, offer.Flags, scope.GateOpen);
            HandleOffer(scope, offer);
        }
        catch (Exception ex)
        {
            // Any exception still gets the client an Internal answer; a second failure while
            // sending it is only logged, so nothing escapes to the caller.
            Logger.LogError(ex, "The offer for redirect id {RedirectId} could not be handled", offer.RedirectId);
            try { Reply(sessionId, offer.RedirectId, DeviceAnswerStatus.Failed, "the host could not handle the offer", DeviceFailureCode.InternalError); }
            catch (Exception sendEx) { Logger.LogError(sendEx, "The answer for redirect id {RedirectId} could not be sent", offer.RedirectId); }
        }
    }

    public void OnDeviceClose(SessionId sessionId, DeviceCloseMessage close)
    {
        try
        {
            var scope = CurrentScope(sessionId);
            if (scope is null) return;
            // The stage is read before Close records the client's close, so the log shows where
            // the device was when the client gave up.
            var before = scope.Diagnostics.Stage(close.RedirectId);
            scope.Diagnostics.Close(close.RedirectId, close.Reason, close.Detail, "client");
            DeviceRelay? removing;
            lock (scope.Sync)
            {
                // Occupant tokens of the id are dropped even when no slot is left, so tokens of a
                // closed device cannot be spent afterwards.
                scope.Occupants.Remove(close.RedirectId);
                // The slot leaves the table before DetachLocked, so a creation still running finds
                // it gone and gives its device back.
                if (scope.Ended || !scope.Slots.Remove(close.RedirectId, out var slot)) return;
                removing = DetachLocked(scope, slot);
            }
            DeviceCounters.Add(ref Counters.DevicesClosedByClient);
            Logger.LogInformation("Device session {SessionId}: client closed {RedirectId}, reason {Reason}, code {Code}, stage {Stage}",
                sessionId, close.RedirectId, close.Reason, close.Detail, before);
            // A slot that had no relay yet yields null, and there is nothing to reconcile.
            if (removing is not null) StartEffects([removing], "close");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "The close of redirect id {RedirectId} could not be handled", close.RedirectId);
        }
    }

    public void OnPrintJobResult(SessionId sessionId, PrintJobResultMessage result)
    {
        // Print results and delivery reports reach the session's print service, which exists only
        // after a printer was created; otherwise they are dropped.
        try { CurrentScope(sessionId)?.Printing?.OnResult(result); }
        catch (Exception ex) { Logger.LogError(ex, "The result of print job {JobId} could not be handled", result.JobId); }
    }

    public void OnBulkDelivered(SessionId sessionId, object? deliveryTag)
    {
        // The delivery tag is passed on unread.
        try { CurrentScope(sessionId)?.Printing?.OnDelivered(deliveryTag); }
        catch (Exception ex) { Logger.LogError(ex, "A delivery report could not be handled"); }
    }

    private DeviceScope? CurrentScope(SessionId sessionId)
    {
        var scope = Volatile.Read(ref _scope);
        return scope is null || scope.SessionId != sessionId || scope.Ended ? null : scope;
    }

    private void HandleOffer(DeviceScope scope, DeviceOfferMessage offer)
    {
        var id = offer.RedirectId;
        var sessionId = scope.SessionId;

        // The limiter is taken before any validation, so malformed offers and replay queries use
        // up the window as well.
        if (!scope.OfferLimiter.TryAcquire())
        {
            // The client decides how often a control message is sent, so a flood of distinct ids would
            // otherwise create devices until the machine gives out.
            DeviceCounters.Add(ref Counters.OffersRateLimited);
            Reply(sessionId, id, DeviceAnswerStatus.Failed, $"more than {MaxOffersPerWindow} offers in a second", DeviceFailureCode.Busy);
            return;
        }
        // Redirect id 0 is refused as bad parameters and counted as malformed.
        if (id == 0)
        {
            Malformed(sessionId, id, "redirect id 0 is not valid");
            return;
        }

        var kind = offer.Kind;
        if (!Enum.IsDefined(kind))
        {
            // An unknown kind is not a malformed message: a newer client can ask for a device of a
            // kind this host has not got.
            Reply(sessionId, id, DeviceAnswerStatus.Unsupported, "this host does not know this kind of device", DeviceFailureCode.None);
            return;
        }
        var name = DeviceText.Label(kind).ToLowerInvariant();
        if (!Options.IsEnabled(kind))
        {
            Reply(sessionId, id, DeviceAnswerStatus.Unsupported, $"redirection of a {name} is switched off on this host", DeviceFailureCode.DisabledByPolicy);
            return;
        }
        if (!HasBackend(kind))
        {
            Reply(sessionId, id, DeviceAnswerStatus.Unsupported, $"this host cannot redirect a {name}", DeviceFailureCode.UnsupportedSystem);
            return;
        }
        // A camera offer that asks for use reports is refused as Unsupported when the camera
        // backend cannot give them; without that flag any camera backend will do.
        if (kind == DeviceKind.Camera && ((offer.Flags & DeviceOfferFlags.OnDemand) != 0)
            && _backends.Camera is { TellsUse: false })
        {
            Reply(sessionId, id, DeviceAnswerStatus.Unsupported, CannotTellUseText, DeviceFailureCode.ComponentMissing);
            return;
        }

        // A replay query ends here whether or not it matched; only a real offer reaches
        // TryPrepare.
        if (TryReplay(scope, offer)) return;
        // Parsing and negotiating happen before the lock, so a bad re-offer is answered without
        // detaching the device already open under the same id.
        if (!TryPrepare(scope, offer, out var slot, out var problem))
        {
            Malformed(sessionId, id, problem);
            return;
        }
        // The client's buffer may be reused after this call returns, so the offer keeps a copy of its parameters.
        slot.OriginalOffer = offer with { Parameters = offer.Parameters.ToArray() };

        /* The decision and the registration are held together, because two offers for the same id can
          arrive on two reads of the same connection. */
        DeviceFailureCode rejected = default;
        var answer = string.Empty;
        var startNow = false;
        DeviceRelay? finishing = null;
        lock (scope.Sync)
        {
            // The session may have ended between the lock-free read and taking the lock.
            if (scope.Ended)
            {
                rejected = DeviceFailureCode.ServiceUnavailable;
                answer = "the session is ending";
            }
            else if (kind == DeviceKind.Printer && scope.Printing is { IsStopped: true })
            {
                // Once printing has stopped for the session, every further printer offer is
                // refused with TimedOut.
                rejected = DeviceFailureCode.ServiceUnavailable;
                answer = "the client does not take print data";
            }
            else
            {
                scope.Slots.TryGetValue(id, out var previous);
                // Other ids only: with MaxPrinters 2 and printers on ids 3 and 4, a printer offer
                // for id 5 is refused Busy, while a new offer for id 3 sees one other printer and
                // replaces the device on 3.
                var others = scope.Slots.Values.Count(s => s.Kind == kind && s.RedirectId != id);
                var limit = kind == DeviceKind.Printer ? Options.MaxPrinters : 1;
                if (others >= limit)
                {
                    // A slot that is already held by this id does not count against the kind's limit.
                    rejected = DeviceFailureCode.Busy;
                    answer = kind == DeviceKind.Printer ? $"a session has at most {limit} printers"
                        : $"a session has at most one {name}";
                }
                else if (Removing(kind) > 0)
                {
                    // A removal of the kind still running refuses the offer rather than queueing
                    // it; Removing takes _removalGate while scope.Sync is held.
                    rejected = DeviceFailureCode.ServiceUnavailable;
                    answer = $"the {name} that was there before is still being removed";
                }
                else
                {
                    if (previous is not null)
                    {
                        DeviceCounters.Add(ref Counters.DevicesReplaced);
                        // The old device of this id is detached and its removal tracked, so a new
                        // device of the same kind waits in WaitForRemovalsAsync until it has been
                        // given back.
                        finishing = DetachLocked(scope, previous);
                    }
                    // From here a creation of the old slot fails its ReferenceEquals check against
                    // the table and gives its device back.
                    scope.Slots[id] = slot;
                    // A redirect id can be reused for another kind, and the remembered occupants go with the old one.
                    if (scope.Occupants.TryGetValue(id, out var remembered) && remembered.Kind != kind)
                        scope.Occupants.Remove(id);
                    // With the gate closed the offer is answered Pending but only recorded;
                    // ResumeAsync queues it later.
                    slot.State = scope.GateOpen ? DeviceState.Queued : DeviceState.Recorded;
                    startNow = slot.State == DeviceState.Queued;
                    // Answered under the lock and before the creation is queued, so this Pending
                    // always goes out ahead of the slot's own Ready or failure answer.
                    Reply(sessionId, id, DeviceAnswerStatus.Pending, string.Empty, DeviceFailureCode.None);
                }
            }
        }
        // Refusals are sent once the lock is released.
        if (rejected != DeviceFailureCode.None)
        {
            Reply(sessionId, id, DeviceAnswerStatus.Failed, answer, rejected);
            return;
        }
        // The replaced device is reconciled and the new one queued only after the slot table is
        // consistent again.
        if (finishing is not null) StartEffects([finishing], "replacement");
        if (startNow) QueueCreation(scope, slot);
    }

    /// <summary>Answers a query for an offer by sending its last answer again rather than a second device.</summary>
    /// <remarks>
    /// A query keeps the offer's flags apart from <see cref="DeviceOfferFlags.ReplayOnly"/>, which is
    /// how an offer and a query are told apart on the wire without naming one. A query about an id
    /// that was never offered is ignored, so a client cannot create a device just by asking after one.
    /// </remarks>
    private bool TryReplay(DeviceScope scope, DeviceOfferMessage offer)
    {
        // Without the Replay flag this is a real offer, and HandleOffer goes on with it.
        if ((offer.Flags & DeviceOfferFlags.ReplayOnly) == 0) return false;
        DeviceRelay? ready;
        lock (scope.Sync)
        {
            // The query must equal the stored offer once its Replay bit is cleared; an ended
            // scope, a missing, removed or differing slot gets no answer at all.
            if (scope.Ended || !scope.Slots.TryGetValue(offer.RedirectId, out var slot) || slot.Removed
                || !slot.Matches(offer with { Flags = offer.Flags & ~DeviceOfferFlags.ReplayOnly }))
            {
                Logger.LogDebug("Device session {SessionId}: replay query {RedirectId} has no matching live offer", scope.SessionId, offer.RedirectId);
                return true;
            }
            // Ready is replayed only for a slot in state Ready whose relay is live; anything
            // earlier is answered Pending with no parameters.
            ready = slot.State == DeviceState.Ready && slot.Relay is { IsLive: true } live ? live : null;
            // A device that is still being built must not look as if it already exists.
            var parameters = ready is null ? [] : slot.AnswerParameters;
            SendAnswer(scope.SessionId, offer.RedirectId, ready is null ? DeviceAnswerStatus.Pending : DeviceAnswerStatus.Ready, string.Empty, parameters);
        }
        // The relay replays what it announced, outside the lock.
        ready?.ReplayReady();
        Logger.LogDebug("Device session {SessionId}: replayed {RedirectId}, ready {Ready}", scope.SessionId, offer.RedirectId, ready is not null);
        return true;
    }

    /// <summary>
    /// A kind without a backend cannot be redirected, and neither can a kind outside the four.
    /// </summary>
    private bool HasBackend(DeviceKind kind) => kind switch
    {
        DeviceKind.Microphone => _backends.Microphone is not null,
        DeviceKind.Speaker => _backends.Speaker is not null,
        DeviceKind.Camera => _backends.Camera is not null,
        DeviceKind.Printer => _backends.Printers is not null,
        _ => false,
    };

    /// <summary>Reads the parameters and composes the name, without touching any shared state.</summary>
    private bool TryPrepare(DeviceScope scope, DeviceOfferMessage offer,
        [NotNullWhen(true)] out DeviceSlot? slot, [NotNullWhen(false)] out string? problem)
    {
        slot = null;
        problem = null;
        // The span is read only during this call; HandleOffer copies the parameters once the slot
        // exists.
        var parameters = offer.Parameters.Span;
        var name = DeviceText.ComposeName(offer.Kind, offer.Name, scope.SessionId, offer.RedirectId);
        switch (offer.Kind)
        {
            case DeviceKind.Microphone:
            case DeviceKind.Speaker:
            {
                if (!AudioOfferParameters.TryRead(parameters, out var offered))
                {
                    problem = "the audio parameters cannot be read";
                    return false;
                }
                // The microphone is negotiated against the voice profile and the speaker against
                // the sound profile.
                var profile = offer.Kind == DeviceKind.Microphone ? AudioStreamProfile.Voice : AudioStreamProfile.Sound;
                if (!DeviceNegotiation.TrySelectAudio(offered, profile, out var chosen, out problem)) return false;
                // The chosen parameters are stored with the slot in wire form.
                slot = new DeviceSlot(offer.RedirectId, offer.Kind, name, chosen.ToArray());
                return true;
            }
            case DeviceKind.Camera:
            {
                if (!CameraOfferParameters.TryRead(parameters, out var offered))
                {
                    problem = "the camera parameters cannot be read";
                    return false;
                }
                if (!DeviceNegotiation.TrySelectCamera(offered, Options, out var chosen, out problem)) return false;
                // The report of picture use is asked back only where the host can answer it.
                if ((offer.Flags & DeviceOfferFlags.OnDemand) != 0 && _backends.Camera is { TellsUse: true })
                    chosen = chosen with { Flags = chosen.Flags | CameraAnswerFlags.OnDemand };
                // A camera slot also keeps the chosen settings as a value, TellsUse flag included.
                slot = new DeviceSlot(offer.RedirectId, offer.Kind, name, chosen.ToArray()) { Camera = chosen };
                return true;
            }
            case DeviceKind.Printer:
            {
                if (!PrinterOfferParameters.TryRead(parameters, out var offered))
                {
                    problem = "the printer parameters cannot be read";
                    return false;
                }
                if (!DeviceNegotiation.TrySelectPrinter(offered, out var chosen, out problem)) return false;
                // A printer slot keeps what the client offered as a value, next to the chosen set
                // in wire form.
                slot = new DeviceSlot(offer.RedirectId, offer.Kind, name, chosen.ToArray()) { Printer = offered };
                return true;
            }
            default:
                // HandleOffer refuses undefined kinds and kinds without a backend first, so an
                // offer that reaches TryPrepare does not end here.
                problem = "this host does not know this kind of device";
                return false;
        }
    }

    /// <summary>
    /// Every malformed offer is counted and answered Failed with BadParameters.
    /// </summary>
    private void Malformed(SessionId sessionId, byte redirectId, string text)
    {
        DeviceCounters.Add(ref Counters.OffersMalformed);
        Reply(sessionId, redirectId, DeviceAnswerStatus.Failed, text, DeviceFailureCode.MalformedParameters);
    }

    private void Reply(SessionId sessionId, byte redirectId, DeviceAnswerStatus status, string text, DeviceFailureCode code)
    {
        // An answer that carries a reason says what it is in its parameters as well as in its text,
        // so a client that knows the code does not have to compare a string.
        var parameters = code == DeviceFailureCode.None ? [] : new DeviceFailureParameters(code).ToArray();
        SendAnswer(sessionId, redirectId, status, text, parameters);
    }

    private void SendAnswer(SessionId sessionId, byte redirectId, DeviceAnswerStatus status, string text, byte[] parameters)
    {
        // The code is read back from the parameters, so answers built elsewhere, such as the
        // occupant answers, still log and record their reason.
        var code = DeviceFailureParameters.TryRead(parameters, out var carried) ? carried.Code : DeviceFailureCode.None;
        // Diagnostics are recorded only for the current scope of that session; an answer to an
        // unarmed session is only counted and sent.
        var scope = CurrentScope(sessionId);
        if (scope is not null)
        {
            var reported = scope.Diagnostics.Answer(redirectId, status, code);
            Logger.Log(reported ? LogLevel.Information : LogLevel.Debug,
                "Device session {SessionId}: answer {RedirectId}, status {Status}, code {Code}", sessionId, redirectId, status, code);
        }
        // Counts by status; Failed and any status not listed count as failed.
        switch (status)
        {
            case DeviceAnswerStatus.Pending: DeviceCounters.Add(ref Counters.OffersPending); break;
            case DeviceAnswerStatus.Ready: DeviceCounters.Add(ref Counters.OffersReady); break;
            case DeviceAnswerStatus.Unsupported: DeviceCounters.Add(ref Counters.OffersUnsupported); break;
            default: DeviceCounters.Add(ref Counters.OffersFailed); break;
        }
        // A channel that refuses the message yields only a warning; the answer is not sent again.
        if (!ClientChannel.SendControl(sessionId, new DeviceAnswerMessage(redirectId, status, DeviceText.ForMessage(text), parameters)))
            Logger.LogWarning("Device session {SessionId}: answer {RedirectId} ({Status}, {Code}) could not be sent", sessionId, redirectId, status, code);
    }

    private void ReplyFailed(DeviceScope scope, byte redirectId, DeviceKind kind, DeviceFailure failure)
    {
        // Only AlreadyOpen with occupancy details gets the list of programs; any other failure is
        // a plain answer whose status StatusOf derives from the code.
        if (failure.Code != DeviceFailureCode.Occupied || failure.Occupancy is null)
        {
            Reply(scope.SessionId, redirectId, StatusOf(failure.Code), failure.Text, failure.Code);
            return;
        }
        byte[] parameters;
        string answerText;
        try
        {
            (parameters, answerText) = OccupiedAnswer(scope, redirectId, kind, failure.Occupancy);
        }
        catch (ArgumentException ex)
        {
            // A name too long, or more programs than the wire allows in one reason. The client still
            // learns that the device is in use, without the programs.
            Logger.LogWarning(ex, "The programs in the way of device {RedirectId} could not be put into the answer", redirectId);
            Reply(scope.SessionId, redirectId, DeviceAnswerStatus.Failed, failure.Text, DeviceFailureCode.Occupied);
            return;
        }
        SendAnswer(scope.SessionId, redirectId, DeviceAnswerStatus.Failed, answerText, parameters);
    }

    /// <summary>The most distinct programs named in an answer, the rest counted.</summary>
    private const int MaxNamedPrograms = 8;

    /// <summary>The most programs named in the text of an answer.</summary>
    private const int MaxProgramsInText = 3;

    /// <summary>The parameters and the text of an answer that says the device is in use by programs.</summary>
    private (byte[] Parameters, string Text) OccupiedAnswer(DeviceScope scope, byte redirectId, DeviceKind kind,
        DeviceOccupancy occupancy)
    {
        // A program is closable only when the host option allows it and the program may either be
        // asked to close or be ended.
        var allowed = Options.ClientMayCloseCablePrograms;
        bool Closable(Named program) => allowed && (program.Program.MayAskToClose || program.Program.MayEnd);
        // Programs are deduplicated by occupant id, keeping the first; image and name are cleaned
        // for display, and an empty image shows as "unknown".
        var named = occupancy.Programs.DistinctBy(program => program.Id).Select(program =>
        {
            var image = DeviceText.CleanForDisplay(program.Image, QueueCapacity);
            return new Named(program,
                image is { Length: > 0 } ? image : "unknown",
                DeviceText.CleanForDisplay(program.Name, 96));
        }).ToArray();
        // What may be closed comes first as far as the wire allows, and both kinds keep the order they were found in
        var shown = named.OrderBy(program => Closable(program) ? 0 : 1).Take(MaxNamedPrograms).ToArray();
        // OrderBy is stable: with 10 programs of which 3 are closable, shown holds those 3
        // followed by the first 5 others, and 2 are left out.
        var closable = shown.Where(Closable).ToArray();
        // No token is offered to a client unless the PC is known to be unlocked.
        var mayOffer = closable.Length == 0 || LockedText() is null;
        // Every occupied answer starts with the AlreadyOpen failure parameters; the list of
        // programs is appended after them when one is shown.
        var withheld = new DeviceFailureParameters(DeviceFailureCode.Occupied).ToArray();
        var text = OccupiedText(occupancy, named.Length, shown);
        // Holds the token given to each closable program in this answer; a missing entry reads as
        // zero, meaning no token.
        var issued = new Dictionary<OccupantId, uint>();
        var repeated = false;
        string names;
        // A program with a token gets no remark; the others are marked as not to be closed, or as
        // withheld while the PC is not known to be unlocked.
        string Remark(Named program) =>
            issued.GetValueOrDefault(program.Program.Id) != 0 ? string.Empty
            : mayOffer || !closable.Contains(program) ? ", not to be closed"
            : ", no token while the PC is not known to be unlocked";
        lock (scope.Sync)
        {
            OccupantTable? previous = null;
            OccupantTable? table = null;
            // Tokens are issued only while the session is playing; otherwise table stays null,
            // nothing is issued and the stored table of the id is left as it was.
            if (!scope.Ended && scope.GateOpen)
            {
                scope.Occupants.TryGetValue(redirectId, out previous);
                // When tokens may be offered, the id's table is renewed for the closable programs,
                // reusing the previous one of the same kind; when the lock withholds them, an
                // empty table replaces it, so older tokens of the id no longer name anything.
                table = mayOffer
                    ? (previous is not null && previous.Kind == kind ? previous : new OccupantTable(kind)).Renew(
                        closable.Select(program => (program.Program.Id, program.Image)), null)
                    : new OccupantTable(kind);
                foreach (var program in closable) issued[program.Program.Id] = table.TokenOf(program.Program.Id);
            }

            // The client cannot see the tokens, so only the host can say whether a reason has repeated
            names = string.Join(", ", named.Select(program => $"{program.Image} ({program.Program.Id.ProcessId}){Remark(program)}"));
            // repeated compares the whole text, names and remarks included, with what was logged
            // for this id last time, so the same reason again is logged only at debug.
            if (table is not null)
            {
                var identityText = $"{text} [{names}]";
                repeated = previous is not null && previous.Kind == kind && previous.Logged == identityText;
                table.Logged = identityText;
                scope.Occupants[redirectId] = table;
            }
        }
        Logger.Log(repeated ? LogLevel.Debug : LogLevel.Information, "Device {RedirectId} ({Kind}) cannot be made: {Text} [{Programs}]",
            redirectId, kind, text, names);
        // With no program to show, the answer carries only the failure code and the text.
        if (shown.Length == 0)
            return (withheld, text);
        var occupants = new List<DeviceOccupant>(shown.Length);
        foreach (var program in shown)
        {
            var token = issued.GetValueOrDefault(program.Program.Id);
            // Ask and end flags are set only alongside a token, each from what the program allows.
            var flags = token == 0 ? DeviceOccupantFlags.None
                : (program.Program.MayAskToClose ? DeviceOccupantFlags.CanClose : DeviceOccupantFlags.None)
                    | (program.Program.MayEnd ? DeviceOccupantFlags.CanEnd : DeviceOccupantFlags.None);
            occupants.Add(new DeviceOccupant(token, flags, program.Program.Id.ProcessId, program.Image, program.Name));
        }
        var parameters = new DeviceOccupantsParameters(DeviceText.CleanForDisplay(occupancy.Resource, QueueCapacity), occupants).AppendTo(withheld);
        return (parameters, text);
    }

    private static string OccupiedText(DeviceOccupancy occupancy, int total, Named[] shown)
    {
        var resource = DeviceText.CleanForDisplay(occupancy.Resource, QueueCapacity);
        var device = resource is { Length: > 0 } ? resource : "the device";
        var reasons = occupancy.OtherReasons.Select(reason => DeviceText.CleanForDisplay(reason, 256)).Where(reason => reason.Length > 0).ToArray();
        // With no program named, the text falls back to the other reasons, or to a plain "in use
        // by another program".
        if (total == 0) return reasons.Length == 0 ? $"{device} is in use by another program" : $"{device} is in use: {string.Join("; ", reasons)}";
        // Up to three display names are joined as "A", "A and B" or "A, B and C".
        var names = shown.Take(MaxProgramsInText).Select(program => program.Display).ToArray();
        var joined = names.Length == 1 ? names[0] : $"{string.Join(", ", names[..^1])} and {names[^1]}";
        // With 5 programs, all shown: "5 programs, among them A, B and C"; with 10 of which 8 are
        // shown: "10 programs, only 8 of them are listed; among them A, B and C".
        var who = total <= MaxProgramsInText ? joined
            : total <= shown.Length ? $"{total} programs, among them {joined}"
            : $"{total} programs, only {shown.Length} of them are listed; among them {joined}";
        return reasons.Length == 0 ? $"{device} is in use by {who}" : $"{device} is in use by {who}; {string.Join("; ", reasons)}";
    }

    /// <summary>Handles a client's request to close or end a program that holds a device.</summary>
    /// <remarks>
    /// Every request is answered. The work goes off the calling thread, because asking a program
    /// to close may take seconds.
    /// </remarks>
    public void OnDeviceOccupantClose(SessionId sessionId, DeviceOccupantCloseMessage request)
    {
        try
        {
            var scope = CurrentScope(sessionId);
            // The rate limit applies only when a scope exists; a request without one is refused
            // just below as not active.
            if (scope is not null && !scope.CloseRequestLimiter.TryAcquire())
            {
                Answer(sessionId, request, CloseOutcome.Refused(DeviceFailureCode.Busy, TooManyRequestsText));
                return;
            }
            if (scope is null || !scope.GateOpen)
            {
                // The programs last offered are only a promise while devices are prepared and the host
                // is playing, so a request out of time is refused rather than guessed at.
                Logger.LogDebug("The request to {Verb} {Whom} is refused: the session is not active", VerbOf(request), Whom(scope, request));
                Answer(sessionId, request, CloseOutcome.Refused(DeviceFailureCode.AccessDenied, "the session is not active, so no program can be closed now"));
                return;
            }
            if (!Options.ClientMayCloseCablePrograms)
            {
                Logger.LogDebug("The request to {Verb} {Whom} is refused: the host does not allow it", VerbOf(request), Whom(scope, request));
                Answer(sessionId, request, CloseOutcome.Refused(DeviceFailureCode.AccessDenied, "this host does not let a client close programs"));
                return;
            }
            // When TryEnterCloseCheck fails the request is refused Unavailable rather than queued.
            if (!scope.TryEnterCloseCheck())
            {
                Logger.LogDebug("The request to {Verb} {Whom} is refused: other requests are being handled", VerbOf(request), Whom(scope, request));
                Answer(sessionId, request, CloseOutcome.Refused(DeviceFailureCode.ServiceUnavailable, "other requests to close a program are being handled"));
                return;
            }
            // HandleCloseAsync leaves the check once it has decided; if starting the task throws,
            // the check is left here instead so the scope is not stuck.
            try { Task.Run(() => HandleCloseAsync(scope, request)); }
            catch { scope.LeaveCloseCheck(); throw; }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "The request to close a program for redirect id {RedirectId} could not be handled", request.RedirectId);
            try { Answer(sessionId, request, CloseOutcome.Failed(DeviceFailureCode.InternalError, "the host could not handle the request")); }
            catch (Exception sendEx) { Logger.LogError(sendEx, "The result for redirect id {RedirectId} could not be sent", request.RedirectId); }
        }
    }

    private const string TooManyRequestsText = "too many requests to close programs; try again later";

    private async Task HandleCloseAsync(DeviceScope scope, DeviceOccupantCloseMessage request)
    {
        CloseOutcome outcome;
        try
        {
            // The check is left before the answer is sent, so a new request can start as soon as
            // the decision is made, even if sending is slow.
            outcome = await DecideAsync(scope, request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "The request to close a program for redirect id {RedirectId} failed", request.RedirectId);
            outcome = CloseOutcome.Failed(DeviceFailureCode.InternalError, "the host could not close the program");
        }
        finally { scope.LeaveCloseCheck(); }
        try { Answer(scope.SessionId, request, outcome); }
        catch (Exception sendEx) { Logger.LogError(sendEx, "The result for redirect id {RedirectId} could not be sent", request.RedirectId); }
    }

    private static string VerbOf(DeviceOccupantCloseMessage request) => (request.Flags & DeviceOccupantCloseFlags.Force) != 0 ? "end" : "close";

    /// <summary>Which program was named, for the host log, or what was named where it is not one.</summary>
    private static string Whom(DeviceScope? scope, DeviceOccupantCloseMessage request)
    {
        // Token 0, or a token missing from the id's table, is logged as naming no program.
        if (scope is not null) lock (scope.Sync)
            if (request.Token != 0 && scope.Occupants.TryGetValue(request.RedirectId, out var table) && table.TryGet(request.Token, out var entry))
                return $"{entry.Image} (process {entry.Id.ProcessId}, device {request.RedirectId})";
        return $"token {request.Token} of device {request.RedirectId}, which names no program";
    }

    private async Task<CloseOutcome> DecideAsync(DeviceScope scope, DeviceOccupantCloseMessage request)
    {
        // The lock state is asked before every decision, so a lock that came in a moment ago still stops it.
        var locked = LockedText();
        if (locked is not null)
        {
            Logger.LogDebug("The request to {Verb} {Whom} is refused: {Reason}", VerbOf(request), Whom(scope, request), locked);
            return CloseOutcome.Refused(DeviceFailureCode.AccessDenied, locked);
        }
        // Closing refuses overlapping or too frequent closes; any other verdict lets this one go
        // ahead, and only then is End owed.
        switch (scope.Closing.TryBegin())
        {
            case OccupantCloseVerdict.Busy:
                Logger.LogDebug("The request to {Verb} {Whom} is refused: another is being handled", VerbOf(request), Whom(scope, request));
                return CloseOutcome.Refused(DeviceFailureCode.ServiceUnavailable, "another program is being closed; try again in a moment");
            case OccupantCloseVerdict.TooMany:
            case OccupantCloseVerdict.TooSoon:
                Logger.LogDebug("The request to {Verb} {Whom} is refused: too many requests", VerbOf(request), Whom(scope, request));
                return CloseOutcome.Refused(DeviceFailureCode.Busy, TooManyRequestsText);
        }

        // The request waits at most OccupantCloseDeadline for the outcome; a close that takes longer
        // is left to finish on its own.
        var task = CloseAsync(scope, request);
        // The wait uses the options' TimeProvider and ends early when the scope is cancelled; a
        // cancellation while the scope has not ended is not caught here and reaches
        // HandleCloseAsync as an Internal failure.
        try { return await task.WaitAsync(Options.OccupantCloseDeadline, Time, scope.Cancellation.Token).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            // The check carries on on its own thread and its answer is not taken, so a program that
            // answers only later may still be closed.
            Logger.LogWarning("The request to {Verb} {Whom} did not end in {Seconds} s and is left to finish",
                VerbOf(request), Whom(scope, request), Options.OccupantCloseDeadline.TotalSeconds);
            return CloseOutcome.Failed(DeviceFailureCode.ServiceUnavailable, "the host did not finish closing the program in time");
        }
        catch (OperationCanceledException) when (scope.Ended)
        {
            Logger.LogInformation("The request to {Verb} {Whom} is given up: the session has ended", VerbOf(request), Whom(scope, request));
            return CloseOutcome.Refused(DeviceFailureCode.AccessDenied, "the session has ended");
        }
        finally
        {
            // End runs on every path after a successful begin, a timeout included, so a close that
            // is left running does not block the next one.
            scope.Closing.End();
            // A close still running gets a continuation that reads its exception if it faults, so
            // that exception is observed.
            if (!task.IsCompleted) task.ContinueWith(static t => t.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    private async Task<CloseOutcome> CloseAsync(DeviceScope scope, DeviceOccupantCloseMessage request)
    {
        OccupantTable.Entry? entry = null;
        // Token 0 never names a program; any other token is looked up in the id's current table,
        // which a pause or a newer answer for the id may have replaced.
        lock (scope.Sync) if (request.Token != 0 && scope.Occupants.TryGetValue(request.RedirectId, out var table)) table.TryGet(request.Token, out entry);
        if (entry is null)
        {
            Logger.LogWarning("The request to {Verb} {Whom} is refused: the host did not name it", VerbOf(request), Whom(scope, request));
            return CloseOutcome.Refused(DeviceFailureCode.NoSuchDevice, "the host did not name this program");
        }
        var force = (request.Flags & DeviceOccupantCloseFlags.Force) != 0;
        var verb = VerbOf(request);
        // Without a closer backend nothing can be closed, and the client is told so with a
        // TimedOut detail.
        if (_backends.OccupantCloser is not { } closer)
            return CloseOutcome.Failed(DeviceFailureCode.ServiceUnavailable, "this host cannot close programs");
        var cancel = scope.Cancellation.Token;
        Logger.LogInformation("The client asks to {Verb} {Image} (process {ProcessId}), which is in the way of device {RedirectId}",
            verb, entry.Image, entry.Id.ProcessId, request.RedirectId);
        var look = await closer.LookAsync(entry.Id, cancel).ConfigureAwait(false);
        Logger.LogInformation("{Image} (process {ProcessId}): {Standing}, {Detail}", entry.Image, entry.Id.ProcessId, look.Standing, look.Detail);
        // The program is asked about again here rather than trusted from the offer: rules and the
        // state of the machine can change over the time it takes to close a program.
        switch (look.Standing)
        {
            case OccupantStanding.Gone:
                Spend(scope, request);
                return CloseOutcome.Gone("the program has ended or no longer uses the device");
            case OccupantStanding.Unknown:
                return CloseOutcome.Failed(DeviceFailureCode.ServiceUnavailable, "the host could not tell whether the program still uses the device");
        }
        // A plain close needs MayAskToClose and a forced one MayEnd, both as the fresh look
        // reports them.
        if (!force ? !look.MayAskToClose : !look.MayEnd)
        {
            Logger.LogWarning("The request to {Verb} {Image} (process {ProcessId}) is refused: the rules of the host do not allow it",
                verb, entry.Image, entry.Id.ProcessId);
            return CloseOutcome.Refused(DeviceFailureCode.AccessDenied, $"the host does not let a client {verb} this program");
        }
        // The gate and the lock are checked again right before acting, because the look above
        // awaited and may have taken a while.
        if (!scope.GateOpen || scope.Ended)
            return CloseOutcome.Refused(DeviceFailureCode.AccessDenied, "the session is not active, so no program can be closed now");
        var locked = LockedText();
        if (locked is not null)
            return CloseOutcome.Refused(DeviceFailureCode.AccessDenied, locked);
        // StillRunning, Refused and Failed leave the token in place, so the client can name it
        // again, for instance with Force.
        var outcome = force
            ? await EndAsync(closer, entry, cancel).ConfigureAwait(false)
            : await AskAsync(closer, entry, cancel).ConfigureAwait(false);
        Logger.LogInformation("The request to {Verb} {Image} (process {ProcessId}) ended as {Status}: {Text}",
            verb, entry.Image, entry.Id.ProcessId, outcome.Status, outcome.Text);
        // A program that has closed or gone no longer needs its token.
        if (outcome.Status is DeviceOccupantCloseStatus.Closed or DeviceOccupantCloseStatus.Gone) Spend(scope, request);
        return outcome;
    }

    /// <summary>Asks the program to close itself and says whether it did.</summary>
    private async Task<CloseOutcome> AskAsync(IOccupantCloser closer, OccupantTable.Entry entry, CancellationToken cancellationToken)
    {
        // An accepted ask is followed by a wait of up to OccupantExitTimeout; a program still
        // there afterwards is StillRunning rather than a failure.
        switch (await closer.AskToCloseAsync(entry.Id, cancellationToken).ConfigureAwait(false))
        {
            case OccupantAsk.Asked:
                return await closer.WaitForExitAsync(entry.Id, Options.OccupantExitTimeout, cancellationToken).ConfigureAwait(false)
                    ? CloseOutcome.Closed("the program has closed")
                    : CloseOutcome.StillRunning("the program was asked to close and is still running");
            case OccupantAsk.NoWindow:
                return CloseOutcome.StillRunning("the program has no window to ask to close");
            case OccupantAsk.Gone:
                return CloseOutcome.Gone("the program has ended or no longer uses the device");
            default:
                return CloseOutcome.Refused(DeviceFailureCode.AccessDenied, $"the host does not let a client close this program");
        }
    }

    /// <summary>Ends the program and says whether it went.</summary>
    private async Task<CloseOutcome> EndAsync(IOccupantCloser closer, OccupantTable.Entry entry, CancellationToken cancellationToken)
    {
        // After an end the program has OccupantExitTimeout to go; one still there is an Internal
        // failure, unlike a program that declined an ask.
        switch (await closer.EndAsync(entry.Id, cancellationToken).ConfigureAwait(false))
        {
            case OccupantEnd.Ended:
                return await closer.WaitForExitAsync(entry.Id, Options.OccupantExitTimeout, cancellationToken).ConfigureAwait(false)
                    ? CloseOutcome.Closed("the program has been ended")
                    : CloseOutcome.Failed(DeviceFailureCode.InternalError, "the program is still running after it was ended");
            case OccupantEnd.Gone:
                return CloseOutcome.Gone("the program has ended or no longer uses the device");
            case OccupantEnd.AccessDenied:
                return CloseOutcome.Failed(DeviceFailureCode.AccessDenied, "the system refused to end the program");
            default:
                return CloseOutcome.Refused(DeviceFailureCode.AccessDenied, $"the host does not let a client end this program");
        }
    }

    /// <summary>Spends the token the request named, so it cannot be used again.</summary>
    private static void Spend(DeviceScope scope, DeviceOccupantCloseMessage request)
    {
        lock (scope.Sync) if (scope.Occupants.TryGetValue(request.RedirectId, out var table)) table.Spend(request.Token);
    }

    /// <returns>The text to answer with, or <see langword="null"/> when the PC is known to be unlocked.</returns>
    private string? LockedText()
    {
        if (_sessionLock is null)
            return "the host cannot tell whether the PC is locked, so no program can be closed";
        try
        {
            // Only a positive IsKnownUnlocked lets a close go ahead; a state that merely does not
            // report locked still refuses.
            if (_sessionLock.IsKnownUnlocked()) return null;
            return _sessionLock.GetState().IsLocked
                ? "the PC is locked, so no program can be closed now"
                : "the host cannot tell whether the PC is locked, so no program can be closed";
        }
        catch (Exception ex)
        {
            // A state that cannot be read refuses as well.
            Logger.LogWarning(ex, "The lock state of the PC could not be read");
            return "the host cannot tell whether the PC is locked, so no program can be closed";
        }
    }

    private void Answer(SessionId sessionId, DeviceOccupantCloseMessage request, CloseOutcome outcome)
    {
        // The result echoes the request's redirect id and token so the client can match it; a send
        // that fails is only logged at debug.
        if (!ClientChannel.SendControl(sessionId, new DeviceOccupantResultMessage(request.RedirectId, request.Token, outcome.Status, outcome.Detail, DeviceText.ForMessage(outcome.Text))))
            Logger.LogDebug("The {Status} result for redirect id {RedirectId} could not be sent", outcome.Status, request.RedirectId);
    }
}
