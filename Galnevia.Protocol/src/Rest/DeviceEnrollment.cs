/*
 * Request and response records for enrolling an endpoint with the relay. The response's ToString
 * override keeps the device secret out of logs and debugger text.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>
/// Enroll request the endpoint sends to the relay: the desired device name,
/// and the X25519 identity public key, in the wire encoding of
/// <see cref="IdentityKeys"/> (standard base64).
/// </summary>
public sealed record EnrollDeviceRequest(string Name, string IdentityKey);

/// <summary>
/// What the relay gives the endpoint back. <paramref name="DeviceSecret"/> is the
/// only secret in the system: the endpoint stores it locally and presents it in the
/// Noise handshake. The relay stores only its PHC hash.
/// </summary>
public sealed record EnrollDeviceResponse(string DeviceId, string DeviceSecret)
{
    /// <summary>
    /// Only DeviceId is printed, because the default record ToString would list every property,
    /// DeviceSecret included.
    /// </summary>
    public override string ToString() => "EnrollDeviceResponse { DeviceId = " + DeviceId + " }";
}
