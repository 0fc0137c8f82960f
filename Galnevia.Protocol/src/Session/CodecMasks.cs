/*
 * Maps codec enum values 1 to 8 onto bits 0 to 7 of byte-sized capability masks, for audio and
 * video alike.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Bit-to-enum conversions for the capability masks.</summary>
public static class CodecMasks
{
    /// <summary>The single-bit mask carrying <paramref name="codec"/>.</summary>
    public static AudioCodecMask ToMask(this AudioCodec codec) => (AudioCodecMask)BitOf((byte)codec);

    /// <summary>The single-bit mask carrying <paramref name="codec"/>.</summary>
    public static VideoCodecMask ToMask(this VideoCodec codec) => (VideoCodecMask)BitOf((byte)codec);

    /// <summary>Whether the mask offers <paramref name="codec"/>.</summary>
    public static bool Contains(this AudioCodecMask mask, AudioCodec codec) => ((byte)mask & BitOf((byte)codec)) != 0;

    /// <summary>Whether the mask offers <paramref name="codec"/>.</summary>
    public static bool Contains(this VideoCodecMask mask, VideoCodec codec) => ((byte)mask & BitOf((byte)codec)) != 0;

    /// <summary>
    /// Values outside 1 to 8, zero included, map to no bit, so ToMask gives an empty mask and
    /// Contains is false; codec value 3 gives 1 &lt;&lt; 2 = 4.
    /// </summary>
    private static byte BitOf(byte codec) => codec is < 1 or > 8 ? (byte)0 : (byte)(1 << (codec - 1));
}
