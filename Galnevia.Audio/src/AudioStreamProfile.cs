/*
 * Describes one encoded stream as an immutable record, with two ready-made presets: mono voice and
 * stereo sound. Every frame size is derived from its PcmFormat and the fixed 20 ms frame. For
 * Voice that is 960 samples per channel, 960 samples and 1920 bytes per frame. For Sound it is 960
 * per channel, 1920 interleaved samples and 3840 bytes. Both frames last 20000 µs. Nothing is
 * checked when the values are set; Validate throws ArgumentOutOfRangeException on the first bad
 * value, in the order written.
 */
namespace Galnevia.Audio;

/// <summary>
/// 20 ms frames of mono voice or full-band stereo sound, with the encoder and FEC settings.
/// </summary>
public sealed record AudioStreamProfile
{
    /// <summary>Frame length in milliseconds.</summary>
    public const int FrameMilliseconds = 20;

    /// <summary>Largest packet, in bytes.</summary>
    public const int MaxPacketBytes = 1100;

    /// <summary>48 kHz mono at 32 kbit/s with in-band FEC.</summary>
    public static AudioStreamProfile Voice { get; } = new()
    {
        Name = "Voice",
        Format = new PcmFormat(48000, 1),
        BitrateBps = 32000,
        Application = CodecApplication.Voice,
        Complexity = 5,
        InbandFec = true,
        ExpectedLossPercent = 10,
    };

    /// <summary>48 kHz stereo at 96 kbit/s for sound effects.</summary>
    public static AudioStreamProfile Sound { get; } = new()
    {
        Name = "Sound",
        Format = new PcmFormat(48000, 2),
        BitrateBps = 96000,
        Application = CodecApplication.Audio,
        Complexity = 7,
        InbandFec = false,
        ExpectedLossPercent = 0,
    };

    /// <summary>Stream name, for logging.</summary>
    public required string Name { get; init; }

    /// <summary>Sample format.</summary>
    public required PcmFormat Format { get; init; }

    /// <summary>Target bit rate, bit/s.</summary>
    public required int BitrateBps { get; init; }

    /// <summary>Optimisation the encoder is set for.</summary>
    public required CodecApplication Application { get; init; }

    /// <summary>Encoder quality and cost, 0 to 10.</summary>
    public required int Complexity { get; init; }

    /// <summary>Constrained variable bit rate. On by default.</summary>
    public bool ConstrainedVbr { get; init; } = true;

    /// <summary>In-band forward error correction.</summary>
    public bool InbandFec { get; init; }

    /// <summary>Expected loss, sizes the redundancy when FEC is on.</summary>
    public int ExpectedLossPercent { get; init; }

    /// <summary>Samples per channel in one frame.</summary>
    public int FrameSamplesPerChannel => Format.SamplesPerChannel(FrameMilliseconds);

    /// <summary>Interleaved samples in one frame.</summary>
    public int FrameSamples => Format.Samples(FrameMilliseconds);

    /// <summary>Bytes in one frame of 16-bit PCM.</summary>
    public int FrameBytes => FrameSamples * PcmFormat.BytesPerSample;

    /// <summary>Microseconds in one frame.</summary>
    public long FrameMicros => (long)FrameMilliseconds * 1000;

    /// <summary>Checks the parameters, throws rather than silently clamping.</summary>
    public void Validate()
    {
        // The channel count and a positive rate are checked before the 48 kHz rule, so a bad shape
        // reports its own field rather than the rate.
        Format.Validate();
        if (Format.SampleRate != 48000)
        {
            throw new ArgumentOutOfRangeException(nameof(Format), Format, "Only 48 kHz is supported.");
        }

        // Both ends are inclusive, and the presets' 32000 and 96000 fall inside.
        if (BitrateBps is < 6000 or > 510000)
        {
            throw new ArgumentOutOfRangeException(nameof(BitrateBps), BitrateBps, "The bit rate must be 6000 to 510000 bit/s.");
        }

        // Inclusive range; Voice uses 5 and Sound 7.
        if (Complexity is < 0 or > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(Complexity), Complexity, "The complexity must be 0 to 10.");
        }

        // Checked even when InbandFec is off, so Sound's 0 must still lie in range.
        if (ExpectedLossPercent is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(ExpectedLossPercent), ExpectedLossPercent, "The expected loss must be 0 to 100 percent.");
        }

        // Catches values cast from an integer that names no member of the enum.
        if (!Enum.IsDefined(Application))
        {
            throw new ArgumentOutOfRangeException(nameof(Application), Application, "Unknown application.");
        }
    }
}
