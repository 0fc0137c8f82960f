using System.Security.Cryptography;
using Galnevia.Crypto;
using Galnevia.Protocol;

namespace Galnevia.Tests.Crypto;

/// <summary>The client and host halves of the handshake, and the packets their keys protect.</summary>
public class HandshakeTests
{
    static SessionId Session(string text = "AAECAwQFBgcICQoLDA0ODw")
    {
        Assert.True(SessionId.TryParse(text, out var id));
        return id;
    }

    static readonly byte[] TicketHash = SHA256.HashData("ticket"u8);

    [Fact]
    public void BothSidesAgreeOnKeys_AndTheirProtectorsTalk()
    {
        using var client = IdentityKey.Generate();
        using var host = IdentityKey.Generate();
        using var clientSide = new ClientHandshake(client, Session(), host.PublicKey, TicketHash);
        var hostSide = new HostHandshake(host, Session(), client.PublicKey, TicketHash);

        Assert.True(hostSide.TryAccept(clientSide.Hello, out var hostHello, out var hostKeys));
        Assert.True(clientSide.TryComplete(hostHello, out var clientKeys));
        Assert.Equal(hostKeys.ClientToHost.ToArray(), clientKeys.ClientToHost.ToArray());
        Assert.Equal(hostKeys.HostToClient.ToArray(), clientKeys.HostToClient.ToArray());

        using var sender = PacketProtector.ForClient(clientKeys);
        using var receiver = PacketProtector.ForHost(hostKeys);
        var packet = sender.Seal(1, "hello"u8);
        Assert.True(receiver.TryOpen(1, packet, out var plain));
        Assert.Equal("hello"u8.ToArray(), plain);
        // A replay, and the same packet moved to another channel, are refused.
        Assert.False(receiver.TryOpen(1, packet, out _));
        Assert.False(receiver.TryOpen(2, sender.Seal(1, "again"u8), out _));
        // A second sealer under the same keys would repeat nonces.
        Assert.Throws<InvalidOperationException>(() => PacketProtector.ForClient(clientKeys));
        // Completing twice is refused.
        Assert.False(clientSide.TryComplete(hostHello, out _));
    }

    [Fact]
    public void AHostWithAnotherKeyIsRefusedByTheClient()
    {
        using var client = IdentityKey.Generate();
        using var expected = IdentityKey.Generate();
        using var impostor = IdentityKey.Generate();
        using var clientSide = new ClientHandshake(client, Session(), expected.PublicKey, TicketHash);
        var hostSide = new HostHandshake(impostor, Session(), client.PublicKey, TicketHash);

        Assert.True(hostSide.TryAccept(clientSide.Hello, out var hostHello, out _));
        Assert.False(clientSide.TryComplete(hostHello, out var keys));
        Assert.Null(keys);
    }

    public static TheoryData<string> HostRefusals => new() { "client key", "session", "ticket", "used" };

    [Theory]
    [MemberData(nameof(HostRefusals))]
    public void TheHostRefusesAClientThatDoesNotMatchItsTicket(string change)
    {
        using var client = IdentityKey.Generate();
        using var other = IdentityKey.Generate();
        using var host = IdentityKey.Generate();
        using var clientSide = new ClientHandshake(
            change == "client key" ? other : client,
            change == "session" ? Session("DwAAAAAAAAAAAAAAAAAAAA") : Session(),
            host.PublicKey,
            change == "ticket" ? SHA256.HashData("other"u8) : TicketHash);
        var hostSide = new HostHandshake(host, Session(), client.PublicKey, TicketHash);
        if (change == "used")
        {
            using var first = new ClientHandshake(other, Session(), host.PublicKey, TicketHash);
            Assert.False(hostSide.TryAccept(first.Hello, out _, out _));
        }

        Assert.False(hostSide.TryAccept(clientSide.Hello, out var hostHello, out var keys));
        Assert.Null(hostHello);
        Assert.Null(keys);
    }
}
