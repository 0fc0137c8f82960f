/*
 * Holds one host's WebSocket connection to the signalling server for as long as the host runs.
 * Start launches a background loop that makes one connection attempt at a time and, when it ends,
 * waits a delay picked by how it ended. While connected, a receive loop keeps a single receive
 * pending, pings the server after a silence and aborts after a longer one, answers pings and
 * raises events for invitations, session ends, log and update requests. SetOnline and SetOffline
 * swap the current socket, endpoint, monitor lists and welcome task under one lock. Trust changes
 * wait in a bounded queue and go out oldest first through their own gate, and StopAsync cancels
 * everything and awaits the loop.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol;
using Galnevia.Protocol.Signaling;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Runtime
{
    /// <summary>The long connection from one host to the signalling server.</summary>
    /// <remarks>
    /// Thread-safe. The connection is made once when started and from then on is re-made for
    /// as long as the host is running: a restarted server, a network that comes back and the
    /// slow retries of a host that has not been accepted yet are all how a host stays reachable.
    /// While it is between connections, new invitations simply do not reach it.
    /// </remarks>
    public sealed partial class HostSignalingClient : IAsyncDisposable
    {
        /// <summary>Raised when the server forwards a session invitation.</summary>
        public event Action<HostSessionOffer>? OfferReceived;

        /// <summary>Raised when a session ends at the other peer's request.</summary>
        public event Action<SessionEndSignal>? SessionEnded;

        /// <summary>
        /// Raised when this host's online state changes: true once the server has welcomed
        /// this host and false when that connection goes away, which may be repeated for the
        /// same state as connections are lost and remade.
        /// </summary>
        public event Action<bool>? ConnectedChanged;

        /// <summary>Raised with a presence invitation from the server.</summary>
        public event Action<string>? PresenceReceived;

        /// <summary>Raised when the server asks this host to collect its logs.</summary>
        public event Action<DiagnosticsCollectSignal>? LogsRequested;

        /// <summary>Raised when the server asks a unique Windows host to replace itself.</summary>
        public event Action<HostUpdateSignal>? UpdateRequested;

        /// <summary>Raised when the server refuses a connection for good.</summary>
        public event Action<HostRejectedSignal>? Rejected;

        private const int MaxFrameSize = 16 * 1024;

        private readonly Uri _address;
        private readonly string _deviceId;
        private readonly string _deviceSecret;
        private readonly string _identityKey;
        private readonly HostSignalingOptions _options;
        private readonly string? _platform;
        private readonly ILogger<HostSignalingClient> _logger;
        /// <summary>
        /// Cancelled only by the first StopAsync; it ends the reconnect loop, any retry wait, the
        /// receive loop, background trust flushes and monitor sends.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        /// <summary>
        /// One permit, held for a whole drain in SendPendingTrustChangesAsync, so concurrent
        /// callers send the queued changes one drain at a time and in queue order.
        /// </summary>
        private readonly SemaphoreSlim _trustSendGate = new(1, 1);
        /// <summary>
        /// Locked on itself rather than on _gate. The head is only peeked while it is being sent
        /// and is removed once the send has reported success.
        /// </summary>
        private readonly Queue<HostTrustSignal> _pendingTrustChanges = new();
        /// <summary>
        /// When the queue already holds 100 changes, QueueTrustChange drops the oldest, so the
        /// 101st change pushes out the first.
        /// </summary>
        private const int MaxPendingTrustChanges = 100;

        // A Settings click and a server reconnect can report at the same time. Keep order,
        // but make a stalled socket from one logical connection block only that connection.
        private static readonly TimeSpan TrustSendTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Guards _loop, _connected, _socket, _udpEndPoint, _monitors and _sentMonitors whenever
        /// they are swapped or read together.
        /// </summary>
        private readonly object _gate = new();
        private Task? _loop;
        /// <summary>
        /// Completed by SetOnline. SetOffline replaces it only after it has completed, so
        /// WaitConnectedAsync always waits for the next welcome. Continuations run asynchronously
        /// so that waiters do not run on the thread that completes it.
        /// </summary>
        private TaskCompletionSource _connected = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The socket that last failed its trust changes is not tried again until the
        // server welcomes a new one, so a dead connection cannot spin on every stroke, click
        // and event. The queue still holds them for the next welcome.
        private ClientWebSocket? _trustSendFailedOn;
        /// <summary>
        /// Non-null only between SetOnline and SetOffline. It is volatile so that IsConnected and
        /// sends can read it without taking the lock.
        /// </summary>
        private volatile ClientWebSocket? _socket;
        // The server's clock, taken from the welcome of the current connection and dropped
        // with the connection: a ticket expires in the server's time, not in this PC's.
        private ServerClock? _serverClock;
        /// <summary>
        /// Set together with the socket in SetOnline and cleared in SetOffline, so UdpEndPoint is
        /// null whenever no connection is online.
        /// </summary>
        private volatile IPEndPoint? _udpEndPoint;
        /// <summary>
        /// The last list passed to SetMonitors, as a private copy. It is kept across connections
        /// and cleared only by passing null.
        /// </summary>
        private IReadOnlyList<HostMonitor>? _monitors;
        /// <summary>
        /// The list the current connection is known to have, seeded from the hello monitors in
        /// SetOnline. SendMonitorsAsync compares against it to decide whether anything changed.
        /// </summary>
        private IReadOnlyList<HostMonitor>? _sentMonitors;
        /// <summary>
        /// Either 0 or 1. StopAsync switches it to 1 with Interlocked.Exchange, and Start throws
        /// once it is set.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Creates a signalling client for the device's identity and its secret.
        /// </summary>
        /// <param name="serverUrl">
        /// The server's signalling address: its path is kept, which is where a server is
        /// often mounted.
        /// </param>
        public HostSignalingClient(
            Uri serverUrl,
            string deviceId,
            string deviceSecret,
            IdentityPublicKey identityKey,
            HostSignalingOptions? options = null,
            ILogger<HostSignalingClient>? logger = null)
        {
            ArgumentNullException.ThrowIfNull(serverUrl);
            ArgumentException.ThrowIfNullOrEmpty(deviceId);
            ArgumentException.ThrowIfNullOrEmpty(deviceSecret);
            ArgumentNullException.ThrowIfNull(identityKey);

            // Throws for any scheme but http or https, before any other field is set.
            _address = ToWebSocketAddress(serverUrl);
            _deviceId = deviceId;
            _deviceSecret = deviceSecret;
            // Kept as base64 text; the key object itself is not held.
            _identityKey = identityKey.ToBase64();
            _options = options ?? new HostSignalingOptions();
            // Normalises the platform name into _platform. An unsupported name fails construction
            // instead of failing later on the server.
            if (!HostPlatforms.TryNormalize(_options.Platform, out _platform))
            {
                throw new ArgumentException("The host platform is not supported.", nameof(options));
            }

            // RunAsync indexes ReconnectDelays with a last index of Count - 1, so an empty list
            // would have no delay to pick.
            if (_options.ReconnectDelays.Count == 0)
            {
                throw new ArgumentException("At least one reconnect delay is required.", nameof(options));
            }

            // Without a logger, all logging goes to the null logger and is discarded.
            _logger = logger ?? NullLogger<HostSignalingClient>.Instance;
        }

        /// <summary>Whether this host's connection to the signalling server is currently open.</summary>
        public bool IsConnected => _socket is not null;

        /// <summary>
        /// Now, in the server's time as of its last welcome when there is one, which is what
        /// another person's server stamps a ticket with; otherwise it is this PC's time.
        /// </summary>
        public long ServerNow => Volatile.Read(ref _serverClock)?.Now
            ?? _options.TimeProvider.GetUtcNow().ToUnixTimeSeconds();

        /// <summary>
        /// The address the server sees this host's signalling connection from, or null while
        /// that address is unknown.
        /// </summary>
        public IPEndPoint? UdpEndPoint => _udpEndPoint;

        /// <summary>The server address used for this host's signalling connection.</summary>
        public Uri Address => _address;

        /// <summary>
        /// Starts holding the connection to the server, now and again whenever that is lost.
        /// </summary>
        /// <remarks>
        /// Once. A host that was holding no connection could not be invited, so a drop or a
        /// server that is down when the host comes up only delays it. How long to wait between
        /// attempts is in the options.
        /// </remarks>
        public void Start()
        {
            lock (_gate)
            {
                // Checked under the same lock that StopAsync uses to set the flag, so no loop can
                // be started after a stop has begun.
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

                // The ??= makes repeated Start calls no-ops: only the first one creates the loop.
                _loop ??= Task.Run(RunAsync);
            }
        }

        /// <summary>Completes once the server has welcomed this host.</summary>
        public Task WaitConnectedAsync(CancellationToken cancellationToken = default)
        {
            lock (_gate)
            {
                // Read under the lock because SetOffline may swap _connected. A task taken just
                // before a swap has already completed. Cancelling the token only abandons this
                // wait.
                return _connected.Task.WaitAsync(cancellationToken);
            }
        }

        private async Task RunAsync()
        {
            var stop = _stop.Token;
            // Counts consecutive unanswered attempts and indexes the delays. With delays [1s, 5s,
            // 30s], repeated failures wait 1s, 5s, 30s, 30s, and after that always 30s.
            var attempt = 0;

            while (!stop.IsCancellationRequested)
            {
                // Stays Failed when the attempt throws, so an exception counts as one more step
                // along the delays.
                var outcome = ConnectionOutcome.Failed;
                try
                {
                    outcome = await RunConnectionAsync(stop).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(
                        "Signalling connection to {Address} failed: {Error}", _address, exception.Message);
                }

                // A connection can end normally just as a stop begins; checking here avoids a
                // needless wait.
                if (stop.IsCancellationRequested)
                {
                    break;
                }

                var delays = _options.ReconnectDelays;
                // WasOnline restarts at index 0. Refused and Rejected jump to the last, longest
                // delay. Because attempt is incremented afterwards, a following failure stays on
                // the last delay as well.
                attempt = outcome switch
                {
                    // It was in service, so this is a fresh failure rather than one more in a
                    // row of them: start the soon retries again from the beginning.
                    ConnectionOutcome.WasOnline => 0,
                    // Being refused at the door is an answer, and it does not say whether the
                    // server is there at all. It is the patient retry, not a step down the
                    // waits between reaching one.
                    ConnectionOutcome.Refused or ConnectionOutcome.Rejected => delays.Count - 1,
                    _ => attempt
                };

                // Math.Min keeps any attempt count past the end on the last delay.
                var delay = delays[Math.Min(attempt, delays.Count - 1)];
                // Only a rejection gets the RejectedDelay floor. With delays ending at 30s and a
                // RejectedDelay of 10 minutes, a rejected host waits 10 minutes.
                if (outcome == ConnectionOutcome.Rejected && delay < _options.RejectedDelay)
                {
                    delay = _options.RejectedDelay;
                }

                attempt++;

                try
                {
                    // The wait is cancellable, so StopAsync does not sit out a long retry delay.
                    await Task.Delay(delay, stop).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads messages until the connection ends and dispatches them. It counts time since
        /// the last one: a server that says nothing is one that is to be asked, and one that
        /// still says nothing is given up on.
        /// </summary>
        private async Task<WebSocketCloseStatus?> ReceiveLoopAsync(
            ClientWebSocket socket,
            byte[] buffer,
            IPEndPoint? udpEndPoint,
            CancellationToken stop)
        {
            // Silence is counted from the start of this loop until the first frame arrives.
            var lastReceived = Stopwatch.GetTimestamp();
            var pingSent = false;
            Task<Received>? pending = null;

            while (true)
            {
                // A receive that was already waiting when the ping went out is kept, never
                // begun again, completed or cancelled: ClientWebSocket allows only one
                // outstanding ReceiveAsync.
                pending ??= ReceiveAsync(socket, buffer);

                var silentFor = Stopwatch.GetElapsedTime(lastReceived);
                // Both limits are measured from the last frame received, not from when the ping
                // went out. With PingAfterSilence 30s and DropAfterSilence 60s, a ping goes out at
                // 30s of silence and the socket is aborted at 60s.
                var notBefore = (pingSent ? _options.DropAfterSilence : _options.PingAfterSilence)
                    - silentFor;

                if (notBefore > TimeSpan.Zero)
                {
                    // The linked source lets the timer be cancelled as soon as the receive wins,
                    // so no delay is left running, and a stop still ends the wait.
                    using var timer = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    var elapsed = Task.Delay(notBefore, timer.Token);
                    var finished = await Task.WhenAny(pending, elapsed).ConfigureAwait(false);
                    timer.Cancel();
                    // A stop during the wait leaves as OperationCanceledException instead of being
                    // treated as a timer or receive result.
                    stop.ThrowIfCancellationRequested();
                    // The timer won: loop round to work out the next limit, keeping the same
                    // pending receive.
                    if (finished != pending)
                    {
                        continue;
                    }
                }
                else if (!pending.IsCompleted)
                {
                    if (pingSent)
                    {
                        // The answer came neither when asked nor in the time allowed after that.
                        _logger.LogWarning(
                            "The server has been silent for {Seconds:0} s; reconnecting",
                            silentFor.TotalSeconds);
                        // Aborting makes the pending receive end, and ObserveAsync swallows its
                        // fault. Returning null means the connection ended without a close status.
                        socket.Abort();
                        await ObserveAsync(pending).ConfigureAwait(false);
                        return null;
                    }

                    // Ask, and keep waiting: a server that is only busy still answers, and one
                    // that stays silent is given up on after the next interval.
                    pingSent = true;
                    // Goes through the current _socket, and the send result is ignored; the drop
                    // limit decides what happens if nothing comes back.
                    await SendAsync(new PingSignal(), stop).ConfigureAwait(false);
                    continue;
                }

                // Reached when the receive finished first or had already finished by the deadline.
                var received = await pending.ConfigureAwait(false);
                pending = null;
                // Any frame resets the silence, including a binary, oversized or malformed one
                // that ReceiveAsync dropped.
                lastReceived = Stopwatch.GetTimestamp();
                pingSent = false;
                if (received.Closed)
                {
                    _logger.LogInformation(
                        "The server closed the signalling connection: {Status} {Text}",
                        received.CloseStatus, received.CloseText);
                    try
                    {
                        // Completes the close handshake, but waits at most two seconds for it.
                        await socket.CloseOutputAsync(
                                WebSocketCloseStatus.NormalClosure, null, stop)
                            .WaitAsync(TimeSpan.FromSeconds(2), stop)
                            .ConfigureAwait(false);
                    }
                    catch (Exception exception) when (
                        exception is WebSocketException or TimeoutException or IOException)
                    {
                        // The server is already gone; closing is all there was to do.
                    }

                    // Returns the server's close status for the caller to act on.
                    return received.CloseStatus;
                }

                switch (received.Message)
                {
                    case PingSignal:
                        // Asking is answered in kind; consuming the frame above is what
                        // counts as the silence being broken.
                        await SendAsync(new PongSignal(), stop).ConfigureAwait(false);
                        break;

                    case SessionOfferSignal offer:
                        // Each offer carries the endpoint this connection was started with, not
                        // whatever _udpEndPoint holds later.
                        Raise(OfferReceived, new HostSessionOffer(offer, udpEndPoint));
                        break;

                    case SessionEndSignal end:
                        Raise(SessionEnded, end);
                        break;

                    case DiagnosticsCollectSignal request:
                        Raise(LogsRequested, request);
                        break;

                    case HostUpdateSignal update:
                        Raise(UpdateRequested, update);
                        break;

                    // A dropped frame has no message. Continuing skips the switch, and its arrival
                    // has already reset the silence.
                    case null:
                        continue;

                    case PongSignal:
                        break;

                    default:
                        // Unknown frame types are logged at debug level only and otherwise
                        // ignored.
                        _logger.LogDebug("Ignoring signalling frame {Type}", received.Message.Type);
                        break;
                }
            }
        }

        /// <summary>
        /// Collects one whole message into the buffer, fragment by fragment. Once a message is
        /// known to be unusable, the rest of it is still read, into the start of the buffer, and
        /// thrown away so the next message begins cleanly.
        /// </summary>
        private async Task<Received> ReceiveAsync(ClientWebSocket socket, byte[] buffer)
        {
            var length = 0;
            var usable = true;

            ValueWebSocketReceiveResult result;
            do
            {
                // Once length reaches buffer.Length, the slice from length would be empty, so an
                // unusable message reads into the whole buffer instead.
                var free = usable ? buffer.AsMemory(length) : buffer.AsMemory();
                // Never given a token; this receive ends only when a frame arrives, or when the
                // socket closes or is aborted, as ReceiveLoopAsync does on silence.
                result = await socket.ReceiveAsync(free, CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The close status and text are read from the socket once the close frame has
                    // arrived.
                    return new Received(
                        null, true, socket.CloseStatus, socket.CloseStatusDescription);
                }

                if (result.MessageType != WebSocketMessageType.Text)
                {
                    // Never keep reading a message whose bytes are not going to be used.
                    usable = false;
                }

                if (usable)
                {
                    length += result.Count;
                    // A full buffer with more still to come means the message is too large. A
                    // message that exactly fills the buffer and ends there is kept: with a
                    // 16384-byte buffer, 16384 bytes pass and 16385 are dropped.
                    if (length == buffer.Length && !result.EndOfMessage)
                    {
                        usable = false;
                    }
                }
            }
            while (!result.EndOfMessage);

            if (!usable)
            {
                _logger.LogWarning("Dropping a signalling frame that is binary or too large");
                // The default value has no message and is not closed, which ReceiveLoopAsync
                // treats as a dropped frame.
                return default;
            }

            try
            {
                // Only the bytes actually received are parsed.
                return new Received(
                    SignalingJson.Deserialize(buffer.AsMemory(0, length)),
                    false, null, null);
            }
            catch (SignalingFormatException exception)
            {
                _logger.LogWarning("Dropping a malformed signalling frame: {Error}", exception.Message);
                return default;
            }
        }

        /// <summary>
        /// Awaits a task that has been abandoned and swallows its fault, so the fault is observed
        /// and not left unhandled.
        /// </summary>
        private static async Task ObserveAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a physical-monitor change when a refresh found one in this process. A
        /// close or disposal during the send is normal teardown; a send failure stays in the
        /// log and resynchronises on the next refresh or reconnect.
        /// </summary>
        private async Task SendMonitorsAsync(ClientWebSocket socket)
        {
            try
            {
                // The message is built inside the callback, under _gate, from the state at the
                // moment it runs. It yields null when this socket is no longer the current one,
                // when no list is set, or when the list matches _sentMonitors.
                await SendAsync(socket, () =>
                {
                    IReadOnlyList<HostMonitor>? monitors;
                    lock (_gate)
                    {
                        monitors = _socket == socket ? _monitors : null;
                        return monitors is null || HostMonitors.Same(_sentMonitors, monitors)
                            ? null
                            : new HostMonitorsSignal(monitors);
                    }
                }, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "The physical monitor update was not sent");
            }
        }

        /// <summary>
        /// Sends to whatever socket is current at the time of the call.
        /// </summary>
        private Task<bool> SendAsync(SignalingMessage message, CancellationToken cancellationToken) =>
            SendAsync(_socket, () => message, cancellationToken);

        /// <summary>
        /// Records the server's clock from its welcome, or says that this host is falling
        /// back on its own. An old server says nothing, and being in step then is what keeps
        /// that working; a fallback is a caution, since a ticket is judged by the server and
        /// this host's clock may well be out of step with it.
        /// </summary>
        private void NoteServerClock(long? serverNow)
        {
            if (serverNow is null)
            {
                _logger.LogInformation(
                    "The server did not say its time; the times of tickets go by the clock of this PC");
            }

            // A missing time clears the clock, so ServerNow falls back to this PC's time and never
            // uses a clock from an earlier connection.
            Volatile.Write(ref _serverClock, serverNow is { } now ? new ServerClock(now, _options.TimeProvider) : null);
        }

        private void SetOnline(ClientWebSocket socket, IPEndPoint? udpEndPoint, IReadOnlyList<HostMonitor>? helloMonitors)
        {
            TaskCompletionSource connected;
            // The state is swapped under the lock, but the task is completed and handlers are
            // raised outside it, so that their code never runs while _gate is held.
            lock (_gate)
            {
                _udpEndPoint = udpEndPoint;
                // The monitors sent in the hello become the baseline, so SendMonitorsAsync sends
                // only a later change.
                _sentMonitors = helloMonitors;
                _socket = socket;
                connected = _connected;
            }

            connected.TrySetResult();
            Raise(ConnectedChanged, true);
        }

        private void SetOffline()
        {
            lock (_gate)
            {
                _socket = null;
                _udpEndPoint = null;
                // An uncompleted task is kept, so existing waiters go on waiting for the next
                // welcome; a completed one is replaced.
                if (_connected.Task.IsCompleted)
                {
                    _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }

            // Raised even when no welcome came, so handlers can see false repeated.
            Raise(ConnectedChanged, false);
        }

        private void Raise<T>(Action<T>? handlers, T argument)
        {
            if (handlers is null)
            {
                return;
            }

            // Each handler is called on its own, so one that throws does not stop the others or
            // the receive loop.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<T>>())
            {
                try
                {
                    handler(argument);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "A signalling event handler failed");
                }
            }
        }

        private static async Task<IPEndPoint?> ResolveEndPointAsync(
            string text,
            CancellationToken cancellationToken)
        {
            if (IPEndPoint.TryParse(text, out var endPoint) && endPoint.Port != 0)
            {
                return endPoint.AddressFamily == AddressFamily.InterNetwork ? endPoint : null;
            }

            // Otherwise the text is read as a name and port, split at the last colon:
            // "relay.local:3478" gives the name "relay.local" and port 3478.
            var separator = text.LastIndexOf(':');
            // No colon, an empty name, a port that is not a number from 1 to 65535, or port 0 all
            // give null.
            if (separator <= 0 ||
                !ushort.TryParse(text.AsSpan(separator + 1), out var port) ||
                port == 0)
            {
                return null;
            }

            try
            {
                // Only IPv4 addresses are asked for, and the first one returned is used.
                var addresses = await Dns.GetHostAddressesAsync(
                    text[..separator], AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
                return addresses.Length == 0 ? null : new IPEndPoint(addresses[0], port);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// A message with Closed false is a frame that was read; a null message with Closed false
        /// is one that was dropped.
        /// </summary>
        private readonly record struct Received(
            SignalingMessage? Message,
            bool Closed,
            WebSocketCloseStatus? CloseStatus,
            string? CloseText);

        /// <summary>Converts the shared server URL into this host's WebSocket endpoint.</summary>
        private static Uri ToWebSocketAddress(Uri serverUrl)
        {
            // Any other scheme, such as ws, is rejected, so the URL is always built from an http
            // or https address.
            if (serverUrl.Scheme is not "http" and not "https")
            {
                throw new ArgumentException("The server address must be http or https.", nameof(serverUrl));
            }

            var builder = new UriBuilder(serverUrl)
            {
                Scheme = serverUrl.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                Path = serverUrl.AbsolutePath.TrimEnd('/') + "/ws/host",
                Query = string.Empty,
                Fragment = string.Empty
            };

            return builder.Uri;
        }

        /// <summary>
        /// How one connection ended. <see cref="ConnectionOutcome.WasOnline"/>
        /// resets the fast retries, because the host was in service and this is a fresh
        /// failure rather than one more unanswered attempt.
        /// </summary>
        private enum ConnectionOutcome
        {
            /// <summary>
            /// The default, which an attempt that throws also counts as: one more step along the
            /// delays.
            /// </summary>
            Failed,
            /// <summary>
            /// Like Rejected, it sends RunAsync straight to the last delay, but without the
            /// RejectedDelay floor.
            /// </summary>
            Refused,
            Rejected,
            WasOnline
        }

        /// <summary>Sends this host's answer to one invitation.</summary>
        public Task<bool> AnswerAsync(
            SessionId sessionId,
            bool accepted,
            string? reason = null,
            CancellationToken cancellationToken = default,
            string? trustScope = null) =>
            SendAsync(
                new SessionAnswerSignal(sessionId, accepted, accepted ? null : reason ?? "declined",
                    Trusted: trustScope is null ? null : true, TrustScope: trustScope),
                cancellationToken);

        /// <summary>Sends a superseding trust change to the currently connected server.</summary>
        public Task<bool> SendTrustChangedAsync(
            string action,
            string accountKey,
            string account,
            string client,
            string scope,
            CancellationToken cancellationToken)
        {
            // An already cancelled call returns a cancelled task before anything is queued.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<bool>(cancellationToken);
            }

            // The change is queued before sending, so it stays pending even if this send fails.
            // The returned result is true only if the whole queue, older changes included,
            // drained.
            QueueTrustChange(action, accountKey, account, client, scope);
            return SendPendingTrustChangesAsync(cancellationToken);
        }

        internal void QueueTrustChange(
            string action, string accountKey, string account, string client, string scope)
        {
            lock (_pendingTrustChanges)
            {
                // When the queue is full, the oldest pending change is given up to make room for
                // the new one.
                if (_pendingTrustChanges.Count == MaxPendingTrustChanges)
                {
                    _pendingTrustChanges.Dequeue();
                }

                _pendingTrustChanges.Enqueue(new HostTrustSignal(
                    action, accountKey, account, client, scope));
            }
        }

        /// <summary>
        /// Sends the queued trust changes in the background. Cancellation on host stop is
        /// ignored; a send failure is left to reconnect.
        /// </summary>
        internal void FlushTrustChangesInBackground()
        {
            // Fire and forget. Only cancellation caused by stopping is caught here, and
            // SendPendingTrustChangesAsync handles send failures itself.
            _ = Task.Run(async () =>
            {
                try
                {
                    await SendPendingTrustChangesAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                }
            });
        }

        private async Task<bool> SendPendingTrustChangesAsync(CancellationToken cancellationToken)
        {
            // Waiting for the gate can throw if the token is cancelled; in that case nothing is
            // sent.
            await _trustSendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A single snapshot, so every change in this drain goes to the same connection and
                // a failure is charged to that one.
                var socket = _socket;
                if (socket is null)
                {
                    return false;
                }

                // Only a different socket object, that is a new connection, gets another try.
                if (ReferenceEquals(socket, _trustSendFailedOn))
                {
                    return false;
                }

                while (true)
                {
                    HostTrustSignal signal;
                    lock (_pendingTrustChanges)
                    {
                        // An empty queue is success, and it clears the failure mark.
                        if (!_pendingTrustChanges.TryPeek(out var next))
                        {
                            _trustSendFailedOn = null;
                            return true;
                        }

                        // Peeked, not dequeued, so a change that fails stays at the head and keeps
                        // its order.
                        signal = next;
                    }

                    // Whichever of the caller's cancellation and the deadline goes first
                    // governs the whole send, including a sender supplied in the options.
                    using var deadline = new CancellationTokenSource(TrustSendTimeout, _options.TimeProvider);
                    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken, deadline.Token);
                    Task<bool>? sending = null;
                    try
                    {
                        // A sender supplied in the options is the whole send, as the real one
                        // is; the timeout and the ordered queue around it are not its to replace.
                        sending = _options.TrustChangeSender?.Invoke(signal, attempt.Token)
                            ?? SendAsync(socket, () => signal, attempt.Token);
                        // WaitAsync on the linked token ends the wait at the deadline even if the
                        // sender ignores its token. A false result skips both catches and marks
                        // the socket failed.
                        if (await sending.WaitAsync(attempt.Token).ConfigureAwait(false))
                        {
                            lock (_pendingTrustChanges)
                            {
                                // A close or shutdown could not cancel this callback, so remove
                                // only the change that was sent rather than assuming callers are
                                // serialised or the queue is still non-empty.
                                if (_pendingTrustChanges.TryPeek(out var current) &&
                                    ReferenceEquals(current, signal))
                                {
                                    _pendingTrustChanges.Dequeue();
                                }
                            }

                            // Goes on to the next change on the same socket.
                            continue;
                        }
                    }
                    catch (OperationCanceledException) when (attempt.IsCancellationRequested)
                    {
                        // The deadline and a host shutdown both end the send; the socket
                        // is given up on rather than left holding this one up, and the
                        // change goes again with the next connection's welcome.
                        if (sending is not null)
                        {
                            // The abandoned send is observed in the background so its later fault
                            // is not left unhandled.
                            _ = ObserveAsync(sending);
                        }

                        // Any cancellation of the attempt aborts this socket, whether it came from
                        // the deadline or from the caller's token.
                        socket.Abort();
                        // Only a deadline expiry is logged; a cancellation is not.
                        if (deadline.IsCancellationRequested)
                        {
                            _logger.LogWarning(
                                "A trust change timed out and will be tried after the next welcome");
                        }
                    }
                    catch (Exception)
                    {
                        // Any other failure is logged without its details, and the socket is
                        // marked as failed below.
                        _logger.LogWarning(
                            "A trust change could not be sent and will be tried after the next welcome");
                    }

                    // Leave the message queued for the next connection and remember that this
                    // one failed, so it is not tried again until the server welcomes a new one.
                    _trustSendFailedOn = socket;
                    return false;
                }
            }
            finally
            {
                // Released in finally, so a failed or cancelled drain never blocks the next one.
                _trustSendGate.Release();
            }
        }

        /// <summary>Sends this host's end of a session.</summary>
        public Task<bool> EndSessionAsync(
            SessionId sessionId, string? reason = null, CancellationToken cancellationToken = default) =>
            SendAsync(new SessionEndSignal(sessionId, reason), cancellationToken);

        /// <summary>
        /// States which physical monitors this host has. The list is kept for later
        /// connections and, while connected, sent when it differs from the one last sent.
        /// </summary>
        public void SetMonitors(IReadOnlyList<HostMonitor>? monitors)
        {
            ClientWebSocket? connected;
            lock (_gate)
            {
                // A copy, so later changes to the caller's list are not seen; null clears the
                // stored list.
                _monitors = monitors is null ? null : [.. monitors];
                connected = _socket;
            }

            if (connected is not null)
            {
                // Fire and forget; SendMonitorsAsync catches its own failures, and the callback
                // sends nothing if the list has not changed.
                _ = SendMonitorsAsync(connected);
            }
        }

        public async Task StopAsync()
        {
            Task? loop;
            lock (_gate)
            {
                // Only the first call cancels; later calls just await the same loop.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    loop = _loop;
                }
                else
                {
                    // Cancelling inside the lock means a concurrent Start sees the flag and throws
                    // instead of starting a loop.
                    _stop.Cancel();
                    loop = _loop;
                }
            }

            if (loop is not null)
            {
                // Completes once RunAsync has left its loop; when Start was never called there is
                // nothing to await.
                await loop.ConfigureAwait(false);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The same as StopAsync, so it can be called more than once and later calls only await
            // the loop that has already ended.
            await StopAsync().ConfigureAwait(false);
        }
    }
}
