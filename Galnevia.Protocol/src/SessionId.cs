/*
 * Names one session with 16 opaque bytes, held as a Block16. Equality and hashing come from the
 * record struct, so two ids with the same bytes are the same session and the same dictionary key.
 * The text form is Block16's 22-character unpadded base64url, the one spelling TryParse accepts and
 * the one the JSON converter writes. CopyTo and ToArray give the 16 bytes in Block16's big-endian
 * order, the form the handshake, the tickets and the relay compare.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol;

/// <summary>The 16-byte identifier of one session, issued by the directory.</summary>
[JsonConverter(typeof(SessionIdJsonConverter))]
public readonly record struct SessionId
{
    internal SessionId(Block16 value)
    {
        Value = value;
    }

    /// <summary>The id's 16 bytes.</summary>
    internal Block16 Value { get; }

    /// <summary>Writes the 16 bytes to the front of <paramref name="destination"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is shorter than 16 bytes.</exception>
    public void CopyTo(Span<byte> destination) => Value.Write(destination);

    /// <summary>The 16 bytes in a new array.</summary>
    public byte[] ToArray() => Value.ToArray();

    /// <summary>Reads the text <see cref="ToString"/> gives, and nothing else.</summary>
    public static bool TryParse([NotNullWhen(true)] string? text, out SessionId value)
    {
        // A null text fails like any other text that is not 22 characters long.
        if (text is not null && Block16.TryParse(text, out var block))
        {
            value = new SessionId(block);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>The 22-character unpadded base64url text.</summary>
    public override string ToString() => Value.ToText();
}
