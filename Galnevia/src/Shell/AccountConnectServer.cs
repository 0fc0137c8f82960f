/*
 * Links the shell's connect flow to a signed-in account and holds the rules and wording of a
 * remote update. Device lists and update requests go through the account's Api, while update
 * information is read by an UpdateClient built on the account's server address for each call.
 * RemotePcUpdate decides from one device record and one latest-release record whether an update
 * may be asked for. The timing record bounds how long the watch waits, and the step and text types
 * carry what the screen shows at each stage.
 */
using Galnevia.Client.Localization;
using Galnevia.Protocol;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;
using System.Net.Http;

namespace Galnevia.Client.Shell;

/// <summary>
/// Reads devices and update information off a signed-in account, and
/// asks a host to update itself.
/// </summary>
internal sealed class AccountConnectServer : IConnectServer
{
    private readonly ShellAccount _account;
    /// <summary>
    /// Null by default; it is given to every UpdateClient this object builds, which lets tests
    /// answer update requests without a network.
    /// </summary>
    private readonly HttpMessageHandler? _handler;

    /// <summary>The seam, over <paramref name="account"/>; the handler
    /// is handed on to the update client, so tests can stand in
    /// their own.</summary>
    public AccountConnectServer(ShellAccount account, HttpMessageHandler? handler = null)
    {
        // A missing account fails here, at construction, rather than on the first request.
        ArgumentNullException.ThrowIfNull(account);
        _account = account;
        _handler = handler;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken)
        => _account.Api.GetDevicesAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<UpdateInfo> GetLatestAsync(string channel, CancellationToken cancellationToken)
    {
        // A new client is built and disposed for each call, so nothing from one call's client is
        // reused by the next, apart from the shared handler.
        using var updates = new UpdateClient(_account.ServerUrl, _handler);
        // Awaited rather than returned, so the using declaration disposes the client only after
        // the read has finished.
        return await updates.GetLatestAsync(channel, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task RequestHostUpdateAsync(string deviceId, CancellationToken cancellationToken)
        => await _account.Api.RequestHostUpdateAsync(deviceId, cancellationToken).ConfigureAwait(false);
}

/// <summary>
/// Whether a host offers to fetch its own new version at a client's
/// request, and whether that version is newer than the one it runs:
/// the two facts a remote update waits on.
/// </summary>
internal static class RemotePcUpdate
{
    /// <summary>The version a client can ask the host to install, or
    /// null when the host cannot update on request or no newer build
    /// is out.</summary>
    public static BuildVersion? Target(DeviceInfo device, UpdateInfo latest)
        => CanUpdateOnRequest(device) ? Newer(device, latest) : null;

    /// <summary>The latest build when it parses and is newer than the
    /// device's; either side being unreadable gives null.</summary>
    public static BuildVersion? Newer(DeviceInfo device, UpdateInfo latest)
    {
        // A null device throws; a null latest record is instead treated as unreadable and gives
        // null.
        ArgumentNullException.ThrowIfNull(device);
        // Checks run left to right: an unparsable device version gives null without looking at
        // latest, then a null latest or an unparsable latest version does the same.
        if (!BuildVersion.TryParse(device.Version, out var current) || latest is null || !BuildVersion.TryParse(latest.Version, out var fresh))
            return null;
        // Only a build IsNewerThan accepts is returned; in every other case the caller sees null,
        // the same as for unreadable input, so the two cannot be told apart.
        return fresh.IsNewerThan(current) ? fresh : null;
    }
    /// <summary>True when the host is online and advertises that it
    /// can fetch its own update.</summary>
    public static bool CanUpdateOnRequest(DeviceInfo device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // An offline host is refused first; Features may be null, and ?. with == true turns that
        // into false. The match is ordinal, so the feature string must be exactly
        // update-on-request in that case.
        return device.Online && device.Features?.Contains("update-on-request", StringComparer.Ordinal) == true;
    }

    /// <summary>The update channel the device's own build is on, or
    /// null when its version or platform will not read.</summary>
    public static string? ChannelOf(DeviceInfo device)
    {
        // Unlike a null device, any unreadable platform or version here gives null rather than an
        // exception.
        ArgumentNullException.ThrowIfNull(device);
        // The platform is normalized before the version is read; the ! is there because the out
        // value is nullable in its type, and it is only reached when both parses have succeeded.
        return HostPlatforms.TryNormalize(device.Platform, out var platform)
            && BuildVersion.TryParse(device.Version, out var version)
                ? UpdateChannels.WithPlatform(version.Channel, platform!)
                : null;
    }
}

/// <summary>
/// How a remote update is watched: how often to look, and how long
/// the host may take to start and to come back.
/// </summary>
internal sealed record RemotePcUpdateTiming
{
    /// <summary>How often the observation asks again whether the PC
    /// has come out of the update yet.</summary>
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>How long the PC may stay online on its old version
    /// after being asked, before the update counts as not started.</summary>
    public TimeSpan StartLimit { get; init; } = TimeSpan.FromMinutes(4);
    /// <summary>How long the PC may stay off the account once observed
    /// restarting; past it the update is given up.</summary>
    public TimeSpan BackLimit { get; init; } = TimeSpan.FromMinutes(3);
}

/// <summary>
/// What to say about a host's fetched update while a sign-in screen
/// waits on it.
/// </summary>
internal sealed record RemotePcUpdateStep(RemotePcUpdateState State, string Text);

/// <summary>
/// The words a remote PC's update is shown with, kept apart from the
/// logic that decides between them.
/// </summary>
internal static class RemotePcUpdateTexts
{
    /// <summary>Shown while the host is online and asked, not yet seen
    /// restarting.</summary>
    public static string Fetching => Tr.T("The remote PC is fetching the new version...");
    /// <summary>Shown while the host is off the account, installing the
    /// new version.</summary>
    public static string Restarting => Tr.T("The remote PC is installing it and starting again...");
    /// <summary>The PC is no longer in the account's device list.</summary>
    public static string Gone => Tr.T("The remote PC is no longer on the account.");
    /// <summary>The PC came back on the old version.</summary>
    public static string CameBackOld => Tr.T("The remote PC came back on its old version.");
    /// <summary>The PC never started fetching in the time given.</summary>
    public static string DidNotStart => Tr.T("The remote PC did not begin the update in time.");
    /// <summary>The PC went off the account and never came back.</summary>
    public static string NotBack => Tr.T("The remote PC has not come back after its update yet.");

    /// <summary>The line shown while the host is away: not a failure,
    /// since a PC goes offline while it installs an update.</summary>
    public static string Away => Tr.T(
        "The remote PC went offline for a moment, as it does while it installs an update; the connection goes on once it is back.");

    /// <summary>The line for a device too old to be updated from here,
    /// with the version to install at the PC itself.</summary>
    public static string TooOld(string version) => Tr.F(
        "The remote PC runs an old version that cannot be updated from here; {0} is installed at the PC itself.",
        version);
    /// <summary>The title while the host updates: which device it is
    /// and which version it moves to.</summary>
    public static string Title(string deviceName, string version) => Tr.F("Updating {0} to {1}...", deviceName, version);

    /// <summary>The line once the device reports the version asked for.</summary>
    public static string Done(string version) => Tr.F("The remote PC now runs {0}.", version);

    /// <summary>What the client says when it connects without the host
    /// having been updated, and why.</summary>
    public static string WentOnWithout(string deviceName, string why) => Tr.F(
        "{0} was not updated before connecting: {1}",
        deviceName, why);
}
