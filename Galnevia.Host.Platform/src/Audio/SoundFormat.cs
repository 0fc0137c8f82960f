/*
 * Describes a capture format and derives the bytes one frame occupies. Validate rejects rates
 * outside 4000 to 768000 Hz, channel counts outside 1 to 32, and kinds that are not defined enum
 * members. Code that sizes buffers from BlockAlign relies on those bounds.
 */
namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// What a device delivers: rate, layout and how each channel is stored, with
/// the channel mask telling downmixing which channel means what.
/// </summary>
public readonly record struct SoundFormat(
    int SampleRate,
    int Channels,
    SoundSampleKind Kind,
    int ChannelMask = 0)
{
    public const int MinSampleRate = 4000;
    public const int MaxSampleRate = 768000;
    public const int MaxChannels = 32;

    /// <summary>Bytes in one sample of one channel, whatever the kind's container is.</summary>
    public int BytesPerSample => Kind switch
    {
        SoundSampleKind.Pcm16 => 2,
        SoundSampleKind.Pcm24 => 3,

        // Float32 and the 32-bit PCM share the width; only how the bytes are
        // read differs, and that is the converter's business.
        _ => 4,
    };

    /// <summary>One frame: every channel once, which is what "bytes per frame" means.</summary>
    public int BlockAlign => Channels * BytesPerSample;

    /// <summary>
    /// Rejects numbers no device delivers with a clear exception, rather than
    /// letting them mis-size a buffer.
    /// </summary>
    public void Validate()
    {
        // Both bounds are inclusive, so exactly 4000 and exactly 768000 pass.
        if (SampleRate is < MinSampleRate or > MaxSampleRate)
            throw new ArgumentOutOfRangeException(nameof(SampleRate), SampleRate, $"The sample rate must be {MinSampleRate} to {MaxSampleRate}.");

        if (Channels is < 1 or > MaxChannels)
            throw new ArgumentOutOfRangeException(nameof(Channels), Channels, $"The channel count must be 1 to {MaxChannels}.");

        // Catches a value cast into the enum that names no member, which BytesPerSample would
        // otherwise treat as 4 bytes.
        if (!Enum.IsDefined(Kind))
            throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Unknown sample kind.");

        // Any mask is allowed: zero only means the device named no layout.
    }

    /// <summary>
    /// The mask is printed in hexadecimal and shows 0 when the device named no layout.
    /// </summary>
    public override string ToString() => $"{SampleRate} Hz, {Channels} ch, {Kind}, mask 0x{ChannelMask:X}";
}
