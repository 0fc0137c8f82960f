using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// One redirected device as the session reports it.
/// </summary>
/// <param name="RedirectId">
/// The device identifier.
/// </param>
/// <param name="Kind">
/// What the device does.
/// </param>
/// <param name="State">
/// The device's state.
/// </param>
/// <param name="DisplayName">
/// The device's name.
/// </param>
public readonly record struct RedirectedDeviceInfo(
    byte RedirectId, DeviceKind Kind, DeviceState State, string? DisplayName);
