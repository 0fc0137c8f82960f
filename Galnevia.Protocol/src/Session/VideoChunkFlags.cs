/*
 * One-byte video chunk flags; All, 7, is the three defined bits together.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum VideoChunkFlags : byte
{
    None = 0b0000_0000,
    Keyframe = 0b0000_0001,
    NalStart = 0b0000_0010,
    NalEnd = 0b0000_0100,

    All = 0b0000_0111
}
