/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the signalling WebSockets of
 * Galnevia.Protocol's SignalingRoutes, speaking Galnevia.Protocol's SignalingJson. A host says hello with its device id and
 * secret, is welcomed with a presence id for this connection and is online while its socket
 * lasts; a window says hello with its access token and its identity key. A window's session
 * request for a device of its own account becomes a session: a session id, a connect key and the
 * two session tokens, registered with Galnevia.Transport's own
 * UdpRendezvousRelayServer, and a ticket signed with Galnevia.Crypto's TicketSigner over the two identity keys
 * and the device. The host gets the offer, its answer goes to the window as ready or failed, and
 * an end from either side, or its socket going away, reaches the other. A request may name a
 * device by its nine-digit number instead: one of another account is offered with a SessionAsk
 * (the account, the seconds the person at the PC has, the purpose, the SSH key and a key of the
 * account the host keeps trust under), the window is told session.asking, and the host's answer
 * goes back as before. Another account's device named by its id is refused.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Signaling;
using Galnevia.Transport.Rendezvous;

namespace GalneviaServer;

internal sealed class Signaling(Accounts accounts, Devices devices, TicketSigner tickets, UdpRendezvousRelayServer relay, Journal journal, ILogger log)
{
    /// <summary>How long the relay keeps a session whose peers have not come, as long as a ticket lets them start.</summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(2);

    /// <summary>The seconds the person at a PC has to answer: within the 15 s a window's request waits (Galnevia.Client.Core's RemoteSessionOptions.RequestTimeout).</summary>
    private const int AskSeconds = 15;

    private readonly ConcurrentDictionary<string, Peer> _hosts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<SessionId, Session> _sessions = new();

    /// <summary>A session from its request to its end.</summary>
    private sealed record Session(string DeviceId, Peer Client, Peer Host, SessionReadySignal Ready);

    public void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.Map(SignalingRoutes.Host, context => ServeAsync(context, ServeHostAsync));
        app.Map(SignalingRoutes.Client, context => ServeAsync(context, ServeClientAsync));
    }

    private static async Task ServeAsync(HttpContext context, Func<Peer, HttpRequest, Task> serve)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await serve(new Peer(socket), context.Request);
    }

    private async Task ServeHostAsync(Peer peer, HttpRequest request)
    {
        if (await peer.ReceiveAsync() is not HostHelloSignal hello)
            return;
        if (devices.Find(hello.DeviceId, hello.DeviceSecret) is not { } device)
        {
            await peer.SendAsync(new HostRejectedSignal("This device is not enrolled at this server.", ""));
            return;
        }

        // Each connection gets a presence id of its own (a GUID in "N" form, as the host's service
        // takes it), which the host's lifecycle events then name.
        var presence = Guid.NewGuid().ToString("N");
        devices.Change(() =>
        {
            (device.Online, device.LastSeenAt, device.Version, device.Features) = (true, DateTimeOffset.UtcNow, hello.AppVersion, hello.Features);
            (device.Platform, device.Monitors, device.Presence) = (hello.Platform, hello.Monitors ?? device.Monitors, presence);
        });
        _hosts[device.Id] = peer;
        await peer.SendAsync(new HostWelcomeSignal(UdpEndpoint(request), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), presence));
        log.LogInformation("Host {Name} ({Id}) online, version {Version}", device.Name, device.Id, hello.AppVersion);
        try
        {
            while (await peer.ReceiveAsync() is { } message)
            {
                switch (message)
                {
                    case PingSignal:
                        await peer.SendAsync(new PongSignal());
                        break;
                    case HostMonitorsSignal monitors:
                        devices.Change(() => device.Monitors = monitors.Monitors);
                        break;
                    case HostTrustSignal trust:
                        devices.Change(() => device.Trusted = [.. (device.Trusted ?? []).Where(kept => (kept.AccountKey, kept.Client) != (trust.AccountKey, trust.Client)),
                            .. trust.Action == HostTrustActions.Added ? [new Trusted(trust.AccountKey, trust.Account, trust.Client, trust.Scope)] : Array.Empty<Trusted>()]);
                        break;
                    case SessionAnswerSignal answer when _sessions.TryGetValue(answer.SessionId, out var session) && session.Host == peer:
                        journal.Answered(answer);
                        if (answer.Accepted)
                            await session.Client.SendAsync(session.Ready with { Trusted = answer.Trusted, TrustScope = answer.TrustScope });
                        else if (Forget(answer.SessionId, peer) is { } refused)
                            await refused.Client.SendAsync(new SessionFailedSignal(refused.Ready.RequestId, answer.Reason ?? SignalingReasons.Declined));
                        log.LogInformation("Session {Session}: the host {Answer}", answer.SessionId, answer.Accepted ? "accepted" : "refused: " + answer.Reason);
                        break;
                    case SessionEndSignal end:
                        await EndAsync(end.SessionId, end.Reason, peer);
                        break;
                }
            }
        }
        finally
        {
            if (_hosts.TryRemove(new KeyValuePair<string, Peer>(device.Id, peer)))
                devices.Change(() => (device.Online, device.LastSeenAt) = (false, DateTimeOffset.UtcNow));
            await EndAllAsync(peer, "the PC went offline");
            log.LogInformation("Host {Name} ({Id}) offline", device.Name, device.Id);
        }
    }

    private async Task ServeClientAsync(Peer peer, HttpRequest request)
    {
        if (await peer.ReceiveAsync() is not ClientHelloSignal hello)
            return;
        var account = accounts.Read(hello.AccessToken, Accounts.Access);
        if (account is null || !IdentityPublicKey.TryParse(hello.IdentityKey, out var clientKey))
        {
            await peer.SendAsync(new ClientRejectedSignal(account is null ? SignalingReasons.AccessTokenExpired : "The identity key cannot be used.", ""));
            return;
        }

        var token = hello.AccessToken;
        await peer.SendAsync(new ClientWelcomeSignal(UdpEndpoint(request), DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        try
        {
            while (await peer.ReceiveAsync() is { } message)
            {
                switch (message)
                {
                    case PingSignal:
                        await peer.SendAsync(new PongSignal());
                        break;
                    case TokenRefreshSignal refresh when accounts.Read(refresh.AccessToken, Accounts.Access) == account:
                        token = refresh.AccessToken;
                        await peer.SendAsync(new TokenRefreshedSignal());
                        break;
                    case TokenRefreshSignal:
                        await peer.SendAsync(new TokenRejectedSignal("The token is out of date or of another account."));
                        break;
                    case SessionRequestSignal asked:
                        // A number names a device of any account; the person at one of another account is asked.
                        var number = DeviceNumber.Normalize(asked.DeviceId);
                        var device = number is null ? devices.Of(account, asked.DeviceId) : devices.Numbered(number);
                        var ask = device is not null && device.Owner != account
                            ? new SessionAsk(account, AskSeconds, asked.Purpose, asked.SshKey, AccountKey(account))
                            : null;
                        var refusal = accounts.Read(token, Accounts.Access) != account ? SignalingReasons.AccessTokenExpired
                            : device is null ? number is null ? "The PC is not one of your account's devices." : SignalingReasons.UnknownNumber
                            : ask is null && asked.Purpose == SessionPurposes.Trust ? SignalingReasons.TrustOwnPc
                            : !_hosts.TryGetValue(device.Id, out var host) ? "The PC is not online."
                            : (ask is null ? null : CannotAsk(device, asked.Purpose))
                                ?? await OfferAsync(asked, device, host, peer, hello.ClientName, clientKey, account, ask, hello.DeviceId);
                        if (refusal is not null)
                            await peer.SendAsync(new SessionFailedSignal(asked.RequestId, refusal));
                        break;
                    case SessionEndSignal end:
                        await EndAsync(end.SessionId, end.Reason, peer);
                        break;
                }
            }
        }
        finally
        {
            await EndAllAsync(peer, "the client went away");
        }
    }

    /// <summary>Sends a message to the device's host when it is online; whether it was.</summary>
    public async Task<bool> SendToHostAsync(string deviceId, SignalingMessage message)
    {
        if (!_hosts.TryGetValue(deviceId, out var host))
            return false;
        await host.SendAsync(message);
        return true;
    }

    /// <summary>Makes the session and offers it to the host; null once offered.</summary>
    private async Task<string?> OfferAsync(SessionRequestSignal asked, Device device, Peer host, Peer client,
        string clientName, IdentityPublicKey clientKey, string account, SessionAsk? ask, string? clientDevice)
    {
        SessionId.TryParse(Random(), out var id);
        SessionToken.TryParse(Random(), out var rendezvous);
        SessionToken.TryParse(Random(), out var relayed);
        var connectKey = Random();
        // The ticket carries every grant: the stand-in keeps no plans of its own.
        var ticket = Convert.ToBase64String(tickets.Issue(id.ToArray(), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), clientKey,
            IdentityPublicKey.Parse(device.IdentityKey), Convert.FromHexString(device.Id), TicketLimits.Full).Bytes.Span);

        relay.AddSession(id, rendezvous, relayed, SessionLifetime);
        _sessions[id] = new Session(device.Id, client, host,
            new SessionReadySignal(asked.RequestId, id, device.IdentityKey, connectKey, rendezvous, relayed, ticket));
        journal.Offered(id, account, clientName, clientKey, clientDevice, device, asked.Purpose);
        log.LogInformation("Session {Session}: {Account} ({Client}) asks for {Name}{Asked}", id, account, clientName, device.Name,
            ask is null ? "" : ", by its number: the person at it is asked");
        if (ask is not null)
            await client.SendAsync(new SessionAskingSignal(asked.RequestId, ask.Seconds));
        await host.SendAsync(new SessionOfferSignal(id, clientName, clientKey.ToBase64(), connectKey, rendezvous, relayed, ask, ticket));
        return null;
    }

    /// <summary>Why the host cannot ask about this purpose: it announced no such question in its hello. Null when it can.</summary>
    private static string? CannotAsk(Device device, string? purpose)
    {
        var (feature, reason) = SessionPurposes.IsSsh(purpose) ? (HostCapabilities.AskSsh, SignalingReasons.CannotAskSsh)
            : purpose == SessionPurposes.Trust ? (HostCapabilities.AskTrust, SignalingReasons.CannotAskTrust)
            : (HostCapabilities.AskToConnect, SignalingReasons.CannotAsk);
        return device.Features?.Contains(feature) == true ? null : reason;
    }

    /// <summary>The key a host keeps trust and pairs of the account under: 16 bytes in lower-case hex, as Galnevia.Crypto's owner and pair proofs carry one, the same every time.</summary>
    internal static string AccountKey(string account) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(account))[..16]);

    /// <summary>Ends a session that <paramref name="from"/> takes part in, and tells the other side.</summary>
    private async Task EndAsync(SessionId id, string? reason, Peer from, string? by = null)
    {
        if (Forget(id, from) is { } session)
        {
            journal.Ended(id, by ?? (session.Host == from ? SessionEnders.Host : SessionEnders.Client), reason);
            await (session.Host == from ? session.Client : session.Host).SendAsync(new SessionEndSignal(id, reason));
            log.LogInformation("Session {Session} ended: {Reason}", id, reason);
        }
    }

    private async Task EndAllAsync(Peer gone, string reason)
    {
        foreach (var (id, session) in _sessions)
        {
            if (session.Host == gone || session.Client == gone)
                await EndAsync(id, reason, gone, SessionEnders.Server);
        }
    }

    private Session? Forget(SessionId id, Peer party)
    {
        if (!_sessions.TryGetValue(id, out var session) || (session.Host != party && session.Client != party) || !_sessions.TryRemove(id, out _))
            return null;
        journal.Leave(relay, id);
        return session;
    }

    /// <summary>The relay's UDP endpoint at the host name the request reached this server by.</summary>
    private string UdpEndpoint(HttpRequest request) => $"{request.Host.Host}:{relay.LocalEndPoint.Port}";

    private static string Random() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    /// <summary>One signalling socket: whole frames in, sends one at a time.</summary>
    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);

        public async Task SendAsync(SignalingMessage message)
        {
            await _sending.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(SignalingJson.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sending.Release();
            }
        }

        /// <summary>The next frame that reads as a message; null once the socket closes.</summary>
        public async Task<SignalingMessage?> ReceiveAsync()
        {
            var buffer = new byte[16 * 1024];
            try
            {
                while (true)
                {
                    var length = 0;
                    var usable = true;
                    ValueWebSocketReceiveResult result;
                    do
                    {
                        // A frame larger than the buffer is read to its end and dropped.
                        result = await socket.ReceiveAsync(usable ? buffer.AsMemory(length) : buffer, default);
                        length += usable ? result.Count : 0;
                        usable &= length < buffer.Length || result.EndOfMessage;
                    }
                    while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    if (usable)
                    {
                        try { return SignalingJson.Deserialize(buffer.AsMemory(0, length)); }
                        catch (SignalingFormatException) { }
                    }
                }
            }
            catch (WebSocketException)
            {
                return null;
            }
        }
    }
}
