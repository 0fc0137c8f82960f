/*
 * Reads Opus packet headers directly, without decoding, to tell whether a packet carries in-band
 * FEC and whether it is one frame of the profile's size.
 */
using Concentus;
using Concentus.Structs;

namespace Galnevia.Audio.Codec;

/// <summary>
/// Helpers on the bits of an Opus packet that the contract cares about.
/// </summary>
internal static class OpusPacket
{
    /// <summary>
    /// True when the packet carries another packet's frame, so a lost packet can be rebuilt
    /// from the one after it with <see cref="OpusCodec"/>.
    /// </summary>
    public static bool HasInbandFec(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 2)
            return false;

        // RFC 6716, 3.1. An LBRR frame exists only for SILK and Hybrid; only code 0 is read here.
        byte toc = packet[0];
        int configuration = toc >> 3;
        // The top five bits of the TOC byte are the configuration and the low two bits are the
        // frame count code. Configurations 16 and up carry no SILK layer, and only code 0 is
        // accepted.
        if (configuration >= 16 || (toc & 0x03) != 0)
            return false;

        // The FEC flag follows one voice activity flag per SILK frame, and SILK packets of 40
        // and 60 ms hold two and three such frames.
        int offset = configuration < 12 ? (configuration & 0x03) switch { 2 => 2, 3 => 3, _ => 1 } : 1;
        byte bits = packet[1];
        // For a 20 ms SILK configuration the offset is 1, so the mono flag is bit 6 of the second
        // byte. When the stereo bit 0x04 is set, bit 4 is checked as well.
        bool fec = (bits >> (7 - offset) & 1) != 0;
        if ((toc & 0x04) != 0)
            fec |= (bits >> (6 - 2 * offset) & 1) != 0;
        return fec;
    }

    /// <summary>
    /// True when the packet is exactly one frame of the profile, which is what decoding it with
    /// the profile's frame size needs.
    /// </summary>
    public static bool IsOneFrame(ReadOnlySpan<byte> packet, int samplesPerChannel)
    {
        if (packet.IsEmpty || (packet[0] & 0x03) != 0)
            return false;
        try
        {
            return OpusPacketInfo.GetNumSamples(packet, 48000) == samplesPerChannel;
        }
        catch (OpusException)
        {
            return false;
        }
    }
}
