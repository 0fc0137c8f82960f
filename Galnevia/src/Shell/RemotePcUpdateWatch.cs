/*
 * Turns each fresh device list into one step of a single remote update. Between calls it keeps
 * whether the device has been offline since it was asked, and when its present absence began.
 * Elapsed times are taken from now, so calls are expected in time order.
 */
using Galnevia.Protocol.Rest;
using Galnevia.Updates;

namespace Galnevia.Client.Shell;

/// <summary>
/// Follows one device's update, fed one fresh device list at a time.
/// </summary>
internal sealed class RemotePcUpdateWatch
{
    private readonly string _deviceId;
    private readonly BuildVersion _target;
    private readonly RemotePcUpdateTiming _timing;
    private readonly DateTimeOffset _askedAt;
    private DateTimeOffset? _offlineSince;
    private bool _wentOffline;

    public RemotePcUpdateWatch(string deviceId, BuildVersion target, RemotePcUpdateTiming timing, DateTimeOffset askedAt)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(timing);
        _deviceId = deviceId;
        _target = target;
        _timing = timing;
        _askedAt = askedAt;
    }

    /// <summary>What the newest snapshot says about the host, and what
    /// to say about it.</summary>
    public RemotePcUpdateStep Observe(IReadOnlyList<DeviceInfo> devices, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var device = devices.FirstOrDefault(d => string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase));
        if (device is null)
        {
            // Off the account entirely: the update is given up.
            return new RemotePcUpdateStep(RemotePcUpdateState.GaveUp, RemotePcUpdateTexts.Gone);
        }

        if (device.Online)
        {
            _offlineSince = null;
            // Reaching or passing the target counts as Done, checked first for an online device:
            // target 2.1 with 2.2 found is Done.
            if (BuildVersion.TryParse(device.Version, out var found) && found.CompareTo(_target) >= 0)
                return new RemotePcUpdateStep(RemotePcUpdateState.Done, RemotePcUpdateTexts.Done(found.Short));
            // Back online on an older build after having been away means the restart happened
            // without the new version.
            if (_wentOffline)
                return new RemotePcUpdateStep(RemotePcUpdateState.GaveUp, RemotePcUpdateTexts.CameBackOld);
            // With the default StartLimit of 4 minutes, a device still online on its old version 5
            // minutes after askedAt gives up.
            return now - _askedAt > _timing.StartLimit
                ? new RemotePcUpdateStep(RemotePcUpdateState.GaveUp, RemotePcUpdateTexts.DidNotStart)
                : new RemotePcUpdateStep(RemotePcUpdateState.Asked, RemotePcUpdateTexts.Fetching);
        }

        _wentOffline = true;
        // The absence clock starts at the first offline snapshot and is cleared whenever the
        // device is seen online, so BackLimit measures one unbroken absence.
        var since = _offlineSince ??= now;
        return now - since > _timing.BackLimit
            ? new RemotePcUpdateStep(RemotePcUpdateState.GaveUp, RemotePcUpdateTexts.NotBack)
            : new RemotePcUpdateStep(RemotePcUpdateState.Restarting, RemotePcUpdateTexts.Restarting);
    }
}
