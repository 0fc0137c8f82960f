/*
 * Maps a SessionId to and from a JSON string. Write emits its ToString text. Read accepts only a
 * string token that SessionId.TryParse takes, and throws JsonException for anything else,
 * including JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Internal;

internal sealed class SessionIdJsonConverter : JsonConverter<SessionId>
{
    public override SessionId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType == JsonTokenType.String && SessionId.TryParse(reader.GetString(), out var value)
            ? value
            : throw new JsonException("Expected a 16-byte value in unpadded base64url form.");
    }

    public override void Write(Utf8JsonWriter writer, SessionId value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
