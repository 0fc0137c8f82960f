/*
 * AudioCodec numbers a single codec, while AudioCodecMask gives one bit per codec; Opus is 1 in
 * both.
 */
namespace Galnevia.Protocol.Session;

/// <summary>An audio codec.</summary>
public enum AudioCodec : byte
{
    Opus = 1
}

[Flags]
public enum AudioCodecMask : byte
{
    None = 0b0000_0000,
    Opus = 0b0000_0001,
}
