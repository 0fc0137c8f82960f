/*
 * Stores, per PC name, the knobs this machine last chose, where null means the global setting
 * applies. PcChoicesConverter reads the stored dictionary entry by entry into a case-insensitive
 * map, skipping malformed records. Normalize then cleans each record in place: it clears bad
 * logins and stale refusals, rewrites the mode to a known name and normalizes the SSH records and
 * devices. It drops blank, overlong or empty entries and caps the count. From builds a full record
 * from effective choices, and DevicesOver resolves the device group for a connection from a record
 * and the chosen defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Client.Core.Ssh;

namespace Galnevia.Client.Settings;

/// <summary>This machine's last choices for one PC, kept in a dictionary keyed by the PC's name.</summary>
/// <remarks>Every knob is nullable: absent means the global setting is used, so someone who only once
/// made a particular choice keeps the others' defaults.</remarks>
internal sealed partial class PcChoices : ISshPcRecords
{
    /// <summary>Record cap: records past it are dropped on load.</summary>
    internal const int MaxPcs = 512;

    /// <summary>The longest key a record is kept under.</summary>
    internal const int MaxIdLength = 128;

    /// <summary>
    /// Stored as the QualityStrategy name; Normalize leaves it as read, and
    /// ConnectSettings.ToOptions interprets it in ConnectChoices.Of.
    /// </summary>
    public string? Quality { get; set; }

    /// <summary>The session mode; normalized to a known mode on load.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mode { get; set; }

    /// <summary>The monitor count; a count of zero is stored as one.</summary>
    public int? Monitors
    {
        get;
        // The deserializer also goes through this setter, so a stored 0 reads back as 1; null
        // stays null and other values pass unchanged.
        set => field = value == 0 ? 1 : value; // zero monitors means one
    }

    /// <summary>The resolution.</summary>
    public int? Resolution { get; set; }

    /// <summary>The display scale.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Scale { get; set; }

    /// <summary>The frame rate cap.</summary>
    public int? Fps { get; set; }

    /// <summary>
    /// When null, ConnectChoices.Of uses the client settings' ShareClipboard.
    /// </summary>
    public bool? Clipboard { get; set; }

    /// <summary>The whole device group; when set, it wins over the individual values below.</summary>
    [JsonConverter(typeof(DeviceSettingsConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DeviceSettings? Devices { get; set; }

    /// <summary>The login name; cleared on load when it is not a valid login id.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Login { get; set; }

    /// <summary>This PC's remembered refusal; dropped on load when it names another login or has no date.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LoginRefusal? Refused { get; set; }

    /// <summary>This PC's SSH bindings.</summary>
    [JsonConverter(typeof(SshRecordListConverter<SshBinding>))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SshBinding>? Ssh { get; set; }

    /// <summary>This PC's pending SSH detaches.</summary>
    [JsonConverter(typeof(SshRecordListConverter<SshPendingDetach>))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SshPendingDetach>? SshDetach { get; set; }

    /// <summary>Whether this PC is trusted.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Trusted { get; set; }

    /// <summary>Individual device switches, overlaid on the chosen group when no <see cref="Devices"/>
    /// is stored: the sound.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool?       Sound { get; set; }

    /// <summary>The microphone.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool?       Microphone { get; set; }

    /// <summary>The camera.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool?       Camera { get; set; }

    /// <summary>The printers.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool?       Printers { get; set; }

    /// <summary>
    /// Devices is set to the whole group, so DevicesOver returns it outright and the single
    /// switches stay unused. Login, refusal, SSH records and Trusted are left null.
    /// </summary>
    internal static PcChoices From(ConnectChoices choices) => new()
    {
        // Every knob is written, so the record keeps these choices even when the defaults change.
        Quality    = choices.Quality.ToString(),
        Mode = choices.Mode.ToString(), Monitors = choices.Monitors, Resolution = choices.Resolution,
        Scale = choices.Scale,
        Fps        = choices.Fps,
        Clipboard  = choices.Clipboard,
        Devices    = choices.Devices,
    };

    /// <summary>Reads back a loaded dictionary: keys compared case-insensitively, records normalized, and
    /// blank, overlong or empty entries dropped, at most <see cref="MaxPcs"/> of them kept.</summary>
    internal static Dictionary<string, PcChoices> Normalize(Dictionary<string, PcChoices>? loaded)
    {
        // Two keys that differ only in case collide here; TryAdd below keeps the first one met.
        var result = new Dictionary<string, PcChoices>(StringComparer.OrdinalIgnoreCase);
        // A null dictionary yields an empty result.
        foreach (var (key, pc) in loaded ?? [])
        {
            // The cap counts kept records, not entries read, so dropped entries do not use up
            // places.
            if (result.Count >= MaxPcs)
            {
                break;
            }

            // Records are changed in place; the returned dictionary holds the same instances as
            // the loaded one.
            if (pc is not null)
            {
                if (!WindowsLogin.IsId(pc.Login))
                {
                    // Clearing comes before the refusal check, so a refusal is then compared
                    // against null.
                    pc.Login = null;
                }

                // Two nulls compare equal here, so a dated refusal without a login survives on a
                // record whose login was cleared.
                if (pc.Refused is { } refusal && (!string.Equals(refusal.Login, pc.Login, StringComparison.OrdinalIgnoreCase) ||
                                                  refusal.At == default))
                {
                    // A refusal for another login, or one without a date, no longer applies.
                    pc.Refused = null;
                }
            }
            if (pc is not null)
            {
                if (pc.Mode is not null)
                {
                    // ModeOf maps the text to a SessionMode and its name is written back; a null
                    // Mode is left null so the global mode applies.
                    pc.Mode = ConnectSettings.ModeOf(pc.Mode).ToString();
                }
                // This runs before the IsEmpty test below, so the normalized SSH lists decide
                // HasSshRecords.
                SshPcRecords.Normalize(pc);
            }

            // Emptiness is judged after the record has been normalized.
            if (!string.IsNullOrWhiteSpace(key) && key.Length <= MaxIdLength && pc is { IsEmpty: false })
            {
                if (pc.Devices is { } devices)
                {
                    // Only records that are kept have their device group normalized.
                    pc.Devices = DeviceSettings.Normalize(devices);
                }
                // A key already present case-insensitively is left alone and this record is
                // discarded.
                _ = result.TryAdd(key, pc);
            }
        }
        return result;
    }

    /// <summary>The devices for this PC: a stored <see cref="Devices"/> wins outright; otherwise the
    /// individual values are overlaid on the chosen group, one by one.</summary>
    internal DeviceSettings DevicesOver(DeviceSettings chosen)
    {
        // The argument is required even when a stored group makes it unused.
        ArgumentNullException.ThrowIfNull(chosen);
        if (Devices is { } whole)
        {
            // The stored group was normalized on load and is returned as is, ignoring chosen.
            return whole;
        }
        if (Sound is null && Microphone is null && Camera is null && Printers is null)
        {
            // With no switch set, the caller's own instance comes back, not a copy.
            return chosen;
        }
        // Only the Enabled flags come from the switches; ids, names, camera modes and printer
        // names come from chosen. For example, Sound = false over a chosen sound that is enabled
        // with some id gives a disabled sound with that same id.
        var overlaid = new DeviceSettings
        {
            Sound      = new() { Enabled = Sound      ?? chosen.Sound.Enabled,      Id = chosen.Sound.Id,      Name = chosen.Sound.Name },
            Microphone = new() { Enabled = Microphone ?? chosen.Microphone.Enabled, Id = chosen.Microphone.Id, Name = chosen.Microphone.Name },
            Camera     = new() { Enabled = Camera     ?? chosen.Camera.Enabled,     Id = chosen.Camera.Id,     Name = chosen.Camera.Name, Modes = chosen.Camera.Modes },
            Printers   = new() { Enabled = Printers   ?? chosen.Printers.Enabled,   Names = chosen.Printers.Names },
        };
        return DeviceSettings.Normalize(overlaid);
    }

    /// <summary>
    /// A null list counts as empty, because a null count compares false.
    /// </summary>
    internal bool HasSshRecords => (Ssh?.Count > 0) || (SshDetach?.Count > 0);

    /// <summary>Whether any connect knob is set: the quality, mode, monitors, resolution, scale,
    /// frame rate, clipboard or a device.</summary>
    internal bool HasConnectChoices => Quality is not null || Mode is not null || Monitors is not null
        || Resolution is not null || Scale is not null || Fps is not null || Clipboard is not null
        || Devices is not null || Sound is not null || Microphone is not null || Camera is not null
        || Printers is not null;

    /// <summary>Whether no knob is set.</summary>
    internal bool IsEmpty => !HasConnectChoices && Login is null && !HasSshRecords && Trusted is null;
}

/// <summary>A refusal this PC remembers for one login.</summary>
internal sealed class LoginRefusal
{
    /// <summary>
    /// Normalize compares this case-insensitively with the record's own Login.
    /// </summary>
    public string? Login { get; set; }

    /// <summary>When the refusal was made.</summary>
    public DateTimeOffset At { get; set; }
}

/// <summary>Reads the per-PC dictionary fault-tolerantly: a record that fails to read drops only itself.</summary>
internal sealed class PcChoicesConverter : JsonConverter<Dictionary<string, PcChoices>>
{
    public override Dictionary<string, PcChoices> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue moves the reader past the whole value, so a failing record cannot leave it
        // stopped partway.
        using var document = JsonDocument.ParseValue(ref reader);
        // Keys are compared case-insensitively.
        var result = new Dictionary<string, PcChoices>(StringComparer.OrdinalIgnoreCase);
        // An array, string or null reads as an empty dictionary rather than an error.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return result;
        }
        foreach (var entry in document.RootElement.EnumerateObject())
        {
            try
            {
                // Each entry is read separately with the same options; a JSON null yields no
                // record and is skipped.
                if (entry.Value.Deserialize<PcChoices>(options) is { } pc)
                {
                    // A later key equal to an earlier one in case-insensitive terms replaces its
                    // record but keeps the first key's spelling. For example, "PC" then "pc"
                    // leaves the key "PC" holding the record for "pc".
                    result[entry.Name] = pc;
                }
            }
            catch (JsonException)
            {
                // A malformed record is skipped; its siblings are kept.
            }
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, PcChoices> value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        writer.WriteStartObject();
        foreach (var (key, pc) in value)
        {
            writer.WritePropertyName(key);
            // Records go through the same options, so the WhenWritingNull knobs that are unset are
            // left out; keys are written as stored, with no cap or length check.
            JsonSerializer.Serialize(writer, pc, options);
        }
        writer.WriteEndObject();
    }
}
