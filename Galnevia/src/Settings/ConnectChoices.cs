/*
 * Builds the connect selection in effect. The first Of reads it from the client settings through
 * ConnectSettings.ToOptions. The second lays one PC's stored knobs over that result and runs it
 * through ToOptions again, and SameAs compares two selections.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Settings;

/// <summary>The connect choices in effect: the client settings, with one PC's own choices overlaid.</summary>
internal sealed record ConnectChoices(
    QualityStrategy Quality,
    int Monitors, int Resolution, int Fps,
    bool Clipboard,
    DeviceSettings Devices,
    int Scale = 0,
    SessionMode Mode = SessionMode.Hidden)
{
    /// <summary>The choices of the client settings.</summary>
    internal static ConnectChoices Of(ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var options = settings.Connect.ToOptions();
        return new(options.Quality, options.Monitors, options.Resolution, options.Fps, settings.ShareClipboard,
                   settings.Devices, options.Scale, options.Mode);
    }

    /// <summary>The client settings' choices with a PC's own choices overlaid, normalized through the
    /// connect settings; without a PC record, the client settings' choices.</summary>
    internal static ConnectChoices Of(ClientSettings settings, PcChoices? own)
    {
        var global = Of(settings);
        if (own is null)
        {
            return global;
        }

        // Each unset knob falls back to the global value. The mix is parsed again, so a PC's
        // stored strings are read the same way as the settings' own. For example, a record with
        // only Fps = 30 gives the global selection with a frame rate of 30.
        var connect = new ConnectSettings
        {
            Quality = own.Quality ?? global.Quality.ToString(),
            Mode = own.Mode ?? global.Mode.ToString(),
            Monitors = own.Monitors ?? global.Monitors,
            Resolution = own.Resolution ?? global.Resolution,
            Scale = own.Scale ?? global.Scale,
            Fps = own.Fps ?? global.Fps,
        };
        var options = connect.ToOptions();
        return new(options.Quality, options.Monitors, options.Resolution, options.Fps,
                   own.Clipboard ?? global.Clipboard,
                   own.DevicesOver(settings.Devices), options.Scale, options.Mode);
    }

    /// <summary>
    /// The enum values go back as names through ConnectSettings, so the options come out the same
    /// way Of builds them.
    /// </summary>
    internal Galnevia.Client.Layout.ConnectOptions ToOptions() => new ConnectSettings
    {
        Quality = Quality.ToString(),
        Mode = Mode.ToString(),
        Monitors = Monitors,
        Resolution = Resolution,
        Scale = Scale,
        Fps = Fps,
    }.ToOptions();

    /// <summary>Whether two selections are the same, the device groups compared by their serialized form.</summary>
    internal bool SameAs(ConnectChoices other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Taking Devices from the other side lets record equality judge every other member alone.
        if (this with { Devices = other.Devices } != other)
        {
            return false; // everything but the devices differs
        }
        // Device groups match when their JSON texts match, so two separate objects with the same
        // content count as the same.
        return System.Text.Json.JsonSerializer.Serialize(Devices) == System.Text.Json.JsonSerializer.Serialize(other.Devices);
    }
}
