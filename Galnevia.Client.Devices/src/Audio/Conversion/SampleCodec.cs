/*
 * Converts between device sample bytes and floats in which 1.0 is full scale. Capture uses
 * DecodeMean to read any supported encoding and average each frame down to one channel. Playback
 * uses Encode to scale, round and clip floats into the device's encoding, and the short-span
 * overloads serve the 16-bit stream format. 16-bit, 32-bit and float samples are read and written
 * through MemoryMarshal.Cast, so they use the machine's byte order, while 24-bit samples are
 * assembled byte by byte, low byte first.
 */
namespace Galnevia.Client.Devices.Audio.Conversion;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>Converts between an audio endpoint's samples and the normalized float form.</summary>
internal static class SampleCodec
{
    /// <summary>The sample scale for signed 16-bit: 1.0 corresponds to full scale.</summary>
    private const float Scale16 = 1 << 15;

    /// <summary>The sample scale for signed 24-bit: 1.0 corresponds to full scale.</summary>
    private const float Scale24 = 1 << 23;

    /// <summary>The sample scale for signed 32-bit: 1.0 corresponds to full scale.</summary>
    private const double Scale32 = 2147483648.0;

    /// <summary>Decodes frames and reduces them to one channel.</summary>
    /// <param name="format">The source layout.</param>
    /// <param name="source">At least <c>mono.Length * </c>
    /// <see cref="EndpointFormat.BlockAlign" /> bytes of interleaved frames.</param>
    /// <param name="mono">Where the mean of each frame's channels is written.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void DecodeMean(EndpointFormat format, ReadOnlySpan<byte> source, Span<float> mono)
    {
        var channels = format.Channels;
        var frames = mono.Length;
        // A short source is rejected up front, so the loops for each encoding can index without
        // checking frame counts.
        if (source.Length < frames * format.BlockAlign)
        {
            throw new ArgumentException("The source is shorter than the frames to read.", nameof(source));
        }

        // The mean is taken as a sum times 1 / channels, and this factor is folded into each
        // encoding's scale so that every frame costs one multiply.
        var divisor = 1f / channels;
        switch (format.Encoding)
        {
            case SampleEncoding.Float32:
                var floats = MemoryMarshal.Cast<byte, float>(source);
                for (var frame = 0; frame < frames; ++frame)
                {
                    var sum = 0f;
                    var base_ = frame * channels;
                    for (var channel = 0; channel < channels; ++channel)
                    {
                        sum += floats[base_ + channel];
                    }

                    mono[frame] = sum * divisor;
                }

                break;
            case SampleEncoding.Pcm16:
                var shorts = MemoryMarshal.Cast<byte, short>(source);
                // Sums stay in int, since even 32 channels at -32768 total only -1048576. A stereo
                // frame of 16384 and -16384 gives 0, and two samples of 16384 give 32768 * (0.5 /
                // 32768) = 0.5.
                var scale16 = divisor / Scale16;
                for (var frame = 0; frame < frames; ++frame)
                {
                    var sum = 0;
                    var base_ = frame * channels;
                    for (var channel = 0; channel < channels; ++channel)
                    {
                        sum += shorts[base_ + channel];
                    }

                    mono[frame] = sum * scale16;
                }

                break;
            case SampleEncoding.Pcm24:
                var scale24 = divisor / Scale24;
                for (var frame = 0; frame < frames; ++frame)
                {
                    // Read24 moves the three bytes into the top of an int and shifts right
                    // arithmetically, which sign-extends the value: bytes 0xFF, 0xFF, 0xFF read as
                    // -1. An int sum of 32 channels at full 24-bit scale stays within range.
                    var sum = 0;
                    var base_ = frame * channels * 3;
                    for (var channel = 0; channel < channels; ++channel)
                    {
                        sum += Read24(source, base_ + (channel * 3));
                    }

                    mono[frame] = sum * scale24;
                }

                break;
            case SampleEncoding.Pcm32:
                var ints = MemoryMarshal.Cast<byte, int>(source);
                var divisor32 = divisor / (float)Scale32;
                for (var frame = 0; frame < frames; ++frame)
                {
                    // A double sum holds 32-bit samples across many channels, where an int sum
                    // would overflow with just two full-scale samples.
                    double sum = 0;
                    var base_ = frame * channels;
                    for (var channel = 0; channel < channels; ++channel)
                    {
                        sum += ints[base_ + channel];
                    }

                    // The divisor is a float, so the final value keeps roughly float precision.
                    mono[frame] = (float)(sum * divisor32);
                }

                break;
            default:
                throw new InvalidOperationException($"Unknown sample encoding {format.Encoding}.");
        }
    }

    /// <summary>Decodes bytes of the given encoding into floats, one per sample.</summary>
    /// <param name="encoding">How the samples are stored.</param>
    /// <param name="source">At least <c>samples.Length * </c>the encoding's sample size of
    /// bytes.</param>
    /// <param name="samples">Where the floats are written.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Decode(SampleEncoding encoding, ReadOnlySpan<byte> source, Span<float> samples)
    {
        var count = samples.Length;
        switch (encoding)
        {
            case SampleEncoding.Float32:
                var floats = MemoryMarshal.Cast<byte, float>(source);
                // Float samples are copied unchanged, with no clipping; Slice throws if the source
                // holds fewer than count floats.
                floats.Slice(0, count).CopyTo(samples);
                break;
            case SampleEncoding.Pcm16:
                var shorts = MemoryMarshal.Cast<byte, short>(source);
                for (var index = 0; index < count; ++index)
                {
                    samples[index] = shorts[index] / Scale16;
                }

                break;
            case SampleEncoding.Pcm24:
                for (var index = 0; index < count; ++index)
                {
                    // Each 24-bit sample starts three bytes after the previous one, with no
                    // padding.
                    samples[index] = Read24(source, index * 3) / Scale24;
                }

                break;
            case SampleEncoding.Pcm32:
                var ints = MemoryMarshal.Cast<byte, int>(source);
                for (var index = 0; index < count; ++index)
                {
                    // Dividing by 2^31 maps int.MinValue to exactly -1.0 and int.MaxValue to just
                    // under 1.0.
                    samples[index] = (float)(ints[index] / Scale32);
                }

                break;
            default:
                throw new InvalidOperationException($"Unknown sample encoding {encoding}.");
        }
    }

    /// <summary>Encodes floats into bytes of the given encoding, clipping to full scale.</summary>
    /// <param name="encoding">How the samples are stored.</param>
    /// <param name="samples">The floats.</param>
    /// <param name="destination">Where the bytes are written.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Encode(SampleEncoding encoding, ReadOnlySpan<float> samples, Span<byte> destination)
    {
        switch (encoding)
        {
            case SampleEncoding.Float32:
                var floats = MemoryMarshal.Cast<byte, float>(destination);
                for (var index = 0; index < samples.Length; ++index)
                {
                    // Float endpoints are still clipped to [-1, 1], and NaN is replaced by 0.
                    floats[index] = ClipToFloat(samples[index]);
                }

                break;
            case SampleEncoding.Pcm16:
                // 16-bit output reuses the short-span Encode by viewing the bytes as shorts.
                Encode(samples, MemoryMarshal.Cast<byte, short>(destination));
                break;
            case SampleEncoding.Pcm24:
                for (var index = 0; index < samples.Length; ++index)
                {
                    // Values are clipped to the signed 24-bit range and written low byte first, so
                    // -1 becomes 0xFF, 0xFF, 0xFF.
                    var value = ToInteger(samples[index], Scale24, -(1 << 23), (1 << 23) - 1);
                    var at = index * 3;
                    destination[at] = (byte)value;
                    destination[at + 1] = (byte)(value >> 8);
                    destination[at + 2] = (byte)(value >> 16);
                }

                break;
            case SampleEncoding.Pcm32:
                var ints = MemoryMarshal.Cast<byte, int>(destination);
                for (var index = 0; index < samples.Length; ++index)
                {
                    // ToInteger32 scales in double, because a float cannot hold int.MaxValue
                    // exactly.
                    ints[index] = ToInteger32(samples[index]);
                }

                break;
            default:
                throw new InvalidOperationException($"Unknown sample encoding {encoding}.");
        }
    }

    /// <summary>Decodes 16-bit samples into floats.</summary>
    /// <param name="source">At least <c>samples.Length </c>samples.</param>
    /// <param name="samples">Where the floats are written.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Decode(ReadOnlySpan<short> source, Span<float> samples)
    {
        for (var index = 0; index < samples.Length; ++index)
        {
            // This uses the same 1/32768 scale as the byte decoder, so -32768 becomes exactly
            // -1.0.
            samples[index] = source[index] / Scale16;
        }
    }

    /// <summary>Encodes floats into 16-bit samples, clipping to full scale.</summary>
    /// <param name="samples">The floats.</param>
    /// <param name="destination">At least <c>samples.Length </c>samples; where the samples are
    /// written.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Encode(ReadOnlySpan<float> samples, Span<short> destination)
    {
        for (var index = 0; index < samples.Length; ++index)
        {
            // 1.0 scales to 32768, which clips to 32767, while -1.0 gives -32768.
            destination[index] = (short)ToInteger(samples[index], Scale16, short.MinValue, short.MaxValue);
        }
    }

    /// <summary>Reads one little-endian 24-bit sample's signed value.</summary>
    /// <param name="bytes">The bytes.</param>
    /// <param name="at">Where the sample starts.</param>
    /// <returns>The sample's value as a 24-bit signed integer.</returns>
    private static int Read24(ReadOnlySpan<byte> bytes, int at) =>
        (((bytes[at] << 8) | (bytes[at + 1] << 16) | (bytes[at + 2] << 24)) >> 8);

    /// <summary>Converts a sample to an integer after scaling and clipping.</summary>
    /// <param name="sample">The sample; NaN converts to 0.</param>
    /// <param name="scale">How far 1.0 is from zero, in the integer's scale.</param>
    /// <param name="minimum">The least value the integer may have.</param>
    /// <param name="maximum">The most value the integer may have.</param>
    /// <returns>The integer.</returns>
    private static int ToInteger(float sample, float scale, int minimum, int maximum)
    {
        // NaN would fail both range comparisons and reach the integer cast.
        if (float.IsNaN(sample))
        {
            return 0;
        }

        var value = sample * scale;
        // Clipping is decided before rounding, so out-of-range values never reach the cast.
        // MathF.Round rounds halves to even, so 0.5 becomes 0 and 1.5 becomes 2.
        return value >= maximum ? maximum : value <= minimum ? minimum : (int)MathF.Round(value);
    }

    /// <summary>Converts a sample to a 32-bit integer after scaling and clipping.</summary>
    /// <param name="sample">The sample; NaN converts to 0.</param>
    /// <returns>The integer.</returns>
    private static int ToInteger32(float sample)
    {
        if (float.IsNaN(sample))
        {
            return 0;
        }

        // The product is a double, so 1.0 becomes 2147483648, which is at least int.MaxValue and
        // clips to it.
        var value = sample * Scale32;
        return value >= int.MaxValue ? int.MaxValue : value <= int.MinValue ? int.MinValue : (int)Math.Round(value);
    }

    /// <summary>Clips a sample to the [-1, 1] range a float endpoint expects.</summary>
    /// <param name="sample">The sample; NaN clips to 0.</param>
    /// <returns>The clipped sample.</returns>
    private static float ClipToFloat(float sample)
    {
        if (float.IsNaN(sample))
        {
            return 0;
        }

        // Infinities clip to 1 or -1 through the same comparisons.
        return sample > 1 ? 1 : sample < -1 ? -1 : sample;
    }
}
