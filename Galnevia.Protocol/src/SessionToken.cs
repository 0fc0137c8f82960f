/*
 * Holds one 16-byte session token, the secret a peer shows the rendezvous and relay service for a
 * session, as a Block16. Equality and hashing come from the record struct. The text form is
 * Block16's 22-character unpadded base64url, the one spelling TryParse accepts and the one the JSON
 * converter writes. CopyTo and ToArray give the 16 bytes that the relay compares in fixed time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol;

/// <summary>A 16-byte token that admits a peer of one session to the rendezvous or the relay.</summary>
[JsonConverter(typeof(SessionTokenJsonConverter))]
public readonly record struct SessionToken
{
    internal SessionToken(Block16 value)
    {
        Value = value;
    }

    /// <summary>The token's 16 bytes.</summary>
    internal Block16 Value { get; }

    /// <summary>Writes the 16 bytes to the front of <paramref name="destination"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is shorter than 16 bytes.</exception>
    public void CopyTo(Span<byte> destination) => Value.Write(destination);

    /// <summary>The 16 bytes in a new array.</summary>
    public byte[] ToArray() => Value.ToArray();

    /// <summary>Reads the text <see cref="ToString"/> gives, and nothing else.</summary>
    public static bool TryParse([NotNullWhen(true)] string? text, out SessionToken value)
    {
        // A null text fails like any other text that is not 22 characters long.
        if (text is not null && Block16.TryParse(text, out var block))
        {
            value = new SessionToken(block);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>The 22-character unpadded base64url text.</summary>
    public override string ToString() => Value.ToText();
}
