/*
 * Immutable snapshot of a microphone cable's install state. Kind must be set in the object
 * initializer, while the flags default to false and the strings to null when left out.
 */
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Host.Service.Setup;

public sealed record MicrophoneCableRecord
{
    public required MicrophoneCableKind Kind { get; init; }

    public bool DeviceCreated { get; init; }

    public string? InstanceId { get; init; }

    public string? SetupStarted { get; init; }

    public string? DeviceMark { get; init; }

    public string? DriverStoreInf { get; init; }

    public bool ProgramFolderAdded { get; init; }

    public bool SettingsAdded { get; init; }
}
