/*
 * Fills a caller-supplied span from the front and mirrors SpanReader. Integers are written
 * little-endian and 16-byte blocks go big-endian through Block16.Write. Blobs and strings follow a
 * 16-bit length, and short strings follow an 8-bit one. Every write goes through Reserve, which
 * advances Position and throws ArgumentException when the span lacks room. Position then gives the
 * number of bytes written.
 */
using System.Buffers.Binary;
using System.Text;

namespace Galnevia.Protocol.Internal;

/// <summary>Writes the little-endian fields of the protocol, its blobs and strings, and 16-byte blocks into a
/// fixed span. The capacity is checked but never grown.</summary>
internal ref struct SpanWriter(Span<byte> destination)
{
    private readonly Span<byte> _destination = destination;
    private int _position;

    public readonly int Position => _position;

    public Span<byte> Reserve(int count)
    {
        // The check runs before Position moves, so a throw leaves Position where it was.
        if (_destination.Length - _position < count)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        var slice = _destination.Slice(_position, count);
        _position += count;
        return slice;
    }

    public void U8(byte value) => Reserve(1)[0] = value;
    public void Bool(bool value) => U8((byte)(value ? 1 : 0));
    public void U16(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), value);
    public void I16(short value) => BinaryPrimitives.WriteInt16LittleEndian(Reserve(2), value);
    public void U32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), value);
    public void I32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
    public void U64(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), value);
    public void Bytes(ReadOnlySpan<byte> value) => value.CopyTo(Reserve(value.Length));
    public void Block16(Block16 value) => value.Write(Reserve(Internal.Block16.Size));

    public void Blob(ReadOnlySpan<byte> value)
    {
        // checked makes a blob over 65,535 bytes throw OverflowException before its length or any
        // of its bytes are written.
        U16(checked((ushort)value.Length));
        Bytes(value);
    }

    public void String(string value)
    {
        var byteCount = Encoding.UTF8.GetByteCount(value);
        // The length counts UTF-8 bytes, not characters: "é" counts 2.
        U16(checked((ushort)byteCount));
        Encoding.UTF8.GetBytes(value.AsSpan(), Reserve(byteCount));
    }

    public void ShortString(string value)
    {
        var byteCount = Encoding.UTF8.GetByteCount(value);
        // A string over 255 UTF-8 bytes throws OverflowException before its length byte is
        // written.
        U8(checked((byte)byteCount));
        Encoding.UTF8.GetBytes(value.AsSpan(), Reserve(byteCount));
    }
}
