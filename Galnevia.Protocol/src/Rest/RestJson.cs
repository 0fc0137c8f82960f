/*
 * Builds one shared JsonSerializerOptions with web defaults, camelCase and case-insensitive, that
 * omits null properties when writing, then freezes it so no caller can alter it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Rest;

public static class RestJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
        o.MakeReadOnly(populateMissingResolver: true);
        return o;
    }
}
