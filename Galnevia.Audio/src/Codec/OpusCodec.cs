/*
 * Builds Opus encoders and decoders from a validated profile and turns Concentus creation errors
 * into AudioCodecException. It also offers a warm-up that runs a synthetic signal through a fresh
 * encoder and decoder. The static constructor runs before any of these methods, so the managed
 * Concentus implementation is chosen before the first codec is created.
 */
using System.Diagnostics;
using Concentus;
using Concentus.Enums;

namespace Galnevia.Audio.Codec;

/// <summary>
/// Where to build an Opus encoder or decoder. The contract is in <see cref="IAudioEncoder"/>
/// and <see cref="IAudioDecoder"/>.
/// </summary>
public static class OpusCodec
{
    /// <summary>
    /// WarmUp always runs at least this many frames, even with a zero duration.
    /// </summary>
    private const int MinimumWarmUpFrames = 20;

    public static readonly TimeSpan DefaultWarmUpDuration = TimeSpan.FromSeconds(1);

    static OpusCodec()
    {
        // Without this, Concentus first tries to load the native libopus that noone packs, and
        // on any machine that has it this changes the Opus that is in use, which would have been
        // a surprise.
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
    }

    public static IAudioEncoder CreateEncoder(AudioStreamProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();

        var application = profile.Application == CodecApplication.Voice
            ? OpusApplication.OPUS_APPLICATION_VOIP
            : OpusApplication.OPUS_APPLICATION_AUDIO;
        try
        {
            return new OpusAudioEncoder(profile, OpusCodecFactory.CreateEncoder(profile.Format.SampleRate, profile.Format.Channels, application));
        }
        catch (OpusException ex)
        {
            throw new AudioCodecException("The Opus encoder could not be created: " + ex.Message, ex);
        }
    }

    public static IAudioDecoder CreateDecoder(AudioStreamProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();

        try
        {
            return new OpusAudioDecoder(profile, OpusCodecFactory.CreateDecoder(profile.Format.SampleRate, profile.Format.Channels));
        }
        catch (OpusException ex)
        {
            throw new AudioCodecException("The Opus decoder could not be created: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Runs frames through an encoder, a decoder, and through the losses the playout will see, for
    /// at least one second, so that the codec is not paying its first-use costs when sound starts.
    /// </summary>
    public static void WarmUp(AudioStreamProfile profile) => WarmUp(profile, DefaultWarmUpDuration);

    public static void WarmUp(AudioStreamProfile profile, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A negative duration throws. A zero duration still runs the minimum number of frames.
        ArgumentOutOfRangeException.ThrowIfLessThan(duration, TimeSpan.Zero);

        using var encoder = CreateEncoder(profile);
        using var decoder = CreateDecoder(profile);

        var frame = new short[profile.FrameSamples];
        var output = new short[profile.FrameSamples];
        var packet = new byte[1100];
        int channels = profile.Format.Channels;
        int framesPerChannel = profile.FrameSamplesPerChannel;
        // A fixed seed makes the warm-up signal the same on every run.
        uint noise = 12345u;
        double phase = 0;
        var clock = Stopwatch.StartNew();
        for (int n = 0; n < MinimumWarmUpFrames || clock.Elapsed < duration; n++)
        {
            // The tone steps up by 5 Hz per frame from 300 Hz to 695 Hz and starts again every 80
            // frames, so the encoder never sees a constant signal.
            double step = 2 * Math.PI * (300 + 5 * (n % 80)) / profile.Format.SampleRate;
            for (int i = 0; i < framesPerChannel; i++)
            {
                phase += step;
                noise = noise * 1664525 + 1013904223;
                // noise >> 24 keeps the top 8 bits, 0 to 255, so subtracting 128 adds noise of
                // -128 to 127 on top of a sine of amplitude 8000. Every channel gets the same
                // sample.
                short sample = (short)(8000 * Math.Sin(phase) + (int)(noise >> 24) - 128);
                for (int ch = 0; ch < channels; ch++)
                    frame[i * channels + ch] = sample;
            }

            int written = encoder.Encode(frame, packet);
            var encoded = packet.AsSpan(0, written);

            decoder.TryDecode(encoded, output);
            // Frames 4, 9, 14 and so on also run concealment, and frames 6, 13, 20 and so on
            // rebuild from the packet just decoded. The results are ignored.
            if (n % 5 == 4) decoder.Conceal(output);
            if (n % 7 == 6 && decoder.HasRedundancy(encoded)) decoder.TryDecodeRedundant(encoded, output);
        }
    }
}
