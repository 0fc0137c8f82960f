/*
 * Runs a 1 kHz tone and other input through the Opus encoder and decoder built for each stream
 * profile, using AudioStreams.Send to make packets the way the sender does. Frequencies are
 * measured on decoded output to show that the tone survives the codec, the redundant copy and
 * concealment. Other cases check the packet size limit, packets that do not hold one frame of the
 * profile, buffers of the wrong size, and profile fields outside their range, each of which must
 * be refused when an encoder or decoder is built.
 */
using Galnevia.Audio;
using Galnevia.Audio.Codec;
using static Galnevia.Tests.Audio.AudioStreams;

namespace Galnevia.Tests.Audio;

public class OpusCodecTests
{
    [Theory]
    [InlineData("Voice")]
    [InlineData("Sound")]
    public void ToneComesBackThroughEncoderAndDecoder(string name)
    {
        var profile = Profile(name);
        using var decoder = OpusCodec.CreateDecoder(profile);
        // The ten frames decode into consecutive slices of one buffer, so the tone can be measured
        // across the joins between frames.
        var output = new short[profile.FrameSamples * 10];
        var packets = Send(profile, 10);
        for (int i = 0; i < packets.Length; i++)
        {
            Assert.InRange(packets[i].Payload.Length, 1, AudioStreamProfile.MaxPacketBytes);
            Assert.True(decoder.TryDecode(packets[i].Payload, output.AsSpan(i * profile.FrameSamples, profile.FrameSamples)));
        }

        // Measurement starts at frame 5, leaving out the first five decoded frames.
        Assert.InRange(FrequencyOf(profile, output.AsSpan(5 * profile.FrameSamples)), 990, 1010);
    }

    [Fact]
    public void PacketNeverExceedsTheLimitEvenAtTheHighestBitRate()
    {
        // 510 kbit/s over 20 ms would be 1275 bytes; white noise gives the encoder nothing to save.
        var profile = AudioStreamProfile.Sound with { BitrateBps = 510000 };
        using var encoder = OpusCodec.CreateEncoder(profile);
        using var decoder = OpusCodec.CreateDecoder(profile);
        // The fixed seed gives the same noise, and so the same packets, on every run.
        var random = new Random(7);
        var frame = new short[profile.FrameSamples];
        // The 2000-byte buffer is larger than the limit, so any cap on length has to come from the
        // encoder itself.
        var packet = new byte[2000];
        for (int i = 0; i < 10; i++)
        {
            for (int s = 0; s < frame.Length; s++)
                frame[s] = (short)random.Next(-30000, 30000);
            int length = encoder.Encode(frame, packet);
            Assert.InRange(length, 1, AudioStreamProfile.MaxPacketBytes);
            Assert.True(decoder.TryDecode(packet.AsSpan(0, length), frame));
        }
    }

    [Theory]
    [InlineData(-1)]   // empty
    [InlineData(0x79)] // frame count code 1: two frames in one packet
    [InlineData(0x70)] // configuration 14: one 10 ms frame
    public void PacketThatIsNotOneFrameOfTheProfileIsALoss(int toc)
    {
        var profile = AudioStreamProfile.Voice;
        using var decoder = OpusCodec.CreateDecoder(profile);
        // Only the first byte is overwritten, so a real Voice payload follows a table-of-contents
        // byte that no longer describes one frame of the profile.
        byte[] packet = toc < 0 ? [] : Send(profile, 1)[0].Payload;
        if (toc >= 0)
            packet[0] = (byte)toc;

        // Such a packet makes both decode paths return false rather than throw.
        Assert.False(decoder.TryDecode(packet, new short[profile.FrameSamples]));
        Assert.False(decoder.TryDecodeRedundant(packet, new short[profile.FrameSamples]));
    }

    [Fact]
    public void BuffersOfTheWrongSizeAreRefused()
    {
        var profile = AudioStreamProfile.Voice;
        using var encoder = OpusCodec.CreateEncoder(profile);
        using var decoder = OpusCodec.CreateDecoder(profile);
        var frame = new short[profile.FrameSamples];

        // Each wrong size throws ArgumentException naming the parameter at fault: PCM one sample
        // short, a packet buffer too small, PCM twice a frame long, and a one-sample concealment
        // buffer.
        Assert.Throws<ArgumentException>("pcm", () => encoder.Encode(new short[profile.FrameSamples - 1], new byte[1100]));
        Assert.Throws<ArgumentException>("packet", () => encoder.Encode(frame, new byte[1099]));
        Assert.Throws<ArgumentException>("pcm", () => decoder.TryDecode(new byte[10], new short[2 * profile.FrameSamples]));
        Assert.Throws<ArgumentException>("pcm", () => decoder.Conceal(new short[1]));
    }

    [Fact]
    public void LostVoiceFrameIsRebuiltFromTheNextPacketAndSoundCarriesNoCopy()
    {
        var voice = AudioStreamProfile.Voice;
        var packets = Send(voice, 6);
        using var decoder = OpusCodec.CreateDecoder(voice);
        var frame = new short[voice.FrameSamples];
        // Packets 0 to 2 build up decoder state, and packet 3 is never given, as if it were lost.
        for (int i = 0; i < 3; i++)
            Assert.True(decoder.TryDecode(packets[i].Payload, frame));

        // The first packet has nothing before it to carry.
        Assert.False(decoder.HasRedundancy(packets[0].Payload));

        // Packet 3 is lost: its frame comes from the copy in packet 4, then packet 4 plays itself.
        Assert.True(decoder.HasRedundancy(packets[4].Payload));
        Assert.True(decoder.TryDecodeRedundant(packets[4].Payload, frame));
        Assert.InRange(FrequencyOf(voice, frame), 990, 1010);
        Assert.True(decoder.TryDecode(packets[4].Payload, frame));

        var sound = AudioStreamProfile.Sound;
        using var soundDecoder = OpusCodec.CreateDecoder(sound);
        // The third packet has frames before it, so the missing copy comes from the profile and
        // not from being first.
        byte[] soundPacket = Send(sound, 3)[2].Payload;
        Assert.False(soundDecoder.HasRedundancy(soundPacket));
        Assert.False(soundDecoder.TryDecodeRedundant(soundPacket, new short[sound.FrameSamples]));
    }

    [Fact]
    public void ConcealmentContinuesTheToneAfterALoss()
    {
        var profile = AudioStreamProfile.Sound;
        using var decoder = OpusCodec.CreateDecoder(profile);
        var frame = new short[profile.FrameSamples];
        foreach (var (_, payload) in Send(profile, 5))
            decoder.TryDecode(payload, frame);

        // The constant fill means a tone measured afterwards must have been written by Conceal,
        // not left over from the last decoded frame.
        Array.Fill(frame, (short)12345);
        decoder.Conceal(frame);
        // The range is wider than for decoded packets, 980 to 1020 Hz.
        Assert.InRange(FrequencyOf(profile, frame), 980, 1020);
    }

    /// <summary>
    /// Each profile breaks one field, and the string is the ParamName the codec must report; a rate
    /// of 44100 Hz fails as Format, not SampleRate.
    /// </summary>
    public static TheoryData<AudioStreamProfile, string> BadProfiles => new()
    {
        { AudioStreamProfile.Voice with { Format = new PcmFormat(0, 1) }, "SampleRate" },
        { AudioStreamProfile.Voice with { Format = new PcmFormat(48000, 3) }, "Channels" },
        { AudioStreamProfile.Voice with { Format = new PcmFormat(44100, 1) }, "Format" },
        { AudioStreamProfile.Voice with { BitrateBps = 5999 }, "BitrateBps" },
        { AudioStreamProfile.Voice with { Complexity = 11 }, "Complexity" },
        { AudioStreamProfile.Sound with { ExpectedLossPercent = -1 }, "ExpectedLossPercent" },
        { AudioStreamProfile.Voice with { Application = (CodecApplication)2 }, "Application" },
    };

    [Theory]
    [MemberData(nameof(BadProfiles))]
    public void CodecIsNotBuiltForAProfileOutOfRange(AudioStreamProfile profile, string field)
    {
        // The encoder and the decoder both check the profile and name the same field.
        Assert.Equal(field, Assert.Throws<ArgumentOutOfRangeException>(() => OpusCodec.CreateEncoder(profile)).ParamName);
        Assert.Equal(field, Assert.Throws<ArgumentOutOfRangeException>(() => OpusCodec.CreateDecoder(profile)).ParamName);
    }
}
