using Galnevia.Audio;
using Galnevia.Audio.Capture;
using Galnevia.Audio.Codec;
using Galnevia.Audio.Testing;

namespace Galnevia.Tests.Audio;

/// <summary>
/// Streams for the audio tests, made the way the program makes them: a tone cut into the profile's
/// frames and sent through <see cref="AudioSender"/>.
/// </summary>
internal static class AudioStreams
{
    public const double ToneHz = 1000;

    public static AudioStreamProfile Profile(string name) =>
        name == "Voice" ? AudioStreamProfile.Voice : AudioStreamProfile.Sound;

    /// <summary>Encodes <paramref name="count"/> frames of the tone; the sender pauses before each number in <paramref name="pauseBefore"/>.</summary>
    public static (SentPacket Sent, byte[] Payload)[] Send(AudioStreamProfile profile, int count, params int[] pauseBefore)
    {
        using var encoder = OpusCodec.CreateEncoder(profile);
        var sender = new AudioSender(encoder);
        var source = new ToneSource(profile, ToneHz, -12);
        var frame = new short[profile.FrameSamples];
        var packet = new byte[AudioStreamProfile.MaxPacketBytes];
        var packets = new (SentPacket, byte[])[count];
        for (int i = 0; i < count; i++)
        {
            if (pauseBefore.Contains(i))
                sender.Pause();
            source.ReadFrame(frame);
            SentPacket sent = sender.Encode(frame, packet);
            packets[i] = (sent, packet[..sent.Length]);
        }

        return packets;
    }

    /// <summary>The frequency of the strongest tone in one channel's mix of the samples.</summary>
    public static double FrequencyOf(AudioStreamProfile profile, ReadOnlySpan<short> samples) =>
        new FrequencyMeter(profile.Format.SampleRate, samples.Length / profile.Format.Channels)
            .Measure(samples, profile.Format.Channels).FrequencyHz;
}
