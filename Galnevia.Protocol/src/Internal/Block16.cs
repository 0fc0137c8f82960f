/*
 * Holds 16 opaque bytes as two 64-bit halves and converts them to and from big-endian bytes, a
 * random value and a 22-character unpadded base64url text. Only Read and Write deal with byte
 * order; ToArray, Random, ToText and TryParse all go through them. TryParse accepts exactly the
 * text ToText produces, so every value has a single spelling.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Galnevia.Protocol.Internal;

/// <summary>16 octets whose contents are meaningless to this program. Both the 16-byte identifiers of
/// the program and its session tokens are one of these.</summary>
internal readonly record struct Block16(ulong High, ulong Low)
{
    public const int Size = 16;

    /// <summary>16 octets read as two big-endian halves.</summary>
    public static Block16 Read(ReadOnlySpan<byte> source)
    {
        // Read needs exactly 16 bytes, while Write below accepts a larger destination and fills
        // only its first 16.
        if (source.Length != Size)
        {
            throw new ArgumentException($"Exactly {Size} bytes are required.", nameof(source));
        }

        // High is bytes 0 to 7 and Low is bytes 8 to 15, each big-endian: a first eight bytes of
        // 00 00 00 00 00 00 00 01 give High = 1.
        return new Block16(
            BinaryPrimitives.ReadUInt64BigEndian(source),
            BinaryPrimitives.ReadUInt64BigEndian(source[8..]));
    }

    public void Write(Span<byte> destination)
    {
        if (destination.Length < Size)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        BinaryPrimitives.WriteUInt64BigEndian(destination, High);
        BinaryPrimitives.WriteUInt64BigEndian(destination[8..], Low);
    }

    public byte[] ToArray()
    {
        var result = new byte[Size];
        Write(result);
        return result;
    }

    public static Block16 Random()
    {
        Span<byte> buffer = stackalloc byte[Size];
        RandomNumberGenerator.Fill(buffer);
        return Read(buffer);
    }

    /// <summary>22 characters of unpadded base64url.</summary>
    public const int TextLength = 22;

    /// <summary>Unpadded base64url: letters, digits, <c>-</c> and <c>_</c>, with no <c>=</c> at the end.</summary>
    public string ToText()
    {
        Span<byte> octets = stackalloc byte[Size];
        Write(octets);
        // 16 bytes are 128 bits, which need 22 six-bit characters; the last character carries 2
        // bits of data and 4 unused bits.
        return Base64Url.EncodeToString(octets);
    }

    /// <summary>Accepts only the 22-character unpadded base64url form that <c>ToText()</c> gives, one text
    /// for every value.</summary>
    public static bool TryParse(ReadOnlySpan<char> text, out Block16 value)
    {
        value = default;

        if (text.Length != TextLength)
        {
            return false;
        }

        // two spare octets show whether the text decodes to more than sixteen
        Span<byte> octets = stackalloc byte[Size + 2];
        var converted = Base64Url.DecodeFromChars(text, octets, out var consumed, out var written, isFinalBlock: true);

        // Invalid characters, a decode that stops early or a result other than 16 bytes all fail
        // and leave value at default.
        if (converted != System.Buffers.OperationStatus.Done || consumed != text.Length || written != Size)
        {
            return false;
        }

        // the last character may carry unused bits; encoding again rejects any text but the canonical one
        Span<char> spelt = stackalloc char[TextLength];
        if (!Base64Url.TryEncodeToChars(octets[..Size], spelt, out var charsWritten) || charsWritten != TextLength
            || !spelt.SequenceEqual(text))
        {
            return false;
        }

        value = Read(octets[..Size]);
        return true;
    }
}
