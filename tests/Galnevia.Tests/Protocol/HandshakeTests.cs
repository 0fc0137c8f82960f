/*
 * Builds client and host hellos from fixed-byte arrays, encodes them and reads them back. It
 * checks the leading type byte, the exact length, and that truncated, padded or mistyped input is
 * refused. The last test checks the signed transcripts: each starts with a label for its side, the
 * client's has the session id bytes right after its label, and the host's changes when the session
 * changes.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.Protocol;

/// <summary>The handshake's two hellos and the transcripts their signatures cover.</summary>
public class HandshakeTests
{
    /// <summary>
    /// Parses a fixed id whose 16 bytes the client hello test asserts are 0 through 15.
    /// </summary>
    static SessionId Session()
    {
        Assert.True(SessionId.TryParse("AAECAwQFBgcICQoLDA0ODw", out var id));
        return id;
    }

    /// <summary>
    /// Fills an array with one repeated value, so each field is easy to recognize and its length
    /// easy to vary.
    /// </summary>
    static byte[] Bytes(int length, byte value) => Enumerable.Repeat(value, length).ToArray();

    [Fact]
    public void AClientHelloReadsBackToTheByte_AndNothingElseDoes()
    {
        // The field lengths are 32, 65, 32 and 64; the last test shows that a 31-byte first field
        // makes the constructor throw.
        var hello = new ClientHello(Session(), Bytes(32, 1), Bytes(65, 2), Bytes(32, 3), Bytes(64, 4));
        var bytes = hello.ToArray();

        Assert.Equal(hello.EncodedSize, bytes.Length);
        Assert.Equal(HandshakeFormat.ClientHelloType, bytes[0]);
        // The 16 bytes right after the type byte are the session id.
        Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)i), bytes[1..17]);
        Assert.True(ClientHello.TryRead(bytes, out var read));
        Assert.Equal(hello.SessionId, read.SessionId);
        // Encoding the parsed hello again gives identical bytes, so no field is lost or reordered.
        Assert.Equal(bytes, read.ToArray());

        Assert.False(ClientHello.TryRead(bytes[..^1], out _));
        Assert.False(ClientHello.TryRead([.. bytes, 0], out _));
        // A buffer of the right length that starts with the host's type byte is still refused.
        bytes[0] = HandshakeFormat.HostHelloType;
        Assert.False(ClientHello.TryRead(bytes, out _));
    }

    [Fact]
    public void AHostHelloReadsBackToTheByte_AndNothingElseDoes()
    {
        var hello = new HostHello(Bytes(65, 5), Bytes(32, 6), Bytes(64, 7));
        var bytes = new byte[hello.EncodedSize];

        Assert.Equal(bytes.Length, hello.Write(bytes));
        Assert.Equal(HandshakeFormat.HostHelloType, bytes[0]);
        Assert.True(HostHello.TryRead(bytes, out var read));
        Assert.Equal(hello.Signature.ToArray(), read.Signature.ToArray());
        Assert.False(HostHello.TryRead(bytes[..^1], out _));
        bytes[0] = HandshakeFormat.ClientHelloType;
        Assert.False(HostHello.TryRead(bytes, out _));
    }

    [Fact]
    public void TheTranscriptsBindTheSessionAndDifferBySide()
    {
        Assert.True(SessionId.TryParse("AAAAAAAAAAAAAAAAAAAAAA", out var other));
        var client = new ClientHello(Session(), Bytes(32, 1), Bytes(65, 2), Bytes(32, 3), Bytes(64, 4));
        var host = new HostHello(Bytes(65, 5), Bytes(32, 6), Bytes(64, 7));

        var signedByClient = client.BuildSignedTranscript();
        // The host transcript takes the session id and the client's first two fields, which ties
        // it to this client hello.
        var signedByHost = host.BuildSignedTranscript(Session(), Bytes(32, 1), Bytes(65, 2));

        // The client label is 10 bytes, so the session id fills bytes 10 to 25; the host label is
        // 8 bytes.
        Assert.Equal("FV2-client"u8.ToArray(), signedByClient[..10]);
        Assert.Equal(Session().ToArray(), signedByClient[10..26]);
        Assert.Equal("FV2-host"u8.ToArray(), signedByHost[..8]);
        Assert.NotEqual(signedByHost, host.BuildSignedTranscript(other, Bytes(32, 1), Bytes(65, 2)));
        Assert.Throws<ArgumentException>(() => new ClientHello(Session(), Bytes(31, 1), Bytes(65, 2), Bytes(32, 3), Bytes(64, 4)));
    }
}
