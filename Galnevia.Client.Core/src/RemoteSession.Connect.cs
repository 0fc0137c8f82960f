/*
 * Connects to a device in two stages, and every refusal or failure ends the session before the
 * exception leaves. ConnectAsync validates the input, renews the sign-in token and requests the
 * session under its own deadline. It then checks the announced host key, the ticket, the plan's
 * grants and the pinned identity, calling EndSessionAsync with a reason before each refusal. Only
 * then does it build the RemoteSession and call OpenAsync, which subscribes to signaling events,
 * starts the receive pump, connects, exchanges the handshake, starts housekeeping and sends the
 * start messages. A failure inside OpenAsync goes through End and waits for cleanup, so no socket
 * or task outlives the exception.
 */
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Galnevia.Client.Core.Devices;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Diagnostics;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Protocol.Signaling;
using Galnevia.Transport;
using Galnevia.Transport.Clipboard;
using Galnevia.Transport.Tunnels;

namespace Galnevia.Client.Core;

/// <summary>
/// Wires the whole client together: the signed signaling request, the ticket, and the relay
/// connection under its secure channel.
/// </summary>
public sealed partial class RemoteSession : IAsyncDisposable,
    IDeviceSession, IClipboardSession, ITunnelPort, IClipboardPort
{
    /// <summary>
    /// Signs in, asks a device for a session and connects.
    /// </summary>
    public static async Task<RemoteSession> ConnectAsync(ClientSignaling signaling, ClientIdentity identity,
        string deviceId, SessionParameters parameters, IFrameSink sink,
        RemoteSessionOptions? options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signaling);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(sink);
        options ??= new RemoteSessionOptions();
        // Options are defaulted first, so these checks also cover the default values; the
        // exceptions name options, not the property.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.DecodeQueueLength, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.CameraChunksPerBurst, 1, nameof(options));
        // A bad request is rejected here, before the signed sign-in and the ticket have cost
        // anything, and by name.
        parameters.Devices?.Validate();

        SessionReadySignal ready;
        try
        {
            // A failed renewal surfaces as TokenRefreshException or SignedOutException and is
            // mapped below to Authentication or SignedOut.
            await signaling.RefreshTokenAsync(cancellationToken).ConfigureAwait(false);
            // Alone under its own clock: a beat of time passed on while the token was being
            // renewed would use half of the answer.
            using var timeLimit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source also carries the caller's token, so both the deadline and the
            // caller can cancel the request.
            timeLimit.CancelAfter(options.RequestTimeout);
            // Holds the last reported signal state as an int; the callback may run on another
            // thread, hence the Volatile write and read.
            var asked = 0;
            try
            {
                ready = await signaling.RequestSessionAsync(deviceId,
                    signal =>
                    {
                        // 1: the person at the PC is asked; 2: the PC is asking the person of
                        // another connection (named by For) to free it.
                        Volatile.Write(ref asked, signal.For is null ? 1 : 2);
                    }, timeLimit.Token, purpose: options.Purpose,
                    sshKey: options.AskedSshKey).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the deadline lands here; a cancellation by the caller fails the filter and
                // leaves as OperationCanceledException, which no catch below handles.
                throw new TimeoutException("The request was not answered in time.", ex);
            }
            // Sent only if the server really asked: the waiting messages have set the patience
            // of the client since, and the deadline keeps to its own.
            switch (Volatile.Read(ref asked))
            {
                // Only the last reported state counts: 1 invokes Asking and 2 invokes
                // WaitingForPc, each once with zero time; any other state invokes nothing.
                case 1:
                    options.Asking?.Invoke(TimeSpan.Zero);
                    break;
                case 2:
                    options.WaitingForPc?.Invoke(TimeSpan.Zero);
                    break;
            }
        }
        catch (SessionRefusedException ex)
        {
            // Each signaling failure becomes a RemoteSessionException with its own error kind,
            // keeping the message and the inner exception.
            throw new RemoteSessionException(RemoteSessionError.Refused, ex.Message, ex);
        }
        catch (SignedOutException ex)
        {
            throw new RemoteSessionException(RemoteSessionError.SignedOut, ex.Message, ex);
        }
        catch (TokenRefreshException ex)
        {
            throw new RemoteSessionException(RemoteSessionError.Authentication, ex.Message, ex);
        }
        catch (ClientSignalingException ex)
        {
            throw new RemoteSessionException(RemoteSessionError.Signaling, ex.Message, ex);
        }
        catch (TimeoutException ex)
        {
            throw new RemoteSessionException(RemoteSessionError.Timeout,
                "The server did not answer the session request in time.", ex);
        }

        // From here on the session exists at the server, so every refusal first ends it with a
        // reason; EndSessionAsync is not given the caller's token.
        if (!IdentityPublicKey.TryParse(ready.HostIdentityKey, out var hostKey))
        {
            await signaling.EndSessionAsync(ready.SessionId,
                "the host identity key is unusable").ConfigureAwait(false);
            throw new RemoteSessionException(RemoteSessionError.Signaling,
                "The server announced a host identity key that cannot be used.");
        }

        // The null-forgiving use of ticketProblem below assumes it is set whenever the ticket
        // comes back null.
        var ticket = ReadTicket(signaling, identity.PublicKey, ready, hostKey,
            options.SessionTrace, out var ticketProblem);
        if (ticket is null)
        {
            await signaling.EndSessionAsync(ready.SessionId, TicketReason).ConfigureAwait(false);
            throw new RemoteSessionException(RemoteSessionError.Ticket, ticketProblem!);
        }
        // What the session will actually honour: the channels and the standing grants, whatever
        // the client asked.
        options.SessionTrace?.Invoke(SessionPlan.Describe(ticket.Limits));
        // A missing server clock is only reported; the session goes on.
        if (signaling.ServerClock is null)
        {
            options.SessionTrace?.Invoke("the server did not say its time: the ticket went by the clock of this PC");
        }
        // Asked by a link without a desktop and missing from the ticket: refused here, by
        // name, before the session opens — the account has no right to it.
        if (parameters.LinkOnly && (ticket.Limits.Grants & TicketGrants.Tunnels) == 0)
        {
            options.SessionTrace?.Invoke("a link without a desktop: not in the ticket of the session, not sent");
            await signaling.EndSessionAsync(ready.SessionId, PlanReason).ConfigureAwait(false);
            throw new RemoteSessionException(RemoteSessionError.Plan,
                "The plan of the account does not include links without a desktop.");
        }
        // From here parameters hold only what the ticket allows, and these trimmed values are what
        // the constructor and OpenAsync see.
        parameters = SessionPlan.Apply(parameters, ticket.Limits, options.SessionTrace);

        // Identity continuity: the first connection to a device is remembered, the following
        // ones must come from the same device again.
        PinCheckResult pin;
        try
        {
            // Only Mismatch refuses the connection; any other result continues.
            pin = identity.PinnedHosts.Check(deviceId, hostKey);
        }
        catch (Exception ex)
        {
            await signaling.EndSessionAsync(ready.SessionId,
                "the client could not check the host key").ConfigureAwait(false);
            // Rethrows the original exception with its stack trace, after the server-side session
            // has been ended.
            ExceptionDispatchInfo.Capture(ex).Throw();
            // Never reached; it lets the compiler see that pin is assigned after the try.
            return default!;
        }
        if (pin == PinCheckResult.Mismatch)
        {
            // The message carries the new key's fingerprint so the change can be recognised.
            await signaling.EndSessionAsync(ready.SessionId, "the host identity key changed").ConfigureAwait(false);
            throw new RemoteSessionException(RemoteSessionError.HostIdentityChanged,
                $"The identity key of device {deviceId} differs from the pinned one (now {hostKey.Fingerprint()}). Not connecting.");
        }

        RemoteSession session;
        try
        {
            // If construction throws, no session object exists to clean up, so only the
            // server-side session is ended before rethrowing.
            session = new RemoteSession(signaling, identity.Key, deviceId, ready, ticket, hostKey,
                parameters, sink, options);
        }
        catch (Exception ex)
        {
            await signaling.EndSessionAsync(ready.SessionId,
                "the client could not open a socket").ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(ex).Throw();
            return default!;
        }
        try
        {
            await session.OpenAsync(cancellationToken).ConfigureAwait(false);
            return session;
        }
        catch (Exception ex)
        {
            // After construction, failures go through End with no end message and no kept
            // receiver; waiting on _cleaned makes sure teardown has finished before the exception
            // leaves.
            session.End(EndReason.Error,
                $"the session could not be established: {ex.Message}", byHost: false, sayBye: false);
            await session._cleaned.Task.ConfigureAwait(false);
            // RemoteSessionException and cancellation pass through unchanged; anything else is
            // wrapped as a Transport error.
            if (ex is RemoteSessionException or OperationCanceledException)
            {
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            throw new RemoteSessionException(RemoteSessionError.Transport,
                $"The session could not be established: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Opens the socket, completes the handshake and the START: on return the frames are flowing.
    /// </summary>
    private async Task OpenAsync(CancellationToken cancellationToken)
    {
        // Subscribed before connecting, so a server-side end or a yield request during opening
        // reaches this session.
        _signaling.SessionEnded += OnSignalingEnd;
        _signaling.YieldAsked += OnYieldAsked;
        // The thread of the receipt is started first: the answers to the handshake and to the
        // START come through it.
        _pump = Task.Run(PumpAsync);

        try
        {
            // Only SessionConnectException is mapped here; other exceptions reach the catch in
            // ConnectAsync, which wraps them as Transport.
            var connected = await _socket.ConnectAsync(cancellationToken).ConfigureAwait(false);
            _path = connected.Path;
            LivePeer = LiveDestination(_options.Socket?.BindAddress, connected.RemoteEndPoint.Address);
        }
        catch (SessionConnectException ex)
        {
            throw new RemoteSessionException(RemoteSessionError.Transport, $"No connection to the host: {ex.Message}", ex);
        }

        // The hello is sent while holding _sendGate, so it cannot interleave with any other send
        // that takes the same gate; a false result means the connection is already gone.
        bool sent;
        using (_sendGate.EnterScope())
        {
            sent = _socket.Send(0, _handshake.Hello.ToArray());
        }
        if (!sent)
        {
            throw new RemoteSessionException(RemoteSessionError.Transport,
                "The connection to the host was lost before the handshake.");
        }
        try
        {
            // WaitAsync throws TimeoutException once HandshakeTimeout has passed, which is
            // reported as Handshake; a cancellation by the caller passes through.
            await _handshakeDone.Task.WaitAsync(_options.HandshakeTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            throw new RemoteSessionException(RemoteSessionError.Handshake,
                "The host did not answer the handshake in time.", ex);
        }

        // Housekeeping starts only after the handshake, and _startSent is raised before any start
        // message is sent; both are written with Volatile because other threads read them.
        Volatile.Write(ref _housekeeping, Task.Run(HousekeepingAsync));
        Volatile.Write(ref _startSent, 1);

        // A link without a desktop: no capture is asked for.
        if (_parameters.LinkOnly)
        {
            // The link path sends only StartLinkMessage and waits on the same _started signal as
            // the desktop path, under LinkTimeout.
            if (!SendControl(new StartLinkMessage(LinkFlags.None)))
            {
                throw new RemoteSessionException(RemoteSessionError.Transport,
                    "The connection to the host was lost before the link started.");
            }
            try
            {
                await _started.Task.WaitAsync(_options.LinkTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                // The host did not answer: it does not know this command, or refused the account.
                throw new RemoteSessionException(RemoteSessionError.Timeout,
                    "The host did not start the link in time: it may not know links without a desktop.", ex);
            }
            return;
        }

        // The return value is ignored here; only the send of the start message decides whether the
        // connection is considered lost.
        SendControl(new FeaturesMessage(ClientFeatures.ResizableStreams | ClientFeatures.PointerState
            | ClientFeatures.LocalPointer | ClientFeatures.SliceLoss | ClientFeatures.VideoParity
            | ClientFeatures.StallNotices | ClientFeatures.PositionedInput | ClientFeatures.ProgressiveRecovery
            | ClientFeatures.DiagnosticRecording
            | (SingleOpenWindow ? ClientFeatures.MonitorSelection : ClientFeatures.None)
            | (_parameters.ScaledPictures ? ClientFeatures.ScaledStreams : ClientFeatures.None)
            | (_parameters.Clipboard ? ClientFeatures.Clipboard : ClientFeatures.None)));
        // Scales are sent only outside WholeScreen mode and only when the list is non-empty.
        if (_parameters.Mode != SessionMode.Open && _parameters.Scales is { Count: > 0 } scales)
        {
            SendControl(new MonitorScaleMessage(scales));
        }
        var bitrate = _parameters.BitrateKbps;
        // A quality strategy replaces the requested bitrate with CompatibleKbps for the layout and
        // frame rate, and QualityMessage goes out before the start.
        if (_parameters.Quality is { } strategy)
        {
            bitrate = (uint)QualityStrategies.CompatibleKbps(strategy, _parameters.Layout, _parameters.Fps);
            SendControl(new QualityMessage(strategy));
        }
        var start = new StartSessionMessage(_parameters.Profile, _parameters.Fps, bitrate,
            _parameters.Layout, _parameters.Mode);
        var layouts = KeyboardLayouts;
        var keyboardAsked = _parameters.Keyboard;
        // When keyboard layouts and a requested keyboard both exist, Start receives the send as a
        // callback and its result decides; otherwise the start message is sent directly. Either
        // way, false means the connection was lost.
        if (!(layouts is not null && keyboardAsked is not null
            ? layouts.Start(keyboardAsked, () => SendControl(start))
            : SendControl(start)))
        {
            throw new RemoteSessionException(RemoteSessionError.Transport,
                "The connection to the host was lost before the session started.");
        }
        try
        {
            // A start that does not arrive within StartTimeout is reported as Timeout;
            // ConnectAsync then ends the session.
            await _started.Task.WaitAsync(_options.StartTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            throw new RemoteSessionException(RemoteSessionError.Timeout,
                "The host did not start the session in time.", ex);
        }
    }
}
