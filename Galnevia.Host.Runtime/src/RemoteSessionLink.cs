/*
 * Runs the host end of every offered remote session, one connection per SessionId. AcceptAsync
 * builds a socket, a handshake and a Connection and registers it, and EstablishAsync then waits
 * for the handshake and for a start request, each within its own deadline. The transport's read
 * callback copies each datagram into the connection's bounded queue. One pump task per connection
 * drains that queue in order: it answers the client hello before opening any sealed packet, then
 * opens, checks and dispatches messages to the orchestrator, the stream controller and the device,
 * tunnel, clipboard, sign-in and trust handlers. The orchestrator and streams call back through
 * the notifier and sink methods, which find the connection by SessionId. Bind must run once before
 * AcceptAsync, and Close is the single teardown that releases a connection and removes it from the
 * link.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Clipboard;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Runtime.Trust;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Protocol.Signaling;
using Galnevia.Protocol.Udp;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Accepts the client's UDP connection for each offered session and keeps it until it ends. One link serves
/// every session; each connection has its own cipher state, its own queue, and its own task that reads the
/// connection in order.
///
/// Nothing sealed is accepted from a connection until the client has proven who it is: the handshake is
/// answered on the connection's own task before anything else is read.
///
/// The start gate waits for the handshake and for the client to have sent StartSession, each within its own
/// deadline, so a client that never finishes this does not hold the single orchestrator worker.
/// </summary>
public sealed partial class RemoteSessionLink : IClientNotifier, IVideoChunkSink, IDeviceChannel, ITunnelLink, IClipboardLink, IAsyncDisposable
{
    /// <summary>
    /// Capacity of each connection's inbound queue. When it is full, OnMessage drops the datagram,
    /// and a drop on the control or device channel ends the session.
    /// </summary>
    private const int MaxQueuedMessages = 8192;
    /// <summary>
    /// Once the socket holds this many unacknowledged control packets, SendControl refuses the
    /// message and ends the session through ControlQueueFull. It is settable from inside the
    /// assembly.
    /// </summary>
    internal int ControlQueueLimit { get; set; } = 1024;
    // Far above any message on the session channels, so one malformed datagram cannot demand a large buffer
    // before the tag is checked.
    private const int MaxPlaintextSize = 64 * 1024;
    // The last keyboard layout reports of closed connections, kept so the status can still show them.
    private const int MaxClosedKeyboardReports = 64;
    // The most UTF-8 bytes of text a session state message carries.
    private const int MaxStateTextBytes = 1024;
    // Sent to the client when hidden mode is refused because another account of Windows is open at the PC.
    internal const string HiddenNeedsTheTrustingAccount =
        "hidden needs the trusting account at the PC";
    private readonly IdentityKey _hostIdentity;
    private readonly ISupervisorLink _supervisor;
    private readonly RemoteSessionOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Receives the plan and start decisions of each session. When no session logger is given it is
    /// the same logger as _logger.
    /// </summary>
    private readonly ILogger _sessions;

    /// <summary>
    /// Entries are added only by AcceptAsync through TryAdd. They are removed only by
    /// OnConnectionClosed, and only while the entry is still that same Connection.
    /// </summary>
    private readonly ConcurrentDictionary<SessionId, Connection> _connections = new();

    // All of these are wired once by Bind.
    private SessionOrchestrator? _orchestrator;
    private IStreamController? _streams;
    private IDeviceMessageHandler? _devices;
    private ITunnelHandler? _tunnels;
    private IClipboardHandler? _clipboard;
    private IWindowsSignIn? _signIn;
    private IKeyboardLayouts? _keyboard;
    private ITrustHandler? _trust;
    private Func<string, IReadOnlyList<ClientAccount>>? _pairedAccounts;
    /// <summary>
    /// Answers whether another Windows account than the lease's is open at the PC. OverOtherNow
    /// calls it and treats an exception as "yes".
    /// </summary>
    private Func<TrustLease, bool>? _overOther;

    /// <summary>
    /// Counters that are incremented with Interlocked from the read, pump and send threads, and
    /// read together by Statistics.
    /// </summary>
    private long _accepted;
    private long _authenticationFailures;
    private long _refusedHandshakes;
    private long _dropped;
    private long _ignored;
    private long _reliableOverflows;
    private long _controlOverflows;
    private long _unacknowledgedEnds;
    /// <summary>
    /// Volatile, so an AcceptAsync on another thread sees a DisposeAsync that has begun and refuses
    /// new offers.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>Warm video capture used to prove and drill redirection; null in a shipped host.</summary>
    internal HostDiagnosticCapture? DiagnosticCapture { get; set; }

    private readonly Lock _keyboardReportsGate = new();
    /// <summary>
    /// A bounded FIFO of the last layout reports of started sessions that have closed. Once it
    /// holds MaxClosedKeyboardReports entries, OnConnectionClosed drops the oldest before adding a
    /// new one.
    /// </summary>
    private readonly Queue<(SessionId SessionId, IReadOnlyList<KeyboardLayoutReport> Report)> _closedKeyboardReports = new();

    /// <summary>The host clock the pointer estimates run on; normally the system clock.</summary>
    private TimeProvider _clock = TimeProvider.System;

    /// <param name="hostIdentity">The host's identity key pair, as published in the directory.</param>
    /// <param name="supervisor">The channel to the per-user broker, for starting the session.</param>
    /// <param name="options">The UDP-control behavior; the defaults are for production.</param>
    public RemoteSessionLink(
        IdentityKey hostIdentity,
        ISupervisorLink supervisor,
        RemoteSessionOptions? options = null,
        ILogger<RemoteSessionLink>? logger = null,
        ILogger? sessionLogger = null)
    {
        ArgumentNullException.ThrowIfNull(hostIdentity);
        ArgumentNullException.ThrowIfNull(supervisor);
        _hostIdentity = hostIdentity;
        _supervisor = supervisor;
        // A null options argument gets the default options, which the constructor's parameter
        // notes describe as the production behaviour.
        _options = options ?? new RemoteSessionOptions();
        _logger = logger ?? NullLogger<RemoteSessionLink>.Instance;
        // When no session logger is supplied, session decisions go to the link's own logger.
        _sessions = sessionLogger ?? _logger;
    }

    /// <summary>Raised when a connection ends, with the session it carried and the reason.</summary>
    public event Action<SessionId, string>? ConnectionClosed;

    /// <summary>
    /// Raised when a start is refused for a reason the orchestrator cannot see: a mode the host does not serve,
    /// or hidden mode without the trust it needs, or with another account at the PC.
    /// </summary>
    public event Action<SessionId, EndReason, string>? StartRefused;

    /// <summary>Raised with each start request just before it is handed to the orchestrator.</summary>
    internal event Action<RemoteSessionRequest>? RemoteConnectHandedOver;

    /// <summary>
    /// Raises the event before the orchestrator gets the request, so an observer sees each start
    /// request first.
    /// </summary>
    private void HandOver(SessionOrchestrator orchestrator, RemoteSessionRequest request)
    {
        RemoteConnectHandedOver?.Invoke(request);
        orchestrator.OnRemoteConnect(request);
    }

    /// <summary>How many connections are being served at the moment, for the status line.</summary>
    public int ConnectionCount => _connections.Count;

    /// <summary>How many of the connections being served were authorised by the given trust.</summary>
    public int CountTrusted(TrustEntry entry)
    {
        // Counts only live connections. One that is ending, for example during its bye grace, or
        // already closed no longer counts against its trust entry.
        return _connections.Values.Count(
            c => c.Grant?.Trust?.Entry == entry && !c.IsEnding && !c.IsClosed);
    }

    /// <summary>A snapshot of the counters, for the status line and the diagnostics.</summary>
    public RemoteSessionLinkStatistics Statistics => new(
        Interlocked.Read(ref _accepted),
        Interlocked.Read(ref _authenticationFailures),
        Interlocked.Read(ref _refusedHandshakes),
        Interlocked.Read(ref _dropped),
        Interlocked.Read(ref _ignored),
        Interlocked.Read(ref _reliableOverflows),
        Interlocked.Read(ref _controlOverflows),
        Interlocked.Read(ref _unacknowledgedEnds));

    /// <summary>
    /// When set, OnBulkDelivered drops every delivery report except the confirmation of a move
    /// message.
    /// </summary>
    internal bool DiscardBulkReports { get; set; }

    /// <summary>
    /// Hands the link what the signalling needs: the orchestrator and the stream controller. Kept off the
    /// constructor so the link can exist before them.
    /// </summary>
    public void Bind(
        SessionOrchestrator orchestrator,
        IStreamController streams,
        IDeviceMessageHandler? devices = null,
        ITunnelHandler? tunnels = null,
        IClipboardHandler? clipboard = null,
        IWindowsSignIn? signIn = null,
        IKeyboardLayouts? keyboard = null,
        TimeProvider? timeProvider = null,
        ITrustHandler? trust = null,
        Func<string, IReadOnlyList<ClientAccount>>? pairedAccounts = null,
        Func<TrustLease, bool>? overOther = null)
    {
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(streams);
        // The compare-exchange on the orchestrator field makes Bind once-only. A second call
        // throws even with the same arguments, and the other handlers are written only after the
        // first call wins.
        if (Interlocked.CompareExchange(ref _orchestrator, orchestrator, null) is not null)
        {
            throw new InvalidOperationException("The link is already bound.");
        }

        _streams = streams;
        _devices = devices;
        _tunnels = tunnels;
        _clipboard = clipboard;
        _signIn = signIn;
        _keyboard = keyboard;
        _trust = trust;
        _pairedAccounts = pairedAccounts;
        _overOther = overOther;
        // Connections read this clock in their constructor for pointer motion and keyboard timing,
        // so only connections accepted after Bind use the clock passed here.
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Starts accepting the client's UDP connection for an offered session on this host. The listener opens
    /// its socket immediately so the offer can be answered with the port.
    /// </summary>
    /// <param name="offer">The session signal, with the tokens that admit each side.</param>
    /// <param name="ticket">The already-verified ticket, whose hash is what the sessions must match.</param>
    /// <param name="udpEndPoint">The client's public endpoint from the directory.</param>
    /// <returns>True when this host accepts the offer and the session starts; false when the connection is refused.</returns>
    public Task<bool> AcceptAsync(SessionOfferSignal offer, SessionTicket ticket,
        IPEndPoint udpEndPoint, AskedGrant? grant,
        SessionOwner? owner = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(udpEndPoint);
        // A link that has begun disposing refuses new offers with ObjectDisposedException, before
        // any socket is made.
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        // AcceptAsync needs the orchestrator that Bind sets. Without it, the start gate would have
        // nobody to hand a request to.
        if (_orchestrator is null)
        {
            throw new InvalidOperationException("The link is not bound to an orchestrator.");
        }

        // The socket plays the host role and is admitted by the offer's connect key, rendezvous
        // token and relay token. The client's endpoint from the directory is its target.
        var socket = new SessionSocket(PeerRole.Host, offer.SessionId, offer.ConnectKey,
            offer.RendezvousToken, offer.RelayToken, udpEndPoint, _options.Socket);

        // The handshake is bound to the ticket's client identity and hash, so TryAccept succeeds
        // only for the client the verified ticket names.
        var handshake = new HostHandshake(_hostIdentity, offer.SessionId, ticket.ClientIdentity, ticket.Hash);
        // A client with a grant never carries an owner. The owner is passed only when there is no
        // grant, which is what lets Asked and Owner tell the two kinds of client apart.
        var connection = new Connection(this, offer.SessionId, offer.ClientName, socket, handshake,
            ticket.Limits, grant, grant is null ? owner : null);
        // The connection is registered before anything else, so a repeated offer for a live
        // SessionId is refused here. Its freshly made socket is disposed because nothing else owns
        // it.
        if (!_connections.TryAdd(offer.SessionId, connection))
        {
            // The directory never issues the same SessionId to two clients, so this is a repeated offer.
            socket.Dispose();
            _logger.LogWarning("Offer {SessionId} repeats a session that already has a connection", offer.SessionId);
            return Task.FromResult(false);
        }

        // Before any byte of the listener is read: a revocation during the handshake must still end the
        // connection.
        connection.RegisterTrustRevocation();

        // The session id is copied to a local so the trace lambda does not keep the whole offer
        // alive.
        var traced = offer.SessionId;
        socket.Trace = line => _logger.LogInformation("Session {SessionId} socket: {Line}", traced, line);
        // One connection is decoded by one task, in the order the transport delivers.
        socket.MessageReceived = connection.OnMessage;
        // The disconnect and delivery callbacks are wired before ConnectAsync, so no transport
        // event arrives without a handler.
        socket.Disconnected = connection.OnDisconnected;
        socket.BulkDelivered = connection.OnBulkDelivered;
        // The pump starts before the connection is attempted, so the client hello is handled as
        // soon as it arrives.
        connection.StartPump();

        Task<SessionConnectResult> connecting;
        // Registering on a token that is already cancelled runs the callback at once, so the
        // revocation marker is already queued and the pump will close the connection.
        if (grant?.Trust?.Revoked.IsCancellationRequested == true)
        {
            // The trust is already gone: the revocation registered above ends the connection.
            return Task.FromResult(false);
        }

        // Checked again after the registration and the pump start, because a DisposeAsync or a
        // cancellation may have come while the connection was being set up.
        if (_disposed || cancellationToken.IsCancellationRequested)
        {
            connection.Close("the host is stopping or the offer was withdrawn");
            return Task.FromResult(false);
        }

        try
        {
            // An exception thrown synchronously by ConnectAsync is handled here. A failure of the
            // returned task is handled by EstablishAsync.
            connecting = socket.ConnectAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            connection.Close("the session socket could not be opened: " + ex.Message);
            return Task.FromResult(false);
        }

        // The returned task is true only after the client has connected, finished the handshake
        // and sent a start request, or after the start wins a race with the timeout.
        return EstablishAsync(connection, connecting, cancellationToken);
    }

    /// <summary>Ends a session that the signalling or the idle timeout told to stop.</summary>
    public void End(SessionId sessionId, string reason)
    {
        // Ending by signalling sends no bye. A started session is told of a recoverable disconnect
        // through RemoteGone, and any other connection is just closed.
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            connection.RemoteGone(EndReason.ClientRequested, "ended through signalling: " + reason);
        }
    }

    // --------------------------------------------------------------- IClientNotifier

    /// <summary>Tells the client its session has started, with the host's features before it.</summary>
    public ValueTask<StepResult> NotifyStartedAsync(
        SessionId sessionId,
        IReadOnlyList<StartedMonitor> monitors,
        CancellationToken cancellationToken)
    {
        // The features go before the start, so the client knows what it may use when the first frame comes.
        if (_streams is { } streams
            && _connections.TryGetValue(sessionId, out Connection? connection))
        {
            // Example: an open-mode session whose plan lacks the clipboard gets only the stream
            // features plus StallNotices and PositionedInput. The same session in another mode
            // also gets KeyboardLayouts, and CanUseClipboard needs both a clipboard handler and
            // the plan's grant.
            HostFeatures features = streams.Features
                | HostFeatures.StallNotices
                | HostFeatures.PositionedInput
                | (connection.Mode == SessionMode.Open ? 0 : HostFeatures.KeyboardLayouts)
                | (_clipboard is not null && SessionPlan.Allows(connection.Limits, TicketGrants.Clipboard)
                    ? HostFeatures.Clipboard
                    : 0);
            // Signing in to Windows is offered only to the PC's own client, and only where the plan has it.
            if (_signIn is not null && !connection.Asked
                && SessionPlan.Allows(connection.Limits, TicketGrants.WindowsSignIn))
            {
                features |= HostFeatures.WindowsSignIn;
            }

            // Monitor selection is offered only when the orchestrator says this session can switch
            // monitors.
            if (_orchestrator is { } orchestrator
                && orchestrator.CanSelectMonitor(sessionId))
            {
                features |= HostFeatures.MonitorSelection;
            }

            // Diagnostic validation needs a capture to exist and the concrete StreamController. It
            // also needs a client that takes recording: a started session, owned or granted for
            // the desktop, that declared the diagnostic feature.
            if (DiagnosticCapture is not null
                && connection.TakesRecording
                && _streams is StreamController)
            {
                features |= HostFeatures.DiagnosticRecording;
            }

            // The features, then the input epoch, are queued before the SessionStarted message
            // below.
            connection.SendControl(new HostFeaturesMessage(features));
            SendInputEpoch(sessionId);
            // Keyboard input opens before the start message is sent.
            connection.Keyboard.OpenInput();
        }

        // Send still runs when the connection is unknown and then reports the failure. Video opens
        // only after the start message has been queued, so no chunk is sent ahead of it.
        StepResult started = Send(sessionId, new SessionStartedMessage(monitors));
        OpenVideo(sessionId, true);
        return ValueTask.FromResult(started);
    }

    public ValueTask<StepResult> NotifyPausedAsync(
        SessionId sessionId,
        EndReason reason,
        string text,
        CancellationToken cancellationToken)
    {
        // Video closes before the paused state is queued, so SendVideo sends nothing more from
        // this point. Closing also stops any diagnostic capture of the session.
        OpenVideo(sessionId, false);
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            connection.Keyboard.Pause();
        }

        // The reason text is cut by Limit to at most MaxStateTextBytes of UTF-8.
        return ValueTask.FromResult(Send(sessionId, new SessionStateMessage(SessionStateKind.Paused, reason, Limit(text))));
    }

    public ValueTask<StepResult> NotifyResumedAsync(SessionId sessionId, CancellationToken cancellationToken)
    {
        // The input epoch goes first, so the client sends positioned input under the new one.
        SendInputEpoch(sessionId);
        // Keyboard input reopens before the Started state is queued and before video reopens.
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            connection.Keyboard.OpenInput();
        }

        StepResult result = Send(sessionId, new SessionStateMessage(SessionStateKind.Active, EndReason.None, string.Empty));
        OpenVideo(sessionId, true);
        return ValueTask.FromResult(result);
    }

    private void SendInputEpoch(SessionId sessionId)
    {
        // Zero means the orchestrator has no epoch or is not bound, and then no epoch message is
        // sent. Only clients that declared PositionedInput receive one.
        ulong epoch = _orchestrator?.InputEpoch ?? 0;
        if (_connections.TryGetValue(sessionId, out Connection? connection)
            && connection.TakesPositionedInput
            && epoch != 0)
        {
            connection.SendControl(new InputEpochMessage(epoch));
        }
    }

    /// <summary>The real monitors with their real size, on the host's full scale.</summary>
    public ValueTask<StepResult> NotifyPhysicalMonitorsAsync(
        SessionId sessionId,
        PhysicalMonitorsMessage monitors,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(Send(sessionId, monitors));
    }

    /// <summary>The new picture scale: with a frame to be drawn at it, after it, without one now.</summary>
    public ValueTask<StepResult> NotifyMonitorSelectedAsync(
        SessionId sessionId,
        MonitorSelectedMessage selected,
        CancellationToken cancellationToken)
    {
        // A selection that needs no new frame takes effect on the keyboard at once. One that
        // awaits a frame waits for NotifyMonitorReadyAsync, which applies the pending selection.
        if (!selected.AwaitsFrame
            && _connections.TryGetValue(sessionId, out Connection? connection))
        {
            connection.Keyboard.ApplyPendingSelection();
        }

        return ValueTask.FromResult(Send(sessionId, selected));
    }

    public ValueTask<StepResult> NotifyMonitorReadyAsync(
        SessionId sessionId,
        MonitorReadyMessage ready,
        CancellationToken cancellationToken)
    {
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            connection.Keyboard.ApplyPendingSelection();
        }

        // The ready message is forwarded whether or not a connection was found, and Send reports a
        // missing connection as a failure.
        return ValueTask.FromResult(Send(sessionId, ready));
    }

    public ValueTask<StepResult> NotifyResizedAsync(
        SessionId sessionId,
        StartedMonitor monitor,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(Send(sessionId, new MonitorResizedMessage(monitor)));
    }

    public ValueTask<StepResult> NotifyPointerAsync(
        SessionId sessionId,
        PointerState pointer,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(Send(sessionId, new PointerStateMessage(pointer)));
    }

    public ValueTask<StepResult> NotifyPointerShapeAsync(
        SessionId sessionId,
        PointerShapeMessage shape,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(Send(sessionId, shape));
    }

    /// <summary>The picture scale, or the switch back to the real one.</summary>
    public ValueTask<StepResult> NotifyScaledAsync(
        SessionId sessionId,
        StartedMonitor picture,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(Send(sessionId, new StreamScaledMessage(picture)));
    }

    /// <summary>A stall notice, only where the client said it takes them.</summary>
    public ValueTask<StepResult> NotifyStalledAsync(
        SessionId sessionId,
        StreamStalledMessage stall,
        CancellationToken cancellationToken)
    {
        if (_connections.TryGetValue(sessionId, out Connection? connection)
            && connection.TakesStallNotices)
        {
            return ValueTask.FromResult(Send(sessionId, stall));
        }

        // A client that does not take stall notices gets nothing, and the step still counts as a
        // success, so the orchestrator is not told a send failed.
        return ValueTask.FromResult(StepResult.Success);
    }

    /// <summary>
    /// Closes or opens the video for a session: while closed it sends no video chunk.
    /// </summary>
    public void SetVideo(SessionId sessionId, bool open)
    {
        OpenVideo(sessionId, open);
    }

    /// <summary>
    /// Closing the video also stops diagnostic capture for the session, but opening it does not
    /// restart capture.
    /// </summary>
    private void OpenVideo(SessionId sessionId, bool open)
    {
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            connection.VideoOpen = open;
            if (!open)
            {
                DiagnosticCapture?.Stop(
                    DiagnosticMediaStopReason.ClientVisibilityChanged,
                    sessionId);
            }
        }
    }

    /// <summary>Tells the client where the session goes, and waits for the message to leave.</summary>
    public async ValueTask<StepResult> NotifyMovedAsync(
        SessionId sessionId,
        ReadOnlyMemory<byte> token,
        TimeSpan wait,
        CancellationToken cancellationToken)
    {
        // The wait is rounded up to whole seconds and kept in a byte between 1 and 255. For
        // example, 2.3 s becomes 3, zero becomes 1 and 400 s becomes 255.
        byte seconds = (byte)Math.Clamp(Math.Ceiling(wait.TotalSeconds), 1, 255);
        if (!_connections.TryGetValue(sessionId, out Connection? connection))
        {
            return StepResult.Failure("the session has no connection");
        }

        // Recording stops for good before the move, so no diagnostic media follows the handoff.
        connection.EndRecording();
        // Waits for the transport's delivery confirmation, within the move delivery timeout,
        // instead of only queuing the message.
        bool delivered = await connection.SendMoveAsync(
            new SessionMovedMessage(token, seconds), cancellationToken)
            .ConfigureAwait(false);
        return delivered
            ? StepResult.Success
            : StepResult.Failure("the Windows session handoff was not acknowledged before the host left");
    }

    /// <summary>Tells the client the session is over, with the reason.</summary>
    public ValueTask<StepResult> NotifyEndedAsync(
        SessionId sessionId,
        EndReason reason,
        string text,
        CancellationToken cancellationToken)
    {
        if (!_connections.TryGetValue(sessionId, out Connection? connection))
        {
            return ValueTask.FromResult(StepResult.Failure("the session has no connection"));
        }

        // Order matters: recording stops and typing is released before the Ended state is queued.
        // Only then does the grace close begin, so the state message is queued before the socket
        // goes.
        connection.EndRecording();
        connection.Keyboard.End();
        bool delivered = connection.SendControl(new SessionStateMessage(SessionStateKind.Ended, reason, Limit(text)));
        connection.CloseAfterGrace($"ended by the host ({reason})");
        // Success means the Ended state was queued, not that the client received it.
        return ValueTask.FromResult(delivered ? StepResult.Success : StepResult.Failure("the client is not connected"));
    }

    // --------------------------------------------------------------- IVideoChunkSink

    public bool SendVideoChunk(SessionId sessionId, ReadOnlySpan<byte> chunkMessage)
    {
        // SendVideo also checks that the session's video is open, so a closed video drops chunks
        // here and reports false.
        return _connections.TryGetValue(sessionId, out Connection? connection)
            && connection.SendVideo(chunkMessage);
    }

    public bool IsVideoOpen(SessionId sessionId)
    {
        return _connections.TryGetValue(sessionId, out Connection? connection) && connection.VideoOpen;
    }

    // --------------------------------------------------------------- IDeviceChannel

    public bool SendControl(SessionId sessionId, SessionMessage message)
    {
        return _connections.TryGetValue(sessionId, out Connection? connection) && connection.SendControl(message);
    }

    /// <summary>Ends the connection of a session, farewell included, for a decision taken on a report.</summary>
    public void EndConnection(SessionId sessionId, EndReason reason, string text)
    {
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            // A decision taken on a report ends the connection with a bye and a grace period,
            // through the same path as the asked-client time limits.
            connection.EndWithBye(reason, text);
        }
    }

    public bool SendAudio(SessionId sessionId, ReadOnlySpan<byte> audioPacketMessage)
    {
        // Audio goes out unreliably and, unlike video, does not check the video gate.
        return _connections.TryGetValue(sessionId, out Connection? connection)
            && connection.SendUnreliable(audioPacketMessage);
    }

    public bool SendTunnelData(SessionId sessionId, ReadOnlySpan<byte> message, object? deliveryTag)
    {
        return _connections.TryGetValue(sessionId, out Connection? connection)
            && connection.SendTunnelData(message, deliveryTag);
    }

    public bool SendBulk(SessionId sessionId, ReadOnlySpan<byte> bulkMessage, object? deliveryTag)
    {
        return _connections.TryGetValue(sessionId, out Connection? connection)
            && connection.SendBulk(bulkMessage, deliveryTag);
    }

    public bool SendClipboardData(SessionId sessionId, ReadOnlySpan<byte> message, object? deliveryTag)
    {
        return _connections.TryGetValue(sessionId, out Connection? connection)
            && connection.SendClipboardData(message, deliveryTag);
    }

    // --------------------------------------------------------------- status and shutdown

    /// <summary>The state of the sharing of a session, for the status window.</summary>
    public SessionSharing SharingOf(SessionId sessionId)
    {
        if (!_connections.TryGetValue(sessionId, out Connection? connection))
        {
            return default;
        }

        // Printing shows as shared only when the concrete DeviceRedirector is armed for this
        // session and holds a printer in the Ready state.
        bool printing = _devices is DeviceRedirector redirector
            && redirector.ArmedSessionId == sessionId
            && redirector.Devices.Any(
                device => device.Kind == DeviceKind.Printer && device.State == DeviceState.Ready);
        // A session without a connection gets the default sharing value instead.
        return new SessionSharing(printing, connection.KeepsClipboard, connection.LinkLine());
    }

    /// <summary>Whether the client of the session shares the clipboard now.</summary>
    public bool ClientKeepsClipboard(SessionId sessionId)
    {
        return _connections.TryGetValue(sessionId, out Connection? connection) && connection.KeepsClipboard;
    }

    /// <summary>Ends the connection of a session whose data the client never confirmed receiving.</summary>
    public void EndUnacknowledged(SessionId sessionId)
    {
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            // Shares its one-shot flag with the control-queue overflow, so only one of the two
            // ends the session and logs it.
            connection.EndUnacknowledged();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so any AcceptAsync from now on refuses new offers.
        _disposed = true;
        ValueTask closing = DiagnosticCapture?.DisposeAsync() ?? ValueTask.CompletedTask;
        // A snapshot, so the same set of connections is both closed and awaited even while Close
        // removes them from the dictionary.
        Connection[] all = _connections.Values.ToArray();
        foreach (Connection connection in all)
        {
            // Connections already ending keep their grace timer, which calls Close after
            // EndGracePeriod, so disposing may wait up to that period for them.
            if (!connection.IsEnding)
            {
                connection.Close("the host is stopping");
            }
        }

        // Finished completes when a connection's pump exits, which happens after Close has
        // completed its queue and the queue has drained.
        await Task.WhenAll(all.Select(c => c.Finished)).ConfigureAwait(false);
        await closing.ConfigureAwait(false);
    }

    // --------------------------------------------------------------- per connection

    private async Task<bool> EstablishAsync(Connection connection, Task<SessionConnectResult> connecting,
        CancellationToken cancellationToken)
    {
        SessionId sessionId = connection.SessionId;
        try
        {
            // A failed or cancelled connect attempt throws here and ends in the general catch,
            // which closes the connection.
            SessionConnectResult result = await connecting.ConfigureAwait(false);
            _logger.LogInformation("Session {SessionId}: client '{Client}' connected ({Path})",
                sessionId, connection.ClientName, result.Path);

            // Each phase of the authentication has its own deadline. Without them a client that gets the
            // connection and then stays silent would hold this task — and with it the single orchestrator
            // worker — for as long as the offer stays open.
            await connection.HandshakeDone.WaitAsync(_options.HandshakeTimeout, cancellationToken)
                .ConfigureAwait(false);
            // The start deadline begins only after the handshake, so a client that is slow to
            // shake hands does not lose its start time.
            await connection.StartRequested.WaitAsync(_options.StartSessionTimeout, cancellationToken)
                .ConfigureAwait(false);

            Interlocked.Increment(ref _accepted);
            return true;
        }
        catch (TimeoutException)
        {
            // Whichever of the timeout and the start request claims the start state first wins. If
            // a StartSession or StartLink claimed it a moment before the deadline, TryTimeOut
            // fails and the offer counts as accepted.
            if (connection.TryTimeOut())
            {
                _logger.LogWarning("Session {SessionId}: the client did not get to StartSession in time", sessionId);
                // The bye is queued before the refusal is raised and before the grace close, so
                // the client learns why it was refused.
                connection.SendControl(new ByeMessage(EndReason.Timeout, "no StartSession in time"));
                OnStartRefused(sessionId, EndReason.Timeout, "no StartSession in time");
                connection.CloseAfterGrace("no StartSession in time");
                return false;
            }

            // A refusal claimed the start state first: the refused offer is not accepted.
            if (connection.StartRefused)
            {
                return false;
            }

            // The start got there after all: the gate is already holding the request for the orchestrator.
            Interlocked.Increment(ref _accepted);
            return true;
        }
        catch (Exception ex)
        {
            // A closed connection or a cancellation is the normal way out here and is not logged
            // as a warning. Any other failure is.
            if (ex is not (ConnectionClosedException or OperationCanceledException))
            {
                _logger.LogWarning("Session {SessionId}: the connection was not established: {Error}",
                    sessionId, ex.Message);
            }

            // Close is idempotent, so this is harmless when the handshake path has already closed
            // the connection.
            connection.Close(ex.Message);
            return false;
        }
    }

    private StepResult Send(SessionId sessionId, SessionMessage message)
    {
        if (!_connections.TryGetValue(sessionId, out Connection? connection))
        {
            return StepResult.Failure("the session has no connection");
        }

        // A false from SendControl is reported as a client that is not connected, whatever the
        // actual cause, such as a closed connection or a full control queue.
        return connection.SendControl(message)
            ? StepResult.Success
            : StepResult.Failure("the client is not connected");
    }

    /// <summary>Keeps the text that goes to the client within what the message can carry.</summary>
    private static string Limit(string? text)
    {
        // A null text is sent as empty.
        text ??= string.Empty;
        // A whole character is kept or dropped, never half of a surrogate pair.
        if (Encoding.UTF8.GetByteCount(text) <= MaxStateTextBytes)
        {
            return text;
        }

        // Each UTF-16 character encodes to at least one byte, so no more than MaxStateTextBytes
        // characters can fit. Example: 600 copies of 'é' are 1200 bytes; count starts at 600 and
        // drops until 2 × count is at most 1024, which leaves 512 characters.
        int count = Math.Min(text.Length, MaxStateTextBytes);
        // A trailing high surrogate is dropped too, so a pair is never split even when the
        // half-pair would fit in the byte budget.
        while (count > 0
            && (Encoding.UTF8.GetByteCount(text.AsSpan(0, count)) > MaxStateTextBytes
                || char.IsHighSurrogate(text[count - 1])))
        {
            count--;
        }

        return text[..count];
    }

    /// <summary>Whether an account of the Windows user other than the one the lease is from is open at the PC.</summary>
    private bool OverOtherNow(TrustLease lease)
    {
        try
        {
            // With no function wired, the answer is that no other account is open.
            return _overOther?.Invoke(lease) ?? false;
        }
        catch (Exception ex)
        {
            // "Cannot say" counts as another account being open.
            _logger.LogWarning("Whether trust is over another account of Windows could not be told ({Error})",
                ex.GetType().Name);
            return true;
        }
    }

    /// <summary>
    /// An exception from a StartRefused handler is logged and swallowed, so the refusal path still
    /// goes on to close the connection.
    /// </summary>
    private void OnStartRefused(SessionId sessionId, EndReason reason, string text)
    {
        try
        {
            StartRefused?.Invoke(sessionId, reason, text);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A start-refused handler failed");
        }
    }

    /// <summary>
    /// Called from Close, once per connection, on whatever thread closed it.
    /// </summary>
    private void OnConnectionClosed(Connection connection, string reason)
    {
        // The last layout report of a started session is kept for the status after the connection is gone.
        if (connection.DeliveredStart)
        {
            // Only a session that actually started keeps a report. A link, a refusal or a timeout
            // leaves nothing behind.
            IReadOnlyList<KeyboardLayoutReport>? last = connection.Keyboard.Report();
            if (last is not null)
            {
                lock (_keyboardReportsGate)
                {
                    // At the capacity of 64, the oldest closed report is dropped to make room.
                    if (_closedKeyboardReports.Count == MaxClosedKeyboardReports)
                    {
                        _closedKeyboardReports.Dequeue();
                    }

                    _closedKeyboardReports.Enqueue((connection.SessionId, last));
                }
            }
        }

        // Removes the entry only if it is still this Connection, matched by key and by value.
        _connections.TryRemove(new KeyValuePair<SessionId, Connection>(connection.SessionId, connection));
        _logger.LogInformation("Session {SessionId}: connection closed ({Reason})", connection.SessionId, reason);

        try
        {
            // An exception from a ConnectionClosed handler is logged and does not stop the rest of
            // Close.
            ConnectionClosed?.Invoke(connection.SessionId, reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A connection-closed handler failed");
        }
    }

    /// <summary>The client's keyboard layout of a session, for the layout line of the status window; the last one it wrote if it is gone.</summary>
    public IReadOnlyList<KeyboardLayoutReport>? KeyboardReportOf(SessionId sessionId)
    {
        if (_connections.TryGetValue(sessionId, out Connection? connection))
        {
            return connection.Keyboard.Report();
        }

        lock (_keyboardReportsGate)
        {
            // The most recent closed entry for the session wins. With none, the default tuple
            // yields a null report.
            return _closedKeyboardReports.LastOrDefault(item => item.SessionId == sessionId).Report;
        }
    }


    /// <summary>
    /// Faults the handshake and start waits when a connection ends. EstablishAsync recognises it
    /// and does not log it as an error.
    /// </summary>
    private sealed class ConnectionClosedException(string message) : Exception(message);

    /// <summary>A received message on its way from the read task to the connection's task.</summary>
    private readonly record struct Incoming(
        byte Channel,
        byte[]? Buffer,
        int Length,
        SessionDisconnectReason Reason,
        bool TrustRevoked = false);

    private sealed partial class Connection
    {
        /// <summary>
        /// The values of _startState. StartPending moves exactly once to StartDelivered for a
        /// desktop start, to LinkDelivered for a link, or to StartTimedOut for a timeout or
        /// refusal.
        /// </summary>
        private const int StartPending = 0;
        private const int StartDelivered = 1;
        private const int NoQuality = -1;
        private const int StartTimedOut = 2;
        private const int LinkDelivered = 3;
        /// <summary>
        /// Values of _askedOperation. They live in a separate field, so they may repeat the numbers
        /// of the start states.
        /// </summary>
        private const int AskedOperationSeen = 1;
        private const int AskedExpired = 2;
        /// <summary>
        /// Channel numbers as the socket carries them. A sealed message is accepted only on the
        /// channel its type maps to.
        /// </summary>
        private const byte ControlChannel = 0;
        private const byte PointerChannel = 1;
        private const byte MediaChannel = 2;
        private const byte DeviceChannel = 3;
        private const byte TunnelChannel = 4;
        private const byte ClipboardChannel = 5;
        /// <summary>
        /// First byte of an incoming media-channel message that is routed to device redirection
        /// instead of the message codec.
        /// </summary>
        private const byte VideoChunkTag = 48;
        private const byte AudioPacketTag = 49;
        /// <summary>
        /// Bytes that sealing adds to a message. A packet's plaintext is its length minus this, and
        /// send buffers are sized as message length plus this.
        /// </summary>
        private const int SealOverhead = 24;
        /// <summary>
        /// Limit on the UTF-8 text of a bye sent by EndWithBye.
        /// </summary>
        private const int MaxByeTextBytes = 256;
        private readonly RemoteSessionLink _link;
        private readonly SessionSocket _socket;
        private readonly HostHandshake _handshake;
        /// <summary>
        /// Tracks the pointer traffic of the connection: arrivals, queue drops, invalid packets and
        /// injections. Ping samples report it.
        /// </summary>
        private readonly HostPointerMotion _pointerMotion;

        // Unregistered when the connection closes; unregistering a default registration does nothing.
        private System.Threading.CancellationTokenRegistration _trustRegistration;

        // Set once by the handshake, under the send gate; the sending paths only read it.
        private volatile PacketProtector? _protector;

        // StartPending -> StartDelivered, LinkDelivered or StartTimedOut, exactly once.
        private int _startState;
        // For a client of another account: 0 = nothing asked yet, AskedOperationSeen = its one operation,
        // AskedExpired = the time for it is over.
        private int _askedOperation;

        // The quality strategy the client asked for before the start; NoQuality until it does.
        private int _quality = NoQuality;

        // Streams whose decoder the client reported lost, so the next keyframe request carries that cause.
        private readonly HashSet<byte> _decoderBehind = [];

        // The stream of the primary monitor (-1 until the session starts), for the status line.
        private int _primaryStream = -1;

        // The features the client declared before the start.
        private int _features;

        /// <summary>
        /// Monitor scales the client sent before the start. Non-open sessions hand them to the
        /// orchestrator with the start request.
        /// </summary>
        private IReadOnlyList<MonitorScale>? _scales;
        // Only one sign-in attempt is in flight at a time.
        private int _signInBusy;
        // The receipt of the one move message in flight, if any.
        private MoveReceipt? _moveReceipt;

        // Each set once; Close() is the only writer of _closed.
        private int _closed;
        /// <summary>
        /// Set by the first CloseAfterGrace. From then on the bulk, tunnel and clipboard sends
        /// refuse, and RemoteGone no longer notifies the orchestrator.
        /// </summary>
        private int _ending;
        private int _overflowReported;
        private int _controlOverflowReported;
        /// <summary>
        /// Set by the first packet that opens correctly. Bulk, tunnel and clipboard sends wait for
        /// it, so none of that data goes out before the client has shown it holds the session keys.
        /// </summary>
        private volatile bool _authenticated;
        /// <summary>
        /// Set once the hello is refused. After that even a further hello is ignored while the
        /// connection closes.
        /// </summary>
        private volatile bool _handshakeFailed;
        private volatile bool _recordingEnded;
        private volatile bool _videoOpen;

        /// <summary>
        /// Cancelled by Close. It stops a running sign-in or trust request and the asked-client
        /// time limits.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _lifetime = new();
        /// <summary>
        /// Serialises sealing and sending on the control channel. It also covers installing and
        /// disposing the protector and the trust registration, so Close cannot dispose either while
        /// a control send is using it.
        /// </summary>
        private readonly Lock _sendGate = new();

        // Each kind of bulk data is sealed and sent under its own lock, so two messages of one kind never
        // interleave.
        private readonly Lock _bulkGate = new();
        private readonly Lock _tunnelGate = new();
        private readonly Lock _clipboardGate = new();
        /// <summary>
        /// TryWrite on a bounded channel in Wait mode returns false when the queue is full, and
        /// also after Close has completed the writer.
        /// </summary>
        private readonly Channel<Incoming> _queue = Channel.CreateBounded<Incoming>(
            new BoundedChannelOptions(MaxQueuedMessages)
            {
                SingleReader = true,
                // TryWrite fails on a full queue; the caller counts the loss and, for a reliable channel,
                // ends the session.
                FullMode = BoundedChannelFullMode.Wait,
            });

        /// <summary>
        /// Continuations run asynchronously, so completing these from the pump or from Close does
        /// not run EstablishAsync's continuation inline on that thread.
        /// </summary>
        private readonly TaskCompletionSource _handshakeDone =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private readonly TaskCompletionSource _startRequested =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private readonly TaskCompletionSource _finished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Reused for every incoming packet and only ever grown, never shrunk: the connection's task is the one
        // thread touching it.
        private byte[] _plaintext = new byte[2048];

        // The frame rate measured from the stream statistics, for the status line.
        private readonly FrameRateMeter _frames = new();

        public Connection(
            RemoteSessionLink link,
            SessionId sessionId,
            string clientName,
            SessionSocket socket,
            HostHandshake handshake,
            TicketLimits limits,
            AskedGrant? grant,
            SessionOwner? owner)
        {
            _link = link;
            // The pointer estimates use the clock the link had when this connection was created.
            _pointerMotion = new HostPointerMotion(link._clock);
            SessionId = sessionId;
            ClientName = clientName;
            Limits = limits;
            Grant = grant;
            Owner = owner;
            _socket = socket;
            _handshake = handshake;
            // Keyboard input is accepted while this connection is not closed and the orchestrator
            // accepts remote input for the session. The orchestrator is set, because AcceptAsync
            // refuses to run before Bind.
            Keyboard = new HostKeyboardLayoutSession(
                sessionId,
                link._keyboard,
                () => Volatile.Read(ref _closed) == 0 && link._orchestrator!.AcceptsRemoteInput(sessionId),
                state => SendControl(state),
                link._sessions,
                link._clock);

            // Observed, so a fault nobody awaits is not left unobserved.
            _handshakeDone.Task.ContinueWith(
                t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
            _startRequested.Task.ContinueWith(
                t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public SessionId SessionId { get; }
        public HostKeyboardLayoutSession Keyboard { get; }
        /// <summary>
        /// True only for a desktop start, never for a link.
        /// </summary>
        public bool DeliveredStart => Started;
        public string ClientName { get; }
        public SessionMode Mode { get; private set; }
        public TicketLimits Limits { get; }

        /// <summary>What the client may ask for, as the directory authorised it; null for the owner of the PC.</summary>
        public AskedGrant? Grant { get; }

        /// <summary>The verified account of a client without a grant; null otherwise.</summary>
        public SessionOwner? Owner { get; }

        /// <summary>Whether the client comes from another account, with a grant.</summary>
        public bool Asked => Grant is not null;

        public Task HandshakeDone => _handshakeDone.Task;
        public Task StartRequested => _startRequested.Task;
        public Task Finished => _finished.Task;
        public bool IsEnding => Volatile.Read(ref _ending) != 0;
        public bool IsClosed => Volatile.Read(ref _closed) != 0;
        /// <summary>
        /// Started means a desktop session; IsLink means a link without a desktop.
        /// </summary>
        private bool Started => Volatile.Read(ref _startState) == StartDelivered;
        private bool IsLink => Volatile.Read(ref _startState) == LinkDelivered;
        /// <summary>
        /// True once a timeout or a start refusal has claimed the start state.
        /// </summary>
        public bool StartRefused => Volatile.Read(ref _startState) == StartTimedOut;
        /// <summary>
        /// Example: a granted SSH link serves while _askedOperation is 0 or AskedOperationSeen. It
        /// stops serving for good once a time limit sets AskedExpired.
        /// </summary>
        private bool Serving => Volatile.Read(ref _startState) is StartDelivered or LinkDelivered
            && Volatile.Read(ref _askedOperation) != AskedExpired;

        /// <summary>Whether the started session shares the clipboard with the client.</summary>
        public bool KeepsClipboard => Started
            && SessionPlan.Allows(Limits, TicketGrants.Clipboard)
            && (Volatile.Read(ref _features) & (int)ClientFeatures.Clipboard) != 0;

        /// <summary>
        /// The client's declared features are written only before the start, so this flag stays
        /// fixed once the session runs.
        /// </summary>
        public bool TakesStallNotices => (Volatile.Read(ref _features) & (int)ClientFeatures.StallNotices) != 0;

        /// <summary>Whether the client takes diagnostic recording of this session at all.</summary>
        public bool TakesRecording
        {
            get
            {
                // Only a started desktop session, owned or granted for the desktop, can be
                // recorded, and then only if the client declared the diagnostic feature.
                if (Started
                    && (Grant is null || Grant.Purpose == "desktop"))
                {
                    return (Volatile.Read(ref _features) & (int)ClientFeatures.DiagnosticRecording) != 0;
                }

                return false;
            }
        }

        /// <summary>Stops any diagnostic recording of this session for good.</summary>
        public void EndRecording()
        {
            _recordingEnded = true;
            _link.DiagnosticCapture?.Stop(
                DiagnosticMediaStopReason.ClientRevocation,
                SessionId);
        }

        /// <summary>
        /// Given to the capture as a predicate that it can ask again. Every condition must still
        /// hold: not ended, not closing, link alive, authenticated, video open, trust not revoked,
        /// and this session the orchestrator's current, running one.
        /// </summary>
        private bool RecordingAllowed()
        {
            if (!_recordingEnded
                && !IsEnding
                && !IsClosed
                && !_link._disposed
                && _authenticated
                && TakesRecording
                && VideoOpen
                && Grant?.Trust?.Revoked.IsCancellationRequested != true)
            {
                SessionOrchestrator? orchestrator = _link._orchestrator;
                if (orchestrator?.State == HostSessionState.Active)
                {
                    return IsCurrent(orchestrator);
                }
            }

            return false;
        }

        public bool TakesPositionedInput => (Volatile.Read(ref _features) & (int)ClientFeatures.PositionedInput) != 0;

        /// <summary>The measured link to show over the picture, or null to show nothing of it.</summary>
        public SessionLinkLine? LinkLine()
        {
            // Only the concrete StreamController gives statistics. With any other controller the
            // line is built without a frame count or link figures.
            StreamController? streams = _link._streams as StreamController;
            long? frames = null;
            // The primary stream stays -1 until a desktop start sets it, and then no frame count
            // is looked up.
            int stream = Volatile.Read(ref _primaryStream);
            if (streams is not null && stream >= 0)
            {
                foreach (StreamStatistics statistics in streams.GetStatistics())
                {
                    if (statistics.SessionId == SessionId && statistics.StreamId == stream)
                    {
                        frames = statistics.FramesSent;
                        break;
                    }
                }
            }

            TimeProvider clock = _link._clock;
            // The frame meter turns the sent-frame count into a rate from the time between looks.
            return SessionLinkLines.Of(
                _socket.Path,
                streams?.Link ?? default,
                _frames.Look(frames, clock.GetTimestamp(), clock));
        }

        /// <summary>
        /// Registers the callback that ends the connection when its trust is revoked. Called once the
        /// connection is registered with the link.
        /// </summary>
        public void RegisterTrustRevocation()
        {
            // An owner, or a grant without trust, has nothing to revoke.
            TrustLease? lease = Grant?.Trust;
            if (lease is null)
            {
                return;
            }

            // Under the send gate, which Close takes to unregister: a connection already closed registers
            // nothing.
            using (_sendGate.EnterScope())
            {
                // Close unregisters under this same gate, so checking IsClosed here means a
                // registration can never outlive Close.
                if (IsClosed)
                {
                    return;
                }

                // The revocation only queues a marker; the connection's task ends the session for it.
                _trustRegistration = lease.Revoked.UnsafeRegister(
                    static (state, _) => ((Connection)state!)._queue.Writer
                        .TryWrite(new Incoming(0, null, 0, default, TrustRevoked: true)),
                    this);
            }
        }

        /// <summary>The transport's read task: copy the datagram and hand it to the connection's task.</summary>
        public void OnMessage(byte channel, ReadOnlySpan<byte> payload)
        {
            // Pointer arrivals are counted on the read thread before queuing, so even datagrams
            // dropped below are counted.
            if (channel == PointerChannel)
            {
                _pointerMotion.Received();
            }

            // The datagram's own buffer is reused by the next receive, and the connection's task has a
            // queue to wait in; the copy is what lets it have one.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(Math.Max(payload.Length, 1));
            // The rented buffer may be longer than the payload, so the true length travels with it
            // in Incoming. At least one byte is rented, so an empty payload still gets a buffer.
            payload.CopyTo(buffer);

            // A failed write returns the buffer at once, since the pump will never see it.
            if (!_queue.Writer.TryWrite(new Incoming(channel, buffer, payload.Length, default)))
            {
                ArrayPool<byte>.Shared.Return(buffer);
                Interlocked.Increment(ref _link._dropped);
                if (channel == PointerChannel)
                {
                    _pointerMotion.QueueFull();
                }

                // Losses on the pointer, media, tunnel and clipboard channels are only counted. A
                // lost control or device message ends the session.
                if (channel is ControlChannel or DeviceChannel)
                {
                    ReliableMessageLost();
                }
            }
        }

        /// <summary>
        /// Every loss is counted, but only the first one logs and schedules the end.
        /// </summary>
        private void ReliableMessageLost()
        {
            Interlocked.Increment(ref _link._reliableOverflows);
            if (Interlocked.Exchange(ref _overflowReported, 1) != 0)
            {
                return;
            }

            _link._logger.LogError(
                "Session {SessionId}: a reliable message found the inbound queue full; the session ends", SessionId);
            // RemoteGone runs on the thread pool, not inside the transport's read callback.
            ThreadPool.QueueUserWorkItem(
                static self => self.RemoteGone(EndReason.Error, "the inbound queue overflowed"),
                this,
                false);
        }

        private void ControlQueueFull()
        {
            Interlocked.Increment(ref _link._controlOverflows);
            if (Interlocked.Exchange(ref _controlOverflowReported, 1) != 0)
            {
                return;
            }

            // Only the first overflow logs and ends the session, and later ones are only counted.
            _link._logger.LogError(
                "Session {SessionId}: the client does not acknowledge what the host sends; the session ends", SessionId);
            ThreadPool.QueueUserWorkItem(
                static self => self.RemoteGone(EndReason.Error, "the client does not take what the host sends"),
                this,
                false);
        }

        /// <summary>End a session whose data the client never confirmed receiving.</summary>
        public void EndUnacknowledged()
        {
            // Shares its one-shot flag with ControlQueueFull. A session already ending for an
            // overflow is not counted again here.
            if (Interlocked.Exchange(ref _controlOverflowReported, 1) != 0)
            {
                return;
            }

            Interlocked.Increment(ref _link._unacknowledgedEnds);
            _link._logger.LogError(
                "Session {SessionId}: the client does not acknowledge the print data it was sent; the session ends",
                SessionId);
            ThreadPool.QueueUserWorkItem(
                static self => self.RemoteGone(EndReason.Error, "the client does not take what the host sends"),
                this,
                false);
        }

        /// <summary>The transport's send task, on a confirmed delivery.</summary>
        public void OnBulkDelivered(object? tag)
        {
            // A move receipt completes the waiting SendMoveAsync and never reaches the handlers.
            if (tag is MoveReceipt receipt)
            {
                receipt.Delivered.TrySetResult(true);
                return;
            }
            if (_link.DiscardBulkReports)
            {
                return;
            }

            try
            {
                // Each handler gets every tag and must ignore tags that are not its own. An
                // exception from one handler skips the handlers after it.
                _link._devices?.OnBulkDelivered(SessionId, tag);
                _link._tunnels?.OnDelivered(SessionId, tag);
                _link._clipboard?.OnDelivered(SessionId, tag);
            }
            catch (Exception ex)
            {
                _link._logger.LogWarning(ex, "Session {SessionId}: a delivery report could not be handled", SessionId);
            }
        }

        /// <summary>The transport's send task: the connection is gone.</summary>
        public void OnDisconnected(SessionDisconnectReason reason)
        {
            // Recording stops at once on the transport's thread, before the pump gets to the
            // disconnect.
            EndRecording();
            // The write fails when the queue is full or already completed. Then RemoteGone is
            // scheduled directly, and after a Close it only calls the idempotent Close.
            if (!_queue.Writer.TryWrite(new Incoming(0, null, 0, reason)))
            {
                // Nobody is reading the queue any more; the session still has to learn it.
                ThreadPool.QueueUserWorkItem(static state =>
                {
                    (Connection connection, SessionDisconnectReason gone) = ((Connection, SessionDisconnectReason))state!;
                    connection.RemoteGone(EndReason.Error, "connection lost: " + gone);
                },
                (this, reason));
            }
        }

        public void StartPump()
        {
            // The pump runs on the thread pool, and its completion is watched through Finished.
            _ = Task.Run(PumpAsync);
        }

        private async Task PumpAsync()
        {
            ChannelReader<Incoming> reader = _queue.Reader;
            try
            {
                // The loop ends only when Close has completed the writer and every queued item has
                // been read, so buffers still queued are returned too.
                while (await reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    while (reader.TryRead(out Incoming incoming))
                    {
                        if (incoming.Buffer is null)
                        {
                            // A marker without data: the trust was revoked or the connection is gone.
                            if (incoming.TrustRevoked)
                            {
                                EndForRevokedTrust();
                                continue;
                            }

                            RemoteGone(EndReason.Error, "connection lost: " + incoming.Reason);
                            continue;
                        }

                        try
                        {
                            // Trust is checked before each message as well, because messages
                            // queued ahead of the revocation marker must not be handled once it is
                            // revoked.
                            if (Grant?.Trust?.Revoked.IsCancellationRequested == true)
                            {
                                EndForRevokedTrust();
                            }
                            else if (!IsClosed)
                            {
                                // After Close the remaining queued messages are skipped, but their
                                // buffers are still returned.
                                Process(incoming.Channel,
                                    incoming.Buffer.AsSpan(0, incoming.Length));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one message is logged, and the pump goes on with the
                            // next one.
                            _link._logger.LogWarning(ex, "Session {SessionId}: a message could not be handled", SessionId);
                        }
                        finally
                        {
                            // The copy is returned whether the message was handled or not.
                            ArrayPool<byte>.Shared.Return(incoming.Buffer);
                        }
                    }
                }
            }
            finally
            {
                // Finished completes however the loop ends, which DisposeAsync relies on.
                _finished.TrySetResult();
            }
        }

        // --------------------------------------------------------------- crypto and dispatch

        private void Process(byte channel, ReadOnlySpan<byte> packet)
        {
            PacketProtector? protector = _protector;
            if (protector is null)
            {
                // Nothing sealed is accepted before the handshake: the only message read then is the
                // client's hello on the control channel.
                if (channel == ControlChannel && !_handshakeFailed)
                {
                    AcceptHello(packet);
                }

                return;
            }

            // Example: a 100-byte packet gives 76 bytes of plaintext. A packet of 24 bytes or
            // fewer, or one whose plaintext would exceed 64 KiB, is counted as an authentication
            // failure.
            int plainLength = packet.Length - SealOverhead;
            if (plainLength < 1 || plainLength > MaxPlaintextSize)
            {
                // Rejected before the tag check so a forged datagram can neither make the body be read nor
                // force a larger buffer.
                Interlocked.Increment(ref _link._authenticationFailures);
                if (channel == PointerChannel)
                {
                    _pointerMotion.Invalid();
                }

                return;
            }

            // The buffer only grows, and at most to MaxPlaintextSize, since longer packets were
            // rejected above.
            if (_plaintext.Length < plainLength)
            {
                _plaintext = new byte[plainLength];
            }

            bool opened;
            int length;
            try
            {
                // Close may dispose the protector while this is running, and such a packet is then
                // just dropped.
                opened = protector.TryOpen(channel, packet, _plaintext, out length);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (!opened)
            {
                Interlocked.Increment(ref _link._authenticationFailures);
                if (channel == PointerChannel)
                {
                    _pointerMotion.Invalid();
                }

                return;
            }

            // One packet that opens is enough to allow the outbound bulk, tunnel and clipboard
            // sends.
            _authenticated = true;
            Span<byte> plaintext = _plaintext.AsSpan(0, length);

            // Nothing the client sends on the device channel is taken; it is counted and dropped.
            if (channel == DeviceChannel)
            {
                Interlocked.Increment(ref _link._ignored);
                return;
            }

            // Other first bytes on the media channel fall through to the message codec and must
            // decode to a message of that channel.
            if (channel == MediaChannel
                && plaintext[0] is VideoChunkTag or AudioPacketTag)
            {
                RouteMedia(plaintext);
                return;
            }

            if (channel == TunnelChannel)
            {
                // Tunnel data is taken only while the connection serves a desktop or link.
                // Otherwise, or when the header does not parse, it is counted as ignored.
                if (Serving
                    && _link._tunnels is { } handler
                    && TunnelDataHeader.TryRead(plaintext, out TunnelDataHeader header, out ReadOnlySpan<byte> chunk))
                {
                    handler.OnTunnelData(SessionId, header, chunk);
                }
                else
                {
                    Interlocked.Increment(ref _link._ignored);
                }

                return;
            }

            if (channel == ClipboardChannel)
            {
                // Clipboard data needs a started desktop session, the plan's clipboard grant, a
                // handler and a header that parses.
                if (Started
                    && SessionPlan.Allows(Limits, TicketGrants.Clipboard)
                    && _link._clipboard is { } handler
                    && ClipboardDataHeader.TryRead(plaintext, out ClipboardDataHeader header, out ReadOnlySpan<byte> chunk))
                {
                    handler.OnClipboardData(SessionId, header, chunk);
                }
                else
                {
                    Interlocked.Increment(ref _link._ignored);
                }

                return;
            }

            // A message is taken only on the channel its type belongs to.
            if (SessionMessageCodec.TryRead(plaintext, out SessionMessage message)
                && SessionChannels.For(message.Type) == channel)
            {
                // Everything here has decoded on its own channel and opened under the session
                // keys.
                Dispatch(message);
            }
            else if (channel == PointerChannel)
            {
                // An undecodable or misrouted pointer packet counts as invalid pointer traffic. On
                // other channels it is dropped silently.
                _pointerMotion.Invalid();
            }
        }

        /// <summary>Hands an incoming video chunk or audio packet to the device redirection.</summary>
        private void RouteMedia(ReadOnlySpan<byte> message)
        {
            IDeviceMessageHandler? handler = _link._devices;
            // Media reaches device redirection only for the orchestrator's current, started
            // session.
            if (handler is null || !IsCurrent(_link._orchestrator!))
            {
                Interlocked.Increment(ref _link._ignored);
                return;
            }

            if (message[0] == VideoChunkTag)
            {
                handler.OnVideoChunk(SessionId, message);
            }
            else
            {
                handler.OnAudioPacket(SessionId, message);
            }
        }

        /// <summary>
        /// Signs the PC's owner in to Windows with the password the client types.
        ///
        /// Only the PC's own client on the current, running session may do it, one attempt at a time; the
        /// password is zeroed whatever the outcome.
        /// </summary>
        private void HandleWindowsSignIn(SessionOrchestrator orchestrator, WindowsSignInMessage message)
        {
            // The span shares the message's own array, so zeroing it clears the password the
            // message carries.
            Memory<byte> password = MemoryMarshal.AsMemory(message.Password);
            // An owner without the plan's grant is answered "plan". An asked client goes on to the
            // next check, where it has no service and gets an Unavailable with empty text.
            if (Asked is false
                && SessionPlan.Allows(Limits, TicketGrants.WindowsSignIn) is false)
            {
                CryptographicOperations.ZeroMemory(password.Span);
                SendControl(new SignInResultMessage(
                    WindowsSignInStatus.CannotSignIn, "plan"));
                return;
            }

            IWindowsSignIn? service = Asked ? null : _link._signIn;
            if (service is null || IsCurrent(orchestrator) is false
                || orchestrator.State != HostSessionState.Active
                || orchestrator.AcceptsRemoteInput(SessionId) is false)
            {
                CryptographicOperations.ZeroMemory(password.Span);
                SendControl(new SignInResultMessage(WindowsSignInStatus.CannotSignIn, string.Empty));
                return;
            }

            // A second attempt while one runs gets no answer at all; its password is only zeroed.
            if (Interlocked.CompareExchange(ref _signInBusy, 1, 0) != 0)
            {
                CryptographicOperations.ZeroMemory(password.Span);
                return;
            }

            string user = message.User;
            // The orchestrator is told before the attempt and again with its outcome, even when
            // the attempt throws.
            orchestrator.NoteRemoteSignIn(SessionId);
            // The attempt runs off the pump, so the connection keeps reading while Windows checks
            // the password.
            _ = Task.Run(async () =>
            {
                // Unavailable is the answer unless the attempt says otherwise.
                WindowsSignInStatus status = WindowsSignInStatus.CannotSignIn;
                WindowsSignInOutcome outcome = WindowsSignInOutcome.CannotSignIn;
                try
                {
                    outcome = await service.SignInAsync(user, password, _lifetime.Token)
                        .ConfigureAwait(false);
                    status = outcome switch
                    {
                        WindowsSignInOutcome.SignedIn => WindowsSignInStatus.SignedIn,
                        WindowsSignInOutcome.WrongPassword => WindowsSignInStatus.WrongPassword,
                        _ => WindowsSignInStatus.CannotSignIn,
                    };
                }
                catch (Exception ex)
                {
                    _link._logger.LogWarning(ex, "Session {SessionId}: signing in to Windows failed", SessionId);
                }
                finally
                {
                    // The finally runs before the result is sent, so the busy flag is clear and
                    // the password zeroed by the time the client hears.
                    orchestrator.NoteRemoteSignIn(SessionId, outcome);
                    CryptographicOperations.ZeroMemory(password.Span);
                    Volatile.Write(ref _signInBusy, 0);
                }

                // After a Close, SendControl returns false and the client gets no result.
                SendControl(new SignInResultMessage(status, string.Empty));
            });
        }

        private void AcceptHello(ReadOnlySpan<byte> packet)
        {
            // Both parsing and verifying the hello must succeed. A hello from anyone else than the
            // ticket's client fails at TryAccept.
            if (!ClientHello.TryRead(packet, out ClientHello hello)
                || !_handshake.TryAccept(hello, out HostHello response, out SessionKeys keys))
            {
                // A connection that is not the announced client gets nothing further.
                _handshakeFailed = true;
                // Counted as refused, and the handshake wait faults, which EstablishAsync turns
                // into a closed connection.
                Interlocked.Increment(ref _link._refusedHandshakes);
                _link._logger.LogWarning(
                    "Session {SessionId}: the handshake was refused (not the announced client)", SessionId);
                _handshakeDone.TrySetException(new ConnectionClosedException("the handshake was refused"));
                Close("the handshake was refused");
                return;
            }

            // The keys are disposed once the protector has been made from them.
            using (keys)
            {
                lock (_sendGate)
                {
                    // The protector is installed and the reply sent under the send gate, so no
                    // sealed control message can go out ahead of the reply.
                    _protector = PacketProtector.ForHost(keys);
                    // The response is not sealed, but the protector is already in place so the next
                    // message reads as sealed.
                    _socket.Send(ControlChannel, response.ToArray());
                }
            }

            // Releases the handshake wait in EstablishAsync, which then starts the StartSession
            // deadline.
            _handshakeDone.TrySetResult();
        }

        private void Dispatch(SessionMessage message)
        {
            // Dispatch runs only on a connection that AcceptAsync created, which means Bind had
            // already set the orchestrator.
            SessionOrchestrator orchestrator = _link._orchestrator!;
            switch (message)
            {
                // Monitor selection is honoured only for the current started session. If remote
                // input is withheld after the selection, diagnostic capture stops.
                case SelectMonitorMessage select when IsCurrent(orchestrator):
                    // The result is not answered here: the switch comes back from the orchestrator and goes
                    // out through the ordinary notices.
                    orchestrator.OnSelectMonitor(SessionId, select);
                    if (!orchestrator.AcceptsRemoteInput(SessionId))
                    {
                        _link.DiagnosticCapture?.Stop(
                            DiagnosticMediaStopReason.RemoteInputWithheld,
                            SessionId);
                    }

                    break;
                case MonitorReadyMessage ready when IsCurrent(orchestrator):
                    orchestrator.OnMonitorReady(SessionId, ready);
                    break;
                // A diagnostic start needs a recordable session, a capture and the concrete
                // StreamController. When any is missing the message falls through to the ignored
                // case below.
                case DiagnosticStartMessage diagnosticStart
                    when TakesRecording
                        && _link.DiagnosticCapture is { } capture
                        && _link._streams is StreamController controller:
                {
                    // With remote input withheld, the client is told the recording is invalidated
                    // instead of having it start.
                    if (!orchestrator.AcceptsRemoteInput(SessionId))
                    {
                        SendControl(new DiagnosticStateMessage(
                            diagnosticStart.PairId,
                            DiagnosticRecordingState.Rejected,
                            diagnosticStart.ClientOriginMicros,
                            0,
                            DiagnosticStopReason.SessionUnavailable));
                        break;
                    }
                    // The capture receives callbacks instead of values: the RecordingAllowed
                    // predicate, the tracks, a speaker source, keyframe requests and a way to send
                    // state. It can ask them again while recording.
                    capture.Start(new DiagnosticSession(
                        SessionId,
                        Mode,
                        RecordingAllowed,
                        () => controller.DiagnosticTracks(SessionId),
                        () =>
                        {
                            DeviceRedirector? devices = _link._devices as DeviceRedirector;
                            // The speaker is offered only when the plan grants it, and only by the
                            // concrete DeviceRedirector.
                            if (SessionPlan.Allows(Limits, TicketGrants.Audio)
                                is false)
                            {
                                return null;
                            }
                            return devices?.DiagnosticSpeaker(SessionId);
                        },
                        () => controller.RequestDiagnosticKeyframes(SessionId),
                        state => SendControl(state)),
                        diagnosticStart);
                    break;
                }
                case DiagnosticStopMessage diagnosticStop when TakesRecording:
                    _link.DiagnosticCapture?.Stop((DiagnosticMediaStopReason)diagnosticStop.Reason, SessionId, diagnosticStop.PairId);
                    break;
                // Diagnostic messages that met none of the conditions above are counted and
                // dropped.
                case DiagnosticStartMessage or DiagnosticStopMessage or DiagnosticStateMessage:
                    Interlocked.Increment(ref _link._ignored);
                    break;
                // Quality, features and scales are taken only before the start. Once started they
                // match no case and are silently dropped, so what the request carried stays fixed.
                case QualityMessage quality when !Started:
                    Volatile.Write(ref _quality, (int)quality.Strategy);
                    break;
                case FeaturesMessage features when !Started:
                    Volatile.Write(ref _features, (int)features.Features);
                    break;
                case MonitorScaleMessage scales when !Started:
                    Volatile.Write(ref _scales, scales.Monitors);
                    break;
                case StartSessionMessage start:
                    // A granted client whose purpose is not the desktop is closed at once without
                    // a bye.
                    if (Grant is not null && Grant.Purpose != "desktop")
                    {
                        _link._logger.LogWarning(
                            "Session {SessionId}: a client of another account asked for a desktop after {Purpose} was allowed; it is refused",
                            SessionId, Grant.Purpose);
                        Close("the person at the PC allowed no desktop");
                        break;
                    }
                    // Each refusal claims the start state through TryTimeOut, so a refusal and the
                    // timeout path cannot both act. A StartSession arriving after a start or a
                    // timeout changes nothing.
                    if (start.Mode == SessionMode.Open && _link._options.OpenMode is false)
                    {
                        if (TryTimeOut())
                        {
                            _link._sessions.LogInformation(
                                "Session {SessionId}: open mode refused because {Reason}",
                                SessionId, "this host does not serve open mode");
                            SendControl(new ByeMessage(EndReason.ModeUnavailable, "mode"));
                            _link.OnStartRefused(SessionId, EndReason.ModeUnavailable, "mode");
                            CloseAfterGrace("open mode is not available for this session");
                        }
                    }
                    else if (start.Mode != SessionMode.Open
                        && Grant is not null
                        && Grant.Trust is null
                        && TryTimeOut())
                    {
                        _link._sessions.LogInformation(
                            "Session {SessionId}: hidden mode refused because {Reason}",
                            SessionId,
                            "the client of another account is not trusted");
                        SendControl(new ByeMessage(
                            EndReason.ModeUnavailable,
                            "hidden needs trust"));
                        _link.OnStartRefused(
                            SessionId,
                            EndReason.ModeUnavailable,
                            "hidden needs trust");
                        CloseAfterGrace(
                            "hidden mode is not available for this session");
                    }
                    else if (start.Mode != SessionMode.Open
                        && Grant?.Trust is { } hiddenTrust
                        && (Grant.OverOther || _link.OverOtherNow(hiddenTrust))
                        && TryTimeOut())
                    {
                        // Hidden cannot begin while an account of the Windows user other than the trusting
                        // one is open at the PC; checked again here because the PC may have changed since
                        // the offer.
                        _link._sessions.LogInformation(
                            "Session {SessionId}: hidden mode refused because {Reason}",
                            SessionId,
                            Grant.OverOther
                                ? "another account of Windows was open when trust let the client in"
                                : "another account of Windows was opened at the PC before the start");
                        SendControl(new ByeMessage(EndReason.ModeUnavailable,
                            HiddenNeedsTheTrustingAccount));
                        _link.OnStartRefused(
                            SessionId,
                            EndReason.ModeUnavailable,
                            HiddenNeedsTheTrustingAccount);
                        CloseAfterGrace(
                            "hidden mode is not available for this session");
                    }
                    else if (Interlocked.CompareExchange(ref _startState, StartDelivered, StartPending)
                        == StartPending)
                    {
                        // Mode is set only by the start that wins the state change, so it never
                        // changes afterwards.
                        Mode = start.Mode;
                        int quality = Volatile.Read(ref _quality);
                        // The most the ticket allows of what the client asked for.
                        MonitorLayout layout = SessionPlan.Fit(Limits, start.Layout);
                        // Records the primary monitor's stream so LinkLine can find its
                        // statistics.
                        Volatile.Write(ref _primaryStream, layout.Primary.Id);

                        // A session in open mode gets no frame rate.
                        byte fps = start.Mode == SessionMode.Open
                            ? SessionPlan.Fit(Limits, (byte)0)
                            : SessionPlan.Fit(Limits, start.Fps);
                        // Logs what was asked beside what was granted, for example 3 monitors at
                        // 60 fps against 2 at 30.
                        _link._sessions.LogInformation(
                            "Session {SessionId}: {Plan}; the client asked for {AskedMonitors} monitor(s) at {AskedFps} fps and gets {Monitors} at {Fps}",
                            SessionId, SessionPlan.Describe(Limits),
                            start.Layout.Count, start.Fps, layout.Count, fps);

                        TrustLease? lease = Grant?.Trust;
                        SessionOwner? verified = Owner;
                        Func<string, IReadOnlyList<ClientAccount>>? pairedAccounts = _link._pairedAccounts;
                        Func<IReadOnlyList<ClientAccount>> clientAccounts;
                        if (lease is not null)
                        {
                            // Evaluated on each call, not once. After a revocation, or when the
                            // trust entry does not open a desktop, the list is empty.
                            clientAccounts = () => lease.Revoked.IsCancellationRequested || !TrustRules.OpensDesktop(lease.Entry)
                                ? []
                                : [new ClientAccount(lease.Entry.WindowsAccount, null)];
                        }
                        else if (verified is not null && pairedAccounts is not null)
                        {
                            // An owner without a grant gets the accounts paired with its verified
                            // account key.
                            clientAccounts = () => pairedAccounts(verified.AccountKey);
                        }
                        else
                        {
                            clientAccounts = () => [];
                        }

                        // The declared features lose MonitorSelection when the client asked for
                        // more than one monitor. Example: a one-monitor layout masks with ~0 and
                        // keeps every feature; a two-monitor layout clears the MonitorSelection
                        // bit.
                        _link.HandOver(orchestrator, new RemoteSessionRequest(
                            SessionId,
                            ClientName,
                            start.Profile,
                            fps,
                            start.BitrateKbps,
                            layout,
                            quality is NoQuality ? null : (QualityStrategy)(byte)quality,
                            (ClientFeatures)(Volatile.Read(ref _features)
                                & (start.Layout.Count == 1 ? ~0 : ~(int)ClientFeatures.MonitorSelection)),
                            start.Mode == SessionMode.Open ? null : Volatile.Read(ref _scales),
                            start.Mode)
                        {
                            // A granted client becomes a guest with the grant's account and
                            // whether trust admitted it. An owner goes through Owner.
                            Guest = Grant is null
                                ? null
                                : new SessionGuest(Grant.Account, Grant.ByTrust),
                            Owner = Owner,
                            ClientWindowsAccounts = clientAccounts,
                        });

                        // Keyboard layout work starts only after the request has gone to the
                        // orchestrator.
                        Keyboard.Start();
                        // Releases EstablishAsync, which then reports the offer as accepted.
                        _startRequested.TrySetResult();
                    }

                    break;
                case KeyboardLayoutMessage layout:
                    // Layout reports are taken before the start and during a desktop session. A
                    // link, a timeout or a non-desktop grant drops them.
                    if ((Grant is null || Grant.Purpose == "desktop")
                        && Volatile.Read(ref _startState) is StartPending or StartDelivered)
                    {
                        Keyboard.Handle(layout);
                    }

                    break;
                case KeyMessage:
                case KeyboardIndicatorsMessage:
                case TextInputMessage:
                case PointerAbsMessage:
                case PointerRelMessage:
                case PointerRelEpochMessage:
                case ButtonMessage:
                case WheelMessage:
                case PointerPositionMessage:
                case ButtonAtMessage:
                {
                    // Before the start nothing is injected, but pointer messages still feed the
                    // motion statistics.
                    bool injected = Started && orchestrator.TryInjectRemoteInput(SessionId, message);
                    if (message is PointerRelMessage or PointerRelEpochMessage)
                    {
                        _pointerMotion.Relative(injected);
                    }
                    else if (message is PointerAbsMessage or PointerPositionMessage)
                    {
                        _pointerMotion.Absolute();
                    }

                    if (injected)
                    {
                        // Only input that was actually injected is reported to the stream
                        // controller.
                        _link._streams?.NoteInput(message);
                    }

                    break;
                }
                // A stall notice is honoured only for the current session. A lost decoder is
                // recorded whatever the session's state.
                case StreamTroubleMessage trouble:
                    // A lost decoder is remembered so the keyframe request that follows carries that cause.
                    if (trouble.Kind == StreamTroubleKind.DecoderBehind)
                    {
                        _decoderBehind.Add(trouble.StreamId);
                    }
                    else if (trouble.Kind == StreamTroubleKind.Stalled && IsCurrent(orchestrator))
                    {
                        _link._streams?.NoteClientStall(trouble.StreamId);
                    }
                    break;
                case RequestKeyframeMessage request:
                {
                    // The mark is consumed by the first keyframe or repair request for that
                    // stream, even when the request is then dropped as not current.
                    KeyframeCause cause = _decoderBehind.Remove(request.StreamId)
                        ? KeyframeCause.DecoderBehind : KeyframeCause.Unknown;
                    // Cleared before filtering on currentness so a stale mark cannot linger for a later
                    // stream with the same id.
                    if (IsCurrent(orchestrator))
                    {
                        _link._streams!.RequestKeyframe(request.StreamId, cause);
                    }
                    break;
                }
                case RequestRepairMessage repair:
                {
                    // Example: after DecoderLost on stream 2, a repair request for stream 2
                    // becomes a keyframe request with cause DecoderLost. A second repair request
                    // is passed on as a repair.
                    bool decoderBehind = _decoderBehind.Remove(repair.StreamId);
                    if (!IsCurrent(orchestrator))
                    {
                        break;
                    }
                    if (decoderBehind)
                    {
                        // The client's decoder is lost: only a fresh keyframe helps.
                        _link._streams!.RequestKeyframe(
                            repair.StreamId, KeyframeCause.DecoderBehind);
                    }
                    else
                    {
                        _link._streams!.RequestRepair(repair.StreamId, repair.Flags, repair.FrameId);
                    }
                    break;
                }
                // Link reports feed the stream controller only from the current session.
                case LinkReportMessage report:
                    if (IsCurrent(orchestrator))
                    {
                        _link._streams!.ReportLink(report);
                    }
                    break;
                case PingMessage ping:
                    // The pong echoes the client's send time beside the host's clock in
                    // microseconds, and it is answered in every state.
                    SendControl(new PongMessage(ping.SentAtMicros, (ulong)HostClock.NowMicros));
                    if (Started)
                    {
                        // Ping times also sample pointer motion, but only on a started session.
                        _pointerMotion.Sample(
                            SessionId,
                            ping.SentAtMicros,
                            _link._sessions,
                            orchestrator.PointerWindows);
                    }
                    break;
                // A SAS request from the current session is always noted. The sequence itself is
                // sent only while the session runs and remote input is not held.
                case SendSasMessage:
                    // The Secure Attention Sequence is requested only for the current, running session and
                    // only while its remote input is not held.
                    if (IsCurrent(orchestrator))
                    {
                        orchestrator.NoteRemoteSecureAttention(SessionId);
                    }
                    if (IsCurrent(orchestrator)
                        && orchestrator.State == HostSessionState.Active
                        && orchestrator.RemoteInputHeld is false)
                    {
                        _link._supervisor.RequestSas();
                    }
                    break;
                case WindowsSignInMessage signIn:
                    HandleWindowsSignIn(orchestrator, signIn);
                    break;
                // A bye from the client ends the connection at once, without a bye in return or a
                // grace period.
                case ByeMessage bye:
                    RemoteGone(EndReason.ClientRequested, $"the client said bye ({bye.Reason})");
                    break;
                case StartLinkMessage:
                    // An asked client may start a link only for the "ssh", "ssh-key" or
                    // "ssh-key-detach" purposes. Any other grant is closed without a bye.
                    if (Asked && Grant?.Purpose is not "ssh" and not "ssh-key" and not "ssh-key-detach")
                    {
                        _link._logger.LogWarning(
                            "Session {SessionId}: a client of another account asked for a link without a desktop; it is refused",
                            SessionId);
                        Close("a client of another account gets no link without a desktop");
                        break;
                    }
                    // A plan without tunnels refuses the link, and it does so only once, because
                    // it claims the start state.
                    if (SessionPlan.Allows(Limits, TicketGrants.Tunnels) is false)
                    {
                        if (TryTimeOut())
                        {
                            _link._sessions.LogInformation(
                                "Session {SessionId}: {Plan}; a link without a desktop is refused",
                                SessionId, SessionPlan.Describe(Limits));
                            SendControl(new ByeMessage(
                                EndReason.PlanLimit,
                                "plan"));
                            CloseAfterGrace("a link without a desktop is not in the plan of the session");
                        }
                        break;
                    }
                    // The link state is claimed only from StartPending, so a link after a desktop
                    // start, a timeout or another link is ignored.
                    if (Interlocked.CompareExchange(ref _startState, LinkDelivered, StartPending)
                        != StartPending)
                    {
                        break;
                    }

                    _link._sessions.LogInformation(
                        "Session {SessionId}: {Plan}; a link without a desktop",
                        SessionId, SessionPlan.Describe(Limits));
                    // The tunnel handler decides what the link offers. With no handler the link
                    // starts with no features.
                    LinkFeatures accepted = _link._tunnels?.OnStartLink(SessionId, ClientName)
                        ?? LinkFeatures.None;
                    // Example: an "ssh" grant keeps tunnels, SSH access and keys out of what the
                    // handler accepted; an "ssh-key" or "ssh-key-detach" grant keeps only keys. An
                    // owner gets the trusted list added when a trust handler exists.
                    if (Asked)
                    {
                        accepted &= Grant!.Purpose == "ssh"
                            ? LinkFeatures.Tunnels | LinkFeatures.SshOfThisPc | LinkFeatures.SshKeys
                            : LinkFeatures.SshKeys;
                    }
                    else if (_link._trust is not null)
                    {
                        accepted |= LinkFeatures.Trust;
                    }

                    // The state word above is claimed only once, so the link is started once too.
                    if (SendControl(new LinkStartedMessage(accepted)) && Asked)
                    {
                        // The asked client's time limit starts only if LinkStarted was actually
                        // queued.
                        StartAskedLimit();
                    }
                    // The start wait is released even if the LinkStarted message could not be
                    // queued.
                    _startRequested.TrySetResult();
                    break;
                // The checks run in order: serving, grant purpose, tunnel kind, plan, then
                // handler. The first that fails answers with its refusal.
                case TunnelOpenMessage open:
                    if (!Serving)
                    {
                        Interlocked.Increment(ref _link._ignored);
                    }
                    else if (Grant is not null
                        && Grant.Purpose is not "ssh")
                    {
                        SendControl(new TunnelOpenedMessage(open.TunnelId,
                            TunnelOpenStatus.Refused, "a client of another account gets no tunnels"));
                    }
                    else if (Asked
                        && open.Kind is not TunnelKind.SshOfThisPc)
                    {
                        SendControl(new TunnelOpenedMessage(open.TunnelId,
                            TunnelOpenStatus.Refused, "a client of another account gets only the SSH server of the PC"));
                    }
                    else if (SessionPlan.Allows(Limits, TicketGrants.Tunnels) is false)
                    {
                        SendControl(new TunnelOpenedMessage(open.TunnelId,
                            TunnelOpenStatus.Refused, "plan"));
                    }
                    else if (_link._tunnels is { } handler)
                    {
                        // An owner always gets 0 and opens freely. An asked client claims its
                        // single operation: the second open is answered Busy, and after expiry
                        // nothing is answered.
                        int operation = Asked
                            ? Interlocked.CompareExchange(ref _askedOperation, AskedOperationSeen, 0)
                            : 0;
                        if (operation == 0)
                        {
                            handler.OnTunnelOpen(SessionId, open, Grant);
                        }
                        else if (operation == AskedOperationSeen)
                        {
                            SendControl(new TunnelOpenedMessage(open.TunnelId,
                                TunnelOpenStatus.LimitReached, "one SSH connection for each Allow"));
                        }
                    }
                    else
                    {
                        SendControl(new TunnelOpenedMessage(open.TunnelId,
                            TunnelOpenStatus.Unsupported, "this host takes no tunnel"));
                    }

                    break;
                case TunnelCloseMessage close:
                    // Close and window updates for tunnels are passed on only while the connection
                    // serves.
                    if (!Serving)
                    {
                        break;
                    }
                    _link._tunnels?.OnTunnelClose(SessionId, close);
                    break;
                case TunnelWindowMessage window:
                    if (!Serving)
                    {
                        break;
                    }
                    _link._tunnels?.OnTunnelWindow(SessionId, window);
                    break;
                // SSH access answers its refusals with a TunnelOpened message for tunnel 0.
                case SshAccessMessage attach:
                    if (!Serving)
                    {
                        Interlocked.Increment(ref _link._ignored);
                    }
                    else if (Grant is not null
                        && Grant.Purpose is not "ssh")
                    {
                        SendControl(new TunnelOpenedMessage(0,
                            TunnelOpenStatus.Refused, "a client of another account gets no SSH access"));
                    }
                    else if (SessionPlan.Allows(Limits, TicketGrants.Tunnels) is false)
                    {
                        SendControl(new TunnelOpenedMessage(0,
                            TunnelOpenStatus.Refused, "plan"));
                    }
                    else if (_link._tunnels is { } handler)
                    {
                        handler.OnSshAccess(SessionId, attach, Grant);
                    }
                    else
                    {
                        SendControl(new TunnelOpenedMessage(0,
                            TunnelOpenStatus.Unsupported, "this host has no SSH server"));
                    }

                    break;
                // Only an "ssh-key" grant or an owner may attach keys. For an asked client only
                // the expired state stops the attach; a claim already taken does not.
                case SshKeyAttachMessage attached:
                    if (!Serving)
                    {
                        Interlocked.Increment(ref _link._ignored);
                    }
                    else if (
                        Grant is not null && Grant.Purpose != "ssh-key")
                    {
                        SendControl(new SshKeysMessage(
                            SshKeysStatus.Failed,
                            string.Empty,
                            Grant.Purpose != "desktop"
                                ? "the person at the PC allowed no key"
                                : "a client of another account gets no SSH keys",
                            default));
                    }
                    else if (Asked && Interlocked.CompareExchange(
                        ref _askedOperation, AskedOperationSeen, 0) == AskedExpired)
                    {
                        // The time for this allowance is over; nothing is answered.
                    }
                    else if (SessionPlan.Allows(Limits, TicketGrants.AccountKeys) is false)
                    {
                        // For an asked client this refusal also ends the link with a bye.
                        RefuseKeyAttach(SshKeysStatus.Failed, "plan");
                    }
                    else if (_link._tunnels is { } handler)
                    {
                        handler.OnSshKeyAttach(SessionId, attached, Grant);
                    }
                    else
                    {
                        RefuseKeyAttach(SshKeysStatus.NoServer, "this host has no SSH server");
                    }

                    break;
                case SshKeyDetachMessage detached:
                    // Detaching is open to owners and to "ssh", "ssh-key" and "ssh-key-detach"
                    // grants. It does not use the one-operation claim that attaching does.
                    if (!Serving)
                    {
                        Interlocked.Increment(ref _link._ignored);
                    }
                    else if (Grant is not null && Grant.Purpose is not "ssh" and not "ssh-key" and not "ssh-key-detach")
                    {
                        SendControl(new SshKeysMessage(SshKeysStatus.Failed, string.Empty,
                            "a client of another account gets no SSH keys", default));
                    }
                    else if (SessionPlan.Allows(Limits, TicketGrants.AccountKeys) is false)
                    {
                        SendControl(new SshKeysMessage(SshKeysStatus.Failed, string.Empty, "plan", default));
                    }
                    else if (_link._tunnels is { } handler)
                    {
                        handler.OnSshKeyDetach(SessionId, detached, Grant);
                    }
                    else
                    {
                        SendControl(new SshKeysMessage(SshKeysStatus.NoServer, string.Empty,
                            "this host has no SSH server", default));
                    }

                    break;
                // The list of keys is for owners only. Every asked client is refused.
                case SshKeyListMessage:
                    if (!Serving)
                    {
                        Interlocked.Increment(ref _link._ignored);
                    }
                    else if (Asked)
                    {
                        SendControl(new SshKeyListResultMessage(SshKeysStatus.Failed,
                            "a client of another account gets no list of keys", default));
                    }
                    else if (SessionPlan.Allows(Limits, TicketGrants.AccountKeys) is false)
                    {
                        SendControl(new SshKeyListResultMessage(SshKeysStatus.Failed, "plan", default));
                    }
                    else if (_link._tunnels is { } handler)
                    {
                        handler.OnSshKeyList(SessionId);
                    }
                    else
                    {
                        SendControl(new SshKeyListResultMessage(SshKeysStatus.NoServer,
                            "this host has no SSH server", default));
                    }

                    break;
                case TrustListMessage or TrustAddMessage or TrustRemoveMessage:
                    HandleTrust(message);
                    break;
                // The checks run in order: started, plan for the device kind, handler present,
                // current session. Each failure gets a refusal that carries its failure code.
                case DeviceOfferMessage offer:
                    // A device channel opens only on a started session, and only the current one.
                    if (!Started)
                    {
                        Interlocked.Increment(ref _link._ignored);
                    }
                    else if (SessionPlan.Allows(Limits, offer.Kind) is false)
                    {
                        SendControl(new DeviceAnswerMessage(
                            offer.RedirectId,
                            DeviceAnswerStatus.Unsupported,
                            "plan",
                            new DeviceFailureParameters(DeviceFailureCode.DisabledByPolicy).ToArray()));
                    }
                    else if (_link._devices is not { } handler)
                    {
                        SendControl(new DeviceAnswerMessage(
                            offer.RedirectId,
                            DeviceAnswerStatus.Unsupported,
                            "this host does not redirect devices",
                            new DeviceFailureParameters(DeviceFailureCode.UnsupportedSystem).ToArray()));
                    }
                    else if (IsCurrent(orchestrator))
                    {
                        handler.OnDeviceOffer(SessionId, offer);
                    }
                    else
                    {
                        SendControl(new DeviceAnswerMessage(
                            offer.RedirectId,
                            DeviceAnswerStatus.Failed,
                            "this session is not the current one",
                            new DeviceFailureParameters(DeviceFailureCode.ServiceUnavailable).ToArray()));
                    }

                    break;
                // Device closes and print results are taken only from the current session.
                // Otherwise they are dropped without answer or count.
                case DeviceCloseMessage close:
                    if (!IsCurrent(orchestrator))
                    {
                        break;
                    }
                    _link._devices?.OnDeviceClose(SessionId, close);
                    break;
                // Closing a device occupant needs only a started session, not the current one.
                case DeviceOccupantCloseMessage occupant:
                    if (!Started)
                    {
                        Interlocked.Increment(ref _link._ignored);
                    }
                    else if (_link._devices is { } occupantHandler)
                    {
                        occupantHandler.OnDeviceOccupantClose(SessionId, occupant);
                    }
                    else
                    {
                        SendControl(new DeviceOccupantResultMessage(
                            occupant.RedirectId,
                            occupant.Token,
                            DeviceOccupantCloseStatus.Failed,
                            DeviceFailureCode.UnsupportedSystem,
                            "this host does not redirect devices"));
                    }

                    break;
                case PrintJobResultMessage result:
                    // Only the current session's print jobs are answered.
                    if (!IsCurrent(orchestrator))
                    {
                        break;
                    }
                    _link._devices?.OnPrintJobResult(SessionId, result);
                    break;
                // Messages only the host sends are counted and dropped, and the session goes on.
                case DeviceAnswerMessage or DeviceOccupantResultMessage or DeviceDemandMessage
                    or PrintJobBeginMessage or PrintJobEndMessage
                    or LinkStartedMessage or TunnelOpenedMessage or SshKeysMessage
                    or SshKeyListResultMessage
                    or TrustListResultMessage or TrustResultMessage:
                    // Host to client only; receiving one is a client bug, not something to answer with a
                    // close of the session.
                    Interlocked.Increment(ref _link._ignored);
                    break;
            }
        }

        /// <summary>The trust messages: the PC's own client asks here, a guest is refused here.</summary>
        private void HandleTrust(SessionMessage message)
        {
            // Trust requests are taken only on a link. A desktop session or a connection that has
            // not started counts them as ignored.
            if (!IsLink)
            {
                Interlocked.Increment(ref _link._ignored);
                return;
            }

            if (Asked)
            {
                _link._logger.LogWarning(
                    "Session {SessionId}: a client of another account asked for the list of the trusted or to change it",
                    SessionId);
                SendControl(TrustFailure(message,
                    message is TrustListMessage ? "a client of another account gets no list of the trusted" : "a client of another account changes no trust"));
                return;
            }

            if (_link._trust is not { } handler)
            {
                SendControl(TrustFailure(message, "this host has no list of the trusted"));
                return;
            }

            // The answer comes later on its own task, so trust replies may leave after messages
            // the pump handled afterwards.
            _ = Task.Run(() => AnswerTrustAsync(handler, message));
        }

        /// <summary>
        /// Gets the answer from the trust manager and sends it, on its own task so the connection's task is
        /// not held while the list is read or changed.
        /// </summary>
        private async Task AnswerTrustAsync(ITrustHandler trust, SessionMessage request)
        {
            try
            {
                // Every request type gets exactly one answer of the matching result type, whether
                // it succeeded or failed.
                SessionMessage answer = request switch
                {
                    TrustAddMessage add =>
                        await trust.AddAsync(
                                add.AccountKey, add.WindowsUser, add.Scope, add.ClientKey, _lifetime.Token)
                            .ConfigureAwait(false),
                    TrustRemoveMessage remove =>
                        await trust.RemoveAsync(remove.AccountKey, remove.Scope, remove.ClientKey, _lifetime.Token)
                            .ConfigureAwait(false),
                    _ => await trust.ListAsync(_lifetime.Token).ConfigureAwait(false),
                };
                // After a Close, SendControl returns false and the answer is dropped.
                SendControl(answer);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The client waits for exactly this answer; it gets a refusal rather than nothing.
                _link._logger.LogWarning(ex, "Session {SessionId}: the request about trust could not be answered", SessionId);
                // A cancellation by Close sends nothing. Any other failure sends the refusal the
                // client waits for.
                SendControl(TrustFailure(request, "the request about trust could not be answered"));
            }
        }

        /// <summary>The refusal of a trust request, in the answer message the client waits for.</summary>
        private static SessionMessage TrustFailure(SessionMessage request, string text) =>
            request is TrustListMessage
                ? new TrustListResultMessage(TrustStatus.Failed, text, "", default, default)
                : new TrustResultMessage(TrustStatus.Failed, text, "", 0, 0);

        private bool IsCurrent(SessionOrchestrator orchestrator)
        {
            // The current session is the orchestrator's current id, and only a started desktop
            // session can be it.
            return Started && orchestrator.CurrentSessionId == SessionId;
        }

        /// <summary>Refuses a key transfer; a client of another account then has its link ended.</summary>
        private void RefuseKeyAttach(SshKeysStatus status, string text)
        {
            SendControl(new SshKeysMessage(status, string.Empty, text, default));
            // An asked client has one attach per session; once it has been refused the above is its answer.
            if (Asked)
            {
                // EndWithBye sends a second bye after the refusal and closes after the grace.
                EndWithBye(EndReason.None, "the key request is done");
            }
        }

        /// <summary>
        /// Starts the time limit of an asked client's link, by the purpose it was allowed for.
        /// </summary>
        private void StartAskedLimit()
        {
            (TimeSpan limit, string? text) = Grant!.Purpose switch
            {
                "ssh" => (AskedLimits.SshOpenWithin, "no SSH connection was opened in time"),
                "ssh-key" => (AskedLimits.KeyWithin, "no SSH key was attached in time"),
                "ssh-key-detach" => (AskedLimits.DetachFor, "the time for taking keys away is over"),
                _ => (default, null),
            };
            // A purpose without an entry gets no limit.
            if (text is not null)
            {
                // The limit runs in the background, and Close cancels it through the lifetime
                // token.
                _ = EnforceAskedLimitAsync(limit, text);
            }
        }

        /// <summary>
        /// The limit ends the link only if the asked operation is still in the given state.
        /// Example: an "ssh" link times its opening from 0; if a tunnel open has claimed
        /// AskedOperationSeen, that timer does nothing, and the opened tunnel then starts SshFor
        /// timed from AskedOperationSeen.
        /// </summary>
        private async Task EnforceAskedLimitAsync(TimeSpan limit, string text, int operationState = StartPending)
        {
            try
            {
                // The delay runs on the link's clock, so a test clock can drive the limits.
                await Task.Delay(limit, _link._clock, _lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The limit ends the link only if the operation is still in the state it was timed from.
            if (Interlocked.CompareExchange(ref _askedOperation, AskedExpired, operationState)
                == operationState)
            {
                // Winning the state change sets AskedExpired, which also stops Serving, so the
                // pending work is refused while the bye is under way.
                EndWithBye(EndReason.Timeout, text);
            }
        }

        /// <summary>True only for the first caller, while nothing has answered the start request yet.</summary>
        public bool TryTimeOut()
        {
            // Used by the timeout and by every start refusal. Whichever claims StartPending first
            // decides, and every later claim fails.
            return Interlocked.CompareExchange(ref _startState, StartTimedOut, StartPending) == StartPending;
        }

        /// <summary>
        /// Sends the move message and waits, within the move delivery timeout, for the transport to confirm
        /// that it left; reports whether it did.
        /// </summary>
        public async Task<bool> SendMoveAsync(SessionMovedMessage message, CancellationToken cancellationToken)
        {
            // The receipt is installed with a compare-exchange, so a second move while one waits
            // gets false without sending anything.
            MoveReceipt receipt = new();
            if (Interlocked.CompareExchange(ref _moveReceipt, receipt, null) is not null)
            {
                // Only one move is in flight; refusing the second is safer than replacing a receipt whose
                // delivery notice may already be on its way.
                return false;
            }

            try
            {
                // The receipt goes with the message as its delivery tag, and OnBulkDelivered
                // completes it when the transport confirms delivery.
                if (!SendControl(message, receipt))
                {
                    // A connection that was never established has no send path: nothing will ever report.
                    return false;
                }

                // False here means Close completed the receipt while the move was still waiting.
                bool confirmed = await receipt.Delivered.Task
                    .WaitAsync(_link._options.MoveDeliveryTimeout, cancellationToken).ConfigureAwait(false);
                _link._logger.LogInformation("Session {SessionId}: Windows session handoff {Outcome}",
                    SessionId, confirmed ? "acknowledged by the client transport" : "lost with the connection");
                return confirmed;
            }
            catch (TimeoutException)
            {
                _link._logger.LogWarning(
                    "Session {SessionId}: Windows session handoff was not acknowledged within {Seconds} s",
                    SessionId, _link._options.MoveDeliveryTimeout.TotalSeconds);
                return false;
            }
            finally
            {
                // This call's receipt only.
                Interlocked.CompareExchange(ref _moveReceipt, null, receipt);
            }
        }

        /// <summary>
        /// Seals a control message and queues it. <paramref name="deliveryTag"/> is handed back by the
        /// transport when the message has been delivered.
        /// </summary>
        public bool SendControl(SessionMessage message, object? deliveryTag = null)
        {
            // The message is encoded before the lock is taken. Only sealing and sending hold the
            // send gate.
            byte[] plaintext = SessionMessageCodec.ToArray(message);

            try
            {
                lock (_sendGate)
                {
                    PacketProtector? protector = _protector;
                    // Also refused after Close has run, which disposes the socket and the
                    // protector.
                    if (protector is null || Volatile.Read(ref _closed) != 0)
                    {
                        // Nothing can be sent before the handshake that creates the protector, and
                        // nothing after the connection is gone.
                        return false;
                    }

                    // The count of queued control packets is read under the send gate, so two
                    // senders cannot both slip under the limit.
                    if (_socket.GetQueuedPackets(ControlChannel)
                        >= _link.ControlQueueLimit)
                    {
                        // A client that lets this much go unacknowledged is not taking what the host
                        // sends; the session ends.
                        ControlQueueFull();
                        return false;
                    }

                    // Sealing and sending happen under one lock, so control packets are sealed and
                    // handed to the socket in the same order.
                    bool sent = _socket.Send(
                        ControlChannel,
                        protector.Seal(ControlChannel, plaintext),
                        deliveryTag);
                    if (sent)
                    {
                        if (Grant?.Purpose == "ssh")
                        {
                            // For an "ssh" grant, each tunnel the host reports as opened starts
                            // the SshFor limit of that connection, timed from AskedOperationSeen.
                            // Tunnel 0 does not start it.
                            if (message is TunnelOpenedMessage { TunnelId: not 0, Status: TunnelOpenStatus.Open })
                            {
                                _ = EnforceAskedLimitAsync(AskedLimits.SshFor, "the allowed SSH connection is over",
                                    AskedOperationSeen);
                            }
                        }
                    }

                    return sent;
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                return false;
            }
        }

        public bool VideoOpen
        {
            get => _videoOpen;
            set => _videoOpen = value;
        }

        /// <summary>Sends a video chunk message, only while the video is open; a closed video sends nothing.</summary>
        public bool SendVideo(ReadOnlySpan<byte> chunkMessage)
        {
            // A closed video drops the chunk and reports false.
            return _videoOpen && SendUnreliable(chunkMessage);
        }

        /// <summary>Sends one message of the device channel, sealed whole.</summary>
        public bool SendBulk(ReadOnlySpan<byte> message, object? tag)
        {
            PacketProtector? protector = _protector;
            // Refused before the handshake, before the client has sent one valid sealed packet,
            // and once the connection is ending.
            if (protector is null || !_authenticated || IsEnding)
            {
                return false;
            }

            // The rented buffer may be larger than needed, and only the sealed length is sent. The
            // buffer goes back to the pool after every attempt.
            byte[] sealed_ = ArrayPool<byte>.Shared.Rent(message.Length + SealOverhead);
            try
            {
                lock (_bulkGate)
                {
                    // Checked under the kind's lock, because Close can run between the checks
                    // above and the seal.
                    if (Volatile.Read(ref _closed) != 0)
                    {
                        return false;
                    }

                    int length = protector.Seal(DeviceChannel, message, sealed_);
                    // The tag comes back through OnBulkDelivered once the transport confirms
                    // delivery.
                    return _socket.Send(DeviceChannel, sealed_.AsSpan(0, length), tag);
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or ArgumentException)
            {
                return false;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(sealed_);
            }
        }

        /// <summary>Sends one tunnel message, sealed whole.</summary>
        public bool SendTunnelData(ReadOnlySpan<byte> message, object? tag)
        {
            PacketProtector? protector = _protector;
            // Same guards as SendBulk, under the tunnel lock, so tunnel messages never interleave
            // with each other.
            if (protector is null || !_authenticated || IsEnding)
            {
                return false;
            }

            byte[] sealed_ = ArrayPool<byte>.Shared.Rent(message.Length + SealOverhead);
            try
            {
                lock (_tunnelGate)
                {
                    if (Volatile.Read(ref _closed) != 0)
                    {
                        return false;
                    }

                    int length = protector.Seal(TunnelChannel, message, sealed_);
                    return _socket.Send(TunnelChannel, sealed_.AsSpan(0, length), tag);
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or ArgumentException)
            {
                return false;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(sealed_);
            }
        }

        public bool SendClipboardData(ReadOnlySpan<byte> message, object? tag)
        {
            PacketProtector? protector = _protector;
            // Same guards as SendBulk, under the clipboard lock.
            if (protector is null || !_authenticated || IsEnding)
            {
                return false;
            }

            byte[] sealed_ = ArrayPool<byte>.Shared.Rent(message.Length + SealOverhead);
            try
            {
                lock (_clipboardGate)
                {
                    if (Volatile.Read(ref _closed) != 0)
                    {
                        return false;
                    }

                    int length = protector.Seal(ClipboardChannel, message, sealed_);
                    return _socket.Send(ClipboardChannel, sealed_.AsSpan(0, length), tag);
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or ArgumentException)
            {
                return false;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(sealed_);
            }
        }

        /// <summary>Stops without a farewell: the peer is gone or the connection is broken.</summary>
        public void RemoteGone(EndReason reason, string description)
        {
            // A connection already ending or closed only closes. The orchestrator has either been
            // told already or is told by the bye path.
            if (Volatile.Read(ref _ending) != 0 || Volatile.Read(ref _closed) != 0)
            {
                Close(description);
                return;
            }

            // A started session is told that its client went away.
            if (Started)
            {
                // Only a started desktop session is reported to the orchestrator as disconnected,
                // and with the caller's reason.
                _link._orchestrator!.OnRemoteDisconnect(SessionId, reason);
            }

            Close(description);
        }

        /// <summary>
        /// Ends the session for the reason the trust went away: with a bye and a short grace for it, or at
        /// once when no handshake has been made yet.
        /// </summary>
        private void EndForRevokedTrust()
        {
            // Once the session is ending or closed, a revocation changes nothing more.
            if (IsClosed || IsEnding)
            {
                return;
            }

            // Before the handshake there is nothing to say a bye with.
            if (_protector is null)
            {
                // Without a protector no bye can be sealed, so the connection closes at once.
                Close("the owner of the PC took the trust away");
                return;
            }

            // The bye is queued and the grace begins before the orchestrator hears of the
            // disconnect, with TrustRemoved.
            EndWithBye(EndReason.TrustRemoved, "the owner of the PC took the trust away");
            if (Started)
            {
                _link._orchestrator!.OnRemoteDisconnect(SessionId, EndReason.TrustRemoved);
            }
        }

        /// <summary>Says the end of the session, then stops once the datagram has had time to arrive.</summary>
        public void EndWithBye(EndReason reason, string text)
        {
            // After a Close, no bye is attempted.
            if (Volatile.Read(ref _closed) == 0)
            {
                CloseAfterGrace(text,
                    new ByeMessage(reason, SessionMessageCodec.LimitText(text, MaxByeTextBytes)));
            }
        }

        /// <summary>
        /// Only the first call sets _ending, stops recording, sends the given bye and schedules the
        /// close. Later calls change nothing.
        /// </summary>
        public void CloseAfterGrace(string reason, ByeMessage? bye = null)
        {
            // Only the first ending sends the farewell and starts the grace.
            if (Interlocked.Exchange(ref _ending, 1) != 0)
            {
                return;
            }

            // Recording stops before the bye is queued.
            EndRecording();
            if (bye is not null)
            {
                SendControl(bye);
            }

            // The grace task does not use the lifetime token, so the scheduled Close always
            // follows after EndGracePeriod, even if something else closed first.
            _ = Task.Run(
                async () =>
                {
                    await Task.Delay(_link._options.EndGracePeriod).ConfigureAwait(false);
                    Close(reason);
                },
                CancellationToken.None);
        }

        public void Close(string reason)
        {
            // Only the first call tears down. Every later call returns at once, which is what lets
            // the many paths that end a connection all call Close.
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            EndRecording();

            // Typing that did not end with its stream is let go of on the machine, before the socket is
            // gone.
            Keyboard.End();

            // Cancels a running sign-in or trust request and any asked-client time limit.
            _lifetime.Cancel();
            // A waiting move learns that its message was lost with the connection.
            Volatile.Read(ref _moveReceipt)?.Delivered.TrySetResult(false);
            var closed = new ConnectionClosedException(reason);
            // Faulting both waits ends a pending EstablishAsync with a closed connection and no
            // warning logged.
            _handshakeDone.TrySetException(closed);
            _startRequested.TrySetException(closed);

            // The socket is disposed before the protector, and the protector goes under the send
            // gate, so no control send can be between its checks and its seal.
            _socket.Dispose();
            using (_sendGate.EnterScope())
            {
                _trustRegistration.Unregister();
                _protector?.Dispose();
            }

            // Completing the writer lets the pump drain what remains and finish, which completes
            // Finished.
            _queue.Writer.TryComplete();
            // The tunnels of the connection go down before the link forgets it.
            _link._tunnels?.OnConnectionClosed(SessionId);
            // The connection leaves the link's dictionary after its tunnels are closed and before
            // the clipboard handler hears of it.
            _link.OnConnectionClosed(this, reason);
            _link._clipboard?.OnConnectionClosed(SessionId);
        }

        /// <summary>The confirmed delivery of one outstanding move message.</summary>
        private sealed class MoveReceipt
        {
            /// <summary>
            /// Continuations run asynchronously, so completing this from the transport or from
            /// Close does not run the rest of SendMoveAsync inline on that thread.
            /// </summary>
            public TaskCompletionSource<bool> Delivered { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
