/*
 * Describes the interleaved sample layout an audio device uses. The SampleEncoding fixes the bytes
 * per sample, and EndpointFormat multiplies that by the channel count to get BlockAlign, which the
 * converters use to turn byte spans into frame counts. Validate rejects rates, channel counts and
 * encodings outside the supported ranges before any buffers are sized from them.
 */
namespace Galnevia.Client.Devices.Audio.Conversion;

/// <summary>How an audio endpoint carries its samples.</summary>
internal enum SampleEncoding
{
    /// <summary>Signed 16-bit integers.</summary>
    Pcm16,

    /// <summary>Signed 24-bit integers, packed at three bytes a sample.</summary>
    Pcm24,

    /// <summary>Signed 32-bit integers.</summary>
    Pcm32,

    /// <summary>32-bit floating point.</summary>
    Float32,
}

/// <summary>The layout of an audio endpoint's interleaved frames.</summary>
/// <param name="SampleRate">The sample rate in Hz, <see cref="MinSampleRate" /> to
/// <see cref="MaxSampleRate" />.</param>
/// <param name="Channels">The channel count, 1 to <see cref="MaxChannels" />.</param>
/// <param name="Encoding">How each sample is stored.</param>
/// <param name="ChannelMask">The device channel mask ordering <paramref name="Channels" />
/// channels, or 0 when it is unknown.</param>
internal readonly record struct EndpointFormat(int SampleRate, int Channels, SampleEncoding Encoding,
    int ChannelMask = 0)
{
    /// <summary>The most channels an endpoint may declare.</summary>
    public const int MaxChannels = 32;

    /// <summary>The least sample rate an endpoint may declare.</summary>
    public const int MinSampleRate = 4000;

    /// <summary>The most sample rate an endpoint may declare.</summary>
    public const int MaxSampleRate = 768000;

    /// <summary>The bytes one sample occupies.</summary>
    public int BytesPerSample => Encoding switch
    {
        SampleEncoding.Pcm16 => 2,
        SampleEncoding.Pcm24 => 3,
        SampleEncoding.Pcm32 => 4,
        SampleEncoding.Float32 => 4,
        _ => throw new InvalidOperationException($"Unknown sample encoding {Encoding}."),
    };

    /// <summary>The bytes one frame (one sample in each channel) occupies.</summary>
    public int BlockAlign => Channels * BytesPerSample;

    /// <summary>Confirms that these numbers describe a format an engine could actually carry.
    /// </summary>
    public void Validate()
    {
        // Both bounds are inclusive: 4000 and 768000 Hz pass, while 3999 or 0 throws.
        if (SampleRate is < MinSampleRate or > MaxSampleRate)
        {
            throw new ArgumentOutOfRangeException(nameof(SampleRate), SampleRate,
                $"The sample rate must be {MinSampleRate} to {MaxSampleRate} Hz.");
        }

        // A channel count of 0 would make BlockAlign 0 and frame counts divide by zero, so it is
        // rejected along with anything above 32.
        if (Channels is < 1 or > MaxChannels)
        {
            throw new ArgumentOutOfRangeException(nameof(Channels), Channels,
                $"The channel count must be 1 to {MaxChannels}.");
        }

        // A cast such as (SampleEncoding)7 gets past the type system but has no defined size, so
        // it is caught here rather than in BytesPerSample.
        if (!Enum.IsDefined(Encoding))
        {
            throw new ArgumentOutOfRangeException(nameof(Encoding), Encoding, "Unknown sample encoding.");
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var encoding = Encoding switch
        {
            SampleEncoding.Pcm16 => "16-bit",
            SampleEncoding.Pcm24 => "24-bit",
            SampleEncoding.Pcm32 => "32-bit",
            SampleEncoding.Float32 => "32-bit float",
            _ => Encoding.ToString(),
        };
        // For 48000 Hz, two channels and Float32 this gives "48000 Hz, 2 channels, 32-bit float";
        // a single channel uses the singular.
        return $"{SampleRate} Hz, {Channels} {(Channels == 1 ? "channel" : "channels")}, {encoding}";
    }
}
