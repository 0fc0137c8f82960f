/*
 * Maps a SessionToken to and from a JSON string. Write emits its ToString text. Read accepts only
 * a string token that SessionToken.TryParse takes, and throws JsonException for anything else,
 * including JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Internal;

internal sealed class SessionTokenJsonConverter : JsonConverter<SessionToken>
{
    public override SessionToken Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType == JsonTokenType.String && SessionToken.TryParse(reader.GetString(), out var value)
            ? value
            : throw new JsonException("Expected a 16-byte value in unpadded base64url form.");
    }

    public override void Write(Utf8JsonWriter writer, SessionToken value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
