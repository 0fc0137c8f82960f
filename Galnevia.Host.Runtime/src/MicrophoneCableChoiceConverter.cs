/*
 * Maps MicrophoneCableChoice to and from JSON strings through one shared name table. Read matches
 * string tokens against it case-insensitively, and Write looks up the value's name in it. Anything
 * unmatched in either direction throws JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Reads and writes a microphone cable as its canonical, lower-case name, while still accepting the
/// upper-case spellings that agents occasionally write. The property's own name already matches the
/// options' camelCase convention, so only the value needs a converter.
/// </summary>
internal sealed class MicrophoneCableChoiceConverter : JsonConverter<MicrophoneCableChoice>
{
    /// <summary>
    /// This single table drives reading, writing and the error message, so adding a cable here
    /// covers all three.
    /// </summary>
    private static readonly (string Name, MicrophoneCableChoice Value)[] Names =
    [
        ("auto", MicrophoneCableChoice.Auto),
        ("galnevia", MicrophoneCableChoice.Galnevia),
        ("vb-cable", MicrophoneCableChoice.VbCable),
        ("steam", MicrophoneCableChoice.Steam),
    ];

    public override MicrophoneCableChoice Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Numbers and null skip matching and reach the throw, so they never become a value.
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            foreach (var (name, value) in Names)
            {
                // For example, "VB-CABLE" matches "vb-cable" and yields VbCable, which Write later
                // emits as "vb-cable".
                if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
        }

        throw new JsonException(
            "The value of 'microphoneCable' must be one of: "
            + string.Join(", ", Names.Select(n => n.Name)) + ".");
    }

    public override void Write(
        Utf8JsonWriter writer,
        MicrophoneCableChoice value,
        JsonSerializerOptions options)
    {
        // Find the name rather than casting the argument: a cast through the enum number would make
        // any integer an enum value.
        var (name, _) = Names.FirstOrDefault(n => n.Value == value);
        // With no match, FirstOrDefault returns the default tuple, whose null name triggers the
        // throw.
        writer.WriteStringValue(name ?? throw new JsonException($"'{value}' is not a microphone cable."));
    }
}
