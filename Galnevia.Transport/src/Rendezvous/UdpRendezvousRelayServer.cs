/*
 * Runs one UDP socket that checks session tokens, lets the two peers of a session learn each
 * other's addresses, and forwards ordinary datagrams between their two bound relay addresses. A
 * caller constructs the server and calls Start once, then adds or removes sessions. A background
 * receive loop sorts each datagram into a register message, a relay bind or traffic to forward. A
 * periodic timer removes expired sessions. Session and route state is shared by public callers,
 * the receive loop and the timer, and is touched only under one lock. Relay counters are updated
 * with interlocked operations outside it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Galnevia.Protocol;
using Galnevia.Protocol.Udp;

namespace Galnevia.Transport.Rendezvous;

/// <summary>
/// Shared UDP address-exchange and byte-relay server. Identity control datagrams are recognized
/// without disturbing LiteNetLib token matching. Ordinary user datagrams are controlled copies
/// and never observed by normal application message handlers.
/// </summary>
public sealed class UdpRendezvousRelayServer : IAsyncDisposable
{
    public UdpRendezvousRelayServer(
        IPEndPoint bindEndPoint,
        UdpRendezvousRelayOptions? options = null,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(bindEndPoint);
        _bindEndPoint = bindEndPoint;
        // When the options supply no TimeProvider, the system clock is used; every deadline,
        // timestamp and timer below reads _time.
        _options = options ?? new UdpRendezvousRelayOptions();
        _time = _options.TimeProvider ?? TimeProvider.System;
        _log = log;
    }

    private readonly IPEndPoint _bindEndPoint;
    private readonly UdpRendezvousRelayOptions _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _sessions, _routes and every mutable Session field; public methods, the receive loop
    /// and the sweep timer all take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<SessionId, Session> _sessions = new();
    /// <summary>
    /// Maps a bound relay source address to its session and role; Forward looks only here, so
    /// traffic from an address that is not bound is dropped.
    /// </summary>
    private readonly Dictionary<SocketAddress, Route> _routes = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Action<string>? _log;
    private Socket? _socket;
    private IPEndPoint? _localEndPoint;
    private Task? _receiveLoop;
    private ITimer? _sweepTimer;
    private long _relayedDatagrams;
    private long _relayedBytes;
    /// <summary>
    /// Stays 0 until DisposeAsync swaps it to 1, so disposal runs only once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Roles index every two-element Session array, and 1 - index names the other peer, so a role
    /// must be 0 or 1.
    /// </summary>
    private const int HostIndex = 0;
    private const int ClientIndex = 1;
    /// <summary>
    /// A bound address that carried traffic within this period cannot be displaced by a new bind
    /// (see InUse).
    /// </summary>
    private static readonly TimeSpan RebindQuietPeriod = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Before Start this is the configured endpoint; afterwards it is the socket's actual one, so a
    /// bind to port 0 reports the assigned port.
    /// </summary>
    public IPEndPoint LocalEndPoint => _localEndPoint ?? _bindEndPoint;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Start is one-shot; after disposal it throws ObjectDisposedException instead.
        if (_socket is not null)
            throw new InvalidOperationException("The server is already started.");

        var socket = new Socket(_bindEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // Binding IPv6Any in dual mode lets this one socket also receive IPv4 peers, whose
            // addresses then arrive IPv4-mapped; ToEndPoint maps them back.
            if (_bindEndPoint.AddressFamily == AddressFamily.InterNetworkV6 &&
                _bindEndPoint.Address.Equals(IPAddress.IPv6Any))
            {
                socket.DualMode = true;
            }
            if (OperatingSystem.IsWindows())
                socket.IOControl(-1744830452, new byte[1], null);
            socket.ReceiveBufferSize = 1024 * 1024;
            socket.SendBufferSize = 1024 * 1024;
            socket.Bind(_bindEndPoint);
        }
        catch
        {
            // On any setup failure the socket is released and _socket stays null, so Start can be
            // called again.
            socket.Dispose();
            throw;
        }

        _socket = socket;
        _localEndPoint = (IPEndPoint)socket.LocalEndPoint!;
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(socket, _stop.Token));
        // The first sweep fires after one SweepInterval and then repeats; the static lambda gets
        // the server through the state argument.
        _sweepTimer = _time.CreateTimer(
            static state => ((UdpRendezvousRelayServer)state!).RemoveExpiredSessions(), this,
            _options.SweepInterval, _options.SweepInterval);
        Log($"UDP rendezvous and relay listening on {_localEndPoint}.");
    }

    public void AddSession(SessionId sessionId, SessionToken rendezvousToken,
        SessionToken relayToken, TimeSpan lifetime)
    {
        // Lifetime must be positive; a 30-second lifetime added at time T gives a deadline of T +
        // 30 s.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(lifetime, TimeSpan.Zero);
        lock (_gate)
        {
            // Re-adding a known id drops its registrations and routes first, so both peers must
            // register and bind again with the new tokens.
            if (_sessions.TryGetValue(sessionId, out var old))
                RemoveLocked(old);
            _sessions[sessionId] = new Session(sessionId, rendezvousToken, relayToken,
                _time.GetUtcNow() + lifetime);
        }
    }

    public bool RemoveSession(SessionId sessionId)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
                return false;
            RemoveLocked(session);
            return true;
        }
    }

    /// <summary>
    /// Registered counts peers, so each session adds 0 to 2; active counts sessions with both relay
    /// roles bound. Totals are read atomically inside one lock snapshot.
    /// </summary>
    public UdpRendezvousRelayCounters GetCounters()
    {
        lock (_gate)
        {
            var registered = 0;
            var active = 0;
            foreach (var session in _sessions.Values)
            {
                if (session.Registered[HostIndex] is not null) registered++;
                if (session.Registered[ClientIndex] is not null) registered++;
                if (session.RelayActive) active++;
            }
            return new UdpRendezvousRelayCounters(_sessions.Count, registered, active,
                Interlocked.Read(ref _relayedDatagrams), Interlocked.Read(ref _relayedBytes));
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Order matters: cancel first, then stop the timer so no sweep runs during teardown. Next,
        // dispose the socket to end a pending receive, and await the loop before disposing the
        // token source it uses.
        _stop.Cancel();
        if (_sweepTimer is not null)
            await _sweepTimer.DisposeAsync().ConfigureAwait(false);
        _socket?.Dispose();
        if (_receiveLoop is not null)
            await _receiveLoop.ConfigureAwait(false);
        _stop.Dispose();

        lock (_gate)
        {
            _sessions.Clear();
            _routes.Clear();
        }
    }

    /// <summary>
    /// Removes a session only when it is past its deadline and idle. Idle means the relay is not
    /// active, or nothing has been relayed for RelayIdleTimeout. So a relay with traffic 5 s ago
    /// and a 30 s timeout outlives its deadline. TryAuthorize still refuses new registers and binds
    /// once the deadline has passed.
    /// </summary>
    internal int RemoveExpiredSessions()
    {
        var now = _time.GetUtcNow();
        var removed = 0;
        lock (_gate)
        {
            // Expired sessions are collected first, because removing from _sessions while
            // enumerating it would throw.
            List<Session>? expired = null;
            foreach (var session in _sessions.Values)
            {
                var idle = !session.RelayActive ||
                    _time.GetElapsedTime(session.LastRelayTimestamp) >= _options.RelayIdleTimeout;
                if (now >= session.Deadline && idle)
                    (expired ??= new List<Session>()).Add(session);
            }
            if (expired is not null)
            {
                foreach (var session in expired)
                {
                    RemoveLocked(session);
                    removed++;
                }
            }
        }
        if (removed > 0)
            Log($"Expired {removed} session(s).");
        return removed;
    }

    /// <summary>
    /// Caller must hold _gate. A route is removed only if it still points at this session, since
    /// another session's bind may have taken the address over.
    /// </summary>
    private void RemoveLocked(Session session)
    {
        _sessions.Remove(session.Id);
        for (var i = 0; i < session.Bound.Length; i++)
        {
            var address = session.Bound[i];
            if (address is not null && _routes.TryGetValue(address, out var route) &&
                ReferenceEquals(route.Session, session))
            {
                _routes.Remove(address);
            }
            session.Bound[i] = null;
            session.Carried[i] = false;
            session.Registered[i] = null;
        }
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken cancellationToken)
    {
        // One 64 KiB pinned buffer and one SocketAddress are reused for every receive. Handling is
        // synchronous, so each span is finished with before the next receive overwrites it. Any
        // address that is kept is cloned first.
        var buffer = GC.AllocateUninitializedArray<byte>(64 * 1024, pinned: true);
        var source = new SocketAddress(socket.AddressFamily);
        while (!cancellationToken.IsCancellationRequested)
        {
            int bytes;
            try
            {
                bytes = await socket.ReceiveFromAsync(buffer, SocketFlags.None, source,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                // While the server is running, a receive error is logged and receiving continues.
                if (cancellationToken.IsCancellationRequested) break;
                Log($"UDP receive error: {ex.SocketErrorCode}.");
                continue;
            }

            try
            {
                HandleDatagram(socket, buffer.AsSpan(0, bytes), source);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                if (cancellationToken.IsCancellationRequested) break;
                // A peer reset or short-lived send error on one datagram must not stop receive.
            }
            catch (Exception ex)
            {
                Log("UDP datagram handling failed: " + ex.GetType().Name + ".");
            }
        }
    }

    private void HandleDatagram(Socket socket, ReadOnlySpan<byte> datagram, SocketAddress source)
    {
        // Anything that is not a LiteNetLib control datagram is treated as relay traffic.
        if (!LiteNetWire.IsControl(datagram))
        {
            Forward(socket, datagram, source);
            return;
        }

        // A control datagram that fails conversion or parsing is dropped without a reply; control
        // types other than register and relay bind are ignored.
        Span<byte> converted = stackalloc byte[195];
        if (!LiteNetWire.TryToCodecForm(datagram, converted, out var convertedBytes) ||
            !UdpControlCodec.TryParse(converted[..convertedBytes], out var control))
        {
            return;
        }
        switch (control)
        {
            case RegisterDatagram register:
                HandleRegister(socket, register, source);
                break;
            case RelayBindDatagram bind:
                HandleRelayBind(socket, bind, source);
                break;
        }
    }

    /// <summary>
    /// Every datagram from a bound address records that role's last inbound time and sets Carried,
    /// even before the other role is bound; InUse depends on this. Only when both roles are bound
    /// is the datagram sent on. The destination is captured under the lock and the send happens
    /// after the lock is released.
    /// </summary>
    private void Forward(Socket socket, ReadOnlySpan<byte> datagram, SocketAddress source)
    {
        SocketAddress destination;
        lock (_gate)
        {
            if (!_routes.TryGetValue(source, out var route))
                return;
            var now = _time.GetTimestamp();
            route.Session.LastInbound[route.Role] = now;
            route.Session.Carried[route.Role] = true;
            if (!route.Session.RelayActive)
                return;
            // Role 0 sends to role 1's address and role 1 sends to role 0's.
            destination = route.Session.Bound[1 - route.Role]!;
            route.Session.LastRelayTimestamp = now;
        }
        // A send failure propagates to ReceiveLoopAsync, which keeps receiving; the counters are
        // then left unchanged.
        socket.SendTo(datagram, SocketFlags.None, destination);
        Interlocked.Increment(ref _relayedDatagrams);
        Interlocked.Add(ref _relayedBytes, datagram.Length);
    }

    private void HandleRegister(
        Socket socket,
        RegisterDatagram register,
        SocketAddress source)
    {
        RegisteredPeer registered;
        RegisteredPeer? peer;
        bool changed;
        lock (_gate)
        {
            // Registration needs the rendezvous token, not the relay token.
            if (!TryAuthorize(register.SessionId, register.Token, relay: false, out var session))
                return;
            var index = (int)register.Role;
            var previous = session.Registered[index];
            // SequenceEqual is order-sensitive, so the same local endpoints in a different order
            // count as a change.
            changed = previous is null || !previous.Address.Equals(source) ||
                !previous.LocalEndpoints.SequenceEqual(register.LocalEndpoints);
            registered = changed
                ? new RegisteredPeer(Clone(source), ToEndPoint(source), register.LocalEndpoints)
                : previous!;
            session.Registered[index] = registered;
            peer = session.Registered[1 - index];
        }

        // Once both peers are registered, the sender always gets the other's addresses. The other
        // peer is told only when the sender's addresses changed, so a repeated identical register
        // brings only one reply, to the sender.
        if (peer is null)
            return;
        SendControl(socket, new PeerInfoDatagram(
            register.SessionId, peer.Reflexive, peer.LocalEndpoints), registered.Address);
        if (changed)
        {
            SendControl(socket, new PeerInfoDatagram(
                register.SessionId, registered.Reflexive, registered.LocalEndpoints), peer.Address);
        }
    }

    private void HandleRelayBind(
        Socket socket,
        RelayBindDatagram bind,
        SocketAddress source)
    {
        var activated = false;
        lock (_gate)
        {
            // Binding needs the relay token, which is separate from the rendezvous token.
            if (!TryAuthorize(bind.SessionId, bind.Token, relay: true, out var session))
                return;
            var role = (int)bind.Role;
            var existing = session.Bound[role];
            // A repeated bind from the already bound address changes nothing and is simply
            // acknowledged again.
            if (existing?.Equals(source) != true)
            {
                var foundRoute = _routes.TryGetValue(source, out var route);
                // && binds tighter than ||. The bind is refused without a reply if this role's
                // current address is in use, or if the source is in use by another session's role.
                // For example, host bound at A with traffic 1 s ago and a bind arriving from B is
                // refused; after 3 s of quiet it succeeds and A's route is removed.
                if (existing is not null && InUse(session, role) ||
                    foundRoute && !ReferenceEquals(route.Session, session) &&
                    InUse(route.Session, route.Role))
                {
                    return;
                }

                if (existing is not null && _routes.TryGetValue(existing, out var old) &&
                    ReferenceEquals(old.Session, session))
                {
                    _routes.Remove(existing);
                }
                var wasActive = session.RelayActive;
                var address = Clone(source);
                // An address routes to only one slot, so whichever slot held it, possibly this
                // session's other role, is unbound.
                if (_routes.TryGetValue(address, out var previousRoute))
                {
                    previousRoute.Session.Bound[previousRoute.Role] = null;
                    previousRoute.Session.Carried[previousRoute.Role] = false;
                }
                session.Bound[role] = address;
                session.Carried[role] = false;
                _routes[address] = new Route(session, role);
                // Each new bind restarts the idle window the sweep measures.
                session.LastRelayTimestamp = _time.GetTimestamp();
                // True only on the change from fewer than two bound roles to both bound.
                activated = !wasActive && session.RelayActive;
            }
        }
        if (activated)
            Log($"Relay active for session {bind.SessionId}.");
        SendControl(socket, new RelayBoundDatagram(bind.SessionId), source);
    }

    /// <summary>
    /// A slot counts as in use only if it is bound, has carried traffic since binding, and received
    /// within RebindQuietPeriod; a bound slot that never carried traffic can be replaced at once.
    /// </summary>
    private bool InUse(Session session, int role) =>
        session.Bound[role] is not null && session.Carried[role] &&
        _time.GetElapsedTime(session.LastInbound[role]) < RebindQuietPeriod;

    private void Log(string line)
    {
        // Exceptions from the log callback are swallowed.
        if (_log is null)
            return;
        try
        {
            _log(line);
        }
        catch (Exception)
        {
            // Diagnostics are removable and never part of datagram authorization or relay flow.
        }
    }

    private bool TryAuthorize(SessionId sessionId, SessionToken token, bool relay, out Session session)
    {
        // Fails for an unknown session or at or after its deadline.
        if (!_sessions.TryGetValue(sessionId, out session!) ||
            _time.GetUtcNow() >= session.Deadline)
        {
            return false;
        }
        Span<byte> supplied = stackalloc byte[16];
        token.CopyTo(supplied);
        var expected = relay ? session.RelayToken : session.RendezvousToken;
        // FixedTimeEquals returns false when the lengths differ, and its timing does not depend on
        // where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(supplied, expected);
    }

    private static void SendControl(
        Socket socket,
        UdpControlMessage message,
        SocketAddress target)
    {
        Span<byte> native = stackalloc byte[195];
        var bytes = LiteNetWire.WriteControl(message, native);
        // Send errors propagate to the caller.
        socket.SendTo(native[..bytes], SocketFlags.None, target);
    }

    /// <summary>
    /// Copies only the first Size bytes; stored addresses must not share the receive loop's reused
    /// SocketAddress.
    /// </summary>
    private static SocketAddress Clone(SocketAddress source)
    {
        var clone = new SocketAddress(source.Family, source.Size);
        source.Buffer.Slice(0, source.Size).CopyTo(clone.Buffer);
        return clone;
    }

    private static IPEndPoint ToEndPoint(SocketAddress address)
    {
        var template = address.Family == AddressFamily.InterNetworkV6
            ? new IPEndPoint(IPAddress.IPv6Any, 0)
            : new IPEndPoint(IPAddress.Any, 0);
        var endpoint = (IPEndPoint)template.Create(address);
        // An IPv4-mapped address from the dual-mode socket becomes plain IPv4 with the same port,
        // so peers receive ordinary IPv4 endpoints.
        return endpoint.Address.IsIPv4MappedToIPv6
            ? new IPEndPoint(endpoint.Address.MapToIPv4(), endpoint.Port)
            : endpoint;
    }

    private sealed class Session
    {
        public Session(SessionId id, SessionToken rendezvousToken, SessionToken relayToken, DateTimeOffset deadline)
        {
            Id = id;
            // Tokens are held as byte arrays so TryAuthorize can compare them as spans.
            RendezvousToken = rendezvousToken.ToArray();
            RelayToken = relayToken.ToArray();
            Deadline = deadline;
            // Every array is indexed by role: Registered comes from register messages, Bound from
            // relay binds, LastInbound holds GetTimestamp values, and Carried records traffic
            // since the bind.
            Registered = new RegisteredPeer?[2];
            Bound = new SocketAddress?[2];
            LastInbound = new long[2];
            Carried = new bool[2];
        }

        public SessionId Id { get; }
        public byte[] RendezvousToken { get; }
        public byte[] RelayToken { get; }
        public DateTimeOffset Deadline { get; }
        public RegisteredPeer?[] Registered { get; }
        public SocketAddress?[] Bound { get; }
        public long LastRelayTimestamp { get; set; }
        public long[] LastInbound { get; }
        public bool[] Carried { get; }
        public bool RelayActive => Bound[0] is not null && Bound[1] is not null;
    }

    /// <summary>
    /// Address is the cloned raw source used for replies; Reflexive is the same address as an
    /// endpoint, which is sent to the other peer.
    /// </summary>
    private sealed record RegisteredPeer(
        SocketAddress Address,
        IPEndPoint Reflexive,
        IReadOnlyList<IPEndPoint> LocalEndpoints);

    /// <summary>
    /// Role is the index of the slot in the session's arrays.
    /// </summary>
    private readonly record struct Route(Session Session, int Role);
}
