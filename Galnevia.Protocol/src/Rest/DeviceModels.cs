/*
 * Defines immutable records that System.Text.Json maps to and from the web API's JSON bodies: the
 * device list entry, the label and add-by-number requests, the add, update and leave results, and
 * the Windows pairing nonce and proof. Each positional parameter carries a JsonPropertyName
 * attribute, so C# names bind to snake_case keys such as device_id and last_seen_at. On
 * deserialization a key missing from the JSON takes the parameter's default, while an explicit
 * JSON null still gives null. For example, a device entry without a platform key reads as
 * "windows-x64", but an add result without one reads as null. The two Windows pairing records
 * carry no attributes, so their JSON names follow whatever naming policy the serializer options
 * apply.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Rest;

/// <summary>One entry of the signed-in user's device list, same on both platforms.</summary>
/// <param name="DeviceId">Relay device id.</param>
/// <param name="Name">Host-reported device name.</param>
/// <param name="Online">Whether a control connection is live right now.</param>
/// <param name="IdentityKey">SSH identity key, base64.</param>
/// <param name="LastSeenAt">Last seen in the online dots, or null if never seen.</param>
/// <param name="Version">Agent version, when known.</param>
/// <param name="Features">Advertised capabilities, when known.</param>
/// <param name="Number">Eight digit PC number shown in Galnevia, when assigned.</param>
/// <param name="Label">PC label set at add time or the user rename, when set.</param>
/// <param name="Platform">Host operating system, "windows-x64" or "macos".</param>
/// <param name="Monitors">Host display arrangement to display mapping, when reported.</param>
public sealed record DeviceInfo(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("identity_key")] string IdentityKey,
    [property: JsonPropertyName("last_seen_at")] DateTimeOffset? LastSeenAt,
    [property: JsonPropertyName("version")] string? Version = null,
    [property: JsonPropertyName("features")] IReadOnlyList<string>? Features = null,
    [property: JsonPropertyName("number")] string? Number = null,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("platform")] string? Platform = "windows-x64",
    [property: JsonPropertyName("monitors")] IReadOnlyList<HostMonitor>? Monitors = null);

/// <summary>PATCH /api/devices/{device_id} request body. Sets or clears the label.</summary>
/// <param name="Label">New label, empty clears it.</param>
public sealed record DeviceLabelRequest(
    [property: JsonPropertyName("label")] string? Label = null);

/// <summary>Response to adding a PC by number: the added PC plus whether it has ever been connected.</summary>
/// <param name="Number">The assigned eight digit number.</param>
/// <param name="Label">The PC's label, null when unset.</param>
/// <param name="Exists">True when the owner added the PC before, the label is kept.</param>
/// <param name="Online">Whether the host is connected to its relay right now.</param>
/// <param name="Name">The PC's name, empty until it has connected at least once.</param>
/// <param name="Owner">Account email the PC is added to.</param>
/// <param name="AddedAt">When the owner added the PC.</param>
/// <param name="Platform">The host's operating system, null until reported, "windows-x64" or "macos" after.</param>
public sealed record AddedPcInfo(
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("exists")] bool Exists,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("owner")] string Owner,
    [property: JsonPropertyName("added_at")] DateTimeOffset AddedAt,
    [property: JsonPropertyName("platform")] string? Platform = null);

/// <summary>POST /api/devices request body.</summary>
/// <param name="Label">PC label at add time, optional, when unset the device is named from its first connect.</param>
public sealed record AddPcRequest(
    [property: JsonPropertyName("label")] string? Label = null);

/// <summary>
/// Device update request result. `Sent` is true when the host had a live
/// connection and got the instruction, false when it was offline, in which case the
/// update runs at its next connect. Both mean accepted.
/// </summary>
/// <param name="Sent">True when the host was connected and the instruction was sent now.</param>
public sealed record DeviceUpdateResponse(
    [property: JsonPropertyName("sent")] bool Sent);

/// <summary>
/// Device leave result. `Left` is true when the device's account membership
/// was removed, so it no longer lists that device. Fails (403) for a non member, including
/// the owner, who deletes the device instead.
/// </summary>
/// <param name="Left">True when the device was removed from the member's list.</param>
public sealed record DeviceLeaveResponse(
    [property: JsonPropertyName("left")] bool Left);

/// <summary>
/// Windows friend host auto pairing request, client proof over the host identity. The
/// host affecting POSTs this to its own relay host; `Nonce` is fresh per attempt and `SidHash`
/// is the hex hash of the host's SID, which the relay forwards unread to the local agent.
/// </summary>
/// <param name="Nonce">Fresh random value, lowercase hex of 16 bytes.</param>
/// <param name="SidHash">Client's 16 hex digit SID hash.</param>
public sealed record WindowsPairRequest(string Nonce, string SidHash)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print Nonce and SidHash, so logging or
    /// string interpolation of a request yields only the constant text "WindowsPairRequest". Value
    /// equality, hashing and deconstruction are unaffected and still use both properties, so two
    /// requests with the same nonce and SID hash compare equal even though they print the same as
    /// any other request.
    /// </summary>
    public override string ToString() => "WindowsPairRequest";
}

/// <summary>
/// Windows friend host auto pairing response. `Proof` is hex SHA256 over the label bytes, then
/// the identity key base64 text, then the SID hash ASCII, then the nonce ASCII, checkable
/// against each host's Account consent list. Brokered through the connected host's relay session.
/// </summary>
/// <param name="Proof">64 lowercase hex characters.</param>
public sealed record WindowsPairResponse(string Proof);
