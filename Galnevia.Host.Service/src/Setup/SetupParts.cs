namespace Galnevia.Host.Service.Setup;

/// <summary>
/// The work classes of the manual setup, handed over ready.
/// </summary>
public sealed class SetupParts
{
    /// <summary>Whether an operating system device of the driver is present.</summary>
    public required IDisplayDeviceProbe DisplayProbe { get; init; }

    /// <summary>Making the operating system device of the driver present.</summary>
    public required IDisplayDriverInstaller DisplayDriver { get; init; }

    /// <summary>The driver folders the binary carries, and their taking away where made by it.</summary>
    public required IPayloadInstaller Payloads { get; init; }

    /// <summary>
    /// The cable work, or <c>null</c> when there is none. When set, the
    /// <see cref="Payloads"/> source carries the cable folder too, for the unpacking.
    /// </summary>
    public IMicrophoneCableInstaller? MicrophoneCable { get; init; }
}
