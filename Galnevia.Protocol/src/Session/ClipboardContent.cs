/*
 * Holds one clipboard clip of text, a CF_DIB image or both, and converts it to and from a wire
 * form. Encode lays the parts out as a counted list of kind, length and bytes entries, then
 * prefixes a method byte and the packed length, choosing Brotli only when it shrinks a form over
 * 512 bytes by at least a sixteenth. TryDecode reverses this and checks the declared length first,
 * while TryUnpack walks the entries, validating text as strict UTF-8 and images through
 * ImageLength. Every path maps a clip with neither part to the shared Empty.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// One clip: the value the control channel's <see cref="ClipboardMessage"/>
/// carries and the unit both directions synchronize as. CF_UNICODETEXT and the
/// uncompressed device-independent bitmap (CF_DIB) of one copy always travel
/// together, so a paste finds whichever one the target asks for; either part
/// may be absent, but not both (an empty clip is no clip).
/// </summary>
/// <remarks>
/// <para>
/// The packed form is tagged, not positional: a count of entries, each a kind,
/// a length and its bytes. Kinds a peer does not know are skipped.
/// </para>
/// <para>
/// The binary form is what a clip is carried as, compressed when that pays
/// off. It is confined to <see cref="Encode"/> and <see cref="TryDecode"/>.
/// </para>
/// </remarks>
public sealed class ClipboardContent
{
    /// <summary>A clip's packed form is capped here, on both sides.</summary>
    public const int MaxPackedBytes = 64 * 1024 * 1024;

    /// <summary>
    /// The largest encoded form: header plus largest stored packed form.
    /// </summary>
    public const int MaxEncodedBytes = EncodedHeaderSize + MaxPackedBytes;

    /// <summary>
    /// Both are a one-byte tag, the compression method or the entry kind, followed by a 32-bit
    /// length.
    /// </summary>
    private const int EncodedHeaderSize = 1 + 4;
    private const int EntryHeaderSize = 1 + 4;

    // Compression spends its bytes where the savings are: short forms are
    // small to send whole and are not worth the CPU.
    private const int CompressAbove = 512;
    /// <summary>
    /// Quality 3 on Brotli's 0 to 11 scale and a window of 2^22 bytes; only the encoder takes them.
    /// </summary>
    private const int BrotliQuality = 3;
    private const int BrotliWindow = 22;

    private const byte NoCompression = 0;
    private const byte Brotli = 1;

    /// <summary>The single empty clip. Shared instead of allocating one per failed parse.</summary>
    public static ClipboardContent Empty { get; } =
        new(null, ReadOnlyMemory<byte>.Empty);

    /// <summary>
    /// The constructor is private: Empty, the factories and TryUnpack are its only callers, and
    /// they keep the rules that a clip with neither part is Empty and that a present image has
    /// passed IsWellFormedImage.
    /// </summary>
    private ClipboardContent(string? text, ReadOnlyMemory<byte> image)
    {
        Text = text;
        Image = image;
    }

    /// <summary>
    /// Unicode text, or null when the clip carries none. <see cref="FromText"/>
    /// maps the empty string to the empty clip, so a copy's empty text and no
    /// text coincide here.
    /// </summary>
    public string? Text { get; }

    /// <summary>
    /// CF_DIB of the clip: the bitmap information header followed by the bits
    /// with no BITMAPFILEHEADER. Already-encoded image formats (PNG and the
    /// like) are deliberately not what a clip holds.
    /// </summary>
    public ReadOnlyMemory<byte> Image { get; }

    /// <summary>Whether the clip carries nothing at all.</summary>
    public bool IsEmpty => Text is null && Image.IsEmpty;

    /// <summary>A clip with text and no image.</summary>
    /// <param name="text">May be empty, which makes the clip empty.</param>
    public static ClipboardContent FromText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.Length == 0 ? Empty : new ClipboardContent(text, ReadOnlyMemory<byte>.Empty);
    }

    /// <summary>
    /// A clip with an image and no text. The bytes must be a well-formed
    /// CF_DIB; a malformed one fails here rather than on a native clipboard
    /// later.
    /// </summary>
    public static ClipboardContent FromImage(ReadOnlyMemory<byte> image)
    {
        // An empty span fails too, since ImageLength needs at least 40 bytes, so FromImage never
        // returns Empty.
        if (!IsWellFormedImage(image.Span))
        {
            throw new ArgumentException(
                "The bytes are not an uncompressed device-independent bitmap.", nameof(image));
        }

        return new ClipboardContent(null, image);
    }

    /// <summary>
    /// A clip from either part; both absent yields <see cref="Empty"/>. The
    /// image obeys <see cref="FromImage"/>'s contract, empty again allowed.
    /// </summary>
    public static ClipboardContent From(string? text, ReadOnlyMemory<byte> image)
    {
        if (!image.IsEmpty && !IsWellFormedImage(image.Span))
        {
            throw new ArgumentException(
                "The bytes are not an uncompressed device-independent bitmap.", nameof(image));
        }

        // Empty text counts as absent, as in FromText, so From("", empty) and From(null, empty)
        // both give the shared Empty.
        text = string.IsNullOrEmpty(text) ? null : text;
        return text is null && image.IsEmpty ? Empty : new ClipboardContent(text, image);
    }

    /// <summary>
    /// Bytes this clip takes in its packed form: the count of entries (1)
    /// followed by each present entry's kind (1), length (4) and payload.
    /// </summary>
    public long PackedLength =>
        1
        + (Text is null ? 0 : EntryHeaderSize + Encoding.UTF8.GetByteCount(Text))
        + (Image.IsEmpty ? 0 : EntryHeaderSize + Image.Length);

    /// <summary>Whether the clip's packed form fits a session's bounds.</summary>
    public bool FitsInSession => PackedLength <= MaxPackedBytes;

    /// <summary>Whether the two clips carry the same content.</summary>
    public bool SameAs(ClipboardContent? other) =>
        other is not null
        && string.Equals(Text, other.Text, StringComparison.Ordinal)
        && Image.Span.SequenceEqual(other.Image.Span);

    /// <summary>
    /// Packs the clip for the wire: Brotli when it is large enough for
    /// compression to matter and saves enough, raw otherwise.
    /// </summary>
    public byte[] Encode()
    {
        // PackedLength is a long; checking it against the 64 MiB cap first keeps the int cast
        // below and the 32-bit length fields in range.
        if (!FitsInSession)
        {
            throw new InvalidOperationException(
                $"A clip carries at most {MaxPackedBytes} bytes.");
        }

        var length = (int)PackedLength;
        var packed = new byte[length];
        var writer = new SpanWriter(packed);
        // The entry count is 0, 1 or 2; the empty clip packs to the single byte 0 and encodes to
        // 0, 1, 0, 0, 0, 0, which TryDecode turns back into Empty.
        writer.U8((byte)((Text is null ? 0 : 1) + (Image.IsEmpty ? 0 : 1)));
        if (Text is not null)
        {
            var text = Encoding.UTF8.GetByteCount(Text);
            writer.U8((byte)ClipboardContentType.Text);
            writer.U32((uint)text);
            Encoding.UTF8.GetBytes(Text, writer.Reserve(text));
        }
        if (!Image.IsEmpty)
        {
            writer.U8((byte)ClipboardContentType.Image);
            writer.U32((uint)Image.Length);
            writer.Bytes(Image.Span);
        }

        // Forms of 512 bytes or less always go raw. For a packed length of 1600 the limit is 1600
        // - 1600 / 16 = 1500: a 1500-byte Brotli result is kept, a 1501-byte one is not.
        if (length > CompressAbove)
        {
            // The output starts after the five header bytes and is sized to Brotli's worst-case
            // bound for this input.
            var compressed = new byte[EncodedHeaderSize + BrotliEncoder.GetMaxCompressedLength(length)];

            // Compression has to save at least a sixteenth, or the clip goes raw.
            if (BrotliEncoder.TryCompress(
                    packed, compressed.AsSpan(EncodedHeaderSize), out var written, BrotliQuality, BrotliWindow)
                && written <= length - length / 16)
            {
                compressed[0] = Brotli;
                BinaryPrimitives.WriteUInt32LittleEndian(compressed.AsSpan(1), (uint)length);
                // The header stores the uncompressed packed length, which TryDecode uses to size
                // and verify its output; the array is trimmed to the bytes Brotli wrote.
                return compressed[..(EncodedHeaderSize + written)];
            }
        }

        var encoded = new byte[EncodedHeaderSize + length];
        encoded[0] = NoCompression;
        BinaryPrimitives.WriteUInt32LittleEndian(encoded.AsSpan(1), (uint)length);
        packed.CopyTo(encoded.AsSpan(EncodedHeaderSize));
        return encoded;
    }

    /// <summary>
    /// Rebuilds a clip from its encoded form, defensively throughout: the form
    /// arrived on the wire. Malformed input yields false and the empty clip.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> encoded, out ClipboardContent content)
    {
        content = Empty;

        if (encoded.Length < EncodedHeaderSize)
        {
            return false;
        }

        var method = encoded[0];
        var length = BinaryPrimitives.ReadUInt32LittleEndian(encoded[1..]);
        // Encode never declares zero, since a packed form holds at least its count byte, and the
        // 64 MiB cap bounds the buffer allocated below before any Brotli data is read.
        if (length is < 1 or > MaxPackedBytes)
        {
            return false;
        }

        var body = encoded[EncodedHeaderSize..];
        byte[]? packed = null;
        switch (method)
        {
            case NoCompression:
                if (body.Length != length)
                {
                    return false;
                }
                break;
            case Brotli:
                packed = new byte[length];
                try
                {
                    // The declared count holds the full output, and only that
                    // much output, or this is not the clip the peer sent.
                    if (!BrotliDecoder.TryDecompress(body, packed, out var written) || written != length)
                    {
                        return false;
                    }
                }
                catch (Exception exception) when (
                    exception is InvalidOperationException or IOException)
                {
                    return false;
                }
                break;
            default:
                return false;
        }

        // A raw body is copied out of the span because an unpacked image is kept as a slice of
        // this array.
        return TryUnpack(packed ?? body.ToArray(), out content);
    }

    /// <summary>
    /// Whether the bytes are one decodable CF_DIB: the header decodes, the
    /// geometry is supported, and the whole bit area is present.
    /// </summary>
    public static bool IsWellFormedImage(ReadOnlySpan<byte> dib) => ImageLength(dib) > 0;

    /// <summary>
    /// The complete encoding's length — header, colour masks and palette
    /// included — or <c>-1</c> when <paramref name="dib"/> is not an
    /// uncompressed (or BI_BITFIELDS) bitmap of a supported geometry, or is
    /// short of its declared bit area. Both bottom-up (positive) and top-down
    /// (negative) heights are accepted.
    /// </summary>
    public static int ImageLength(ReadOnlySpan<byte> dib)
    {
        // Every field read below lies within the first 40 bytes, the size of the smallest accepted
        // header.
        if (dib.Length < 40)
        {
            return -1;
        }

        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(dib);
        var width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
        var planes = BinaryPrimitives.ReadUInt16LittleEndian(dib[12..]);
        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(dib[16..]);
        // Offset 32 is biClrUsed, the palette count, where 0 means the default for the bit depth.
        var colors = BinaryPrimitives.ReadUInt32LittleEndian(dib[32..]);

        // 40 is BITMAPINFOHEADER; 52/56 (v2/v3), 108 (v4) and 124 (v5) hold
        // the colour masks inside the header itself.
        if (headerSize is not (40 or 52 or 56 or 108 or 124) || headerSize > dib.Length
            || planes != 1
            || width is < 1 or > 32768
            || height is 0 or int.MinValue || Math.Abs(height) > 32768
            || bitCount is not (1 or 4 or 8 or 16 or 24 or 32))
        {
            // The int.MinValue test comes before Math.Abs because Math.Abs throws on it.
            return -1;
        }

        long extraMasks;
        if (compression == 0)
        {
            extraMasks = 0;
        }
        else if (compression == 3 && bitCount is 16 or 32)
        {
            // BI_BITFIELDS: three red/green/blue DWORDs follow a plain
            // 40-byte header; the larger headers already contain them.
            extraMasks = headerSize == 40 ? 3L * 4 : 0;
        }
        else
        {
            // No other compression, BI_JPEG/BI_PNG included.
            return -1;
        }

        // At 8 bits or fewer a count of 0 means a full palette, e.g. 256 entries at 8 bits; deeper
        // bitmaps carry only the declared entries.
        var paletteColors = bitCount <= 8
            ? colors == 0 ? 1L << bitCount : colors
            : colors;
        // The cap is 2^bitCount entries up to 8 bits and 256 above, which keeps the palette term
        // small.
        if (paletteColors > (bitCount <= 8 ? 1 << bitCount : 256))
        {
            return -1;
        }

        // Rows are padded to whole 32-bit words: a 3-pixel 24-bit row is (72 + 31) / 32 * 4 = 12
        // bytes, and with a 40-byte header and height 2 the total is 40 + 24 = 64. The 32768
        // limits and long arithmetic keep this from overflowing.
        var stride = ((width * (long)bitCount) + 31) / 32 * 4;
        var bits = stride * Math.Abs((long)height);
        var total = headerSize + extraMasks + (paletteColors * 4) + bits;
        // Trailing bytes past the total are accepted; when the total fits, it is at most
        // dib.Length, so the int cast cannot overflow.
        return total > dib.Length ? -1 : (int)total;
    }

    /// <summary>
    /// Rebuilds and validates a clip from its packed form. A second entry of a
    /// kind already seen is skipped: the first one wins.
    /// </summary>
    private static bool TryUnpack(ReadOnlyMemory<byte> packed, out ClipboardContent content)
    {
        content = Empty;
        var span = packed.Span;
        // Index 0 exists because TryDecode only passes forms whose declared length is at least 1.
        var entries = span[0];
        var offset = 1;
        string? text = null;
        var image = ReadOnlyMemory<byte>.Empty;
        var sawText = false;
        var sawImage = false;

        for (var index = 0; index < entries; index++)
        {
            // Each entry header is bounds-checked first, so a count larger than the entries
            // present fails instead of reading past the end.
            if (span.Length - offset < EntryHeaderSize)
            {
                return false;
            }

            var kind = span[offset];
            var length = BinaryPrimitives.ReadUInt32LittleEndian(span[(offset + 1)..]);
            offset += EntryHeaderSize;
            // The uint length and the int remainder are compared as long, so any 32-bit length is
            // checked before the int casts below.
            if (length > span.Length - offset)
            {
                return false;
            }
            var data = packed.Slice(offset, (int)length);
            offset += (int)length;

            if (kind == (byte)ClipboardContentType.Text && !sawText)
            {
                sawText = true;
                try
                {
                    // The strict codec, not `Encoding.UTF8`'s replacement
                    // fallback: a malformed sequence is dropped rather than
                    // placed on a native clipboard in altered form.
                    var value = StrictUtf8.GetString(data.Span);
                    text = value.Length == 0 ? null : value;
                }
                catch (DecoderFallbackException)
                {
                    // Invalid text still marks text as seen, so a later text entry cannot take its
                    // place.
                    text = null;
                }
            }
            else if (kind == (byte)ClipboardContentType.Image && !sawImage)
            {
                sawImage = true;
                // A malformed image is dropped without failing the clip, so its text survives; a
                // kept image is a slice of packed, not a copy.
                image = IsWellFormedImage(data.Span) ? data : ReadOnlyMemory<byte>.Empty;
            }
            // Unknown kinds are skipped, not failed on: the entry count lets a
            // later peer grow a clip without breaking existing peers.
        }

        // Bytes left after the counted entries fail the form, although unknown kinds inside the
        // count are tolerated.
        if (offset != span.Length)
        {
            return false;
        }

        content = text is null && image.IsEmpty
            ? Empty
            : new ClipboardContent(text, image);
        return true;
    }

    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);
}
