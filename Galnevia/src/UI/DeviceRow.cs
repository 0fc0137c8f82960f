/*
 * Makes a list row from one account device reported by the server, and derives from its platform
 * and state which trust and sign-in actions the row offers.
 */
using System;

namespace Galnevia.Client.UI;

// One device in the account, as a line of the list.
internal sealed record DeviceRow(
    string Id,
    string Name,
    bool Online,
    DateTimeOffset? LastSeen,
    bool ThisPc = false,
    string? Version = null,
    string? Number = null,
    bool Added = false,
    string? Owner = null,
    string? PcName = null,
    string Platform = "windows-x64")
{
    public static DeviceRow From(Protocol.Rest.DeviceInfo device) => new(
        device.DeviceId,
        string.IsNullOrWhiteSpace(device.Label) ? device.Name : device.Label,
        device.Online,
        device.LastSeenAt,
        Version: device.Version,
        Number: device.Number,
        PcName: device.Name,
        Platform: device.Platform);

    /// <summary>
    /// An unrecognized platform string normalizes to nothing, so the row counts as neither Mac nor
    /// Windows.
    /// </summary>
    public bool IsMac => Protocol.HostPlatforms.TryNormalize(Platform, out var platform)
        && platform == "mac-arm64";

    // A trust card asks to sign in to this computer — one added from this account,
    // online, and not yet trusted.
    public bool CanAskForTrust(bool? trusted) => Online && Added && !IsMac && trusted != true;

    // A computer online that is neither added nor this one.
    public bool CanManageTrust => Online && !Added && !ThisPc && !IsMac;

    // Only a Windows device takes a Windows account sign-in.
    public bool SupportsWindowsSignIn => Protocol.HostPlatforms.TryNormalize(Platform, out var platform)
        && platform == "windows-x64";

}
