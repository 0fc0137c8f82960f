namespace Galnevia.Protocol.Rest;

/// <summary>
/// Enrolls a device using an access code.
/// </summary>
/// <param name="Code">The access code.</param>
/// <param name="Name">Display name for the new device.</param>
/// <param name="IdentityKey">Identity key for the device.</param>
/// <param name="DeviceId">Optional explicit device identifier.</param>
/// <param name="DeviceSecret">Optional device secret.</param>
public sealed record EnrollWithCodeRequest(
    string Code,
    string Name,
    string IdentityKey,
    string? DeviceId = null,
    string? DeviceSecret = null)
{
    /// <summary>Omits the code, the identity key and the secret.</summary>
    public override string ToString() =>
        $"{nameof(EnrollWithCodeRequest)} {{ Name = {Name}, DeviceId = {DeviceId} }}";
}
