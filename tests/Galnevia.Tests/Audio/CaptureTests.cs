/*
 * Checks the path from captured samples to numbered packets. PcmFrameCutter keeps samples in a
 * ring of whole frames and hands them out one at a time, and it flags a gap after it drops or
 * clears data. AudioSender encodes each frame, numbers it and marks the first packet of every
 * fresh start. The ramp samples let each frame that is read be checked against the exact stretch
 * of the written stream it should hold.
 */
using Galnevia.Audio;
using Galnevia.Audio.Capture;
using Galnevia.Audio.Codec;
using Galnevia.Audio.Testing;

namespace Galnevia.Tests.Audio;

public class CaptureTests
{
    private static readonly AudioStreamProfile Voice = AudioStreamProfile.Voice;

    /// <summary>Samples counting up from <paramref name="first"/>, so order and loss can be read off them.</summary>
    private static short[] Ramp(int first, int length) =>
        Enumerable.Range(first, length).Select(i => (short)i).ToArray();

    [Fact]
    public void CutterHandsOutWholeFramesInOrderAcrossTheRing()
    {
        var cutter = new PcmFrameCutter(Voice, capacityFrames: 3);
        var frame = new short[Voice.FrameSamples];
        int written = 0, read = 0;
        // 700-sample writes land across frame and ring boundaries; 20 of them pass the ring several times.
        for (int n = 0; n < 20; n++)
        {
            cutter.Write(Ramp(written, 700));
            written += 700;
            // Draining after every write leaves less than one frame plus one write waiting, so the
            // three-frame ring never has to drop anything.
            while (cutter.TryReadFrame(frame, out bool gap))
            {
                Assert.False(gap);
                Assert.Equal(Ramp(read, frame.Length), frame);
                read += frame.Length;
            }
        }

        // Integer division leaves out the partial frame still waiting; with a 960-sample frame,
        // for instance, 14000 written samples give 14 frames, or 13440 samples read.
        Assert.Equal(written / frame.Length * frame.Length, read);
        Assert.Equal(0, cutter.FramesDropped);
    }

    [Fact]
    public void CutterDropsTheOldestFramesWhenFullAndMarksOneGap()
    {
        int size = Voice.FrameSamples;
        var cutter = new PcmFrameCutter(Voice, capacityFrames: 2);
        var frame = new short[size];

        cutter.Write(Ramp(0, 2 * size));
        // The extra 100 samples need a slot of their own, so only the newest whole frame and that
        // partial frame fit, and both older frames are dropped.
        cutter.Write(Ramp(2 * size, size + 100));

        Assert.Equal(2, cutter.FramesDropped);
        Assert.True(cutter.TryReadFrame(frame, out bool gap));
        Assert.True(gap);
        Assert.Equal(Ramp(2 * size, size), frame);
        // These samples complete the 100 already waiting, making the frame that starts at 3 *
        // size.
        cutter.Write(Ramp(3 * size + 100, size - 100));
        Assert.True(cutter.TryReadFrame(frame, out gap));
        Assert.False(gap);
        Assert.Equal(Ramp(3 * size, size), frame);

        // Clear counts the whole frames it throws away, not the partial one, and marks the next frame.
        cutter.Write(Ramp(0, size + 10));
        // One whole frame is waiting here, which takes the dropped count from 2 to 3.
        cutter.Clear();
        Assert.Equal(3, cutter.FramesDropped);
        Assert.False(cutter.TryReadFrame(frame, out _));
        cutter.Write(Ramp(0, size));
        Assert.True(cutter.TryReadFrame(frame, out gap));
        Assert.True(gap);
    }

    [Fact]
    public void CutterRefusesSamplesThatSplitAChannelPair()
    {
        var cutter = new PcmFrameCutter(AudioStreamProfile.Sound);
        Assert.Throws<ArgumentException>("samples", () => cutter.Write(new short[3]));
        Assert.Throws<ArgumentException>("frame", () => cutter.TryReadFrame(new short[Voice.FrameSamples], out _));
    }

    [Fact]
    public void SenderNumbersPacketsAndStartsAfreshAfterPauseOrGap()
    {
        using var encoder = OpusCodec.CreateEncoder(Voice);
        // Starting at uint.MaxValue shows the number wrapping to 0 on the second packet.
        var sender = new AudioSender(encoder, firstSequence: uint.MaxValue);
        var source = new ToneSource(Voice, 440);
        var frame = new short[Voice.FrameSamples];
        var packet = new byte[AudioStreamProfile.MaxPacketBytes];

        SentPacket Next(bool gap = false)
        {
            source.ReadFrame(frame);
            return sender.Encode(frame, packet, gap);
        }

        // The encoded size varies, so Length is blanked and only the number and the discontinuity
        // mark are compared.
        Assert.Equal(new SentPacket(uint.MaxValue, true, 0), Next() with { Length = 0 });
        Assert.Equal(new SentPacket(0, false, 0), Next() with { Length = 0 });
        sender.Pause();
        SentPacket afterPause = Next();
        Assert.Equal((1u, true), (afterPause.Sequence, afterPause.Discontinuity));

        // The packet after a pause is what a fresh encoder makes of the same frame.
        using var fresh = OpusCodec.CreateEncoder(Voice);
        var expected = new byte[AudioStreamProfile.MaxPacketBytes];
        // frame still holds the samples encoded for afterPause, so both encoders get the same
        // input.
        int length = fresh.Encode(frame, expected);
        Assert.Equal(expected[..length], packet[..afterPause.Length]);

        Assert.Equal(new SentPacket(2, true, 0), Next(gap: true) with { Length = 0 });
        Assert.Equal(new SentPacket(3, false, 0), Next() with { Length = 0 });

        // A frame the encoder refuses takes no number and leaves the stream as it was.
        Assert.Throws<ArgumentException>(() => sender.Encode(new short[1], packet));
        // Packets took MaxValue, 0, 1, 2 and 3, so the next number is still 4 after the refusal.
        Assert.Equal(4u, sender.NextSequence);
        Assert.False(sender.StartsAfresh);
    }
}
