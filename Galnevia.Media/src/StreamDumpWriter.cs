/*
 * Writes and reads a binary dump of encoded video, all little-endian. The dump is a fixed header
 * (picture size, frame rate, flags, slice count, encoder name) followed by records, each holding a
 * timestamp, a flag byte, an optional new size, a length and the access unit bytes. The writer
 * emits the header in its constructor and appends one record per Write call, with no buffering of
 * its own, so whatever reached the stream is a readable prefix. The reader takes the header when
 * constructed; ReadNext then walks the records in order and turns a short read inside any record
 * into a clean end with IsTruncated set.
 */
using System.Buffers.Binary;
using System.Text;

namespace Galnevia.Media;

/// <summary>
/// Writes access units to a file as they are produced, so that a power cut leaves a dump of
/// what the encoder managed and nothing more.
/// </summary>
public sealed class StreamDumpWriter : IDisposable
{
    /// <summary>
    /// Owned unless _leaveOpen is set; Dispose flushes a borrowed stream and disposes an owned one.
    /// </summary>
    private readonly Stream _output;
    private readonly bool _leaveOpen;
    private bool _disposed;

    public StreamDumpWriter(Stream output, StreamDumpHeader header, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(header);

        // Every check runs before any byte is written, so an invalid header leaves the stream
        // untouched. Sizes and frame rate must fit 16-bit fields, and slices and encoder length
        // must fit single bytes.
        CheckSize(header.Width, header.Height, nameof(header));
        if (header.Fps is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(header), header.Fps, "The frame rate is 0 to 65535.");
        }
        if (header.Slices is < 1 or > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(header), header.Slices, "The number of slices is 1 to 255.");
        }
        // A null name is written with length zero. The 255 limit counts UTF-8 bytes, not
        // characters, so a name with multi-byte characters reaches it sooner.
        var encoder = Encoding.UTF8.GetBytes(header.Encoder ?? "");
        if (encoder.Length > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(header), "The name of the encoder is at most 255 bytes of UTF-8.");
        }

        _output = output;
        _leaveOpen = leaveOpen;

        // Layout: magic at the start, version 1 at offset 4, then width, height, fps and flags as
        // 16-bit values at 6, 8, 10 and 12. Slices go at 14, the name's length at 15 and the name
        // from 16, so a 5-byte name gives a 21-byte header.
        var block = new byte[16 + encoder.Length];
        StreamDump.Magic.CopyTo(block);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(6), (ushort)header.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(8), (ushort)header.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(10), (ushort)header.Fps);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(12), (ushort)header.Flags);
        block[14] = (byte)header.Slices;
        block[15] = (byte)encoder.Length;
        encoder.CopyTo(block, 16);

        output.Write(block);
    }

    public int Records { get; private set; }

    public void Write(ReadOnlySpan<byte> accessUnit, long timestampMicros, bool isKeyframe, int newWidth = 0, int newHeight = 0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // ReadNext enforces the same 64 MiB limit, so anything accepted here can be read back.
        if (accessUnit.Length > StreamDump.MaxRecordBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(accessUnit), accessUnit.Length, "The access unit is too large for the format.");
        }
        // Either side being nonzero signals a resize, and then both must be valid, so passing only
        // newWidth throws.
        var resize = newWidth != 0 || newHeight != 0;
        if (resize)
        {
            CheckSize(newWidth, newHeight, nameof(newWidth));
        }

        // Only the first length bytes go out: 13 without a resize, 17 with one.
        Span<byte> prefix = stackalloc byte[8 + 1 + 4 + 4 + 4];
        BinaryPrimitives.WriteInt64LittleEndian(prefix, timestampMicros);
        // Bit 0 marks a keyframe and bit 1 a size change; ReadNext rejects any other bit.
        prefix[8] = (byte)((isKeyframe ? 1 : 0) | (resize ? 2 : 0));
        var length = 9;
        if (resize)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(prefix[length..], (ushort)newWidth);
            BinaryPrimitives.WriteUInt16LittleEndian(prefix[(length + 2)..], (ushort)newHeight);
            length += 4;
        }
        BinaryPrimitives.WriteUInt32LittleEndian(prefix[length..], (uint)accessUnit.Length);
        length += 4;

        // Prefix and payload are two separate writes; a cut between them leaves a record the
        // reader reports as truncated.
        _output.Write(prefix[..length]);
        _output.Write(accessUnit);
        Records++;
    }

    public void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _output.Flush();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        if (_leaveOpen)
        {
            _output.Flush();
        }
        else
        {
            _output.Dispose();
        }
    }

    /// <summary>
    /// Shared by the header and resize checks; zero is refused because the reader rejects a resize
    /// record with a zero side.
    /// </summary>
    private static void CheckSize(int width, int height, string parameter)
    {
        if (width is < 1 or > ushort.MaxValue || height is < 1 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(parameter, $"{width}x{height}", "A size is 1 to 65535 on each side.");
        }
    }
}

/// <summary>Reads a dump frame by frame, and through a truncated end without complaining.</summary>
public sealed partial class StreamDumpReader : IDisposable
{
    private readonly Stream _input;
    private readonly bool _leaveOpen;

    public StreamDumpReader(Stream input, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(input);
        _input = input;
        _leaveOpen = leaveOpen;
        // If the header can't be read, an owned stream is disposed here, since the caller never
        // gets an object to dispose.
        try
        {
            Header = ReadHeader(input);
        }
        catch
        {
            if (!leaveOpen)
            {
                input.Dispose();
            }
            throw;
        }
    }

    public StreamDumpHeader Header { get; }

    /// <summary>Whether the last record was cut off, which is what losing power means.</summary>
    public bool IsTruncated { get; private set; }

    public static StreamDumpReader Open(string path)
    {
        // FileShare.ReadWrite lets this open a file that another handle still holds open for
        // writing; the reader owns the stream it creates.
        return new StreamDumpReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan));
    }

    /// <summary>
    /// The next complete access unit, or null at the end; ends cleanly if the file has been cut
    /// off in the middle of one.
    /// </summary>
    public StreamDumpRecord? ReadNext()
    {
        // Truncation is sticky: once a record is cut off, every later call returns null without
        // touching the stream.
        if (IsTruncated)
        {
            return null;
        }

        Span<byte> prefix = stackalloc byte[9];
        var read = ReadFully(_input, prefix);
        // Zero bytes at a record boundary is a clean end; one to eight bytes means the cut fell
        // inside the prefix.
        if (read == 0)
        {
            return null;
        }
        if (read < prefix.Length)
        {
            return Truncated();
        }

        var timestamp = BinaryPrimitives.ReadInt64LittleEndian(prefix);
        var flags = prefix[8];
        // Unknown flag bits throw a format error, unlike a short read, which only ends the dump.
        if ((flags & ~3) != 0)
        {
            throw new InvalidDataException($"A record has flags {flags:X2} that this version of the format does not have.");
        }

        var newWidth = 0;
        var newHeight = 0;
        Span<byte> four = stackalloc byte[4];
        if ((flags & 2) != 0)
        {
            if (ReadFully(_input, four) < four.Length)
            {
                return Truncated();
            }
            newWidth = BinaryPrimitives.ReadUInt16LittleEndian(four);
            newHeight = BinaryPrimitives.ReadUInt16LittleEndian(four[2..]);
            if (newWidth == 0 || newHeight == 0)
            {
                throw new InvalidDataException("A record announces a picture of no size.");
            }
        }

        if (ReadFully(_input, four) < four.Length)
        {
            return Truncated();
        }
        var length = BinaryPrimitives.ReadUInt32LittleEndian(four);
        // Keeps the allocation at 64 MiB or less, whatever the length field holds.
        if (length > StreamDump.MaxRecordBytes)
        {
            throw new InvalidDataException($"A record is {length} bytes long, more than the {StreamDump.MaxRecordBytes} the format allows.");
        }

        var data = new byte[(int)length];
        if (ReadFully(_input, data) < data.Length)
        {
            return Truncated();
        }

        return new StreamDumpRecord(timestamp, (flags & 1) != 0, newWidth, newHeight, data);
    }

    public void Dispose()
    {
        if (!_leaveOpen)
        {
            _input.Dispose();
        }
    }

    /// <summary>
    /// Sets the flag and returns null, so ReadNext can end from any point in a record in one
    /// statement.
    /// </summary>
    private StreamDumpRecord? Truncated()
    {
        IsTruncated = true;
        return null;
    }

    /// <summary>Reads until the buffer is full or the stream ends: a single Stream.Read may return less.</summary>
    private static int ReadFully(Stream input, Span<byte> buffer)
    {
        // Returns less than buffer.Length only when the stream ends, which is how ReadNext tells a
        // cut-off record from a whole one.
        var total = 0;
        while (total < buffer.Length)
        {
            var read = input.Read(buffer[total..]);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }
}
