/*
 * Drives a host runtime on the simulated platform against an in-process WebSocket signalling
 * server. InitializeAsync writes a host config that points at the server's loopback URL, loads or
 * creates the host identity, starts the runtime and waits for it to connect; DisposeAsync takes it
 * all down. Each test sends an offer through LoopbackSignaling.OfferAsync, which writes it to the
 * socket the host said hello on and then reads the next answer from the channel of messages the
 * host sent back. Tickets are signed by _signer, whose public key is the only one the runtime's
 * verifier is given, and the platform's asker records every question it puts to the person at the
 * PC.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Frames;
using Galnevia.Host.Runtime.Simulation;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Protocol;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Tests.HostRuntime;

/// <summary>
/// A host runtime on the simulated platform, enrolled at a signalling server that runs on this
/// machine's loopback address: offers come in as the server sends them and their answers go back.
/// </summary>
public sealed class HostOfferTests : IAsyncLifetime
{
    /// <summary>
    /// The same id is saved in the config and, as the bytes of its hex, goes into every ticket and
    /// owner proof, so offers name this host's device.
    /// </summary>
    const string DeviceId = "00112233445566778899aabbccddeeff";
    /// <summary>
    /// Used as bytes of its hex in the owner proof, and as text in asks and trust changes.
    /// </summary>
    const string AccountKey = "a1b2c3d4e5f60718293a4b5c6d7e8f90";

    /// <summary>
    /// Each test gets a fresh temporary directory, and DisposeAsync deletes it.
    /// </summary>
    readonly string _directory = Directory.CreateTempSubdirectory("galnevia-host-").FullName;
    /// <summary>
    /// The verifier is built from this signer's public key alone, so a ticket from any other signer
    /// is refused.
    /// </summary>
    readonly TicketSigner _signer = NewSigner();
    readonly IdentityKey _client = IdentityKey.Generate();
    /// <summary>
    /// No devices and no SSH; its Asker gives the answer a test sets and records each question
    /// asked.
    /// </summary>
    readonly SimulatedPlatform _platform = new(withDevices: false, withSsh: false);
    readonly LoopbackSignaling _server = new();
    /// <summary>
    /// Set in InitializeAsync from the identity file; every ticket is issued to this key.
    /// </summary>
    IdentityPublicKey _host = null!;
    Galnevia.Host.Runtime.HostRuntime _runtime = null!;

    public async Task InitializeAsync()
    {
        // The config goes into the same directory that is later passed to the runtime.
        new HostConfig
        {
            ServerUrl = _server.Url, DeviceId = DeviceId, DeviceSecret = "secret", DeviceName = "Test PC",
        }.Save(_directory);
        // Keeps only the public half of the key for tickets; the key itself is disposed as soon as
        // it has been read.
        using (var identity = IdentityKeyFile.LoadOrCreate(HostConfig.GetIdentityKeyPath(_directory)))
            _host = identity.PublicKey;
        // Synthetic frames and a null supervisor link; a single 300 ms reconnect delay keeps the
        // offline test short.
        _runtime = new Galnevia.Host.Runtime.HostRuntime(_platform.Services, new SyntheticFrameSourceFactory(),
            new NullSupervisorLink(), _directory, new HostRuntimeOptions
            {
                Tickets = new TicketVerifier([_signer.PublicKey]),
                Signaling = new HostSignalingOptions { ReconnectDelays = [TimeSpan.FromMilliseconds(300)] },
            });
        await _runtime.StartAsync();
        // The 10 s bound makes a host that never connects fail setup rather than hang.
        await _runtime.Signaling.WaitConnectedAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    public async Task DisposeAsync()
    {
        // The runtime stops before the server, signer and client key are disposed.
        await _runtime.StopAsync();
        _server.Dispose();
        _signer.Dispose();
        _client.Dispose();
        // An IOException while deleting is ignored, so a leftover directory does not fail the
        // test.
        try { Directory.Delete(_directory, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task AnOfferFromTheOwnerIsLetInWithoutAQuestion()
    {
        // The owner proof signs the offer's own session together with the account and device bytes
        // and the word "Owner", and travels as base64 in Owner.
        var offer = Offer(out var session) with
        {
            Owner = Convert.ToBase64String(_signer.SignOwner(session, Convert.FromHexString(AccountKey),
                Convert.FromHexString(DeviceId), "Owner").Bytes.Span),
        };

        var answer = await _server.OfferAsync(offer);

        // The answer's reason becomes the failure message if the offer is refused.
        Assert.True(answer.Accepted, answer.Reason);
        Assert.Empty(_platform.Asker.Asked);
    }

    [Theory]
    [InlineData(AskAnswer.Allowed, true, null)]
    [InlineData(AskAnswer.Declined, false, "The person at the PC declined the connection.")]
    [InlineData(AskAnswer.NotAnswered, false, "Nobody at the PC answered in time.")]
    public async Task AnOfferFromAnUnknownAccountIsAsked_AndGoesAsTheAnswerSays(AskAnswer said, bool accepted, string? reason)
    {
        // The answer is set before the offer, because the question is put while the offer is
        // handled.
        _platform.Asker.Answer = said;

        var answer = await _server.OfferAsync(Offer(out _) with { Ask = new SessionAsk("Sasha", 30, "desktop", AccountKey: AccountKey) });

        // Comparing both as a tuple checks the reason too, which is null when the person allows.
        Assert.Equal((accepted, reason), (answer.Accepted, answer.Reason));
        Assert.Equal("Sasha", Assert.Single(_platform.Asker.Asked).Account);
    }

    [Theory]
    [InlineData("tunnel", "The PC could not ask the person at it.")]    // a purpose the PC does not know
    [InlineData("ssh", "The PC could not ask the person at it.")]       // SSH needs an account key
    public async Task AnAskThatCannotGoInIsRefusedWithoutAQuestion(string purpose, string reason)
    {
        // This ask has no account key, which is why "ssh" cannot be asked either.
        var answer = await _server.OfferAsync(Offer(out _) with { Ask = new SessionAsk("Sasha", 30, purpose) });

        Assert.Equal((false, reason), (answer.Accepted, answer.Reason));
        Assert.Empty(_platform.Asker.Asked);
    }

    [Fact]
    public async Task AnOfferWithATicketOfAnotherSignerIsRefused()
    {
        // A new signer, whose key the runtime's verifier does not hold.
        using var stranger = NewSigner();

        var answer = await _server.OfferAsync(Offer(out _, stranger));

        Assert.False(answer.Accepted);
        Assert.Empty(_platform.Asker.Asked);
    }

    [Fact]
    public async Task ATrustChangeIsKeptWhileOffline_AndFlushedInOrderOnceTheServerIsBack()
    {
        // The server closes its side; the host notices and reconnects after its 300 ms delay.
        await _server.CloseConnectionAsync();
        // The changes must be queued while the host is offline, not sent on a live link.
        await WaitUntilAsync(() => !_runtime.Signaling.IsConnected);
        _runtime.Signaling.QueueTrustChange("added", AccountKey, "Sasha", "client-pc", "device");
        _runtime.Signaling.QueueTrustChange("removed", AccountKey, "Sasha", "client-pc", "device");

        // The reconnect's welcome sends what waited, oldest first.
        var first = await _server.NextAsync<HostTrustSignal>();
        // Both come out of the received channel in the order the host sent them.
        var second = await _server.NextAsync<HostTrustSignal>();
        Assert.Equal(("added", "removed"), (first.Action, second.Action));
        Assert.Equal(AccountKey, first.AccountKey);

        // Once flushed, a new change goes out on its own.
        Assert.True(await _runtime.Signaling.SendTrustChangedAsync("added", AccountKey, "Sasha", "client-pc", "account", default));
        Assert.Equal("account", (await _server.NextAsync<HostTrustSignal>()).Scope);
    }

    /// <summary>
    /// Each offer gets a new session from a GUID's 16 bytes and a ticket issued now for the client
    /// and host keys and this device. The session goes out so that a test can sign an owner proof
    /// over it.
    /// </summary>
    SessionOfferSignal Offer(out byte[] session, TicketSigner? signer = null)
    {
        session = Guid.NewGuid().ToByteArray();
        var ticket = (signer ?? _signer).Issue(session, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), _client.PublicKey,
            _host, Convert.FromHexString(DeviceId), TicketLimits.Full);
        return new SessionOfferSignal(IdOf<SessionId>(session), "client-pc", _client.PublicKey.ToBase64(), "connect",
            IdOf<SessionToken>(Guid.NewGuid().ToByteArray()), IdOf<SessionToken>(Guid.NewGuid().ToByteArray()),
            Ticket: Convert.ToBase64String(ticket.Bytes.Span));
    }

    /// <summary>
    /// Turns bytes into base64url without padding before parsing: 16 bytes give 24 base64
    /// characters ending in "==", which trims to 22. A T other than SessionId is parsed as a
    /// SessionToken, and a failed parse throws FormatException.
    /// </summary>
    static T IdOf<T>(byte[] bytes) where T : struct
    {
        var text = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return typeof(T) == typeof(SessionId)
            ? (SessionId.TryParse(text, out var id) ? (T)(object)id : throw new FormatException())
            : (SessionToken.TryParse(text, out var token) ? (T)(object)token : throw new FormatException());
    }

    /// <summary>
    /// The private key is exported as PKCS#8 to build the signer and is disposed right after.
    /// </summary>
    static TicketSigner NewSigner()
    {
        using var key = IdentityKey.Generate();
        return TicketSigner.FromPkcs8(key.ExportPkcs8PrivateKey());
    }

    /// <summary>
    /// Polls at most 200 times every 25 ms, about 5 s, then asserts once more so a condition that
    /// never holds fails the test.
    /// </summary>
    static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var tries = 0; tries < 200 && !condition(); tries++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    /// <summary>
    /// The server side of the host's signalling connection on 127.0.0.1: it welcomes every hello,
    /// sends what a test offers and hands back what the host sends.
    /// </summary>
    sealed class LoopbackSignaling : IDisposable
    {
        readonly HttpListener _listener = new();
        /// <summary>
        /// Holds every message the host sends except its hellos; NextAsync drops what it does not
        /// want.
        /// </summary>
        readonly Channel<SignalingMessage> _received = Channel.CreateUnbounded<SignalingMessage>();
        /// <summary>
        /// Cancelling it ends the receive loops and lets their errors pass quietly.
        /// </summary>
        readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// The socket of the latest hello; a reconnect replaces it, and offers always go to it.
        /// </summary>
        WebSocket? _socket;

        public LoopbackSignaling()
        {
            // The port comes from a probe listener bound to port 0 and then released.
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}";
            // HttpListener prefixes must end in a slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(AcceptAsync);
        }

        public string Url { get; }

        public async Task<SessionAnswerSignal> OfferAsync(SessionOfferSignal offer)
        {
            // Offers go out on the hello socket, and the next answer from the host is returned;
            // anything else received meanwhile is dropped.
            await SendAsync(offer);
            return await NextAsync<SessionAnswerSignal>();
        }

        public async Task<T> NextAsync<T>() where T : SignalingMessage
        {
            // After 15 s without the wanted message, the read throws and the test fails.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            while (true)
            {
                if (await _received.Reader.ReadAsync(timeout.Token) is T wanted)
                    return wanted;
            }
        }

        public async Task CloseConnectionAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _socket!.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
        }

        async Task SendAsync(SignalingMessage message)
        {
            // Waits up to 200 × 25 ms for an open socket, since just after a reconnect there may
            // not be a hello socket yet.
            for (var tries = 0; _socket is not { State: WebSocketState.Open } && tries < 200; tries++)
                await Task.Delay(25);
            await _socket!.SendAsync(SignalingJson.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
        }

        async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                // Each connection is served on its own task, so a reconnect is accepted while the
                // old socket winds down.
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                _ = Task.Run(() => ServeAsync(socket));
            }
        }

        async Task ServeAsync(WebSocket socket)
        {
            // Frames are gathered into one 64 KiB buffer, so each message must fit in it.
            var buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var length = 0;
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), _stop.Token);
                        length += result.Count;
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    var message = SignalingJson.Deserialize(buffer.AsMemory(0, length));
                    // A hello is answered with a welcome at once and marks this socket as the one
                    // to send on; it never enters the channel.
                    if (message is HostHelloSignal)
                    {
                        _socket = socket;
                        await socket.SendAsync(SignalingJson.SerializeToUtf8Bytes(
                            new HostWelcomeSignal("127.0.0.1:9", DateTimeOffset.UtcNow.ToUnixTimeSeconds())),
                            WebSocketMessageType.Text, true, _stop.Token);
                        continue;
                    }
                    // The channel is unbounded and never completed, so this write does not fail.
                    _received.Writer.TryWrite(message);
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested || socket.State != WebSocketState.Open)
            {
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system choose; the probe is stopped when disposed, leaving the port
            // for the HttpListener.
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            // Cancelling first means the errors from aborting the socket and closing the listener
            // are swallowed by the receive loop's filter.
            _stop.Cancel();
            _socket?.Abort();
            _listener.Close();
        }
    }
}
