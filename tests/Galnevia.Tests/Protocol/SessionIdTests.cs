/*
 * Pins down the text form of session ids and tokens: parsing, ToString and the raw bytes agree,
 * and malformed texts fail. The JSON tests check that a session.ready signal carries its id and
 * tokens as those strings and round-trips. They also check that an id in any other form throws
 * SignalingFormatException, and that host monitors survive serialization.
 */
using System.Text.Json;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Tests.Protocol;

/// <summary>Session ids and tokens: one text for each value, carried as that text in JSON.</summary>
public class SessionIdTests
{
    /// <summary>
    /// As the first test asserts, this parses to fifteen zero bytes followed by a one.
    /// </summary>
    const string Id = "AAAAAAAAAAAAAAAAAAAAAQ";
    const string Rendezvous = "_____________________w";
    const string Relay = "AAECAwQFBgcICQoLDA0ODw";

    [Fact]
    public void TheTextIsTheBigEndianBytesInUnpaddedBase64Url()
    {
        Assert.True(SessionId.TryParse(Id, out var id));
        Assert.True(SessionToken.TryParse(Relay, out var token));

        Assert.Equal(Id, id.ToString());
        Assert.Equal([.. new byte[15], 1], id.ToArray());
        Span<byte> copied = stackalloc byte[16];
        token.CopyTo(copied);
        Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)i).ToArray(), copied.ToArray());
        // Parsing the same text twice gives equal values, and this non-zero id differs from
        // default.
        Assert.True(SessionId.TryParse(Id, out var again) && again == id);
        Assert.NotEqual(default, id);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAB")]    // unused bits set: not the one spelling
    [InlineData("AAAAAAAAAAAAAAAAAAAAAQ==")]  // padded
    [InlineData("AAAAAAAAAAAAAAAAAAAAA+")]    // base64, not base64url
    [InlineData("00000000000000000000000000000001")]
    public void AnyOtherTextIsRefused(string? text)
    {
        // A failed parse leaves the id at default, and LogLineContext.Session returns null for the
        // same texts.
        Assert.False(SessionId.TryParse(text, out var id));
        Assert.Equal(default, id);
        Assert.False(SessionToken.TryParse(text, out _));
        Assert.Null(LogLineContext.Session(text));
    }

    [Fact]
    public void ASessionReadyCarriesItsIdAndTokensAsText()
    {
        // The raw JSON uses short keys: sid for the id, and tr and tl for the rendezvous and relay
        // tokens.
        var json = $$"""{"type":"session.ready","r":"R1","sid":"{{Id}}","hid":"h","ck":"c","tr":"{{Rendezvous}}","tl":"{{Relay}}"}""";

        var ready = Assert.IsType<SessionReadySignal>(SignalingJson.Deserialize(json));

        Assert.Equal(Id, ready.SessionId.ToString());
        Assert.Equal(Rendezvous, ready.RendezvousToken.ToString());
        Assert.Equal(Relay, ready.RelayToken.ToString());
        // Serializing and reading back gives an equal signal, and the id is written under sid as
        // its plain string.
        Assert.Equal(ready, SignalingJson.Deserialize(SignalingJson.Serialize(ready)));
        Assert.Contains($"\"sid\":\"{Id}\"", SignalingJson.Serialize(ready));
    }

    [Theory]
    [InlineData("\"AAAA\"")]
    [InlineData("null")]
    [InlineData("1")]
    public void AnIdThatIsNotTheTextFailsTheFrame(string sid)
    {
        // A short string, null and a number each fail the whole frame rather than producing a
        // default id.
        var json = $$"""{"type":"session.end","sid":{{sid}}}""";

        Assert.Throws<SignalingFormatException>(() => SignalingJson.Deserialize(json));
    }

    [Fact]
    public void AHostsMonitorsTravelAsTheyWereAnnounced()
    {
        // The second monitor sits at a negative x offset, so a signed position has to survive
        // serialization.
        var announced = new HostMonitorsSignal([new HostMonitor(1920, 1080, 60, 0, 0, true), new HostMonitor(1280, 720, 120, -1280, 0, false)]);

        var read = Assert.IsType<HostMonitorsSignal>(SignalingJson.Deserialize(SignalingJson.Serialize(announced)));

        Assert.Equal(announced.Monitors, read.Monitors);
        // A padded token is refused even by plain JsonSerializer, without any signaling options.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SessionToken>("\"" + Id + "=\""));
    }
}
