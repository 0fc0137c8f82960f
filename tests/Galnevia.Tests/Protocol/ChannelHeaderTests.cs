/*
 * Checks that the video chunk and clipboard data headers round-trip through Write and TryRead,
 * each with its session message type in the first byte. It also checks that reading and writing
 * both refuse what the format forbids, and that clipboard text survives Encode and TryDecode.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.Protocol;

/// <summary>The headers in front of video chunks and clipboard slices, tagged with their session message type.</summary>
public class ChannelHeaderTests
{
    [Fact]
    public void AVideoChunkHeaderReadsBack_AndAnUnknownFlagIsRefused()
    {
        // Every field has a value, with VideoChunkFlags.All as the flags, so the equality check
        // after reading covers each of them. The message has four payload bytes after the header.
        var header = new VideoChunkHeader(2, 77, 1, 3, VideoChunkFlags.All, 123_456, 60, RateReason.None, 9);
        var message = new byte[VideoChunkHeader.Size + 4];
        header.Write(message);

        Assert.Equal((byte)SessionMessageType.VideoChunk, message[0]);
        Assert.True(VideoChunkHeader.TryRead(message, out var read, out var payload));
        Assert.Equal(header, read);
        Assert.Equal(4, payload.Length);

        message[10] |= 0x08; // the flag byte follows type, stream, frame, index and count
        // Once a bit outside the known flags is set, TryRead fails, and Write throws for the same
        // flag value, so the writer cannot produce what the reader refuses.
        Assert.False(VideoChunkHeader.TryRead(message, out _, out _));
        Assert.Throws<ArgumentException>(() => (header with { Flags = (VideoChunkFlags)0x08 }).Write(new byte[VideoChunkHeader.Size]));
    }

    [Fact]
    public void AClipboardSliceReadsBack_AndOneBeyondItsClipIsRefused()
    {
        var header = new ClipboardDataHeader(5, 10, 20);
        var message = new byte[ClipboardDataHeader.Size + 10];

        // Write returns the number of bytes it filled, header plus the ten-byte slice, which is
        // the whole buffer here.
        Assert.Equal(message.Length, header.Write(new byte[10], message));
        Assert.Equal((byte)SessionMessageType.ClipboardData, message[0]);
        Assert.True(ClipboardDataHeader.TryRead(message, out var read, out _));
        Assert.Equal(header, read);
        // A trailing byte lengthens the slice by one, which the header's values no longer allow,
        // so TryRead fails.
        Assert.False(ClipboardDataHeader.TryRead([.. message, 0], out _, out _));
    }

    [Fact]
    public void AClipOfTextSurvivesItsEncoding_CompressedOrNot()
    {
        // The test uses a short text and a 2,400-character repetition. Only the decoded text is
        // compared, so either encoding path passes as long as it round-trips.
        foreach (var text in new[] { "héllo", string.Concat(Enumerable.Repeat("héllo ", 400)) })
        {
            Assert.True(ClipboardContent.TryDecode(ClipboardContent.FromText(text).Encode(), out var decoded));
            Assert.Equal(text, decoded.Text);
        }
    }
}
