/*
 * Tracks each local device of one remote session from its offer through the host's answers to its
 * final state, and sends the control messages that go with each step. Every state change happens
 * under one gate. Messages to the host are collected under the gate and sent after it is released,
 * while user-interface events and trace lines are queued to a single notification loop that runs
 * them in order. Start must come first: before it, every handler returns early. Tick then drives
 * the retries and deadlines, and ShutdownAsync closes whatever is still live, waits for the
 * devices and printing, and drains the notification queue.
 */
using Galnevia.Crypto.Tickets;
using Galnevia.Diagnostics;
using Galnevia.Audio;
using Galnevia.Media;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Galnevia.Client.Core.Devices;

/// <summary>Owns the devices of one session: the offers, the answers, the lifetime, the failures.</summary>
internal sealed class DeviceManager
{
    /// <summary>
    /// The transport and clock of the session; its SendControl carries offers and closes, and
    /// NowMicros gives every timestamp used here.
    /// </summary>
    private readonly IDeviceSession _session;
    private readonly DeviceCounters _counters;
    private readonly RemoteSessionOptions _options;
    /// <summary>
    /// The device permissions of the accepted ticket; Start tests each device's kind against these
    /// flags before offering it.
    /// </summary>
    private readonly Galnevia.Crypto.Tickets.TicketGrants _grants;
    /// <summary>
    /// Stays null when no printer was chosen, so every print handler drops its message and counts
    /// it.
    /// </summary>
    private readonly PrintJobReceiver _printing;
    /// <summary>
    /// Read by the print handlers without the gate, so it is volatile; it is true only between
    /// Start and the end of the session.
    /// </summary>
    private volatile bool _printOpen;
    /// <summary>
    /// Guards every field below and the mutable state of every device.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<RedirectedDevice> _devices = new();
    /// <summary>
    /// Indexed directly by the byte redirect id that the host sends back; it is written only in the
    /// constructor, so the keyframe and audio paths read it without the gate.
    /// </summary>
    private readonly RedirectedDevice?[] _byId = new RedirectedDevice?[256];
    /// <summary>
    /// Holds the off-lock work, status events, occupant results and trace lines, which one reader
    /// runs in the order it was written.
    /// </summary>
    private readonly Channel<Action> _notifications = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Replaced by the running loop in Start; ShutdownAsync waits on it after completing the
    /// channel.
    /// </summary>
    private Task _notifier = Task.CompletedTask;

    /// <summary>
    /// _active is true while the host shows the session; only then do devices flow and active time
    /// accrue.
    /// </summary>
    private bool _started, _ended, _active;
    /// <summary>
    /// These three drive the one-time answer timeout in Tick: at least one offer sent, no answer of
    /// any kind seen, timeout not yet raised.
    /// </summary>
    private bool _offered, _anyAnswer, _unsupportedRaised;
    /// <summary>
    /// The clock value when Start sent the offers, in microseconds; the answer timeout is measured
    /// from it in wall time.
    /// </summary>
    private long _firstOfferAt;
    /// <summary>
    /// Active time is the sum of finished active spans plus the current one; ready deadlines are
    /// measured in it, so they stand still while the session is inactive.
    /// </summary>
    private long _activeTotal, _activeSince;
    /// <summary>
    /// Limits the trace lines about ignored answers to the first eight per manager.
    /// </summary>
    private int _ignoredTraced;
    /// <summary>
    /// Set from the host features in Start; when true, Tick replays offers halfway to the ready
    /// deadline and the answer timeout is never raised.
    /// </summary>
    private bool _canReplayOffers;

    /// <summary>The pause before a device the host called busy is offered again.</summary>
    internal static readonly TimeSpan BusyRetryInterval = TimeSpan.FromSeconds(3);

    /// <summary>The first pause before a device held by another program is offered again; the backoff stops at 30 seconds.</summary>
    internal static readonly TimeSpan OccupiedRetryInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A device may be re-offered after this many busy answers; the next busy answer finishes it as
    /// failed.
    /// </summary>
    internal const int MaxBusyRetries = 5;
    private const string HostUnsupportedText = "the host does not support device redirection";
    private const string PlanText = "plan";
    private const string NoAnswerToCloseText = "the host did not answer the request to close the program";
    /// <summary>
    /// Shown to the user when an on-demand device is closed because the host cannot send demands.
    /// </summary>
    internal const string HostKeepsDeviceOnText =
        "the remote PC has an older Galnevia that would keep it on for the whole session; update Galnevia there to use it";
    /// <summary>
    /// Sent to the host in the close message for the same case.
    /// </summary>
    private const string HostKeepsDeviceOnForHost =
        "the client opens this device only on demand, which this host does not tell";

    private DeviceManager(
        DeviceRedirectionOptions choice,
        IDeviceSession session,
        DeviceCounters counters,
        RemoteSessionOptions options,
        Galnevia.Crypto.Tickets.TicketGrants grants)
    {
        _session = session;
        _counters = counters;
        _options = options;
        _grants = grants;
        // Redirect ids start at 1 and follow a fixed order: microphone, camera, speaker, then
        // printers. With only a speaker and two printers, the speaker gets 1 and the printers get
        // 2 and 3.
        byte next = 1;
        if (choice.Microphone is { } microphone)
        {
            Add(new MicrophoneRedirection(next++, microphone, session, counters));
        }

        if (choice.Camera is { } camera)
        {
            Add(new CameraRedirection(next++, camera, session, counters, options));
        }

        if (choice.Speaker is { } speaker)
        {
            Add(new SpeakerRedirection(next++, speaker, counters, session));
        }

        foreach (IPrinterDevice printer in choice.Printers)
        {
            Add(new PrinterRedirection(next++, printer, choice.MaxCopies));
        }

        // The print receiver finds its printer through the id table and replies through the
        // control channel.
        if (_devices.Any(device => device is PrinterRedirection))
        {
            _printing = new PrintJobReceiver(
                id => _byId[id] as PrinterRedirection,
                message => session.SendControl(message),
                choice,
                session.NowMicros,
                counters);
        }
    }

    /// <summary>Builds the manager of the enabled devices, or <see langword="null"/> when none is enabled.</summary>
    public static DeviceManager? Create(
        DeviceRedirectionOptions? choice,
        IDeviceSession session,
        DeviceCounters counters,
        RemoteSessionOptions options,
        Galnevia.Crypto.Tickets.TicketGrants grants)
    {
        // A missing choice, or one with no enabled device, yields no manager, and Validate is not
        // called.
        if (choice is null || !choice.HasDevices)
        {
            return null;
        }

        choice.Validate();
        return new DeviceManager(choice, session, counters, options, grants);
    }

    /// <summary>Reads the devices at one moment. Rows do not share mutable state.</summary>
    public IReadOnlyList<DeviceStatus> Snapshot()
    {
        // Each row is a fresh status built under the gate, so the list reflects one moment.
        lock (_gate)
        {
            var snapshot = new List<DeviceStatus>();
            foreach (RedirectedDevice device in _devices)
            {
                snapshot.Add(ToStatus(device));
            }

            return snapshot.AsReadOnly();
        }
    }

    /// <summary>The number of devices, how many became ready, and the problems they recorded.</summary>
    public DevicesReport Report()
    {
        lock (_gate)
        {
            // Devices without a recorded problem have a null DiagnosticProblem, and OfType drops
            // those.
            string[] problems = _devices.Select(device => device.DiagnosticProblem).OfType<string>().ToArray();
            return new DevicesReport(
                _devices.Count,
                _devices.Count(device => device.WasReady),
                problems.Length,
                problems);
        }
    }

    /// <summary>
    /// Sends the offers once the control channel is open. Any device the configuration cannot offer is closed here,
    /// with its reason, before the host is asked.
    /// </summary>
    public void Start(HostFeatures hostFeatures = HostFeatures.None)
    {
        // The offers are collected under the gate and sent after it is released, so SendControl
        // never runs while the gate is held.
        var offers = new List<DeviceOfferMessage>();
        lock (_gate)
        {
            // Start takes effect only once, and never after the session has ended.
            if (_started || _ended)
            {
                return;
            }

            _started = true;
            _canReplayOffers = hostFeatures.HasFlag(HostFeatures.DeviceOfferReplay);
            // Print messages are accepted only from here on.
            _printOpen = true;
            long now = _session.NowMicros();
            _firstOfferAt = now;
            // The notification loop starts here, so the events queued from now on are delivered.
            _notifier = Task.Run(NotifyLoopAsync);
            foreach (RedirectedDevice device in _devices)
            {
                if ((_grants & GrantOf(device.Kind)) == 0)
                {
                    // Not in the accepted ticket: the device is disabled for this session and the host
                    // is never asked for it. The plan reason keeps it out of the problem report.
                    Trace($"the {device.Kind} {device.RedirectId}: not in the ticket of the session, not offered");
                    FinishLocked(device, DeviceState.Unsupported, DeviceFailureCode.None, PlanText, PlanText);
                    continue;
                }

                // A device that could not build its offer fails here with its build error.
                if (device.Offer is null)
                {
                    FinishLocked(
                        device,
                        DeviceState.Failed,
                        DeviceFailureCode.InternalError,
                        device.BuildError ?? "the device cannot be offered",
                        "offer");
                    continue;
                }

                // A failure reported before Start was kept by OnDeviceFailure and is applied now,
                // with the stage the device recorded.
                if (device.EarlyFailure is { } earlyFailure)
                {
                    FinishLocked(device, DeviceState.Failed, DeviceFailureCode.InternalError, earlyFailure, device.FailureStage);
                    continue;
                }

                // The offer time is recorded in active time, so the ready deadline counts only the
                // time the session is shown.
                device.OfferedAtActive = ActiveNow(now);
                Trace(device, "offer", device.State, DeviceFailureCode.None);
                offers.Add(device.Offer);
            }

            // With no offer sent, Tick never raises the answer timeout.
            _offered = offers.Count > 0;
        }

        foreach (DeviceOfferMessage offer in offers)
        {
            _session.SendControl(offer);
        }
    }

    /// <summary>Freezes every deadline while the session is not active, and lets the devices flow only while it is.</summary>
    public void OnSessionState(bool active)
    {
        // Exceptions are swallowed here, so the caller of a session-state change never sees one.
        try
        {
            lock (_gate)
            {
                if (!_ended)
                {
                    // Recomputes every device's flow gate and starts or stops accruing active
                    // time.
                    SetActiveLocked(active, _session.NowMicros());
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Tells every live device that the session is over.</summary>
    public void OnSessionEnded()
    {
        try
        {
            lock (_gate)
            {
                if (_ended)
                {
                    return;
                }

                // The last active span is added to the total before the session is marked ended.
                SetActiveLocked(false, _session.NowMicros());
                _ended = true;
                // Devices are not finished here; ShutdownAsync closes those still live, and the
                // print data is dropped from now on.
                _printOpen = false;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Applies the answer of the host to an offer.</summary>
    public void OnAnswer(DeviceAnswerMessage answer)
    {
        // A close and a re-offer can result from one answer; both are built under the gate and
        // sent after it.
        DeviceCloseMessage? close = null;
        DeviceOfferMessage? parkedReplay = null;
        lock (_gate)
        {
            if (!_started || _ended)
            {
                return;
            }

            // Any answer, even one ignored below, stops the answer timeout in Tick from firing.
            _anyAnswer = true;
            RedirectedDevice? device = _byId[answer.RedirectId];
            // Answers are taken only for a known, live, unparked device that is still Offered or
            // Pending; anything else is counted and otherwise dropped.
            if (device is null || device.IsFinal || device.WaitsForOccupant || device.State is not (DeviceState.Offered or DeviceState.Pending))
            {
                Interlocked.Increment(ref _counters.AnswersIgnored);
                // The counter keeps growing, but only the first eight ignored answers are traced.
                if (_ignoredTraced++ < 8)
                {
                    Trace($"ignored answer id={answer.RedirectId} status={answer.Status} "
                        + $"current={device?.State.ToString() ?? "unknown"} parked={device?.WaitsForOccupant ?? false}");
                }

                return;
            }

            switch (answer.Status)
            {
                case DeviceAnswerStatus.Pending:
                    // Pending moves an Offered device to Pending. A second Pending answer is
                    // counted as ignored, while a device with recorded occupants keeps its state
                    // and nothing is counted.
                    if (device.Occupants is null && device.State == DeviceState.Offered)
                    {
                        Transition(device, DeviceState.Pending, DeviceFailureCode.None, DeviceText.Clean(answer.Text));
                    }
                    else if (device.Occupants is null)
                    {
                        Interlocked.Increment(ref _counters.AnswersIgnored);
                    }

                    break;
                case DeviceAnswerStatus.Ready:
                    // The host's chosen parameters must match what was offered; failure holds the
                    // reason when they do not.
                    if (device.TryConfigure(answer.Parameters.Span, out var failure))
                    {
                        // An on-demand device needs the host to send demands; without them it
                        // would stay open for the whole session, so it is closed with a reason for
                        // each side.
                        if (device.OnDemand && !device.HostTellsDemand)
                        {
                            // The host is too old to send the demand; holding the device open all session would defeat
                            // the whole point of on-demand opening. It is closed instead, and the user finds out why.
                            FinishLocked(device, DeviceState.Closed, DeviceFailureCode.None, HostKeepsDeviceOnText, "demand-negotiation");
                            close = new DeviceCloseMessage(device.RedirectId, DeviceCloseReason.None, DeviceFailureCode.None, HostKeepsDeviceOnForHost);
                            break;
                        }

                        Transition(device, DeviceState.Ready, DeviceFailureCode.None, DeviceText.Clean(answer.Text));
                    }
                    else
                    {
                        // A configuration that was not offered closes the device as a protocol
                        // error and records a diagnostic problem.
                        string reason = "the host selected a configuration that was not offered: " + failure;
                        FinishLocked(device, DeviceState.Closed, DeviceFailureCode.MalformedParameters, reason, "configuration");
                        close = new DeviceCloseMessage(device.RedirectId, DeviceCloseReason.Error, DeviceFailureCode.MalformedParameters, DeviceText.ForMessage(reason));
                    }

                    break;
                case DeviceAnswerStatus.Unsupported:
                    // The failure code is read from the answer parameters and falls back to None
                    // when they cannot be read.
                    FinishLocked(device, DeviceState.Unsupported, ReadFailureCode(answer), DeviceText.Or(answer.Text, "the host does not redirect this device"), "host-answer");
                    break;
                case DeviceAnswerStatus.Failed:
                    DeviceFailureCode code = ReadFailureCode(answer);
                    // Occupied is never final; the device is parked and offered again after a
                    // backoff.
                    if (code == DeviceFailureCode.Occupied)
                    {
                        // Parked, not failed: the device is held by other software on the host, and the occupants
                        // say who.
                        parkedReplay = ParkLocked(device, answer);
                        break;
                    }

                    // Busy answers are retried every 3 seconds up to five times. If the host
                    // answers busy at time t, the device is offered again at the first tick at or
                    // after t plus 3,000,000 microseconds; the sixth busy answer ends it as
                    // failed.
                    if (code == DeviceFailureCode.Busy && device.BusyRetries < MaxBusyRetries)
                    {
                        device.BusyRetries++;
                        // Zero in RetryAtMicros means no retry is scheduled, so the value is held
                        // at 1 or more.
                        device.RetryAtMicros = Math.Max(1, _session.NowMicros() + ToMicros(BusyRetryInterval));
                        Transition(device, DeviceState.Offered, code, DeviceText.Or(answer.Text, "the host is busy") + "; the device is offered again in a moment");
                        break;
                    }

                    // Every other failure code, or a busy answer past the retry limit, is final.
                    FinishLocked(device, DeviceState.Failed, code, DeviceText.Or(answer.Text, "the host could not create the device"), "host-answer");
                    break;
            }
        }

        // The close is sent before the re-offer; at most one of them is set by a single answer.
        if (close is not null)
        {
            _session.SendControl(close);
        }

        if (parkedReplay is not null)
        {
            _session.SendControl(parkedReplay);
        }
    }

    /// <summary>Applies the answer of the host to a request to close the program that uses a device.</summary>
    public void OnOccupantResult(DeviceOccupantResultMessage result)
    {
        DeviceOfferMessage? replay = null;
        lock (_gate)
        {
            if (!_started || _ended)
            {
                return;
            }

            RedirectedDevice? device = _byId[result.RedirectId];
            // A result counts only if it is for a live device with an outstanding request whose
            // program token matches; late or stray results are counted as ignored.
            if (device is null || device.IsFinal || device.OccupantRequest is not { } request || request.Program.Token != result.Token)
            {
                Interlocked.Increment(ref _counters.AnswersIgnored);
                return;
            }

            // Clearing the request lets the user send another one, and keeps Tick from reporting a
            // timeout for it.
            device.OccupantRequest = null;
            NotifyResult(new DeviceOccupantResult(
                device.RedirectId,
                request.Program,
                request.Force,
                result.Status,
                result.Detail,
                DeviceText.Clean(result.Text)));
            // Only these two outcomes end the backoff at once; any other outcome leaves the parked
            // device to its scheduled retry.
            if (result.Status is DeviceOccupantCloseStatus.Closed or DeviceOccupantCloseStatus.Refused)
            {
                replay = OfferAgainNowLocked(device, _session.NowMicros());
            }
        }

        if (replay is not null)
        {
            _session.SendControl(replay);
        }
    }

    /// <summary>Applies the host's close of one device.</summary>
    public void OnClose(DeviceCloseMessage close)
    {
        lock (_gate)
        {
            if (!_started || _ended)
            {
                return;
            }

            RedirectedDevice? device = _byId[close.RedirectId];
            if (device is null || device.IsFinal)
            {
                Interlocked.Increment(ref _counters.AnswersIgnored);
                return;
            }

            // A protocol-error close records a diagnostic problem under stage host-close, while
            // any other reason uses host-end, which FinishLocked keeps out of the problem report.
            FinishLocked(device, DeviceState.Closed, close.Detail, DeviceText.Or(close.Text, $"closed by the host ({close.Reason})"), close.Reason == DeviceCloseReason.Error ? "host-close" : "host-end");
        }
    }

    /// <summary>Applies the host's demand for a ready device that opens only on demand.</summary>
    public void OnDemand(Galnevia.Protocol.Session.DeviceDemandMessage demand)
    {
        lock (_gate)
        {
            if (!_started || _ended)
            {
                return;
            }

            RedirectedDevice? device = _byId[demand.RedirectId];
            // Demands count only for a live on-demand device that is Ready and whose demand was
            // set by Transition.
            if (device is null || device.IsFinal || !device.OnDemand || device.State != DeviceState.Ready || device.Demand is null)
            {
                Interlocked.Increment(ref _counters.AnswersIgnored);
                return;
            }

            // A demand that is not wanted always becomes None, and any text it carried is dropped.
            DeviceDemand next = demand.IsWanted ? new DeviceDemand(true, DeviceText.Clean(demand.Text)) : DeviceDemand.None;
            // A demand equal to the current one changes nothing and raises no event.
            if (next == device.Demand)
            {
                return;
            }

            // The begun and ended counters change only when wanted actually flips.
            if (next.Wanted && !device.Demand.Wanted)
            {
                Interlocked.Increment(ref _counters.CameraUsesBegun);
            }
            else if (!next.Wanted && device.Demand.Wanted)
            {
                Interlocked.Increment(ref _counters.CameraUsesEnded);
            }

            device.Demand = next;
            // Flow starts or stops here, since RecomputeGate needs the demand to be wanted for an
            // on-demand device.
            RecomputeGate(device);
            Notify(device);
        }
    }

    /// <summary>Applies a keyframe request of the host.</summary>
    public void OnKeyframeRequest(byte redirectId)
    {
        // Ids that do not name a camera, including unused ones, only bump the counter.
        if (_byId[redirectId] is CameraRedirection camera)
        {
            camera.RequestKeyframe(_options.KeyframeRequestInterval);
        }
        else
        {
            Interlocked.Increment(ref _counters.KeyframeRequestsIgnored);
        }
    }

    /// <summary>Routes a packet of the speaker to its device.</summary>
    public void OnAudioPacket(in AudioPacketHeader header, ReadOnlySpan<byte> payload, long arrivalMicros)
    {
        // The stream id of the packet is the redirect id of the speaker; any other id drops the
        // packet.
        if (_byId[header.StreamId] is SpeakerRedirection speaker)
        {
            speaker.OnPacket(header, payload, arrivalMicros);
        }
        else
        {
            Interlocked.Increment(ref _counters.AudioPacketsDropped);
        }
    }

    /// <summary>A job of the printer, which the host opened and owns.</summary>
    public void OnPrintBegin(PrintJobBeginMessage begin)
    {
        // This check runs without the gate, and the volatile flag makes a closed session visible
        // here.
        if (_printing is null || !_printOpen)
        {
            Interlocked.Increment(ref _counters.PrintMessagesDropped);
            return;
        }

        _printing.OnBegin(begin);
    }

    /// <summary>The data of a page of the current job of one printer.</summary>
    public void OnPrintData(in PrintJobDataHeader header, ReadOnlySpan<byte> payload)
    {
        if (_printing is null || !_printOpen)
        {
            Interlocked.Increment(ref _counters.PrintMessagesDropped);
            return;
        }

        _printing.OnData(header, payload);
    }

    /// <summary>The end of a spool job.</summary>
    public void OnPrintEnd(PrintJobEndMessage end)
    {
        if (_printing is null || !_printOpen)
        {
            Interlocked.Increment(ref _counters.PrintMessagesDropped);
            return;
        }

        _printing.OnEnd(end);
    }

    /// <summary>The user closes a device while the session is active. Returns <see langword="false"/> when it cannot.</summary>
    public bool CloseByUser(byte redirectId)
    {
        DeviceCloseMessage close;
        lock (_gate)
        {
            RedirectedDevice? device = _byId[redirectId];
            // The user can close any live device, whatever its state, but only between Start and
            // the end of the session.
            if (!_started || _ended || device is null || device.IsFinal)
            {
                return false;
            }

            // Stage user keeps the close out of the problem report.
            FinishLocked(device, DeviceState.Closed, DeviceFailureCode.None, "disabled by the user", "user");
            close = new DeviceCloseMessage(redirectId, DeviceCloseReason.DisabledByUser, DeviceFailureCode.None, "disabled by user");
        }

        _session.SendControl(close);
        return true;
    }

    /// <summary>
    /// Asks the host to close, or to end, a program that holds a device. The outcome is reported as a
    /// <see cref="DeviceOccupantResult"/>, and no fact is assumed.
    /// </summary>
    public bool RequestOccupantClose(byte redirectId, uint token, bool force)
    {
        RedirectedDevice? device;
        OccupantRequest request;
        lock (_gate)
        {
            device = _byId[redirectId];
            // Only one occupant request may be outstanding per device; a second one is refused
            // until the first is answered or times out.
            if (!_started || _ended || device is null || device.IsFinal || device.OccupantRequest is not null)
            {
                return false;
            }

            OccupyingProgram? occupant = device.Occupants?.Find(token);
            // The token must name a program the host listed; ending by force needs CanEnd, and a
            // polite close needs CanClose.
            if (occupant is null || !(force ? occupant.CanEnd : occupant.CanClose))
            {
                return false;
            }

            request = new OccupantRequest(
                occupant,
                force,
                _session.NowMicros() + ToMicros(_options.DeviceOccupantResultTimeout));
            device.OccupantRequest = request;
        }

        DeviceOccupantCloseFlags flags = force ? DeviceOccupantCloseFlags.Force : DeviceOccupantCloseFlags.None;
        // SendControl reports whether the message left; on success the request stays until a
        // result or the deadline ends it.
        if (_session.SendControl(new DeviceOccupantCloseMessage(redirectId, token, flags)))
        {
            return true;
        }

        // The reference comparison leaves alone a request that a result or a tick has already
        // ended or replaced in the meantime.
        lock (_gate)
        {
            // The request could not leave, and no answer can ever come; the button must not stay blocked.
            if (device.OccupantRequest == request)
            {
                device.OccupantRequest = null;
            }
        }

        return false;
    }

    /// <summary>Called periodically: the busy retries, the deadline of the offers and of the flows.</summary>
    public void Tick()
    {
        List<DeviceCloseMessage>? timeouts = null;
        List<DeviceOfferMessage>? retries = null;
        bool printingActive;
        lock (_gate)
        {
            if (!_started || _ended)
            {
                return;
            }

            // The active flag is read under the gate, and the print receiver ticks after the gate
            // is released.
            printingActive = _active;
            long now = _session.NowMicros();
            // This fires at most once, and only when the host cannot replay offers and never
            // answered anything. Once DeviceAnswerTimeout has passed since Start, every device
            // still Offered is treated as unsupported by the host.
            if (_offered && !_canReplayOffers && !_anyAnswer && !_unsupportedRaised
                && now - _firstOfferAt >= ToMicros(_options.DeviceAnswerTimeout))
            {
                _unsupportedRaised = true;
                foreach (RedirectedDevice device in _devices)
                {
                    if (!device.IsFinal && device.State == DeviceState.Offered)
                    {
                        FinishLocked(device, DeviceState.Unsupported, DeviceFailureCode.None, HostUnsupportedText, "answer-timeout");
                        (timeouts ??= new List<DeviceCloseMessage>()).Add(
                            new DeviceCloseMessage(device.RedirectId, DeviceCloseReason.Error, DeviceFailureCode.None, "no answer from the host"));
                    }
                }

                // The host-unsupported event is queued like the status events, so it comes after
                // the device notifications raised just above.
                _notifications.Writer.TryWrite(() => _session.RaiseHostUnsupported(HostUnsupportedText));
            }

            long activeNow = ActiveNow(now);
            foreach (RedirectedDevice device in _devices)
            {
                // A scheduled retry fires once its time has passed. A parked device, one with
                // occupants, waits for the session to be active, while a busy retry goes out
                // regardless.
                if (!device.IsFinal && device.State == DeviceState.Offered && device.RetryAtMicros != 0 && now >= device.RetryAtMicros
                    && (device.Occupants is null || _active))
                {
                    device.RetryAtMicros = 0;
                    device.OfferedAtActive = activeNow;
                    // Each fresh offer may earn one ready replay again.
                    device.ReadyReplaySent = false;
                    (retries ??= new List<DeviceOfferMessage>()).Add(device.Offer!);
                }
            }

            foreach (RedirectedDevice device in _devices)
            {
                // The time the device has waited since its last offer, in active microseconds.
                long waiting = activeNow - device.OfferedAtActive;
                // When the host supports replays, one replay flagged ReplayOnly goes out in the
                // second half of the ready deadline. With a 20-second DeviceReadyTimeout, the
                // first tick that finds 10 to 20 active seconds of waiting sends it.
                if (_canReplayOffers && _active && !device.IsFinal && device.State is DeviceState.Offered or DeviceState.Pending
                    && device.RetryAtMicros == 0 && !device.ReadyReplaySent && device.Offer is not null
                    && waiting >= ToMicros(_options.DeviceReadyTimeout) / 2
                    && waiting < ToMicros(_options.DeviceReadyTimeout))
                {
                    device.ReadyReplaySent = true;
                    Trace(device, "ready-retry", device.State, device.FailureCode);
                    (retries ??= new List<DeviceOfferMessage>()).Add(device.Offer! with { Flags = device.Offer.Flags | DeviceOfferFlags.ReplayOnly });
                }

                // Parked devices are exempt, while any other device not Ready within
                // DeviceReadyTimeout of active time is closed, and the host is told.
                if (!device.IsFinal && device.State is DeviceState.Offered or DeviceState.Pending
                    && !device.WaitsForOccupant
                    && activeNow - device.OfferedAtActive >= ToMicros(_options.DeviceReadyTimeout))
                {
                    FinishLocked(device, DeviceState.Closed, DeviceFailureCode.None, "the host did not make the device ready in time", "ready-timeout");
                    (timeouts ??= new List<DeviceCloseMessage>()).Add(
                        new DeviceCloseMessage(device.RedirectId, DeviceCloseReason.Error, DeviceFailureCode.None, "the host did not make the device ready in time"));
                }
            }

            foreach (RedirectedDevice device in _devices)
            {
                // Occupant requests past their deadline end with a null status and a no-answer
                // text, so the user interface can unblock.
                if (device.IsFinal || device.OccupantRequest is not { } request || now < request.DeadlineMicros)
                {
                    continue;
                }

                device.OccupantRequest = null;
                NotifyResult(new DeviceOccupantResult(
                    device.RedirectId,
                    request.Program,
                    request.Force,
                    Status: null,
                    DeviceFailureCode.None,
                    NoAnswerToCloseText));
            }
        }

        // These calls run after the gate is released, since they send over the session.
        _printing?.Tick(printingActive);
        if (retries is not null)
        {
            foreach (DeviceOfferMessage offer in retries)
            {
                _session.SendControl(offer);
            }
        }

        if (timeouts is not null)
        {
            foreach (DeviceCloseMessage close in timeouts)
            {
                _session.SendControl(close);
            }
        }
    }

    /// <summary>Closes every device that is still live, waits for the devices and the printing to finish, then stops the notifications.</summary>
    public async Task ShutdownAsync(TimeSpan timeout)
    {
        RedirectedDevice[] devices;
        lock (_gate)
        {
            // Nothing was offered before the shutdown, so no close is sent; the devices only
            // release their local peers.
            if (!_started)
            {
                // Nothing was offered: only the local peers are released.
                _ended = true;
                foreach (RedirectedDevice device in _devices)
                {
                    device.Detach();
                }

                return;
            }

            if (!_ended)
            {
                SetActiveLocked(false, _session.NowMicros());
                _ended = true;
            }

            // Print messages are refused from here on, even if OnSessionEnded already ran.
            _printOpen = false;
            foreach (RedirectedDevice device in _devices)
            {
                if (!device.IsFinal)
                {
                    // Stage session-end finishes the device without adding a diagnostic problem.
                    FinishLocked(device, DeviceState.Closed, DeviceFailureCode.None, "the session ended", "session-end");
                }
            }

            // The array is copied under the gate so the wait below runs outside it.
            devices = _devices.ToArray();
        }

        try
        {
            Task confirmations = Task.WhenAll(devices.Select(device => device.Completion));
            Task printing = _printing?.StopAsync(timeout) ?? Task.CompletedTask;
            // WaitAsync gives both waits one shared limit; on timeout it throws TimeoutException.
            await Task.WhenAll(confirmations, printing).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Each device whose completion never finished within the timeout adds one to the
            // abandoned count.
            Interlocked.Add(ref _counters.DevicesAbandoned, devices.Count(device => !device.Completion.IsCompleted));
        }
        catch (Exception)
        {
        }

        // The channel is completed only after the devices are done, so their final status events
        // are still delivered before the loop ends.
        _notifications.Writer.TryComplete();
        try
        {
            await _notifier.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Devices call this through the Failure delegate set in Add; text goes to the user, hostText
    /// goes to the host in the close.
    /// </summary>
    private void OnDeviceFailure(RedirectedDevice device, string text, string hostText)
    {
        DeviceCloseMessage? close;
        lock (_gate)
        {
            if (_ended || device.IsFinal)
            {
                return;
            }

            // The ??= below keeps the first early failure; later ones are dropped.
            if (!_started)
            {
                // Not started yet: the failure is kept and applied when the offers are made.
                device.EarlyFailure ??= text;
                return;
            }

            // Once started, a device failure is final and always sends a device-error close to the
            // host.
            FinishLocked(device, DeviceState.Closed, DeviceFailureCode.InternalError, text, device.FailureStage);
            close = new DeviceCloseMessage(device.RedirectId, DeviceCloseReason.Error, DeviceFailureCode.InternalError, hostText);
        }

        _session.SendControl(close);
    }

    /// <summary>
    /// A kind with no grant maps to None, so the test in Start yields zero and that device is never
    /// offered.
    /// </summary>
    private static TicketGrants GrantOf(DeviceKind kind) => kind switch
    {
        DeviceKind.Microphone => TicketGrants.Microphone,
        DeviceKind.Camera => TicketGrants.Camera,
        DeviceKind.Speaker => TicketGrants.Audio,
        DeviceKind.Printer => TicketGrants.Printers,
        _ => TicketGrants.None,
    };

    /// <summary>
    /// Wires the failure callback and registers the device in both the list and the id table; it is
    /// called only from the constructor.
    /// </summary>
    private void Add(RedirectedDevice device)
    {
        device.Failure = OnDeviceFailure;
        _devices.Add(device);
        _byId[device.RedirectId] = device;
    }

    private void SetActiveLocked(bool active, long now)
    {
        // Repeated reports of the same state change nothing and leave the gates alone.
        if (active == _active)
        {
            return;
        }

        if (active)
        {
            _active = true;
            _activeSince = now;
        }
        else
        {
            // The finished span is added in microseconds. Going active at 1,000,000 and inactive
            // at 4,000,000 adds 3,000,000; Math.Max keeps a backwards clock from subtracting.
            _activeTotal += Math.Max(0, now - _activeSince);
            _active = false;
        }

        foreach (RedirectedDevice device in _devices)
        {
            RecomputeGate(device);
        }
    }

    /// <summary>
    /// Active time now: the closed total plus the open span, if any. With 3,000,000 accrued and
    /// active since 5,000,000, a clock of 6,000,000 gives 4,000,000.
    /// </summary>
    private long ActiveNow(long now) => _activeTotal + (_active ? Math.Max(0, now - _activeSince) : 0);

    /// <summary>Only a ready device flows, and only while the host shows the session.</summary>
    private void RecomputeGate(RedirectedDevice device)
    {
        // Flow needs an active, unended session and a Ready device; an on-demand device also needs
        // a wanted demand.
        device.SetFlowing(_active && !_ended && device.State == DeviceState.Ready
            && (!device.OnDemand || device.Demand is { Wanted: true }));
    }

    /// <summary>
    /// Applies a non-final state from the host.
    /// </summary>
    private void Transition(RedirectedDevice device, DeviceState state, DeviceFailureCode code, string text)
    {
        if (state == DeviceState.Ready)
        {
            // The last reason refers to a device that has since opened; the ready state is the authority.
            device.WasReady = true;
            device.DiagnosticProblem = null;
        }

        Trace(device, "host-answer", state, code);
        device.State = state;
        device.FailureCode = code;
        device.Text = text;
        // Any parking ends with a real transition.
        device.EndParking();
        // A Ready on-demand device starts with demand None, so it does not flow until the host
        // asks; for other states, or devices that are not on demand, there is no demand.
        device.Demand = state == DeviceState.Ready && device.OnDemand ? DeviceDemand.None : null;
        RecomputeGate(device);
        Notify(device);
    }

    private void FinishLocked(
        RedirectedDevice device,
        DeviceState state,
        DeviceFailureCode code,
        string text,
        string stage = "host-answer")
    {
        // A problem is recorded for unexpected stages; host-end and session-end leave any earlier
        // problem as it was, while user and plan clear it.
        if (stage != "user" && stage != "session-end" && stage != "host-end" && stage != PlanText)
        {
            device.DiagnosticProblem = $"device {device.RedirectId} ({device.Kind}): stage {stage}, state "
                + $"{state}, code {code}, exception {device.FailureException}, hresult 0x{device.FailureHResult:X8}";
        }
        else if (stage == "user" || stage == PlanText)
        {
            // What the user chose or the configuration removed is no unexpected problem.
            device.DiagnosticProblem = null;
        }

        Trace(device, stage, state, code);
        device.State = state;
        device.FailureCode = code;
        device.Text = text;
        // A final device holds no demand and no parking, and MarkFinal makes IsFinal true, so
        // later answers for it are ignored.
        device.Demand = null;
        device.EndParking();
        device.MarkFinal();
        Notify(device);
    }

    /// <summary>
    /// Parks the device: <paramref name="answer"/> named what holds it, and the device is offered again after a
    /// backoff. Returns a re-offer only when <see cref="OfferAgainNowLocked"/> was asked while the offer was still
    /// outstanding; the caller must send it after leaving the gate.
    /// </summary>
    private DeviceOfferMessage? ParkLocked(RedirectedDevice device, DeviceAnswerMessage answer)
    {
        // The status before parking is kept, so the user interface is notified only when something
        // visible changes.
        DeviceStatus previous = ToStatus(device);
        long now = _session.NowMicros();
        // The device stays Offered, so it can be offered again; a busy count from earlier answers
        // starts over.
        device.State = DeviceState.Offered;
        device.BusyRetries = 0;
        device.FailureCode = DeviceFailureCode.Occupied;
        device.DiagnosticProblem = $"device {device.RedirectId} ({device.Kind}): stage occupied, code {DeviceFailureCode.Occupied}";
        Trace(device, "occupied", device.State, device.FailureCode);
        device.Text = DeviceText.Or(answer.Text, "the host cannot use the device now: another program is using what it needs");
        device.Occupants = ReadOccupants(answer);
        bool unnamed = device.Occupants.Programs.Count == 0;
        bool unchanged = previous.IsParked && previous.Occupants?.Programs.Count == 0 && previous.Text == device.Text;
        // Repeats counts identical anonymous occupancy answers, capped at 4, and resets to 1 when
        // the text changes; named programs reset it to 0. The delay is 5 seconds times 2 to the
        // power of repeats minus 1, capped at 30, giving 5, 10, 20 and then 30 for the fourth
        // repeat, which would be 40.
        device.UnnamedOccupancyRepeats = unnamed ? unchanged ? Math.Min(4, device.UnnamedOccupancyRepeats + 1) : 1 : 0;
        double unnamedDelay = unnamed
            ? Math.Min(30d, OccupiedRetryInterval.TotalSeconds * (1 << device.UnnamedOccupancyRepeats - 1))
            : OccupiedRetryInterval.TotalSeconds;
        device.RetryAtMicros = Math.Max(1, now + ToMicros(TimeSpan.FromSeconds(unnamedDelay)));
        // An identical parking produces no event.
        if (ToStatus(device) != previous)
        {
            Notify(device);
        }

        // A close result that came while this offer was outstanding asked for an immediate
        // re-offer, and it is honored here.
        if (!device.OfferAgainAtOnce)
        {
            return null;
        }

        device.OfferAgainAtOnce = false;
        return OfferAgainNowLocked(device, now);
    }

    /// <summary>
    /// Ends the backoff of a parked device: it is offered at once while the session is active, otherwise at the next
    /// tick that finds the session active. A device whose offer is still outstanding is marked to be offered again
    /// as soon as its answer parks it.
    /// </summary>
    private DeviceOfferMessage? OfferAgainNowLocked(RedirectedDevice device, long now)
    {
        // Only a device that has been parked can have its backoff cut short.
        if (device.Occupants is null)
        {
            return null;
        }

        // A zero retry time means the offer is already out; the request is remembered and handled
        // when ParkLocked receives the answer.
        if (device.RetryAtMicros == 0)
        {
            device.OfferAgainAtOnce = true;
            return null;
        }

        // Setting the retry to now, but at least 1, lets the next active tick send it when the
        // session is inactive.
        device.RetryAtMicros = Math.Max(1, now);
        if (!_active)
        {
            return null;
        }

        // Sent at once: the retry is cleared, and the ready deadline and replay start over from
        // this offer.
        device.RetryAtMicros = 0;
        device.OfferedAtActive = ActiveNow(now);
        device.ReadyReplaySent = false;
        return device.Offer!;
    }

    /// <summary>Queues the new state for the user interface, in the order the transitions happened.</summary>
    private void Notify(RedirectedDevice device)
    {
        // The status is captured now under the gate, so the event shows this transition even if
        // the device changes again before it runs.
        DeviceStatus status = ToStatus(device);
        _notifications.Writer.TryWrite(() => _session.RaiseStatusChanged(status));
    }

    private void NotifyResult(DeviceOccupantResult result)
        => _notifications.Writer.TryWrite(() => _session.RaiseOccupantRequestEnded(result));

    private void Trace(RedirectedDevice device, string stage, DeviceState state, DeviceFailureCode code)
    {
        // One key per stage, state and code combination.
        string key = $"{stage}:{state}:{code}";
        // Repeated transitions are recorded once; past a bounded table only the final states are still recorded.
        bool final = state is DeviceState.Closed or DeviceState.Failed or DeviceState.Unsupported;
        // Beyond 16 recorded keys only final states are still traced, and a key already seen is
        // never traced again.
        if ((device.DiagnosticStates.Count >= 16 && !final) || !device.DiagnosticStates.Add(key))
        {
            return;
        }

        // Active milliseconds since the last offer, never negative.
        long elapsed = Math.Max(0, ActiveNow(_session.NowMicros()) - device.OfferedAtActive) / 1000;
        Trace($"id={device.RedirectId} kind={device.Kind} stage={stage} state={state} code={code} "
            + $"elapsedActiveMs={elapsed} active={_active} flowing={device.Flowing} exception={device.FailureException} "
            + $"hresult=0x{device.FailureHResult:X8}");
    }

    /// <summary>
    /// The session trace is not called while this object's gate is held; the record is queued for the notification
    /// loop like every other off-lock call.
    /// </summary>
    private void Trace(string line)
        => _notifications.Writer.TryWrite(() => _options.SessionTrace?.Invoke(line));

    /// <summary>
    /// Runs the queued work one item at a time on a pool thread until the writer is completed and
    /// the queue is empty.
    /// </summary>
    private async Task NotifyLoopAsync()
    {
        await foreach (Action notification in _notifications.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                // An exception from one handler is swallowed so the items after it still run.
                notification();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// A new status value built from the device's current fields.
    /// </summary>
    private static DeviceStatus ToStatus(RedirectedDevice device)
        => new(device.RedirectId, device.Kind, device.Name, device.State, device.FailureCode, device.Text, device.Occupants, device.Demand);

    /// <summary>
    /// The code is None whenever the answer parameters cannot be read as failure parameters.
    /// </summary>
    private static DeviceFailureCode ReadFailureCode(DeviceAnswerMessage answer)
        => DeviceFailureParameters.TryRead(answer.Parameters.Span, out DeviceFailureParameters parameters) ? parameters.Code : DeviceFailureCode.None;

    /// <summary>The programs the host named; an answer that names none still declares one anonymous program.</summary>
    private static DeviceOccupants ReadOccupants(DeviceAnswerMessage answer)
        => DeviceOccupantsParameters.TryRead(answer.Parameters.Span, out DeviceOccupantsParameters occupants)
            ? DeviceOccupants.From(occupants)
            : DeviceOccupants.Unnamed;

    /// <summary>
    /// TimeSpan ticks are 100 nanoseconds, so 3 seconds is 30,000,000 ticks and 3,000,000
    /// microseconds.
    /// </summary>
    private static long ToMicros(TimeSpan span) => span.Ticks / 10;
}
