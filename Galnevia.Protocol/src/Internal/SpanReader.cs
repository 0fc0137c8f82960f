/*
 * Consumes fields from the front of a byte span. Each Try method takes exactly the bytes its field
 * needs and shrinks what remains. Integers are little-endian, while 16-byte blocks keep the
 * big-endian halves of Block16.Read. A method returns false instead of throwing when bytes run
 * short or a value breaks its limits. A false result can still leave bytes consumed, such as the
 * length prefix of a blob whose length is out of range.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Unicode;

namespace Galnevia.Protocol.Internal;

/// <summary>Reads the little-endian fields of the protocol, its blobs and strings, and 16-byte blocks from the
/// front of a span.</summary>
internal ref struct SpanReader(ReadOnlySpan<byte> data)
{
    private ReadOnlySpan<byte> _rest = data;

    public readonly int Remaining => _rest.Length;
    public readonly ReadOnlySpan<byte> Rest => _rest;

    public bool TryBytes(int count, out ReadOnlySpan<byte> value)
    {
        // A negative count, or a count beyond the unread bytes, fails without consuming anything.
        if (count < 0 || _rest.Length < count)
        {
            value = default;
            return false;
        }

        value = _rest[..count];
        _rest = _rest[count..];
        return true;
    }

    public bool TryU8(out byte value)
    {
        if (!TryBytes(1, out var one))
        {
            value = 0;
            return false;
        }

        value = one[0];
        return true;
    }

    public bool TryBool(out bool value)
    {
        value = false;
        // Only 0 and 1 are accepted; any other byte fails, but it has already been consumed.
        if (!TryU8(out var raw) || raw > 1)
        {
            return false;
        }

        value = raw == 1;
        return true;
    }

    public bool TryU16(out ushort value)
    {
        if (!TryBytes(2, out var bytes))
        {
            value = 0;
            return false;
        }

        value = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        return true;
    }

    public bool TryI16(out short value)
    {
        var result = TryU16(out var raw);
        // The cast reinterprets the bits, so the bytes FF FF read as -1.
        value = (short)raw;
        return result;
    }

    public bool TryU32(out uint value)
    {
        if (!TryBytes(4, out var bytes))
        {
            value = 0;
            return false;
        }

        value = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        return true;
    }

    public bool TryI32(out int value)
    {
        var result = TryU32(out var raw);
        value = (int)raw;
        return result;
    }

    public bool TryU64(out ulong value)
    {
        if (!TryBytes(8, out var bytes))
        {
            value = 0;
            return false;
        }

        value = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        return true;
    }

    public bool TryBlock16(out Block16 value)
    {
        if (!TryBytes(Block16.Size, out var bytes))
        {
            value = default;
            return false;
        }

        // Block16.Read reads its halves big-endian, unlike the little-endian integers of this
        // reader.
        value = Block16.Read(bytes);
        return true;
    }

    public bool TryBlob(int minLength, int maxLength, out ReadOnlySpan<byte> value)
    {
        value = default;
        // A blob is a little-endian 16-bit length followed by that many bytes. With limits 0 to
        // 10, the bytes 03 00 41 42 43 give the value 41 42 43 and consume five bytes.
        return TryU16(out var length) &&
               length >= minLength &&
               length <= maxLength &&
               TryBytes(length, out value);
    }

    public bool TryString(int maxBytes, out string value)
    {
        value = string.Empty;
        // The assignment runs only after the bytes pass UTF-8 validation, so invalid UTF-8 fails
        // instead of decoding to replacement characters. The null test is always true and only
        // lets the decode sit in the chain.
        return TryBlob(0, maxBytes, out var bytes) &&
               Utf8.IsValid(bytes) &&
               (value = Encoding.UTF8.GetString(bytes)) is not null;
    }

    public bool TryShortString(int minBytes, int maxBytes, out string value)
    {
        value = string.Empty;
        // The length here is a single byte, so a maxBytes above 255 has no effect.
        return TryU8(out var length) &&
               length >= minBytes &&
               length <= maxBytes &&
               TryBytes(length, out var bytes) &&
               Utf8.IsValid(bytes) &&
               (value = Encoding.UTF8.GetString(bytes)) is not null;
    }
}
