/*
 * Cuts random pictures with VideoPacketizer and pushes the datagrams into VideoReassembler. It
 * checks byte-for-byte delivery in reverse order and repair from parity. Other tests cover losses
 * beyond the parity, dropping stalled pictures by age in frame order, and NAL-unit cutting that
 * delivers the surviving records of an incomplete picture.
 */
using Galnevia.Protocol.Session;
using Galnevia.Transport.Video;

namespace Galnevia.Tests.Transport;

/// <summary>
/// A picture cut by the packetizer comes back whole from the reassembler, whatever the order of
/// its datagrams, with parity standing in for lost chunks as far as it reaches.
/// </summary>
public class VideoChunkTests
{
    /// <summary>
    /// Seed 7 gives the same picture bytes on every run.
    /// </summary>
    static byte[] Picture(int length)
    {
        var picture = new byte[length];
        new Random(7).NextBytes(picture);
        return picture;
    }

    static List<byte[]> Cut(VideoPacketizer packetizer, byte[] picture)
    {
        var datagrams = new List<byte[]>();
        // Each picture is cut as a keyframe with capture time 42, which the callback then checks;
        // each datagram is kept as its own array.
        packetizer.Packetize(picture, keyframe: true, captureMicros: 42, rate: 30, RateReason.None, change: 0,
            message => datagrams.Add(message.ToArray()));
        return datagrams;
    }

    [Theory]
    [InlineData(0.0, new int[0], false)]   // every chunk, backwards
    [InlineData(0.4, new[] { 2 }, true)]   // one chunk lost, rebuilt from parity
    [InlineData(0.4, new[] { 0, 4 }, true)] // two lost, two parities
    public void APictureComesBackByteForByte(double parityShare, int[] lost, bool repaired)
    {
        // 5,200 bytes gives five data chunks; with ParityShare 0.4, two parity datagrams follow,
        // as the next assertion requires.
        var picture = Picture(5 * 1100 - 300);
        var datagrams = Cut(new VideoPacketizer(streamId: 3) { ParityShare = parityShare }, picture);
        Assert.Equal(5 + (parityShare > 0 ? 2 : 0), datagrams.Count);
        byte[]? delivered = null;
        var wasRepaired = false;
        using var reassembler = new VideoReassembler(frame =>
        {
            delivered = frame.Data.ToArray();
            wasRepaired = frame.Repaired;
            Assert.True(frame.IsComplete && frame.IsKeyframe);
            Assert.Equal((3, 42UL), (frame.StreamId, frame.CaptureMicros));
        });

        // Datagrams are pushed from last to first, skipping the lost indexes.
        for (var i = datagrams.Count - 1; i >= 0; i--)
            if (!lost.Contains(i))
                reassembler.Push(datagrams[i]);

        Assert.Equal(picture, delivered);
        Assert.Equal(repaired, wasRepaired);
    }

    [Fact]
    public void MoreLossThanParityDropsThePictureAndCountsIt()
    {
        // 5000 bytes with ParityShare 0.2; datagrams 1 and 3 are withheld, and the picture then
        // cannot be rebuilt.
        var datagrams = Cut(new VideoPacketizer(streamId: 1) { ParityShare = 0.2 }, Picture(5000));
        var frames = 0;
        var discarded = new List<DiscardedVideoFrame>();
        using var reassembler = new VideoReassembler(_ => frames++);
        reassembler.FrameDiscarded += discarded.Add;

        foreach (var datagram in datagrams.Where((_, i) => i is not (1 or 3)))
            Assert.Equal(VideoChunkResult.Accepted, reassembler.Push(datagram));
        // A zero age drops the incomplete picture at once, so the count is one.
        Assert.Equal(1, reassembler.DropIncompleteOlderThan(TimeSpan.Zero));

        Assert.Equal(0, frames);
        // The discard reports two lost chunks.
        Assert.Equal(2, Assert.Single(discarded).LostChunks);
        // A chunk that arrives after its picture was dropped is reported Late.
        Assert.Equal(VideoChunkResult.Late, reassembler.Push(datagrams[1]));
    }

    [Fact]
    public void AnOlderPictureStillArrivingLeavesBeforeANewerOneThatStalled()
    {
        var packetizer = new VideoPacketizer(streamId: 1);
        // Two pictures from one packetizer get frame ids 0 and 1, as the discard order below
        // shows.
        var older = Cut(packetizer, Picture(3000));
        var newer = Cut(packetizer, Picture(3000));
        var discarded = new List<uint>();
        using var reassembler = new VideoReassembler(_ => { });
        reassembler.FrameDiscarded += frame => discarded.Add(frame.FrameId);

        reassembler.Push(older[0]);
        reassembler.Push(newer[0]);
        // Both pictures started more than 400 ms ago, so both are dropped even though the older
        // one just made progress, and they are discarded older first.
        Thread.Sleep(600);
        reassembler.Push(older[1]); // the older picture makes progress while the newer one stalls
        Assert.Equal(2, reassembler.DropIncompleteOlderThan(TimeSpan.FromMilliseconds(400)));

        Assert.Equal([0u, 1u], discarded);
    }

    [Fact]
    public void CutAtNalUnitsKeepsEachRecordWholeAcrossALostChunk()
    {
        // Three records of 900 bytes each: one chunk apiece, each marked as starting and ending one.
        var picture = new byte[3 * 900];
        for (var record = 0; record < 3; record++)
        {
            picture.AsSpan(record * 900, 900).Fill((byte)(record + 10));
            new byte[] { 0, 0, 0, 1 }.CopyTo(picture, record * 900);
        }
        // With CutAtNalUnits set, each 900-byte record fits in one chunk, so there are three
        // datagrams.
        var datagrams = Cut(new VideoPacketizer(streamId: 1) { CutAtNalUnits = true }, picture);
        Assert.Equal(3, datagrams.Count);
        byte[]? delivered = null;
        // DeliverIncomplete makes the drop hand over what did arrive instead of discarding it.
        using var reassembler = new VideoReassembler(frame => delivered = frame.Data.ToArray(),
            new VideoReassemblerOptions { DeliverIncomplete = true });

        reassembler.Push(datagrams[0]);
        // The middle record's datagram is never pushed.
        reassembler.Push(datagrams[2]);
        reassembler.DropIncompleteOlderThan(TimeSpan.Zero);

        // The delivered bytes are the first and last records joined, with no trace of the lost
        // one.
        byte[] whole = [.. picture[..900], .. picture[1800..]];
        Assert.Equal(whole, delivered);
    }
}
