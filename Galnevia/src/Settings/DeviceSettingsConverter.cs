/*
 * Reads DeviceSettings from JSON, giving an empty DeviceSettings when the value is null or
 * mismatched, and writes settings through the serializer unchanged.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Client.Settings;

// Tolerant reader for DeviceSettings. The default reader throws JsonException on a shape mismatch.
// Falling back to an empty DeviceSettings drops the bad value instead of letting the exception propagate.
internal sealed class DeviceSettingsConverter : JsonConverter<DeviceSettings> {
    public override DeviceSettings Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // Buffering the whole value first moves the reader past it, so a failed deserialize cannot
        // leave the outer reader stuck mid-value.
        using var document = JsonDocument.ParseValue(ref reader);
        try {
            // A JSON null yields empty settings.
            return JsonSerializer.Deserialize<DeviceSettings>(document.RootElement, options) ?? new DeviceSettings();
        } catch (JsonException) {
            return new DeviceSettings();
        }
    }

    public override void Write(Utf8JsonWriter writer, DeviceSettings value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);
}
