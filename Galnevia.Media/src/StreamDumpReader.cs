/*
 * Reads the header of a stream dump as StreamDumpWriter lays it out: the magic, version 1, the
 * 16-bit width, height, frame rate and flags, the slice count and the encoder's name.
 */
using System.Buffers.Binary;
using System.Text;

namespace Galnevia.Media;

public sealed partial class StreamDumpReader
{
    private static StreamDumpHeader ReadHeader(Stream input)
    {
        Span<byte> block = stackalloc byte[16];
        if (ReadFully(input, block) < block.Length || !block[..4].SequenceEqual(StreamDump.Magic))
            throw new InvalidDataException("This is not a stream dump.");
        var version = BinaryPrimitives.ReadUInt16LittleEndian(block[4..]);
        if (version != StreamDump.Version)
            throw new InvalidDataException($"The dump is of version {version}, this reader reads version {StreamDump.Version}.");
        var width = BinaryPrimitives.ReadUInt16LittleEndian(block[6..]);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(block[8..]);
        if (width == 0 || height == 0)
            throw new InvalidDataException("The dump announces a picture of no size.");
        var name = new byte[block[15]];
        if (ReadFully(input, name) < name.Length)
            throw new InvalidDataException("The dump's header is cut short.");
        return new StreamDumpHeader(width, height, BinaryPrimitives.ReadUInt16LittleEndian(block[10..]),
            (StreamDumpFlags)BinaryPrimitives.ReadUInt16LittleEndian(block[12..]), block[14], Encoding.UTF8.GetString(name));
    }
}
