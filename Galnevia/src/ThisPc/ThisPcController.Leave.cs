/*
 * The controller's part in letting go of this PC's device on the account: leaving a device other
 * accounts share, before a removal or before the device's own row is taken off the list, and the
 * device id the window marks as this PC, which the window can set while the machine still names
 * the id it replaced.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.ThisPc;

internal sealed partial class ThisPcController
{
    /// <summary>The machine's device id that <see cref="_ownDeviceId"/> stands in for, while it is set.</summary>
    private string? _replacedDeviceId;

    /// <summary>The device id the window gave; null for none.</summary>
    private string? _ownDeviceId;

    /// <summary>Whether the window gave a device id of its own.</summary>
    private bool _ownDeviceIdSet;

    /// <summary>
    /// Sets the device id the window marks as this PC; null forgets it. The machine's id wins again
    /// once it names another device than the one it named here, as after a new enrollment. UI thread.
    /// </summary>
    public void SetThisPcDeviceId(string? deviceId)
    {
        UiThread.Ensure();
        _replacedDeviceId = _current?.DeviceId;
        _ownDeviceId = deviceId;
        _ownDeviceIdSet = true;
    }

    /// <summary>
    /// Lets go of this PC's place on the account before its own device is taken off the list: a run
    /// that has not begun to change the machine is stopped, and with <paramref name="leave"/> the
    /// account leaves the device first. UI thread.
    /// </summary>
    /// <returns>True where the device stays with other accounts.</returns>
    public async Task<bool> LeaveRoomAsync(bool leave)
    {
        UiThread.Ensure();
        // A setup that has not begun would link the PC to the device that is going away.
        CancelRun();
        return leave && await LeaveSharedDeviceAsync(ThisPcDeviceId, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Leaves the device on the signed-in account; true where the server says other accounts keep
    /// it, so nothing on this PC is to be taken away.
    /// </summary>
    private async Task<bool> LeaveSharedDeviceAsync(string? deviceId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return false;
        }

        try
        {
            return await _account.LeaveDevice(deviceId, cancellationToken).ConfigureAwait(true);
        }
        catch (GalneviaApiException)
        {
            // A server that cannot leave devices has nobody else on them: the removal goes on.
            return false;
        }
    }

    /// <summary>The device id to mark: the window's own while the machine still names the id it replaced.</summary>
    private string? OwnDeviceId(string? machineDeviceId)
        => _ownDeviceIdSet && string.Equals(machineDeviceId, _replacedDeviceId, StringComparison.OrdinalIgnoreCase)
            ? _ownDeviceId
            : machineDeviceId;
}
