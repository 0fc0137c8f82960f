namespace Galnevia.Client.Devices.Audio.Engine;

using Galnevia.Client.Devices.Audio.Conversion;

/// <summary>Which operating system an <see cref="AudioEngineException" /> came from.</summary>
internal enum AudioFailureSystem
{
    /// <summary>Windows.</summary>
    Windows,

    /// <summary>macOS.</summary>
    Mac,
}

/// <summary>What went wrong with an audio endpoint, independent of the operating system reporting
/// it.</summary>
internal enum AudioFailureKind
{
    /// <summary>Something else, described by the exception's message.</summary>
    Other,

    /// <summary>Access to the device was refused.</summary>
    AccessDenied,

    /// <summary>Another application holds the device in a mode this one needs.</summary>
    InUse,

    /// <summary>The device's connection is gone.</summary>
    Unplugged,

    /// <summary>The device is no longer present under its identifier.</summary>
    NotFound,

    /// <summary>The system has no usable device of the requested kind.</summary>
    NoEndpoint,

    /// <summary>The device offers no format this client can carry.</summary>
    UnsupportedFormat,

    /// <summary>The system's audio service is not running or not responding.</summary>
    ServiceNotRunning,
}
