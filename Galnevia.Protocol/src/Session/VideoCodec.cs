/*
 * VideoCodec numbers a single codec, while VideoCodecMask gives one bit per codec; H264 is 1 and
 * Mjpeg is 2 in both.
 */
namespace Galnevia.Protocol.Session;

/// <summary>A video codec.</summary>
public enum VideoCodec : byte
{
    /// <summary>H.264.</summary>
    H264 = 1,

    /// <summary>MJPEG: each frame is sent as a JPEG.</summary>
    Mjpeg = 2,
}

[Flags]
public enum VideoCodecMask : byte
{
    None = 0b0000_0000,
    H264 = 0b0000_0001,
    Mjpeg = 0b0000_0010
}
