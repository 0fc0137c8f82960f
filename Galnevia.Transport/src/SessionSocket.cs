/*
 * Runs one UDP session between two peers over a single LiteNetLib manager that is driven by hand
 * from a dedicated poll thread. ConnectAsync opens the socket, serializes the register, punch and
 * relay-bind datagrams once, and starts PollLoop. Each pass of PollLoop handles LiteNetLib events,
 * advances the connect state machine in Tick until Phase.Connected, releases due impaired
 * messages, then calls ManualUpdate. The candidate lists that AddCandidate, AddServerSideCandidate
 * and Confirm fill drive punching: the client connects to the first confirmed address, or through
 * the server once the relay is bound, while the host only accepts. Once connected, Send maps the
 * six channels onto delivery methods and OnReceive maps them back; Close stops the loop, and the
 * loop's finally block shuts the manager.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Galnevia.Protocol;
using Galnevia.Protocol.Udp;
using LiteNetLib;
using LiteNetLib.Layers;
using LiteNetLib.Utils;

namespace Galnevia.Transport;

/// <summary>
/// Socket UDP d'une session entre deux pairs. Il s'enregistre auprès du serveur de rendez-vous,
/// perce vers les candidats annoncés et tente une connexion directe. Si rien ne répond avant
/// <see cref="SessionSocketOptions.PunchTimeout"/>, la session passe par le relais du serveur.
/// </summary>
/// <remarks>
/// LiteNetLib est utilisé en appel manuel (<c>ManualUpdate</c>), depuis un fil dédié et pour un
/// seul pair par socket : le client se connecte, l'hôte accepte.
/// </remarks>
public sealed partial class SessionSocket : IDisposable
{
    /// <summary>Plus grand paquet canal 2 (non fiable) : 1 163 octets, soit 1 191 avec l'en-tête IPv4 et l'en-tête UDP.</summary>
    public const int MaxUnreliablePayload = 1163;
    /// <summary>Plus grand paquet canal 1 (séquencé) : 1 160 octets (3 de moins que le non fiable : son en-tête est plus long).</summary>
    public const int MaxSequencedPayload = 1160;
    /// <summary>Plus grand message des canaux 3, 4 et 5 : 65 560 octets.</summary>
    public const int MaxBulkPayload = 65560;

    /// <summary>Le nombre maximal de fragments d'un message, que LiteNetLib doit annoncer tel quel.</summary>
    internal const int MaxFragments = 96;
    /// <summary>
    /// Le nombre maximal de candidats mémorisés. De l'espace en trop coûte une poignée
    /// d'octets ; en manque, c'est la connexion qui meurt.
    /// </summary>
    private const int MaxCandidates = 32;

    /// <summary>
    /// Shared by every instance and switched with Interlocked.Exchange, so a refused QoS request is
    /// traced at most once per process.
    /// </summary>
    private static int s_qosRefusalTraced; // 1 : déjà dit au journal

    private readonly PeerRole _role;
    private readonly SessionId _sessionId;
    /// <summary>
    /// The key is kept as a string for NetManager.Connect and as UTF-8 bytes for the fixed-time
    /// comparison in OnConnectionRequest.
    /// </summary>
    private readonly string _connectKey;
    private readonly byte[] _connectKeyBytes;
    private readonly SessionToken _rendezvousToken;
    private readonly SessionToken _relayToken;
    private readonly IPEndPoint _server;
    private readonly SessionSocketOptions _options;
    private readonly NetManager _net;
    private readonly Thread _thread;
    /// <summary>
    /// Send, the cancel callback and Impair call Wake so the poll loop does not sit out its full
    /// wait.
    /// </summary>
    private readonly PollWaiter _waiter = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting code from running inline on the poll
    /// thread when Tick or a LiteNetLib callback resolves the task.
    /// </summary>
    private readonly TaskCompletionSource<SessionConnectResult> _connectTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A random value drawn once per socket and carried unchanged in every punch datagram.
    /// </summary>
    private readonly uint _nonce = BitConverter.ToUInt32(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
    /// <summary>
    /// Addresses that are punched every PunchInterval, capped at MaxCandidates; _confirmed holds
    /// only members of this list.
    /// </summary>
    private readonly List<IPEndPoint> _candidates = [];
    /// <summary>
    /// Candidates from which a punch or acknowledgement arrived; the client connects directly to
    /// the first one.
    /// </summary>
    private readonly List<IPEndPoint> _confirmed = [];
    /// <summary>
    /// Addresses that refused a direct connection; AddCandidate never re-adds them.
    /// </summary>
    private readonly List<IPEndPoint> _refused = [];
    /// <summary>
    /// Ports on the server's address, held back until _serverSideDueMs and then passed through
    /// AddCandidate as one batch.
    /// </summary>
    private readonly List<IPEndPoint> _serverSide = [];
    /// <summary>
    /// Started by PollLoop, so every *Ms field and every timeout counts from the start of the poll
    /// thread, not from construction.
    /// </summary>
    private readonly Stopwatch _clock = new();

    // Messages reçus que la dégradation simulée du lien retient, par échéance croissante.
    private readonly List<HeldMessage> _held = [];
    /// <summary>
    /// For each channel 0 to 5, the latest due time already given to a held message; ordered
    /// channels never release earlier than this.
    /// </summary>
    private readonly double[] _heldDue = new double[6];
    private readonly record struct HeldMessage(double DueMs, byte Channel, byte[] Buffer, int Length);
    /// <summary>
    /// Both stay null unless the options carry an active impairment; the fixed seed replays the
    /// same loss and jitter draws.
    /// </summary>
    private readonly LinkImpairment? _impairment;
    private readonly Random? _impairmentRandom;
    /// <summary>
    /// Serializes Start and Close, so a connect cannot start while a dispose is under way.
    /// </summary>
    private readonly object _lifecycle = new();
    private readonly Lock _bulkGate = new();
    private readonly byte[] _controlBuffer = new byte[195];
    // Sérialisés une fois, sans l'octet de protocole.
    private byte[] _registerPayload = [];
    private byte[] _punchPayload = [];
    private byte[] _relayBindPayload = [];
    /// <summary>
    /// A value of zero means send on the next Tick; each send pushes the value forward by its
    /// interval.
    /// </summary>
    private double _nextRegisterMs;
    private double _nextPunchMs;
    private double _nextRelayBindMs;
    /// <summary>
    /// double.MaxValue means no server-side batch is waiting.
    /// </summary>
    private double _serverSideDueMs = double.MaxValue;
    /// <summary>
    /// The clock time at which the simulated link has sent everything queued so far.
    /// </summary>
    private double _rateFreeMs;
    private double _directDeadlineMs;

    /// <summary>
    /// The order matters: PollLoop runs Tick only while _phase &lt; Phase.Connected, so every
    /// connecting state must come before Connected.
    /// </summary>
    private enum Phase
    {
        Created,
        Rendezvous,
        DirectConnecting,
        RelayBinding,
        RelayConnecting,
        Connected,
        Closed,
    }

    private Phase _phase = Phase.Created;
    /// <summary>
    /// The peer of the attempt under way (the client's outgoing Connect or the host's accepted
    /// request) until OnPeerConnected promotes it to _peer.
    /// </summary>
    private NetPeer? _pendingPeer;
    private IPEndPoint? _directTarget;
    /// <summary>
    /// True only during request.Accept(), so OnPeerConnected can recognise a peer that connects
    /// from inside Accept before _pendingPeer is assigned.
    /// </summary>
    private bool _accepting;
    /// <summary>
    /// Once set, Tick stops resending the register datagram.
    /// </summary>
    private bool _peerInfoReceived;
    /// <summary>
    /// Once set, Tick leaves RelayBinding for RelayConnecting.
    /// </summary>
    private bool _relayBound;

    /// <summary>
    /// Volatile because Send, GetStatistics and IsConnected read it from caller threads; it is null
    /// before connection and after disconnect or close.
    /// </summary>
    private volatile NetPeer? _peer;
    private volatile bool _stop;
    private volatile bool _cancelRequested;
    /// <summary>
    /// Read by the finally block of PollLoop when it stops the manager; Close writes it before
    /// raising _stop.
    /// </summary>
    private volatile bool _notifyRemoteOnClose = true;
    private CancellationTokenRegistration _cancelRegistration;
    private CancellationToken _cancelToken;
    /// <summary>
    /// Set to 0 or 1 through Interlocked.Exchange, so ConnectAsync succeeds once.
    /// </summary>
    private int _started;
    /// <summary>
    /// Written under _lifecycle; it tells Close whether there is a thread to join.
    /// </summary>
    private bool _threadStarted;
    private int _disposed;
    private int _localPort;
    private ConnectionPath _path;
    /// <summary>
    /// Written by OnNetworkError and read by GetStatistics, always under _errorGate.
    /// </summary>
    private long _sendErrors;
    private SocketError _lastSendError;
    private DateTimeOffset? _lastSendErrorAt;
    private readonly object _errorGate = new();

    /// <summary>Crée le socket ; <see cref="ConnectAsync"/> le démarre réellement.</summary>
    public SessionSocket(PeerRole role, SessionId sessionId, string connectKey,
        SessionToken rendezvousToken, SessionToken relayToken,
        IPEndPoint serverEndPoint, SessionSocketOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(connectKey);
        ArgumentNullException.ThrowIfNull(serverEndPoint);
        if (role is not (PeerRole.Host or PeerRole.Client))
            throw new ArgumentOutOfRangeException(nameof(role));
        // IPv6 is disabled on the manager, so only an IPv4 server endpoint can be reached.
        if (serverEndPoint.AddressFamily != AddressFamily.InterNetwork || serverEndPoint.Port == 0)
            throw new ArgumentException("The server endpoint must be an IPv4 address with a non-zero port.", nameof(serverEndPoint));

        _options = options ?? new SessionSocketOptions();
        if (_options.ForceRelay && _options.DisableRelay)
            throw new ArgumentException("ForceRelay and DisableRelay exclude each other.", nameof(options));
        if (_options.BindAddress is { AddressFamily: not AddressFamily.InterNetwork })
            throw new ArgumentException("The bind address must be IPv4.", nameof(options));
        if (_options.BulkQueueLimit < 1)
            throw new ArgumentException("The bulk queue limit must be at least 1.", nameof(options));
        // An inactive impairment leaves both fields null, and Impair then returns false at once.
        if (_options.Impairment is { IsActive: true } imp)
        {
            _impairment = imp;
            _impairmentRandom = new Random(imp.Seed);
        }
        _role = role;
        _sessionId = sessionId;
        _connectKey = connectKey;
        _connectKeyBytes = System.Text.Encoding.UTF8.GetBytes(connectKey);
        _rendezvousToken = rendezvousToken;
        _relayToken = relayToken;
        // The endpoint is copied, and this copy is the value that incoming endpoints are compared
        // with to recognise the server and the relay path.
        _server = new IPEndPoint(serverEndPoint.Address, serverEndPoint.Port);

        // Floored to 1 ms. With a 10 s ConnectTimeout, MaxConnectAttempts below becomes 10000 /
        // 250 + 2 = 42 tries, one per ReconnectDelay.
        var connectMs = Math.Max(1, (int)_options.ConnectTimeout.TotalMilliseconds);
        // The listener forwards every LiteNetLib event to this instance. Six channels cover
        // transport channels 0 to 5, and unconnected messages carry the control datagrams. No
        // socket is opened until Start.
        _net = new NetManager(new Listener(this))
        {
            ChannelsCount = 6,
            MaxFragmentsCount = MaxFragments,
            UnconnectedMessagesEnabled = true,
            IPv6Enabled = false,
            MtuOverride = 1164,
            MtuDiscovery = false,
            EnableStatistics = true,
            AutoRecycle = true,
            DisconnectTimeout = Math.Max(1, (int)_options.DisconnectTimeout.TotalMilliseconds),
            PingInterval = Math.Max(1, (int)_options.PingInterval.TotalMilliseconds),
            ReconnectDelay = 250,
            // LiteNetLib abandonnerait la tentative au milieu du délai : il compte les renvois, pas la
            // montre. Autant d'essais que de quarts de seconde dans le délai, avec la marge.
            MaxConnectAttempts = connectMs / 250 + 2,
        };
        // A background thread, so it does not keep the process alive; only Start starts it.
        _thread = new Thread(PollLoop) { IsBackground = true, Name = "Galnevia session socket" };
    }

    /// <summary>Message reçu. Appelée depuis le thread réseau.</summary>
    public SessionMessageHandler? MessageReceived { get; set; }

    /// <summary>Déconnexion de la session (pas la fin de l'appel propre de <see cref="Dispose()"/>).</summary>
    public Action<SessionDisconnectReason>? Disconnected { get; set; }

    /// <summary>
    /// Un message des canaux 3, 4 et 5, ou un message étiqueté du canal 0, a été livré <b>par LiteNetLib</b> :
    /// l'étiquette passée à <see cref="Send(byte, ReadOnlySpan{byte}, object?)"/>, ou null s'il n'en avait pas.
    /// Thread réseau.
    /// </summary>
    public Action<object?>? BulkDelivered { get; set; }

    /// <summary>Trace brute, une ligne à la fois.</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>Rôle de cette extrémité.</summary>
    public PeerRole Role => _role;

    /// <summary>Identifiant de la session.</summary>
    public SessionId SessionId => _sessionId;

    /// <summary>Vrai à partir de la connexion, faux après la déconnexion.</summary>
    public bool IsConnected => _peer is not null;

    /// <summary>Chemin retenu, une fois connecté ; null avant.</summary>
    public ConnectionPath? Path => _peer is null ? null : _path;

    /// <summary>
    /// Port local du socket UDP, ou 0 tant que <see cref="ConnectAsync"/> n'a pas ouvert le
    /// socket.
    /// </summary>
    public int LocalPort => Volatile.Read(ref _localPort);

    /// <summary>
    /// Commence le rendez-vous. Se résout à l'établissement de la session, ou échoue — y compris
    /// annulé.
    /// </summary>
    public Task<SessionConnectResult> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Holding the same lock as Close makes a call that comes during or after Dispose throw
        // ObjectDisposedException instead of starting a thread.
        lock (_lifecycle)
        {
            return Start(cancellationToken);
        }
    }

    private Task<SessionConnectResult> Start(CancellationToken cancellationToken)
    {
        // The order is: dispose check, one-shot flag, cancellation, socket, payloads, cancel hook,
        // thread. _started stays 1 after a failure below, so a second call still throws.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("ConnectAsync may be called only once.");
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<SessionConnectResult>(cancellationToken);

        var bind = _options.BindAddress ?? IPAddress.Any;
        // With _options.Port at 0 the system picks a free port; the real port is read back from
        // _net.LocalPort.
        if (!_net.StartInManualMode(bind, IPAddress.IPv6Any, _options.Port))
            return Task.FromException<SessionConnectResult>(new SessionConnectException(SessionConnectError.SocketError,
                $"Cannot open a UDP socket on {bind}:{_options.Port}."));
        Volatile.Write(ref _localPort, _net.LocalPort);

        // Built after the socket opens, because the local candidates carry the port that was
        // bound.
        BuildControlPayloads(bind);

        // Kept so Tick can cancel the task with the caller's own token.
        _cancelToken = cancellationToken;
        if (cancellationToken.CanBeCanceled)
        {
            // Le réveil : une annulation est traitée à présent, pas au prochain tour de poll.
            _cancelRegistration = cancellationToken.Register(static state =>
            {
                // The callback only raises a flag and wakes the loop. Tick acts on it, and only
                // before Phase.Connected, so a cancel after connecting changes nothing.
                var self = (SessionSocket)state!;
                self._cancelRequested = true;
                self._waiter.Wake();
            }, this);
        }

        // Set before the thread starts, so a Close that follows always joins it.
        _threadStarted = true;
        _thread.Start();
        return _connectTcs.Task;
    }

    /// <summary>
    /// Envoie un message sur un canal. <paramref name="channel"/> : 0 fiable, 1 séquencé,
    /// 2 non fiable, 3 à 5 fiables (bulk, tunnel, presse-papiers). Un message trop grand pour
    /// son canal, ou vide sur un canal fiable, lève une exception.
    /// Retourne faux, sans rien envoyer, dès que la connexion n'est pas établie ou que la file
    /// d'un canal 3 à 5 est pleine.
    /// </summary>
    public bool Send(byte channel, ReadOnlySpan<byte> payload)
        => Send(channel, payload, null);

    /// <summary>
    /// Comme <see cref="Send(byte, ReadOnlySpan{byte})"/> : une étiquette <paramref name="deliveryTag"/>
    /// non nulle est rendue par <see cref="BulkDelivered"/> quand LiteNetLib a livré le message,
    /// sur le thread de poll. Les canaux 0, 3, 4 et 5 seulement.
    /// </summary>
    public bool Send(byte channel, ReadOnlySpan<byte> payload, object? deliveryTag)
    {
        // A delivery tag needs a reliable channel; channels 1 and 2 have no delivery event.
        if (deliveryTag is not null && channel is not (0 or 3 or 4 or 5))
            throw new ArgumentException("Only a message of a reliable channel reports its delivery.", nameof(deliveryTag));

        // Channels 1 and 2 accept an empty payload; the reliable channels reject one through
        // ThrowIfEmpty.
        DeliveryMethod method;
        switch (channel)
        {
            case 0:
                method = DeliveryMethod.ReliableOrdered;
                ThrowIfEmpty(payload);
                break;
            case 1:
                method = DeliveryMethod.Sequenced;
                if (payload.Length > MaxSequencedPayload)
                    throw new ArgumentException(
                        $"A sequenced message carries at most {MaxSequencedPayload} bytes.", nameof(payload));
                break;
            case 2:
                method = DeliveryMethod.Unreliable;
                if (payload.Length > MaxUnreliablePayload)
                    throw new ArgumentException(
                        $"An unreliable message carries at most {MaxUnreliablePayload} bytes.", nameof(payload));
                break;
            case 3 or 4 or 5:
                method = DeliveryMethod.ReliableOrdered;
                ThrowIfEmpty(payload);
                if (payload.Length > MaxBulkPayload)
                    throw new ArgumentException(
                        $"A message of the bulk, the tunnel or the clipboard channel carries at most {MaxBulkPayload} bytes.", nameof(payload));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(channel));
        }

        // _peer is read once, so a disconnect on the poll thread cannot swap it between the check
        // and the send.
        var peer = _peer;
        if (peer is null || peer.ConnectionState != ConnectionState.Connected)
            return false;

        // Example: with BulkQueueLimit 4 and three packets queued on channel 3, the message is
        // sent; with four queued, Send returns false and the caller has to retry later.
        if (channel is 3 or 4 or 5)
        {
            // La lecture du nombre de messages et l'ajout se font d'un seul tenant : deux fils
            // pourraient sinon dépasser ensemble le plafond.
            lock (_bulkGate)
            {
                if (QueuedPackets(peer, channel) >= _options.BulkQueueLimit)
                    return false;

                // Sans étiquette, la livraison est signalée avec null.
                peer.SendWithDeliveryEvent(payload, channel, method, deliveryTag ?? UntaggedBulk);
            }
        }
        else if (deliveryTag is not null)
        {
            peer.SendWithDeliveryEvent(payload, channel, method, deliveryTag);
        }
        else
        {
            peer.Send(payload, channel, method);
        }
        // Wakes the poll thread so ManualUpdate flushes the packet now instead of after up to one
        // poll interval.
        _waiter.Wake();
        return true;
    }

    private static void ThrowIfEmpty(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
            throw new ArgumentException(
                "A reliable message must not be empty: LiteNetLib would lose it.", nameof(payload));
    }

    /// <summary>
    /// Nombre de paquets encore dans la file fiable de LiteNetLib pour un canal, ou 0 dès que la
    /// connexion n'est pas établie ou que le canal n'est pas fiable.
    /// </summary>
    public int GetQueuedPackets(byte channel)
    {
        // _peer is copied to a local so the state check and the count see the same peer.
        var peer = _peer;
        if (peer is { ConnectionState: ConnectionState.Connected })
            return QueuedPackets(peer, channel);
        return 0;
    }

    /// <summary>
    /// The true argument selects the ordered reliable queue, which is the one ReliableOrdered sends
    /// use on these channels; any other channel has no reliable queue and counts 0.
    /// </summary>
    private static int QueuedPackets(NetPeer peer, byte channel) => channel switch
    {
        0 or 3 or 4 or 5 =>
            peer.GetPacketsCountInReliableQueue(channel, true),
        _ => 0,
    };

    /// <summary>
    /// Statistiques de la liaison et erreurs d'envoi du socket.
    /// </summary>
    public SessionSocketStatistics GetStatistics()
    {
        // _peer is read once, so the figures all come from a single peer.
        var peer = _peer;
        SessionSocketStatistics statistics;
        if (peer is null)
        {
            // Before connection and after disconnect the link figures are zero, but the send-error
            // fields below are still filled in.
            statistics = default;
        }
        else
        {
            var netStatistics = peer.Statistics;
            var sent = netStatistics.PacketsSent;
            var lost = netStatistics.PacketLoss;
            // Example: 200 packets sent and 5 lost give 2.5 %. The value is capped at 100, and it
            // is 0 while nothing has been sent.
            var lossPercent = sent > 0 ? Math.Min(100d, lost * 100d / sent) : 0d;
            statistics = new SessionSocketStatistics(peer.RoundTripTime, sent, netStatistics.PacketsReceived,
                netStatistics.BytesSent, netStatistics.BytesReceived, lost, lossPercent);
        }

        // The lock makes the three error fields read as the same set that OnNetworkError wrote
        // together.
        lock (_errorGate)
        {
            return statistics with
            {
                SendErrors = _sendErrors,
                LastSendError = _lastSendError,
                LastSendErrorAt = _lastSendErrorAt,
            };
        }
    }

    /// <summary>
    /// Notifies the remote side, so it sees a close rather than waiting for its disconnect timeout.
    /// </summary>
    public void Dispose() => Close(notifyRemote: true);

    /// <summary>
    /// Ferme sans prévenir le pair : il la relève par son délai d'inactivité, exactement comme
    /// s'il avait perdu la liaison.
    /// </summary>
    internal void Abort() => Close(notifyRemote: false);

    /// <summary>
    /// Lets internal callers check that the poll thread has exited after a close.
    /// </summary>
    internal bool IsPollingThreadAlive => _thread.IsAlive;

    private void Close(bool notifyRemote)
    {
        bool waitForThread;
        lock (_lifecycle)
        {
            // Only the first Dispose or Abort gets past this point; any later call returns at
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            // Recorded before _stop so the finally block of PollLoop reads the right value when it
            // stops the manager.
            _notifyRemoteOnClose = notifyRemote;
            _stop = true;
            waitForThread = _threadStarted;
        }

        // Removes the cancel callback before the waiter is disposed below, so the callback cannot
        // wake a disposed waiter.
        _cancelRegistration.Dispose();

        // ConnectAsync n'a jamais démarré le fil : rien à rejoindre.
        if (!waitForThread)
        {
            _waiter.Dispose();
            return;
        }

        // Fermé depuis un rappel du fil de poll : il sortira de sa boucle de lui-même.
        if (ReferenceEquals(Thread.CurrentThread, _thread))
            return;

        // Wake cuts the current wait short; Join waits until the finally block has stopped the
        // manager, and only then is the waiter disposed.
        _waiter.Wake();
        _thread.Join();
        _waiter.Dispose();
    }

    private void BuildControlPayloads(IPAddress bind)
    {
        // Keeps IPv4 addresses only, without duplicates, and at most 8 of them, each paired with
        // the bound port.
        var candidates = new List<IPEndPoint>();
        foreach (var address in _options.LocalAddresses ?? DefaultLocalAddresses(bind))
        {
            var candidate = new IPEndPoint(address, _net.LocalPort);
            if (address.AddressFamily == AddressFamily.InterNetwork
                && !candidates.Contains(candidate)
                && candidates.Count < 8)
                candidates.Add(candidate);
        }

        // Built once and resent unchanged by Tick and SendPunches.
        _registerPayload = ToUnconnectedPayload(new RegisterDatagram(_sessionId, _role, _rendezvousToken, candidates));
        _punchPayload = ToUnconnectedPayload(new PunchDatagram(_sessionId, _nonce));
        _relayBindPayload = ToUnconnectedPayload(new RelayBindDatagram(_sessionId, _role, _relayToken));
    }

    private static IReadOnlyList<IPAddress> DefaultLocalAddresses(IPAddress bind)
    {
        // A specific bind address is the only local candidate. With Any, the loop gathers the IPv4
        // unicast addresses of every interface that is up and is not loopback.
        if (!bind.Equals(IPAddress.Any))
            return [bind];
        var addresses = new List<IPAddress>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                        addresses.Add(unicast.Address);
                }
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // Le serveur observe l'adresse de sortie : n'avoir aucun candidat n'est pas un échec.
        }
        // The list can hold duplicates or be empty; BuildControlPayloads drops the duplicates.
        return addresses;
    }

    // Le message sérialisé, sans son octet de protocole.
    private static byte[] ToUnconnectedPayload(UdpControlMessage message)
        => UdpControlCodec.ToArray(message)[1..];

    // ============================================================
    // THREAD RÉSEAU
    // ============================================================

    private void PollLoop()
    {
        // Only on macOS. A refusal is traced once per process and does not stop the loop.
        if (OperatingSystem.IsMacOS() && !ThreadQos.TrySetUserInteractive(out var qosError)
            && Interlocked.Exchange(ref s_qosRefusalTraced, 1) == 0)
            Trace?.Invoke($"the polling thread keeps its quality of service: pthread_set_qos_class_self_np answered {qosError} (1 is EPERM, a thread .NET started)");

        var clock = _clock;
        clock.Start();
        // Rounded up and floored to 1 ms; 0.5 ms gives 1 and 2.3 ms gives 3.
        var pollMs = Math.Max(1, (int)Math.Ceiling(_options.PollInterval.TotalMilliseconds));
        double lastMs = 0;
        // ForceRelay skips rendezvous and punching and binds the relay from the first Tick.
        _phase = _options.ForceRelay ? Phase.RelayBinding : Phase.Rendezvous;
        try
        {
            while (!_stop)
            {
                // Events are handled first, so Tick sees a connection or a refusal from this pass.
                _net.PollEvents();
                var nowMs = clock.Elapsed.TotalMilliseconds;

                if (!_stop && _phase < Phase.Connected)
                    Tick(nowMs);
                if (_held.Count > 0 && !_stop)
                    ReleaseHeld(nowMs);
                // ManualUpdate takes the milliseconds elapsed since the previous pass, which
                // drives LiteNetLib's resends, pings and timeouts.
                _net.ManualUpdate((float)(nowMs - lastMs));
                lastMs = nowMs;

                // Tick or a callback may have set _stop during this pass; checking it here skips
                // the wait.
                if (_stop)
                    break;
                _waiter.Wait(pollMs);
            }
        }
        finally
        {
            // Runs on a normal stop and on an exception alike. Clearing _peer makes Send return
            // false. The exception only lands if the connect task is still pending, so a close
            // during connecting fails it with ObjectDisposedException.
            _phase = Phase.Closed;
            _peer = null;
            _net.Stop(_notifyRemoteOnClose);
            _connectTcs.TrySetException(new ObjectDisposedException(nameof(SessionSocket)));
            // Les tampons des messages retenus retournent au pool.
            foreach (var held in _held)
                ArrayPool<byte>.Shared.Return(held.Buffer);
            _held.Clear();
        }
    }

    private void ReleaseHeld(double nowMs)
    {
        // _held is sorted by due time, so the loop checks only the head and stops at the first
        // message that is not due yet.
        while (_held.Count > 0 && _held[0].DueMs <= nowMs)
        {
            var message = _held[0];
            _held.RemoveAt(0);
            try
            {
                // A message that comes due after stopping is dropped, but its buffer still goes
                // back to the pool.
                if (!_stop)
                    MessageReceived?.Invoke(message.Channel, message.Buffer.AsSpan(0, message.Length));
            }
            finally { ArrayPool<byte>.Shared.Return(message.Buffer); }
        }
    }

    /// <summary>
    /// <c>true</c> quand le paquet a été perdu ou retenu par la dégradation simulée du lien :
    /// retenu, il sera délivré plus tard.
    /// </summary>
    private bool Impair(byte channel, ReadOnlySpan<byte> payload)
    {
        // Without an active impairment the caller delivers the message inline.
        if (_impairment is not { } imp || _impairmentRandom is not { } rnd)
            return false;

        // Seuls les canaux séquencé et non fiable perdent des paquets.
        if (channel is 1 or 2 && imp.LossPercent > 0
            && rnd.NextDouble() * 100d < imp.LossPercent)
            return true;

        var nowMs = _clock.Elapsed.TotalMilliseconds;
        var shapingMs = 0d;
        // Example: at 1000 kbps a 1250-byte payload takes 1250 * 8 / 1000 = 10 ms of link time, so
        // a packet that arrives while the link is free waits 10 ms on top of Delay and jitter.
        if (imp.RateKbps > 0)
        {
            // La file du lien : au-delà de sa limite, les canaux séquencé et non fiable perdent le paquet.
            var freeMs = Math.Max(nowMs, _rateFreeMs);
            // The backlog is how far ahead the link is already busy. Over QueueLimit, channels 1
            // and 2 lose the packet, while reliable channels still queue and lengthen the backlog.
            if (freeMs - nowMs > imp.QueueLimit.TotalMilliseconds
                && channel is 1 or 2)
                return true;
            _rateFreeMs = freeMs + payload.Length * 8d / imp.RateKbps;
            shapingMs = _rateFreeMs - nowMs;
        }

        // The jitter is drawn uniformly from 0 up to Jitter.
        var jitterMs = imp.Jitter > TimeSpan.Zero ? rnd.NextDouble() * imp.Jitter.TotalMilliseconds : 0.0;
        var delayMs = shapingMs + imp.Delay.TotalMilliseconds + jitterMs;
        // With no shaping, delay or jitter, the message is delivered at once by the caller.
        if (delayMs <= 0)
            return false;

        // At least one byte is rented, because channels 1 and 2 can carry an empty payload. The
        // rented array can be longer, so the real length is stored with it.
        var copy = ArrayPool<byte>.Shared.Rent(Math.Max(payload.Length, 1));
        payload.CopyTo(copy);
        var dueMs = nowMs + delayMs;
        // Example: if the previous channel-1 message is due at 120 ms and this one computes to 105
        // ms, it is held until 120 ms. Channel 2 may overtake earlier messages.
        if (channel != 2) // le non fiable passe sans tenir compte de ses prédécesseurs
        {
            // Canaux ordonnés : la livraison reste dans l'ordre, peut-être avec retard.
            dueMs = Math.Max(dueMs, _heldDue[channel]);
            _heldDue[channel] = dueMs;
        }
        var held = new HeldMessage(dueMs, channel, copy, payload.Length);
        // The scan runs from the end and stops at the first entry that is not later, so messages
        // with equal due times keep their arrival order.
        var at = _held.Count;
        while (at > 0 && _held[at - 1].DueMs > held.DueMs)
            at--;
        _held.Insert(at, held);
        _waiter.Wake();
        return true;
    }

    private void Tick(double nowMs)
    {
        // Cancellation is checked first, so it wins even when the connect timeout has also passed.
        if (_cancelRequested)
        {
            _connectTcs.TrySetCanceled(_cancelToken);
            _stop = true;
            return;
        }

        // The timeout is measured from the start of PollLoop and covers every phase before
        // Connected, relay phases included.
        if (nowMs >= _options.ConnectTimeout.TotalMilliseconds)
        {
            FailConnect(SessionConnectError.Timeout, "The session connection was not established in time.");
            return;
        }

        switch (_phase)
        {
            case Phase.Rendezvous:
                // Register is resent every RegisterInterval until peer info arrives, and only
                // until PunchTimeout unless the relay is disabled.
                if (!_peerInfoReceived && nowMs >= _nextRegisterMs
                    && (_options.DisableRelay || nowMs < _options.PunchTimeout.TotalMilliseconds))
                {
                    // _nextRegisterMs is still 0 only before the first send, so this line is
                    // traced once.
                    if (_nextRegisterMs == 0)
                        Trace?.Invoke($"register sent to {_server} from local port {_net.LocalPort}");
                    _nextRegisterMs = nowMs + _options.RegisterInterval.TotalMilliseconds;
                    _net.SendUnconnectedMessage(_registerPayload, _server);
                }
                SendPunches(nowMs);

                // Seul le client se connecte ; l'hôte accepte.
                if (_role == PeerRole.Client && _confirmed.Count > 0)
                {
                    _directTarget = _confirmed[0];
                    Trace?.Invoke($"direct connect to {_directTarget} at {nowMs:F0} ms");
                    _pendingPeer = _net.Connect(_directTarget, _connectKey);
                    _directDeadlineMs = nowMs + _options.DirectConnectTimeout.TotalMilliseconds;
                    _phase = Phase.DirectConnecting;
                }
                else if (nowMs >= _options.PunchTimeout.TotalMilliseconds && !_options.DisableRelay)
                {
                    Trace?.Invoke($"no direct path after {nowMs:F0} ms (peer info received: {_peerInfoReceived}, candidates: {string.Join(", ", _candidates)}, confirmed: {_confirmed.Count}); binding the relay");
                    _phase = Phase.RelayBinding;
                }

                break;

            case Phase.DirectConnecting:
                // A silent attempt is abandoned after DirectConnectTimeout without marking the
                // address as refused.
                if (nowMs >= _directDeadlineMs)
                    AbandonDirectAttempt(refused: false);
                break;

            case Phase.RelayBinding:
                // On continue de percer pendant le passage par le relais.
                if (!_options.ForceRelay)
                    SendPunches(nowMs);

                // Once bound, only the client connects, to the server's own address; the host
                // waits in RelayConnecting for the request.
                if (_relayBound)
                {
                    if (_role == PeerRole.Client)
                        _pendingPeer = _net.Connect(_server, _connectKey);
                    _phase = Phase.RelayConnecting;
                }
                else if (nowMs >= _nextRelayBindMs)
                {
                    // Le paquet est renvoyé jusqu'à la réponse du serveur.
                    _nextRelayBindMs = nowMs + _options.RelayBindInterval.TotalMilliseconds;
                    _net.SendUnconnectedMessage(_relayBindPayload, _server);
                }
                break;

            case Phase.RelayConnecting:
                // L'hôte attend la connexion du client et continue de percer.
                if (_role == PeerRole.Host && !_options.ForceRelay)
                    SendPunches(nowMs);
                break;
        }
    }

    private void SendPunches(double nowMs)
    {
        // The server-side batch joins the candidates once, at its due time, through the same
        // filters as any other candidate.
        if (nowMs >= _serverSideDueMs)
        {
            _serverSideDueMs = double.MaxValue;
            foreach (var candidate in _serverSide)
                AddCandidate(candidate);
        }

        // AddCandidate resets _nextPunchMs to 0, so a new candidate is punched on the next call
        // rather than after a full interval.
        if (nowMs < _nextPunchMs)
            return;
        _nextPunchMs = nowMs + _options.PunchInterval.TotalMilliseconds;
        foreach (var target in _candidates)
            _net.SendUnconnectedMessage(_punchPayload, target);
    }

    /// <summary>
    /// La tentative directe est abandonnée. Un refus explicite de LiteNetLib écarte cette
    /// adresse pour de bon.
    /// </summary>
    private void AbandonDirectAttempt(bool refused)
    {
        // _pendingPeer is cleared before the forced disconnect, so OnPeerDisconnected ignores the
        // disconnect event of this peer.
        var pending = _pendingPeer;
        _pendingPeer = null;
        if (pending is not null)
            _net.DisconnectPeerForce(pending);
        var target = _directTarget;
        _directTarget = null;

        Trace?.Invoke($"direct connect to {target} {(refused ? "was refused" : "timed out")}");
        // After a refusal, Rendezvous tries the next confirmed address on the next Tick. With none
        // left, the attempt fails when the relay is disabled and moves to the relay otherwise.
        if (refused && target is not null)
        {
            // Le pair a répondu : il ne reviendra pas par là.
            _refused.Add(target);
            _confirmed.Remove(target);
            _candidates.Remove(target);
            if (_confirmed.Count > 0)
                _phase = Phase.Rendezvous;
            else if (_options.DisableRelay)
                FailConnect(SessionConnectError.Rejected, "The host rejected the connection.");
            else
                _phase = Phase.RelayBinding;
        }
        else if (_options.DisableRelay)
        {
            // After a timeout with the relay disabled, confirmations are cleared, so the client
            // waits for fresh punch replies before it connects again.
            _confirmed.Clear();
            _phase = Phase.Rendezvous;
        }
        else
            _phase = Phase.RelayBinding;
    }

    /// <summary>
    /// TrySetException does nothing if the task is already resolved; _stop ends the poll loop
    /// either way.
    /// </summary>
    private void FailConnect(SessionConnectError error, string message)
    {
        _connectTcs.TrySetException(new SessionConnectException(error, message));
        _stop = true;
    }

    private void AddCandidate(IPEndPoint endpoint)
    {
        // Rejects non-IPv4 addresses, port 0, the server itself, duplicates, refused addresses and
        // anything past MaxCandidates.
        if (endpoint.AddressFamily != AddressFamily.InterNetwork || endpoint.Port == 0
            || endpoint.Equals(_server) || _candidates.Count >= MaxCandidates
            || _candidates.Contains(endpoint) || _refused.Contains(endpoint))
            return;
        _candidates.Add(endpoint);
        Trace?.Invoke($"candidate {endpoint}");
        _nextPunchMs = 0;
    }

    private void AddServerSideCandidate(int port)
    {
        // Only when ServerSideCandidateDelay is set. The timer starts with the first port, and
        // later ports join the same batch; at most 9 are kept.
        if (_options.ServerSideCandidateDelay is not { } delay || port == 0)
            return;
        var endpoint = new IPEndPoint(_server.Address, port);
        if (endpoint.Equals(_server) || _serverSide.Contains(endpoint) || _candidates.Contains(endpoint)
            || _serverSide.Count >= 9)
            return;
        // Example: with a 500 ms delay and a first port at 1200 ms, the batch is due at 1700 ms.
        if (_serverSide.Count == 0)
            _serverSideDueMs = _clock.Elapsed.TotalMilliseconds + delay.TotalMilliseconds;
        _serverSide.Add(endpoint);
    }

    private void Confirm(IPEndPoint endpoint)
    {
        // The address goes through AddCandidate first, so an address that is filtered out or
        // refused never becomes confirmed.
        AddCandidate(endpoint);
        if (_candidates.Contains(endpoint) && !_confirmed.Contains(endpoint))
        {
            Trace?.Invoke($"punch or acknowledgement received from {endpoint}: confirmed");
            _confirmed.Add(endpoint);
        }
    }

    // ============================================================
    // ÉVÉNEMENTS LITENETLIB (thread réseau)
    // ============================================================

    private void OnConnectionRequest(ConnectionRequest request)
    {
        // The remote endpoint is copied into a plain IPEndPoint so Equals compares it with _server
        // by address and port.
        var fromServer = new IPEndPoint(request.RemoteEndPoint.Address, request.RemoteEndPoint.Port).Equals(_server);
        // A client never accepts, and a host accepts only while it has no pending or connected
        // peer.
        var busy = _role != PeerRole.Host || _pendingPeer is not null || _peer is not null
                   || _phase is Phase.Connected or Phase.Closed;
        // ForceRelay accepts only requests from the server, and DisableRelay accepts only requests
        // from other addresses.
        if (busy || (fromServer && _options.DisableRelay) || (!fromServer && _options.ForceRelay))
        {
            request.Reject();
            return;
        }
        // The key the client passed to Connect is compared in fixed time with this socket's key.
        if (!request.Data.TryGetString(out var key) || key is null
            || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(key), _connectKeyBytes))
        {
            request.Reject();
            return;
        }

        // _accepting is set only for the duration of Accept.
        _accepting = true;
        var peer = request.Accept();
        _accepting = false;
        // If OnPeerConnected already ran inside Accept, _peer is set and the peer must not be left
        // pending.
        if (_peer is null)
            _pendingPeer = peer;
    }

    private void OnPeerConnected(NetPeer peer)
    {
        var remote = new IPEndPoint(peer.Address, peer.Port);
        // Inside Accept, the connection is expected only while nothing is pending or connected.
        // Otherwise it must be the peer of the pending attempt.
        var expected = _accepting ? _pendingPeer is null && _peer is null : peer == _pendingPeer;
        // Once connected or closed, any further connection is dropped at once.
        if (!expected || _phase is Phase.Connected or Phase.Closed)
        {
            _net.DisconnectPeerForce(peer);
            return;
        }

        _pendingPeer = null;
        // A connection from the server's own address means the relay path.
        _path = remote.Equals(_server) ? ConnectionPath.Relay : ConnectionPath.Direct;
        _phase = Phase.Connected;
        _peer = peer;
        Trace?.Invoke($"connected to {remote}: {_path}");
        Trace?.Invoke("outgoing UDP cap 1164 bytes (1192 with IPv4/UDP headers); media needs 1151, reliable fragment payload 1154");
        // Resolves ConnectAsync with the chosen path and remote endpoint.
        _connectTcs.TrySetResult(new SessionConnectResult(_path, remote));
    }

    private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (peer == _peer)
        {
            // Disconnected is raised only for a drop that this side did not start; a close already
            // under way stays silent.
            var wasStopping = _stop;
            _peer = null;
            _phase = Phase.Closed;
            _stop = true;
            if (!wasStopping && Disconnected is { } handler)
            {
                var reason = info.Reason switch
                {
                    DisconnectReason.RemoteConnectionClose => SessionDisconnectReason.RemoteClosed,
                    DisconnectReason.Timeout => SessionDisconnectReason.Timeout,
                    DisconnectReason.HostUnreachable or DisconnectReason.NetworkUnreachable => SessionDisconnectReason.NetworkError,
                    _ => SessionDisconnectReason.Other,
                };
                handler(reason);
            }
            return;
        }

        // Only the pending attempt matters here; disconnects of other peers are ignored.
        if (peer != _pendingPeer)
            return;

        _pendingPeer = null;
        // A host whose accepted peer drops before connecting keeps waiting for another request.
        if (_role == PeerRole.Host)
            return;
        if (_phase == Phase.DirectConnecting)
        {
            AbandonDirectAttempt(refused: info.Reason == DisconnectReason.ConnectionRejected);
            return;
        }
        // Outside DirectConnecting, this is the relay connection, so its failure ends the whole
        // connect.
        if (info.Reason == DisconnectReason.ConnectionRejected)
            FailConnect(SessionConnectError.Rejected, "The host rejected the connection.");
        else
            FailConnect(SessionConnectError.ConnectionLost, $"The connection attempt failed: {info.Reason}.");
    }

    private void OnReceive(NetPeer peer, ReadOnlySpan<byte> payload, byte channelNumber, DeliveryMethod method)
    {
        // Messages from any peer other than the connected one, or after a stop, are dropped.
        if (_stop || peer != _peer)
            return;

        // Reliable-ordered messages count only on channels 0, 3, 4 and 5 and sequenced ones only
        // on channel 1; unreliable messages map to channel 2 whatever their channel number.
        byte transportChannel;
        switch (method)
        {
            case DeliveryMethod.ReliableOrdered:
                if (channelNumber is not (0 or 3 or 4 or 5))
                    return;
                transportChannel = channelNumber;
                break;
            case DeliveryMethod.Sequenced:
                if (channelNumber != 1)
                    return;
                transportChannel = 1;
                break;
            case DeliveryMethod.Unreliable:
                transportChannel = 2;
                break;
            default:
                return;
        }
        if (Impair(transportChannel, payload))
            return;

        // payload points into LiteNetLib's packet, which is recycled after this callback because
        // AutoRecycle is on, so the handler must copy anything it keeps.
        MessageReceived?.Invoke(transportChannel, payload);
    }

    private void OnBulkDelivered(NetPeer peer, object? userData)
    {
        if (_stop || peer != _peer)
            return;
        // The UntaggedBulk sentinel is reported as null.
        BulkDelivered?.Invoke(ReferenceEquals(userData, UntaggedBulk) ? null : userData);
    }

    private void OnNetworkError(IPEndPoint endPoint, SocketError socketError)
    {
        // Every socket error LiteNetLib reports is counted, and GetStatistics reads these fields
        // together.
        lock (_errorGate)
        {
            _sendErrors++;
            _lastSendError = socketError;
            _lastSendErrorAt = DateTimeOffset.UtcNow;
        }
        Trace?.Invoke($"network error {socketError} for {endPoint}");
    }

    /// <summary>
    /// A private sentinel, so an untagged reliable send can still be told apart from a caller's
    /// tag.
    /// </summary>
    private static readonly object UntaggedBulk = new();

    /// <summary>
    /// Adapts LiteNetLib's listener interface to this socket. Its callbacks come from PollEvents,
    /// so they run on the poll thread.
    /// </summary>
    internal sealed class Listener : INetEventListener
    {
        private readonly SessionSocket _owner;

        public Listener(SessionSocket owner)
        {
            _owner = owner;
        }

        public void OnPeerConnected(NetPeer peer) => _owner.OnPeerConnected(peer);

        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
            => _owner.OnPeerDisconnected(peer, disconnectInfo);

        public void OnNetworkError(IPEndPoint endPoint, SocketError socketError)
            => _owner.OnNetworkError(endPoint, socketError);

        /// <summary>
        /// The span covers the rest of the packet without copying it.
        /// </summary>
        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
            => _owner.OnReceive(peer, reader.GetRemainingBytesSpan(), channelNumber, deliveryMethod);

        public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
            // Only basic unconnected messages are passed on; other unconnected types are ignored.
            if (messageType == UnconnectedMessageType.BasicMessage)
                _owner.OnUnconnected(remoteEndPoint, reader.GetRemainingBytesSpan());
        }

        public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
        }

        public void OnConnectionRequest(ConnectionRequest request) => _owner.OnConnectionRequest(request);

        public void OnMessageDelivered(NetPeer peer, object? userData) => _owner.OnBulkDelivered(peer, userData);

        public void OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress)
        {
        }
    }
}
