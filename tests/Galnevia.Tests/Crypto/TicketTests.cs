using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;

namespace Galnevia.Tests.Crypto;

/// <summary>Session tickets as the signer issues them and a device checks them.</summary>
public class TicketTests
{
    static readonly byte[] SessionId = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    static readonly byte[] DeviceId = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
    const long Issued = 1_000_000;

    static TicketSigner NewSigner()
    {
        using var key = IdentityKey.Generate();
        return TicketSigner.FromPkcs8(key.ExportPkcs8PrivateKey());
    }

    [Theory]
    [InlineData("ok", TicketVerdict.Ok)]
    [InlineData("ok as client", TicketVerdict.Ok)]
    [InlineData("late", TicketVerdict.Expired)]
    [InlineData("early", TicketVerdict.NotYetValid)]
    [InlineData("other session", TicketVerdict.WrongSession)]
    [InlineData("other device", TicketVerdict.WrongDevice)]
    [InlineData("client as host", TicketVerdict.WrongIdentity)]
    [InlineData("other signer", TicketVerdict.BadSignature)]
    [InlineData("changed byte", TicketVerdict.BadSignature)]
    public void AnIssuedTicketIsCheckedInEveryRespect(string change, TicketVerdict verdict)
    {
        using var signer = NewSigner();
        using var other = NewSigner();
        using var client = IdentityKey.Generate();
        using var host = IdentityKey.Generate();
        var ticket = signer.Issue(SessionId, Issued, client.PublicKey, host.PublicKey, DeviceId, TicketLimits.Full);
        if (change == "changed byte")
        {
            // The limits' grants sit just before the signature blob.
            var bytes = ticket.Bytes.ToArray();
            bytes[241] ^= 1;
            ticket = SessionTicket.Parse(bytes);
        }

        var verifier = new TicketVerifier([change == "other signer" ? other.PublicKey : signer.PublicKey]);
        long now = change switch
        {
            // Issued + 120 s to start by, plus 300 s of skew.
            "late" => Issued + 421,
            "early" => Issued - 301,
            _ => Issued + 420,
        };
        byte[] session = change == "other session" ? DeviceId : SessionId;
        byte[] device = change == "other device" ? SessionId : change == "ok as client" ? [] : DeviceId;
        var self = change is "ok as client" or "client as host" ? client.PublicKey : host.PublicKey;

        Assert.Equal(verdict, verifier.Check(ticket, session, self, device, now));
    }

    [Fact]
    public void ATicketReadsBackFromItsBytes_AndAVerifierWithoutKeysAcceptsNone()
    {
        using var signer = NewSigner();
        using var client = IdentityKey.Generate();
        using var host = IdentityKey.Generate();
        var ticket = signer.Issue(SessionId, Issued, client.PublicKey, host.PublicKey, DeviceId, TicketLimits.Full);

        var read = SessionTicket.Parse(ticket.Bytes.Span);
        Assert.Equal(ticket.Hash.ToArray(), read.Hash.ToArray());
        Assert.Equal(TicketLimits.Full, read.Limits);
        Assert.Equal(Issued + 120, read.StartBy);
        Assert.False(SessionTicket.TryParse(ticket.Bytes.Span[..^1], out _));
        Assert.Equal(TicketVerdict.NoKeys,
            new TicketVerifier([]).Check(read, SessionId, host.PublicKey, DeviceId, Issued));
    }
}
