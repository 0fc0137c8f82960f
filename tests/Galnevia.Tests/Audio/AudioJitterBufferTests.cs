/*
 * Tests the audio jitter buffer by encoding packets with the shared Send helper, pushing them by
 * sequence number with arrival times in microseconds, and pulling fixed-size frames while checking
 * the kind of each frame and the buffer's statistics. The Push and Pull helpers wrap the buffer's
 * own calls. Pull also asserts after every batch that FindInconsistency finds nothing, so each
 * test that uses it checks the buffer's internal rules as well. The cases cover reordering,
 * priming, duplicates and late packets, repair of a lost packet, underruns, long holes, sender
 * discontinuities, far-ahead sequence numbers, the adaptive target depth, the device-block reader
 * and option validation.
 */
using Galnevia.Audio;
using Galnevia.Audio.Codec;
using Galnevia.Audio.Playout;
using static Galnevia.Tests.Audio.AudioStreams;

namespace Galnevia.Tests.Audio;

public class AudioJitterBufferTests
{
    /// <summary>
    /// One frame in microseconds; packet n is given the arrival time n * Frame, one frame period
    /// after packet n - 1.
    /// </summary>
    private const long Frame = 20_000;

    /// <summary>
    /// Gives each buffer its own new decoder for the same profile, which the constructor requires,
    /// as the last test shows.
    /// </summary>
    private static AudioJitterBuffer Buffer(AudioStreamProfile profile, AudioJitterBufferOptions? options = null) =>
        new(profile, OpusCodec.CreateDecoder(profile), options);

    /// <summary>Pushes the packets of the given numbers as the sender marked them, each arriving on time.</summary>
    private static PushResult[] Push(AudioJitterBuffer buffer, (Galnevia.Audio.Capture.SentPacket Sent, byte[] Payload)[] packets, params int[] numbers) =>
        numbers.Select(n => buffer.Push(packets[n].Sent.Sequence, packets[n].Sent.Discontinuity, packets[n].Payload, n * Frame)).ToArray();

    /// <summary>
    /// Pulls count frames, each into its own slice of output when one is given, so output must hold
    /// count * FrameSamples samples, or else into a throwaway array. Returns the frame kinds in
    /// pull order.
    /// </summary>
    private static PlayoutFrameKind[] Pull(AudioJitterBuffer buffer, int count, short[]? output = null)
    {
        // FrameSamples covers every channel of a frame; the clipping test divides the sample index
        // by the channel count to get the time index.
        int size = buffer.Profile.FrameSamples;
        var kinds = new PlayoutFrameKind[count];
        for (int i = 0; i < count; i++)
            kinds[i] = buffer.Pull(output is null ? new short[size] : output.AsSpan(i * size, size));
        // Runs once, after the whole batch, so every test that pulls through this helper also
        // checks the buffer's consistency.
        Assert.Null(buffer.FindInconsistency());
        return kinds;
    }

    [Fact]
    public void PacketsPlayInSequenceOrderWhateverOrderTheyArriveIn()
    {
        var profile = AudioStreamProfile.Voice;
        var packets = Send(profile, 5);
        var buffer = Buffer(profile);

        // Packet 0 opens the sender's stream, so arriving behind 2 it moves the window back as a barrier.
        Assert.Equal(
            [PushResult.Queued, PushResult.Resynchronized, PushResult.Queued, PushResult.Queued, PushResult.Queued],
            Push(buffer, packets, 2, 0, 1, 4, 3));
        var played = new short[5 * profile.FrameSamples];
        Assert.All(Pull(buffer, 5, played), k => Assert.Equal(PlayoutFrameKind.Decoded, k));

        // A fresh decoder fed packets 0 to 4 in order gives the reference. Equal samples show that
        // the buffer decoded in sequence order, whatever the arrival order was.
        using var decoder = OpusCodec.CreateDecoder(profile);
        var expected = new short[played.Length];
        for (int i = 0; i < 5; i++)
            decoder.TryDecode(packets[i].Payload, expected.AsSpan(i * profile.FrameSamples, profile.FrameSamples));
        Assert.Equal(expected, played);
    }

    [Fact]
    public void PrimesWithSilenceUntilTheTargetIsQueued()
    {
        var profile = AudioStreamProfile.Voice;
        var packets = Send(profile, 3);
        var buffer = Buffer(profile);

        // With only two packets queued the pulls give silence. The third packet primes the buffer,
        // so the priming target here is three frames.
        Push(buffer, packets, 0, 1);
        Assert.Equal([PlayoutFrameKind.Silence, PlayoutFrameKind.Silence], Pull(buffer, 2));
        Assert.False(buffer.IsPrimed);
        Push(buffer, packets, 2);
        Assert.True(buffer.IsPrimed);
        Assert.Equal(PlayoutFrameKind.Decoded, Pull(buffer, 1)[0]);
    }

    [Fact]
    public void RepeatsAreDuplicatesAndAFrameAlreadyPassedIsLate()
    {
        var profile = AudioStreamProfile.Voice;
        var packets = Send(profile, 6);
        var buffer = Buffer(profile);
        Push(buffer, packets, 0, 1, 3, 4, 5);
        Pull(buffer, 4); // 0, 1, 2 rebuilt from 3, and 3

        // Packets 1 and 3 were already played and 4 is still queued, so each counts as a
        // duplicate. Frame 2's slot was already filled from 3, so packet 2 is late. Only 4 and 5
        // remain after the four pulls, which gives PacketsQueued of 2.
        Assert.Equal(
            [PushResult.Duplicate, PushResult.Duplicate, PushResult.Duplicate, PushResult.Late],
            Push(buffer, packets, 1, 3, 4, 2));
        var stats = buffer.Statistics;
        Assert.Equal((3L, 1L, 2L), (stats.DroppedDuplicate, stats.DroppedLate, stats.PacketsQueued));
    }

    [Theory]
    [InlineData("Voice", PlayoutFrameKind.Recovered)]
    [InlineData("Sound", PlayoutFrameKind.Concealed)]
    public void SingleLossIsRecoveredFromRedundancyOrConcealed(string name, PlayoutFrameKind repair)
    {
        // Packet 3 is missing. Voice is expected to rebuild it from a later packet, while Sound
        // must conceal it.
        var profile = Profile(name);
        var packets = Send(profile, 6);
        var buffer = Buffer(profile);
        Push(buffer, packets, 0, 1, 2, 4, 5);

        var output = new short[6 * profile.FrameSamples];
        Assert.Equal(
            [PlayoutFrameKind.Decoded, PlayoutFrameKind.Decoded, PlayoutFrameKind.Decoded, repair, PlayoutFrameKind.Decoded, PlayoutFrameKind.Decoded],
            Pull(buffer, 6, output));
        // The repaired frame must still carry a tone between 980 and 1020 Hz, as FrequencyOf
        // measures it.
        Assert.InRange(FrequencyOf(profile, output.AsSpan(3 * profile.FrameSamples, profile.FrameSamples)), 980, 1020);
        var stats = buffer.Statistics;
        Assert.Equal(1, repair == PlayoutFrameKind.Recovered ? stats.FramesRecovered : stats.FramesConcealed);
        // FramesPlayed counts only decoded frames: six pulls minus the one repaired frame gives 5.
        Assert.Equal(5, stats.FramesPlayed);
    }

    [Fact]
    public void EmptyQueueConcealsUpToTheLimitThenFallsSilentAndPrimesAgain()
    {
        var profile = AudioStreamProfile.Sound;
        var packets = Send(profile, 30);
        var buffer = Buffer(profile);
        Push(buffer, packets, 0, 1, 2);
        var output = new short[10 * profile.FrameSamples];

        // Three decoded frames empty the queue. Concealment then runs for five frames, and the
        // last two pulls are silence.
        var kinds = Pull(buffer, 10, output);

        Assert.Equal(Enumerable.Repeat(PlayoutFrameKind.Decoded, 3)
            .Concat(Enumerable.Repeat(PlayoutFrameKind.Concealed, 5))
            .Concat(Enumerable.Repeat(PlayoutFrameKind.Silence, 2)), kinds);
        // The last concealed frame fades out to nothing.
        Assert.Equal(0, output[8 * profile.FrameSamples - 1]);
        // The run of concealment that ends in silence counts as one underrun and stops playback.
        Assert.False(buffer.Statistics.IsPlaying);
        Assert.Equal(1, buffer.Statistics.Underruns);

        // Packets that come back behind the cursor but after the newest one anchor the window
        // there; what was already played stays a duplicate.
        Assert.Equal(
            [PushResult.Queued, PushResult.Duplicate, PushResult.Queued, PushResult.Queued],
            Push(buffer, packets, 5, 2, 4, 6));
        // Packets 4, 5 and 6 are queued again, three frames, which is enough to prime, so the next
        // three pulls decode.
        Assert.All(Pull(buffer, 3), k => Assert.Equal(PlayoutFrameKind.Decoded, k));
    }

    [Fact]
    public void ClippedAudioPlaysOn()
    {
        // A 440 Hz tone clipped to full scale: a decoded frame ends on the most negative sample.
        var profile = AudioStreamProfile.Sound;
        using var encoder = OpusCodec.CreateEncoder(profile);
        var sender = new Galnevia.Audio.Capture.AudioSender(encoder);
        var buffer = Buffer(profile);
        var frame = new short[profile.FrameSamples];
        var packet = new byte[AudioStreamProfile.MaxPacketBytes];
        for (int n = 0; n < 4; n++)
        {
            for (int i = 0; i < frame.Length; i++)
                frame[i] = Math.Sin(2 * Math.PI * 440 * (n * profile.FrameSamplesPerChannel + i / profile.Format.Channels) / 48000) >= 0 ? short.MaxValue : short.MinValue;
            var sent = sender.Encode(frame, packet);
            // Only the first sent.Length bytes of the packet array are payload; the arrival time
            // moves on by one frame per packet.
            buffer.Push(sent.Sequence, sent.Discontinuity, packet[..sent.Length], n * Frame);
        }

        // All four frames must decode despite the extreme sample values, with none concealed or
        // silent.
        Assert.All(Pull(buffer, 4), k => Assert.Equal(PlayoutFrameKind.Decoded, k));
    }

    [Fact]
    public void LongHoleIsSkippedOnceConcealmentRunsOut()
    {
        var profile = AudioStreamProfile.Sound;
        var packets = Send(profile, 23);
        var buffer = Buffer(profile);
        // Packets 3 to 19 never arrive.
        Push(buffer, packets, 0, 1, 2, 20, 21, 22);

        var kinds = Pull(buffer, 9);

        // Frames 3 to 7 are concealed (five frames). Then the buffer jumps to packet 20, skipping
        // 8 to 19, which is 12 frames.
        Assert.Equal(PlayoutFrameKind.Concealed, kinds[7]);
        Assert.Equal(PlayoutFrameKind.Decoded, kinds[8]);
        Assert.Equal((12L, 5L), (buffer.Statistics.FramesSkipped, buffer.Statistics.FramesConcealed));
    }

    [Fact]
    public void SenderDiscontinuityIsABarrierThatIsNotBridgedByRedundancy()
    {
        var profile = AudioStreamProfile.Voice;
        // The sender pauses before 4, so 4 starts afresh and 3 is lost on the way.
        var packets = Send(profile, 7, pauseBefore: 4);
        var buffer = Buffer(profile);
        Push(buffer, packets, 0, 1, 2, 5, 6);
        // Packet 4, flagged by the sender's pause, arrives behind 5 and 6 and resynchronizes the
        // window to itself.
        Assert.Equal(PushResult.Resynchronized, Push(buffer, packets, 4)[0]);

        var output = new short[4 * profile.FrameSamples];
        // The four pulls give 0, 1, 2 and then 4, so packet 4's frame sits at index 3 of output.
        Assert.All(Pull(buffer, 4, output), k => Assert.Equal(PlayoutFrameKind.Decoded, k));

        // Frame 3 is skipped, not rebuilt from 4, and 4 is decoded by a decoder that starts afresh,
        // after a 2.5 ms fade out of the loud tone that came before the break.
        using var fresh = OpusCodec.CreateDecoder(profile);
        var expected = new short[profile.FrameSamples];
        fresh.TryDecode(packets[4].Payload, expected);
        // The first 120 samples hold the fade described above; everything after them must equal
        // the fresh decoder's output.
        Assert.NotEqual(expected[..120], output[(3 * profile.FrameSamples)..][..120]);
        Assert.Equal(expected[120..], output[(3 * profile.FrameSamples + 120)..]);
        var stats = buffer.Statistics;
        // One frame (3) is skipped, none is recovered because redundancy does not cross the
        // barrier, and packet 4 causes the one resync.
        Assert.Equal((1L, 0L, 1L), (stats.FramesSkipped, stats.FramesRecovered, stats.Resyncs));
    }

    [Fact]
    public void StrangePacketsAreRejectedOrConfirmedBeforeTheyRestartTheStream()
    {
        var profile = AudioStreamProfile.Voice;
        var packets = Send(profile, 3);
        var buffer = Buffer(profile);
        Push(buffer, packets, 0, 1, 2);
        byte[] payload = packets[2].Payload;

        // An empty payload and a 1101-byte payload are both rejected; 1101 bytes is over the size
        // the buffer accepts.
        Assert.Equal(PushResult.Rejected, buffer.Push(3, false, [], 0));
        Assert.Equal(PushResult.Rejected, buffer.Push(3, false, new byte[1101], 0));
        // Far ahead: two in a row are held off, a broken run starts counting again, the third restarts.
        Assert.Equal(PushResult.Outlier, buffer.Push(1000, false, payload, 0));
        Assert.Equal(PushResult.Outlier, buffer.Push(5000, false, payload, 0));
        Assert.Equal(PushResult.Outlier, buffer.Push(1001, false, payload, 0));
        Assert.Equal(PushResult.Outlier, buffer.Push(1002, false, payload, 0));
        // None of the far-ahead packets reached the queue; only 0, 1 and 2 are held.
        Assert.Equal(3, buffer.Statistics.PacketsQueued);
        // Packet 1003 completes a third consecutive far-ahead number after 1001 and 1002, so the
        // buffer restarts there.
        Assert.Equal(PushResult.Resynchronized, buffer.Push(1003, false, payload, 0));
        // A packet the sender flagged needs no confirmation.
        Assert.Equal(PushResult.Resynchronized, buffer.Push(9000, true, payload, 0));

        var stats = buffer.Statistics;
        // A resync flushes what is queued. The three original packets plus 1003 make four flushed,
        // and only 9000 stays queued.
        Assert.Equal((2L, 2L, 4L, 1L), (stats.PacketsRejected, stats.Resyncs, stats.PacketsFlushed, stats.PacketsQueued));
        Assert.Null(buffer.FindInconsistency());
    }

    [Theory]
    [InlineData(0, 3)]
    [InlineData(80_000, 6)]
    public void TargetDepthFollowsTheArrivalJitter(long lateMicros, int target)
    {
        // Every fourth packet arrives late by the given time; the buffer is pulled once per frame.
        var profile = AudioStreamProfile.Voice;
        var packets = Send(profile, 120);
        var buffer = Buffer(profile);
        // Sorting by arrival time feeds packets in the order they come in, so a late packet lands
        // after some higher-numbered ones.
        var arrivals = packets.Select((p, n) => (p, at: n * Frame + (n % 4 == 0 ? lateMicros : 0))).OrderBy(a => a.at).ToArray();
        var frame = new short[profile.FrameSamples];
        int next = 0;
        for (long now = 0; now < 120 * Frame; now += Frame)
        {
            // Each step delivers every packet due by now and then pulls once, as a device driven
            // by a clock would.
            for (; next < arrivals.Length && arrivals[next].at <= now; next++)
                buffer.Push(arrivals[next].p.Sent.Sequence, false, arrivals[next].p.Payload, arrivals[next].at);
            buffer.Pull(frame);
        }

        var stats = buffer.Statistics;
        // With no lateness the target stays at 3 frames. With 80 ms, which is four frames, on
        // every fourth packet, the target rises to 6.
        Assert.Equal(target, stats.TargetDepthFrames);
        // Each pull must be counted under exactly one kind of output frame.
        Assert.Equal(stats.Pulls, stats.FramesPlayed + stats.FramesConcealed + stats.FramesRecovered + stats.FramesSilent + stats.FramesInserted);
        Assert.Null(buffer.FindInconsistency());
    }

    [Fact]
    public void ReaderSplitsFramesIntoDeviceBlocks()
    {
        var profile = AudioStreamProfile.Voice;
        var packets = Send(profile, 3);
        var buffer = Buffer(profile);
        var reference = Buffer(profile);
        Push(buffer, packets, 0, 1, 2);
        Push(reference, packets, 0, 1, 2);
        var expected = new short[2 * profile.FrameSamples];
        Pull(reference, 2, expected);

        var reader = new PlayoutReader(buffer);
        var read = new short[expected.Length];
        // The device reads blocks of 256 samples, and only blocks that fit within two frames are
        // read: 7 blocks, 1792 samples.
        for (int at = 0; at + 256 <= read.Length; at += 256)
            reader.Read(read.AsSpan(at, 256));

        // The samples the reader returns must match two frames pulled directly. The rest of the
        // second frame stays in the reader as leftover.
        Assert.Equal(expected[..1792], read[..1792]);
        Assert.Equal(2 * profile.FrameSamples - 1792, reader.LeftoverSamples);
        Assert.Equal(PlayoutFrameKind.Decoded, reader.LastKind);
    }

    /// <summary>
    /// Each case sets one option out of range and names the parameter the exception must report.
    /// For a SlipSurplusFrames of 5, the reported parameter is HardResyncFrames.
    /// </summary>
    public static TheoryData<AudioJitterBufferOptions, string> BadOptions => new()
    {
        { new() { MinTargetFrames = 0 }, "MinTargetFrames" },
        { new() { MaxTargetFrames = 25 }, "MaxTargetFrames" },
        { new() { InitialTargetFrames = 11 }, "InitialTargetFrames" },
        { new() { MaxConcealedFrames = 33 }, "MaxConcealedFrames" },
        { new() { QuietLevelDbfs = 1 }, "QuietLevelDbfs" },
        { new() { SlipSurplusFrames = 5 }, "HardResyncFrames" },
    };

    [Theory]
    [MemberData(nameof(BadOptions))]
    public void BufferIsNotBuiltWithOptionsOutOfRange(AudioJitterBufferOptions options, string field)
    {
        // Comparing ParamName shows which check fired, so each case proves its own check and not
        // an earlier one.
        Assert.Equal(field, Assert.Throws<ArgumentOutOfRangeException>(() => Buffer(AudioStreamProfile.Voice, options)).ParamName);
    }

    /// <summary>
    /// A decoder built for Sound under a Voice buffer must fail, with the parameter name decoder.
    /// </summary>
    [Fact]
    public void BufferIsNotBuiltOnADecoderOfAnotherFormat() =>
        Assert.Throws<ArgumentException>("decoder", () => new AudioJitterBuffer(AudioStreamProfile.Voice, OpusCodec.CreateDecoder(AudioStreamProfile.Sound)));
}
