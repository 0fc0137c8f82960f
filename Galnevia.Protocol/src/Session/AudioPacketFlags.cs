/*
 * One-byte flags of an audio packet; only bit 0, Discontinuity, is defined.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum AudioPacketFlags : byte
{
    None = 0b0000_0000,

    /// <summary>The captured audio has a gap between this packet and the one before it.</summary>
    Discontinuity = 0b0000_0001
}
