/*
 * Starts a loopback rendezvous and relay server with one registered session, then runs a host
 * socket and a client socket against it. The tests connect both sides at once and check the chosen
 * path and that one message crosses each way on its channel. They also check that a mismatched key
 * is rejected and that binding the relay needs the relay token rather than the rendezvous token.
 * The last test round-trips a register control datagram and refuses truncated, padded or
 * invalid-role bytes.
 */
using System.Collections.Concurrent;
using System.Net;
using Galnevia.Protocol;
using Galnevia.Protocol.Udp;
using Galnevia.Transport;
using Galnevia.Transport.Rendezvous;

namespace Galnevia.Tests.Transport;

/// <summary>
/// Two session sockets on this machine's loopback meet through the rendezvous and relay server,
/// as the host and the client do, and carry a message each way.
/// </summary>
public class SessionLinkTests
{
    static readonly IPAddress Loopback = IPAddress.Loopback;
    /// <summary>
    /// If parsing failed this would fall back to default instead of throwing.
    /// </summary>
    static readonly SessionId Id = SessionId.TryParse("AAAAAAAAAAAAAAAAAAAAAQ", out var id) ? id : default;
    static readonly SessionToken Rendezvous = Token("_____________________w");
    static readonly SessionToken Relay = Token("AAECAwQFBgcICQoLDA0ODw");

    static SessionToken Token(string text) => SessionToken.TryParse(text, out var token) ? token : default;

    /// <summary>
    /// Binds to loopback and cuts ServerSideCandidateDelay to 50 ms. The default 8-second connect
    /// timeout is below the 10-second WaitAsync limits the tests apply.
    /// </summary>
    static SessionSocketOptions Options(bool forceRelay = false, bool disableRelay = false, int timeoutSeconds = 8) => new()
    {
        BindAddress = Loopback,
        ServerSideCandidateDelay = TimeSpan.FromMilliseconds(50),
        ForceRelay = forceRelay,
        DisableRelay = disableRelay,
        ConnectTimeout = TimeSpan.FromSeconds(timeoutSeconds),
    };

    static UdpRendezvousRelayServer StartServer()
    {
        // Port 0 lets the operating system pick a free port; the tests read it back from
        // LocalEndPoint.
        var server = new UdpRendezvousRelayServer(new IPEndPoint(Loopback, 0));
        server.Start();
        // The session is registered with both tokens and a one-minute lifetime before any socket
        // contacts the server.
        server.AddSession(Id, Rendezvous, Relay, TimeSpan.FromMinutes(1));
        return server;
    }

    [Theory]
    [InlineData(false, ConnectionPath.Direct)]
    [InlineData(true, ConnectionPath.Relay)]
    public async Task HostAndClientMeetAndCarryAMessageEachWay(bool forceRelay, ConnectionPath expected)
    {
        await using var server = StartServer();
        using var host = new SessionSocket(PeerRole.Host, Id, "key", Rendezvous, Relay, server.LocalEndPoint, Options(forceRelay));
        using var client = new SessionSocket(PeerRole.Client, Id, "key", Rendezvous, Relay, server.LocalEndPoint, Options(forceRelay));
        var atHost = new BlockingCollection<(byte, string)>();
        var atClient = new BlockingCollection<(byte, string)>();
        host.MessageReceived = (channel, payload) => atHost.Add((channel, System.Text.Encoding.UTF8.GetString(payload)));
        client.MessageReceived = (channel, payload) => atClient.Add((channel, System.Text.Encoding.UTF8.GetString(payload)));

        // Both sides connect at the same time, and the 10-second limit turns a hang into a test
        // failure.
        var connected = await Task.WhenAll(host.ConnectAsync(), client.ConnectAsync()).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.All(connected, result => Assert.Equal(expected, result.Path));
        Assert.Equal(expected, client.Path);
        if (expected == ConnectionPath.Relay)
        {
            // connected[1] is the client's result; over the relay, its remote end point is the
            // server itself.
            Assert.Equal(server.LocalEndPoint, connected[1].RemoteEndPoint);
            Assert.Equal(1, server.GetCounters().ActiveRelays);
        }
        Assert.True(client.Send(0, "to the host"u8));
        Assert.True(host.Send(3, "to the client"u8));
        // Delivery is asynchronous, so each side waits up to 5 seconds for its message.
        Assert.True(atHost.TryTake(out var up, 5000));
        Assert.True(atClient.TryTake(out var down, 5000));
        Assert.Equal(((byte)0, "to the host"), up);
        Assert.Equal(((byte)3, "to the client"), down);
        if (expected == ConnectionPath.Relay)
            Assert.True(server.GetCounters().RelayedDatagrams > 0);
    }

    [Fact]
    public async Task AClientWithAnotherKeyIsRejected()
    {
        await using var server = StartServer();
        using var host = new SessionSocket(PeerRole.Host, Id, "key", Rendezvous, Relay, server.LocalEndPoint, Options(disableRelay: true));
        using var client = new SessionSocket(PeerRole.Client, Id, "other", Rendezvous, Relay, server.LocalEndPoint, Options(disableRelay: true));
        // The host's connect is started but not awaited; the test observes only the client's
        // failure and that the host never reports connected.
        _ = host.ConnectAsync();

        var failure = await Assert.ThrowsAsync<SessionConnectException>(() => client.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal(SessionConnectError.Rejected, failure.Error);
        Assert.False(host.IsConnected);
    }

    [Fact]
    public async Task TheRelayBindsOnlyWithTheRelayToken()
    {
        await using var server = StartServer();
        var wrong = Rendezvous; // the rendezvous token does not open the relay
        // A 1-second timeout keeps the expected failures short: with ForceRelay and the wrong
        // relay token, both sides end in Timeout.
        var options = Options(forceRelay: true, timeoutSeconds: 1);
        using var host = new SessionSocket(PeerRole.Host, Id, "key", Rendezvous, wrong, server.LocalEndPoint, options);
        using var client = new SessionSocket(PeerRole.Client, Id, "key", Rendezvous, wrong, server.LocalEndPoint, options);

        var failures = await Task.WhenAll(
            Assert.ThrowsAsync<SessionConnectException>(() => host.ConnectAsync()),
            Assert.ThrowsAsync<SessionConnectException>(() => client.ConnectAsync()));

        Assert.All(failures, failure => Assert.Equal(SessionConnectError.Timeout, failure.Error));
        // No relay was created for the wrong token.
        Assert.Equal(0, server.GetCounters().ActiveRelays);
    }

    [Fact]
    public void ControlDatagramsRoundTripAndAnythingElseIsRefused()
    {
        // One IPv4 and one IPv6 candidate exercise both address forms.
        var register = new RegisterDatagram(Id, PeerRole.Client, Rendezvous,
            [new IPEndPoint(Loopback, 5000), new IPEndPoint(IPAddress.IPv6Loopback, 6000)]);
        var bytes = UdpControlCodec.ToArray(register);

        Assert.True(UdpControlCodec.TryParse(bytes, out var read));
        Assert.Equal(register, read);
        // Dropping the last byte or adding one more both make parsing fail.
        Assert.False(UdpControlCodec.TryParse(bytes[..^1], out _));
        Assert.False(UdpControlCodec.TryParse([.. bytes, 0], out _));
        bytes[18] = 2; // no such role
        Assert.False(UdpControlCodec.TryParse(bytes, out _));
    }
}
