/*
 * One-byte flags of a camera answer; only bit 0, OnDemand, is defined.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum CameraAnswerFlags : byte
{
    None = 0b0000_0000,
    OnDemand = 0b0000_0001,
}
