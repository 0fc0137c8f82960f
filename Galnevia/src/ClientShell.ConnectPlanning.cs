/*
 * Connects to a chosen PC: plans a layout from saved options and current screens, may substitute a
 * hidden plan when planning fails, shows a status while remembered devices load, then passes
 * everything to ConnectToAsync.
 */
using System.Windows.Forms;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Redirection;
using Galnevia.Client.UI;

namespace Galnevia.Client;

internal sealed partial class ClientShell : ApplicationContext
{
    public async Task ConnectAsync(DeviceRow device)
    {
        UiThread.Ensure();
        var list = _devices;
        // Does nothing when no list exists or a session or connect attempt is already underway.
        if (list is null || _session is not null || _connectCancellation is not null)
        {
            return;
        }

        // This PC is not connected to from itself, however the connect was asked for.
        if (device.ThisPc || IsThisPc(device.Id))
        {
            list.SetMessage(SetupTexts.ThisPcCannotBeConnected);
            return;
        }

        if (UpdateBeforeConnecting(device))
        {
            return;
        }

        var offer = OfferFor(device);
        var options = _settings.ConnectOptionsFor(device.Id);

        // The saved mode is first narrowed by the offer; a false result or null plan both count as
        // failure.
        if (!LayoutPlanner.TryPlan(
            options with { Mode = offer.ModeFor(options.Mode) },
            _screens.GetScreens(),
            out var plan,
            out var unavailable,
            out var error,
            offer) || plan is null)
        {
            if (!OpenFallback.BeforeConnecting(error, offer))
            {
                list.SetMessage(unavailable, error: true);
                return;
            }

            var hidden = await HiddenInsteadAsync(device).ConfigureAwait(true);
            if (hidden is null)
            {
                // Falling back never happened (nothing could be hidden below us), so show the
                // real reason.
                list.SetMessage(unavailable, error: true);
                return;
            }

            plan = hidden;
        }

        var status = list.StatusText;
        var asking = Tr.T("Getting the devices of this PC ready...");
        list.SetStatus(asking);
        DeviceChoices devices;
        try
        {
            devices = await RememberedDevicesAsync(device.Id).ConfigureAwait(true);
        }
        finally
        {
            // Restores the earlier status only if the list survives and nobody replaced the status
            // during loading.
            if (!list.IsDisposed && list.StatusText == asking)
            {
                list.SetStatus(status);
            }
        }

        // The awaits above can replace the list or start another connection, so the state is
        // checked again.
        if (!ReferenceEquals(list, _devices) || _session is not null || _connectCancellation is not null)
        {
            return;
        }

        await ConnectToAsync(device, plan, devices, offer).ConfigureAwait(true);
    }
}
