using System.Buffers.Binary;
using Galnevia.Host.Platform.Audio;

namespace Galnevia.Tests.HostPlatform;

/// <summary>
/// Device samples through the converter the loopback capture uses: decoding by sample kind and
/// the channel downmix to stereo.
/// </summary>
public class SoundConverterTests
{
    /// <summary>One 48 kHz frame of Float32 samples, converted to the output's shorts.</summary>
    private static short[] ConvertFloatFrame(int channelMask, params float[] channels)
    {
        var converter = new SoundConverter(new SoundFormat(48_000, channels.Length, SoundSampleKind.Float32, channelMask));
        var bytes = new byte[channels.Length * 4];
        for (var i = 0; i < channels.Length; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), channels[i]);
        }
        var output = new short[converter.MaxOutputSamples(1)];
        var written = converter.Convert(bytes, output);
        return output[..written];
    }

    [Fact]
    public void StereoPassesThroughAndMonoGoesToBothSides()
    {
        Assert.Equal([16384, -8192], ConvertFloatFrame(0, 0.5f, -0.25f));
        Assert.Equal([8192, 8192], ConvertFloatFrame(0, 0.25f));
    }

    [Theory]
    // 5.1 by its mask: the centre goes to both sides at -3 dB, the low frequencies to neither.
    [InlineData(0x3F, new[] { 0f, 0f, 0.25f, 0f, 0f, 0f }, 5793, 5793)]
    [InlineData(0x3F, new[] { 0f, 0f, 0f, 0.5f, 0f, 0f }, 0, 0)]
    [InlineData(0x3F, new[] { 0f, 0f, 0f, 0f, 0.25f, 0f }, 5793, 0)]
    // A mask that does not match the channel count is replaced by the default 5.1 layout.
    [InlineData(0x3, new[] { 0f, 0f, 0f, 0f, 0f, 0.25f }, 0, 5793)]
    public void SurroundIsMixedDownByPosition(int mask, float[] channels, int left, int right)
    {
        var stereo = ConvertFloatFrame(mask, channels);

        Assert.Equal(2, stereo.Length);
        Assert.InRange(stereo[0], left - 2, left + 2);
        Assert.InRange(stereo[1], right - 2, right + 2);
    }

    [Fact]
    public void Pcm24IsReadSignExtended()
    {
        var converter = new SoundConverter(new SoundFormat(48_000, 2, SoundSampleKind.Pcm24));
        // -0.5 and +0.25 of full scale, three little-endian bytes each.
        byte[] frame = [0x00, 0x00, 0xC0, 0x00, 0x00, 0x20];
        var output = new short[converter.MaxOutputSamples(1)];

        Assert.Equal(2, converter.Convert(frame, output));
        Assert.Equal([-16384, 8192], output[..2]);
    }
}
