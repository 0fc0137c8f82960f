// Stands in for the SharpIpp package (not served here): the RFC 8010 binary encoding of IPP
// messages, written from the RFC. A message is version (2 bytes), operation-id or status-code (2),
// request-id (4), then attribute groups, each a delimiter tag followed by its attributes (value
// tag, name-length, name, value-length, value; a name-length of 0 adds a value to the attribute
// before), then the end-of-attributes tag; in a request the document data follows.
using System.Buffers.Binary;
using System.Text;
using SharpIpp.Protocol.Models;

namespace SharpIpp.Protocol;

/// <summary>Reads and writes the attribute part of IPP messages.</summary>
public static class IppProtocol
{
    /// <summary>Name-length and value-length are signed shorts on the wire.</summary>
    private const int MaxFieldLength = short.MaxValue;

    /// <summary>
    /// Reads one message up to and including its end-of-attributes tag, and no byte further: the
    /// stream is left at the document data.
    /// </summary>
    /// <param name="stream">The stream the message is read from.</param>
    /// <param name="maxBytes">The most bytes the attribute part may take.</param>
    /// <param name="maxAttributes">The most attribute values the message may hold.</param>
    /// <param name="cancellationToken">Stops the read.</param>
    /// <exception cref="IppDecodeException">The message is malformed, ends early or passes a bound.</exception>
    public static async Task<IppMessage> ReadMessageAsync(
        Stream stream, int maxBytes = int.MaxValue, int maxAttributes = int.MaxValue,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var reader = new Reader(stream, maxBytes, cancellationToken);
        var header = await reader.ReadAsync(8).ConfigureAwait(false);
        var message = new IppMessage
        {
            Version = new IppVersion(header[0], header[1]),
            Code = BinaryPrimitives.ReadInt16BigEndian(header.AsSpan(2)),
            RequestId = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)),
        };

        IppSection? section = null;
        string? lastName = null;
        var count = 0;
        while (true)
        {
            var tag = (await reader.ReadAsync(1).ConfigureAwait(false))[0];
            if (tag == (byte)SectionTag.EndOfAttributes)
            {
                return message;
            }

            if (tag < 0x10)
            {
                // 0x00 is reserved; the other delimiters open a group, even the ones this model
                // has no name for.
                if (tag == 0x00)
                {
                    throw new IppDecodeException("The reserved delimiter tag 0x00 was found.");
                }

                section = new IppSection((SectionTag)tag);
                message.Sections.Add(section);
                lastName = null;
                continue;
            }

            if (section is null)
            {
                throw new IppDecodeException("An attribute stands before the first attribute group.");
            }

            if (++count > maxAttributes)
            {
                throw new IppDecodeException($"The message holds more than {maxAttributes} attribute values.");
            }

            if (tag == 0x7F)
            {
                throw new IppDecodeException("Extended value tags are not supported.");
            }

            var name = Encoding.UTF8.GetString(await reader.ReadFieldAsync().ConfigureAwait(false));
            if (name.Length == 0)
            {
                // An additional value: it belongs to the attribute before it in the same group.
                name = lastName ?? throw new IppDecodeException("An additional value has no attribute before it.");
            }

            var value = await reader.ReadFieldAsync().ConfigureAwait(false);
            section.Attributes.Add(new IppAttribute((Tag)tag, name, DecodeValue((Tag)tag, value)));
            lastName = name;
        }
    }

    /// <summary>Writes the attribute part of a message, ending with the end-of-attributes tag.</summary>
    /// <exception cref="ArgumentException">A name or value is too long, or a value does not fit its tag.</exception>
    public static void Write(IppMessage message, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(stream);
        var buffer = new List<byte>(1024) { message.Version.Major, message.Version.Minor };
        AddInt16(buffer, message.Code);
        AddInt32(buffer, message.RequestId);
        foreach (var section in message.Sections)
        {
            buffer.Add((byte)section.Tag);
            string? lastName = null;
            foreach (var attribute in section.Attributes)
            {
                buffer.Add((byte)attribute.Tag);
                // The values of one attribute stand together, the later ones without a name.
                AddField(buffer, attribute.Name == lastName ? [] : Encoding.UTF8.GetBytes(attribute.Name));
                AddField(buffer, EncodeValue(attribute));
                lastName = attribute.Name;
            }
        }

        buffer.Add((byte)SectionTag.EndOfAttributes);
        stream.Write(buffer.ToArray());
    }

    private static object? DecodeValue(Tag tag, byte[] value)
    {
        switch (tag)
        {
            case Tag.Integer:
            case Tag.Enum:
                Expect(tag, value, 4);
                return BinaryPrimitives.ReadInt32BigEndian(value);
            case Tag.Boolean:
                Expect(tag, value, 1);
                return value[0] switch
                {
                    0 => false,
                    1 => true,
                    _ => throw new IppDecodeException("A boolean is neither 0 nor 1."),
                };
            case Tag.DateTime:
                Expect(tag, value, 11);
                return DecodeDateTime(value);
            case Tag.Resolution:
                Expect(tag, value, 9);
                return new Resolution(
                    BinaryPrimitives.ReadInt32BigEndian(value),
                    BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(4)),
                    (ResolutionUnit)(sbyte)value[8]);
            case Tag.RangeOfInteger:
                Expect(tag, value, 8);
                return new IntegerRange(
                    BinaryPrimitives.ReadInt32BigEndian(value),
                    BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(4)));
            case Tag.TextWithLanguage:
            case Tag.NameWithLanguage:
                return DecodeWithLanguage(value);
            case Tag.BegCollection:
            case Tag.EndCollection:
                return null;
        }

        var code = (byte)tag;
        if (code < 0x20)
        {
            // Out-of-band values (unsupported, unknown, no-value, ...) carry no value.
            return null;
        }

        // 0x40 to 0x5F are character strings; the rest is octets this model keeps as they are.
        return code is >= 0x40 and <= 0x5F ? Encoding.UTF8.GetString(value) : value;
    }

    private static byte[] EncodeValue(IppAttribute attribute)
    {
        switch (attribute.Value)
        {
            case null:
                return [];
            case int number:
                var integer = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(integer, number);
                return integer;
            case bool flag:
                return [flag ? (byte)1 : (byte)0];
            case string text:
                return Encoding.UTF8.GetBytes(text);
            case byte[] octets:
                return octets;
            case DateTimeOffset time:
                return EncodeDateTime(time);
            case Resolution resolution:
                var resolutionBytes = new byte[9];
                BinaryPrimitives.WriteInt32BigEndian(resolutionBytes, resolution.Width);
                BinaryPrimitives.WriteInt32BigEndian(resolutionBytes.AsSpan(4), resolution.Height);
                resolutionBytes[8] = (byte)(sbyte)resolution.Units;
                return resolutionBytes;
            case IntegerRange range:
                var rangeBytes = new byte[8];
                BinaryPrimitives.WriteInt32BigEndian(rangeBytes, range.Lower);
                BinaryPrimitives.WriteInt32BigEndian(rangeBytes.AsSpan(4), range.Upper);
                return rangeBytes;
            case StringWithLanguage withLanguage:
                var bytes = new List<byte>();
                AddField(bytes, Encoding.UTF8.GetBytes(withLanguage.Language));
                AddField(bytes, Encoding.UTF8.GetBytes(withLanguage.Value));
                return bytes.ToArray();
            default:
                throw new ArgumentException(
                    $"The value of '{attribute.Name}' has a type IPP cannot carry: {attribute.Value.GetType().Name}.");
        }
    }

    /// <summary>RFC 2579 DateAndTime: year, month, day, hour, minute, second, deci-second, then the
    /// offset from UTC as a sign, hours and minutes.</summary>
    private static byte[] EncodeDateTime(DateTimeOffset time)
    {
        var value = new byte[11];
        BinaryPrimitives.WriteUInt16BigEndian(value, (ushort)time.Year);
        value[2] = (byte)time.Month;
        value[3] = (byte)time.Day;
        value[4] = (byte)time.Hour;
        value[5] = (byte)time.Minute;
        value[6] = (byte)time.Second;
        value[7] = (byte)(time.Millisecond / 100);
        var offset = time.Offset.Duration();
        value[8] = time.Offset < TimeSpan.Zero ? (byte)'-' : (byte)'+';
        value[9] = (byte)offset.Hours;
        value[10] = (byte)offset.Minutes;
        return value;
    }

    private static DateTimeOffset DecodeDateTime(byte[] value)
    {
        if (value[8] is not ((byte)'+' or (byte)'-') || value[9] > 14 || value[10] > 59)
        {
            throw new IppDecodeException("A dateTime has an invalid offset from UTC.");
        }

        var offset = new TimeSpan(value[9], value[10], 0);
        try
        {
            return new DateTimeOffset(
                BinaryPrimitives.ReadUInt16BigEndian(value), value[2], value[3], value[4], value[5],
                // A second of 60 is a leap second, which DateTimeOffset cannot hold.
                Math.Min((int)value[6], 59), value[7] * 100,
                value[8] == (byte)'-' ? -offset : offset);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new IppDecodeException("A dateTime is not a valid date and time.");
        }
    }

    private static StringWithLanguage DecodeWithLanguage(byte[] value)
    {
        // Two length-prefixed fields: the natural language, then the text.
        if (value.Length < 2)
        {
            throw new IppDecodeException("A value with language is too short.");
        }

        var languageLength = BinaryPrimitives.ReadUInt16BigEndian(value);
        var textAt = 2 + languageLength;
        if (value.Length < textAt + 2
            || value.Length != textAt + 2 + BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(textAt)))
        {
            throw new IppDecodeException("A value with language does not add up to its length.");
        }

        return new StringWithLanguage(
            Encoding.UTF8.GetString(value, 2, languageLength),
            Encoding.UTF8.GetString(value, textAt + 2, value.Length - textAt - 2));
    }

    private static void Expect(Tag tag, byte[] value, int length)
    {
        if (value.Length != length)
        {
            throw new IppDecodeException($"A {tag} value has {value.Length} bytes instead of {length}.");
        }
    }

    private static void AddField(List<byte> buffer, byte[] field)
    {
        if (field.Length > MaxFieldLength)
        {
            throw new ArgumentException($"An IPP name or value is longer than {MaxFieldLength} bytes.");
        }

        AddInt16(buffer, (short)field.Length);
        buffer.AddRange(field);
    }

    private static void AddInt16(List<byte> buffer, short value)
    {
        buffer.Add((byte)(value >> 8));
        buffer.Add((byte)value);
    }

    private static void AddInt32(List<byte> buffer, int value)
    {
        AddInt16(buffer, (short)(value >> 16));
        AddInt16(buffer, (short)value);
    }

    /// <summary>Exact reads from the stream, counted against the byte bound.</summary>
    private sealed class Reader(Stream stream, int maxBytes, CancellationToken cancellationToken)
    {
        private long _read;

        public async ValueTask<byte[]> ReadAsync(int length)
        {
            _read += length;
            if (_read > maxBytes)
            {
                throw new IppDecodeException($"The attributes take more than {maxBytes} bytes.");
            }

            var bytes = new byte[length];
            try
            {
                await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            }
            catch (EndOfStreamException)
            {
                throw new IppDecodeException("The message ends before its end-of-attributes tag.");
            }

            return bytes;
        }

        /// <summary>A signed-short length, then that many bytes.</summary>
        public async ValueTask<byte[]> ReadFieldAsync()
        {
            var length = BinaryPrimitives.ReadInt16BigEndian(await ReadAsync(2).ConfigureAwait(false));
            if (length < 0)
            {
                throw new IppDecodeException("A name or value has a negative length.");
            }

            return length == 0 ? [] : await ReadAsync(length).ConfigureAwait(false);
        }
    }
}
