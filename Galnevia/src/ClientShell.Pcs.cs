/*
 * Builds and maintains the PC list window and this PC's own setup. ApplyDevices is the single path
 * that redraws the list: it joins the account's devices with the PCs added by number, marks this
 * PC, passes the devices to this PC's controller and starts a pending connect at most once.
 * Adding, renaming and removing each call the server, read the lists again and redraw through
 * ApplyDevices. Before connecting, UpdateRemoteHostAsync may ask the remote PC for the newest
 * build of its channel and poll the account until it runs that build or the watch gives up.
 * AttachThisPc and DetachThisPc create and tear down the controller, its handlers, pairing and the
 * fix timer. OnThisPcChanged feeds each snapshot to pairing, the strip and FixByItself, which
 * schedules a windowless setup run; shared fields such as _lastDevices, _lastAdded, _markedThisPc
 * and _fixing carry state between these calls.
 */
using System.Net;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Client.Shell;
using Galnevia.Client.ThisPc;
using Galnevia.Client.Updates;
using Galnevia.Client.UI;
using Galnevia.Host.Service.Setup;
using Galnevia.Client.Core;
using Galnevia.Client.Diagnostics;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

internal sealed partial class ClientShell : ApplicationContext
{
    /// <summary>
    /// Shows a fresh list of PCs and hands it to this PC's controller. A PC that was asked to
    /// be connected at start is connected once the list is there, and only once.
    /// </summary>
    private void ApplyDevices(DeviceListForm form, IReadOnlyList<DeviceInfo> devices)
    {
        // Kept so OnThisPcChanged can rebuild the rows and AttachThisPc can feed a new controller
        // without another server call.
        _lastDevices = devices;
        // RowsFor also records in _markedThisPc the device id it marked, which OnThisPcChanged
        // compares later.
        var rows = RowsFor(devices);
        form.SetDevices(rows);
        // The offer is chosen for the selection as it stands after SetDevices has replaced the
        // rows.
        form.ShowOffer(OfferFor(form.SelectedDevice));
        _thisPc?.UpdateDevices(devices);
        FlushSshSoon(form);

        // The connect at start waits for the controller's first snapshot: while a controller
        // exists but Current is null, _connectOnStart is kept and a later list tries again; with
        // no controller at all the connect goes ahead.
        var wanted = _connectOnStart;
        if (wanted is null) return;
        if (_thisPc is { Current: null }) return;
        // Cleared before the connect is queued, so later lists never start it a second time.
        _connectOnStart = null;
        // Row ids cover both account devices and added PCs, whose id is their number, and are
        // matched ignoring case.
        var row = rows.FirstOrDefault(r => string.Equals(r.Id, wanted, StringComparison.OrdinalIgnoreCase));
        if (row is not null)
        {
            _log.LogInformation("Connecting to {Device}, as the start after the update was asked to", row.Name);
            // BeginInvoke queues the connect, so it starts after this method and the list update
            // have returned rather than inside them.
            form.BeginInvoke(async () => await ConnectAsync(row).ConfigureAwait(true));
            return;
        }

        // A wanted id that matches no row is tried as a PC number; when Normalize gives null, the
        // request is dropped without connecting.
        var number = DeviceNumber.Normalize(wanted);
        if (number is not null)
        {
            _log.LogInformation("Connecting to the PC with the number {Number}, as the start after the update was asked to", number);
            form.BeginInvoke(async () => await OnConnectByNumberAsync(number).ConfigureAwait(true));
        }
    }

    /// <summary>
    /// The rows of the list: the account's devices, with this PC marked, followed by the PCs
    /// added by number.
    /// </summary>
    private DeviceRow[] RowsFor(IReadOnlyList<DeviceInfo> devices)
    {
        var thisPc = _thisPc?.ThisPcDeviceId;
        _markedThisPc = thisPc;
        // Account devices come first in the server's order, then the added PCs in _lastAdded
        // order. ThisPc is true only on a case-insensitive id match and never while the controller
        // has no device id.
        return devices.Select(device => DeviceRow.From(device) with
        {
            ThisPc = thisPc is not null && string.Equals(device.DeviceId, thisPc, StringComparison.OrdinalIgnoreCase),
        })
            .Concat(_lastAdded.Select(AddedRow))
            .ToArray();
    }

    /// <summary>
    /// One PC added by number, as the list holds it: named by its label, else by its own name,
    /// else by its number.
    /// </summary>
    internal static DeviceRow AddedRow(AddedPcInfo pc)
    {
        // The name falls back in order: label "Office" gives "Office"; an empty label with name
        // "DESK" gives "DESK"; both empty give the formatted number. Empty strings count as
        // missing because Length must be above 0.
        var label = pc.Label;
        return new DeviceRow(
            Id: pc.Number,
            Name: label is { Length: > 0 } ? label : pc.Name is { Length: > 0 } name ? name : DeviceNumber.Format(pc.Number),
            Online: pc.Online,
            LastSeen: null,
            Version: null,
            Number: pc.Number,
            Added: true,
            Owner: pc.Owner,
            PcName: pc.Name,
            Platform: pc.Platform);
    }

    /// <summary>
    /// Any failure other than a cancellation is logged and gives null, so callers keep their
    /// previous _lastAdded through ?? and the list does not lose its added PCs.
    /// </summary>
    private async Task<IReadOnlyList<AddedPcInfo>?> ReadAddedPcsAsync(GalneviaApi api)
    {
        try
        {
            var added = await api.GetAddedPcsAsync().ConfigureAwait(true);
            _log.LogInformation("{Received} PCs added by number, {Online} of them online", added.Count, added.Count(pc => pc.Online));
            return added;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _log.LogInformation("No PCs added by number: {Reason}", error.Message);
            return null;
        }
    }

    /// <summary>
    /// Add by number was asked in the menu: shows the window that asks for the number and a label.
    /// Only where there is a list to add to.
    /// </summary>
    private void OnAddPcRequested()
    {
        UiThread.Ensure();
        var form = _devices;
        // Nothing is shown without a list window to own the dialog, or when the options hide
        // windows.
        if (form is null || !_options.ShowWindows) return;
        // The dialog calls AddPcAsync itself and shows the words of a refusal; the using disposes it
        // once ShowDialog returns.
        using var dialog = new AddByNumberForm(AddPcAsync);
        dialog.ShowDialog(form);
    }

    /// <summary>
    /// Adds the PC with this number to the account, reads the list again and chooses the PC in it.
    /// Null when it was added; otherwise the words the window shows about why not.
    /// </summary>
    internal async Task<string?> AddPcAsync(string number, string? label)
    {
        var api = _api;
        if (api is null) throw new InvalidOperationException(Tr.T("The add window is shown while a list is"));
        try
        {
            var result = await api.AddPcAsync(number, label).ConfigureAwait(true);
            _log.LogInformation("Added to the account: {Number}{Again}", result.Number, result.Exists ? ", which it had already" : string.Empty);

            // The device list is read before the added PCs; when reading the added PCs fails, the
            // ones shown before stay.
            var devices = await api.GetDevicesAsync().ConfigureAwait(true);
            _lastAdded = await ReadAddedPcsAsync(api).ConfigureAwait(true) ?? _lastAdded;
            var form = _devices;
            // The window may have closed during the awaits above, so the list is redrawn only
            // while it still exists; the PC added is the one chosen in it.
            if (form is not null && !form.IsDisposed)
            {
                ApplyDevices(form, devices);
                form.Choose(result.Number);
            }
            return null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Every failure, including one while reading the lists after a successful add, is
            // answered with the user's words for it.
            _log.LogInformation("Adding failed: {Error}", error.Message);
            return AddPcFailure(error);
        }
    }

    /// <summary>
    /// The words for a failed add: too many attempts, one of the server's known answers, or a
    /// server that does not know adding by number yet; anything else as a connection failure.
    /// </summary>
    internal static string AddPcFailure(Exception exception) => exception switch
    {
        GalneviaApiException { StatusCode: HttpStatusCode.TooManyRequests }
            => Tr.T("Too many PCs added at once: try again in a minute."),
        GalneviaApiException { Detail: "The number of a PC is nine digits." or "No PC has this number."
            or "This PC is one of your devices already." or "The list holds 100 PCs at most." } known
            => Tr.T(known.Detail),
        GalneviaApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed }
            => Tr.T("The server does not keep PCs added by number yet."),
        _ => SessionTexts.ConnectFailure(exception),
    };

    /// <summary>
    /// Rename was asked in a PC's own menu: shows the window that asks for the new name.
    /// </summary>
    private void OnRenameRequested(DeviceRow device)
    {
        UiThread.Ensure();
        var form = _devices;
        // A disposed list window cannot own the dialog, so nothing is shown then.
        if (form is null || form.IsDisposed || !_options.ShowWindows) return;
        // The callback carries the row, so the rename always targets device.Id, whatever the
        // dialog shows.
        using var dialog = new PcNameForm(device, name => RenamePcAsync(device, name));
        dialog.ShowDialog(form);
    }

    /// <summary>
    /// Saves the name to the PC at the server, and the list is read again: the row shows the name
    /// it got, right away. Null when it took; otherwise the words the window shows about why not.
    /// </summary>
    internal async Task<string?> RenamePcAsync(DeviceRow device, string name)
    {
        var api = _api;
        if (api is null) throw new InvalidOperationException(Tr.T("The rename window is shown while a list is"));
        try
        {
            // An added PC's row has its number as Id and is named in the list of added PCs; an
            // account device is named by its device id. An empty name gives the PC its own name back.
            var label = name.Length == 0 ? null : name;
            if (device.Added)
                await api.AddPcAsync(device.Id, label).ConfigureAwait(true);
            else
                await api.SetDeviceLabelAsync(device.Id, label).ConfigureAwait(true);
            _log.LogInformation("Renamed at the account: {Device}", device.Id);

            var devices = await api.GetDevicesAsync().ConfigureAwait(true);
            // As when adding, failing to read the added PCs keeps the previous ones.
            _lastAdded = await ReadAddedPcsAsync(api).ConfigureAwait(true) ?? _lastAdded;
            var form = _devices;
            if (form is not null && !form.IsDisposed)
                ApplyDevices(form, devices);
            return null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _log.LogInformation("Renaming failed: {Error}", error.Message);
            // The caller's window shows the text from RenamePcFailure and stays open.
            return RenamePcFailure(error);
        }
    }

    /// <summary>
    /// A server that does not know renaming yet answers 404 or 405 and gets words of its own;
    /// the rest are the generic ones.
    /// </summary>
    internal static string RenamePcFailure(Exception exception) => exception switch
    {
        GalneviaApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed }
            => Tr.T("The server does not keep names of PCs yet."),
        _ => SessionTexts.ConnectFailure(exception),
    };

    /// <summary>
    /// Gives false while there is no controller or it has no device id; otherwise it compares
    /// ignoring case.
    /// </summary>
    private bool IsThisPc(string deviceId)
    {
        var own = _thisPc?.ThisPcDeviceId;
        return own is not null && string.Equals(deviceId, own, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes a PC from the list, after asking when windows are shown.
    /// </summary>
    private async Task OnRemoveRequestedAsync(DeviceRow device)
    {
        UiThread.Ensure();
        // Added PCs get their own question because they can be added again by their number.
        var question = device.Added
            ? Tr.F("Remove {0} from your list?\n\nIt can be added again by its number.", device.Name)
            : SetupTexts.RemoveQuestion(device.Name);
        // With windows hidden, nothing is asked and the removal goes ahead; otherwise any answer
        // but Yes, including closing the box, cancels.
        if (_options.ShowWindows && System.Windows.Forms.MessageBox.Show(
            _devices,
            question,
            "Galnevia",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
        {
            return;
        }

        await RemoveFromListAsync(device).ConfigureAwait(true);
    }

    /// <summary>Removing asked in one of the machine's own menus, without asking first.</summary>
    internal async Task RemoveFromListAsync(DeviceRow device)
    {
        // Without an API, nothing is removed and no error is shown.
        var api = _api;
        if (api is null) return;
        try
        {
            // When this PC itself is removed, it leaves first and forgets its own device.
            if (IsThisPc(device.Id))
            {
                // Leaving happens before the server call, and the controller's device id is
                // cleared, so RowsFor marks no row afterwards and the next snapshot triggers a
                // redraw.
                await _thisPc!.LeaveRoomAsync(true).ConfigureAwait(true);
                _thisPc.SetThisPcDeviceId(null);
                _log.LogInformation("{Device} is removed from its own list, and the PC's own device forgotten", device.Name);
            }

            // The row's Added flag chooses the endpoint: added PCs and account devices are removed
            // through different calls.
            if (device.Added)
                await api.RemoveAddedPcAsync(device.Id).ConfigureAwait(true);
            else
                await api.RemoveDeviceAsync(device.Id).ConfigureAwait(true);
            _log.LogInformation("{Device} is removed from the list", device.Name);
            _lastAdded = await ReadAddedPcsAsync(api).ConfigureAwait(true) ?? _lastAdded;
            if (_devices is not null)
                ApplyDevices(_devices, await api.GetDevicesAsync().ConfigureAwait(true));
        }
        catch (Exception error)
        {
            _log.LogInformation("{Device} could not be removed: {Error}", device.Name, error.Message);
            // The error is posted rather than shown inline. Server errors show the server's
            // detail, and any other error shows the generic connection text.
            UiThread.Post(ShowError(error is GalneviaApiException removal
                    ? Tr.F("Could not remove {0}: {1}", device.Name, removal.Detail)
                    : SessionTexts.ConnectFailure(error)));
        }
    }

    /// <summary>
    /// Asks the PC a viewer is about to connect to to install the newest build of its channel,
    /// and waits until it runs it. When that cannot be done, null is returned and the connection
    /// goes on without the update.
    /// </summary>
    /// <param name="device">The PC the viewer is about to connect to; its id is its number.</param>
    /// <param name="progress">The page the connection waits in; told what is happening there.</param>
    internal async Task<RemotePcUpdateStep?> UpdateRemoteHostAsync(DeviceRow device, ConnectingForm progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(progress);

        // Without an API or server URL there is nothing to ask, and null lets the connection go on
        // unchanged.
        var api = _api;
        var server = _serverUrl;
        if (api is null || server is null)
            return null;

        // Options without remote-update timing fall back to a default timing.
        var timing = _options.RemoteUpdate ?? new RemotePcUpdateTiming();
        DeviceInfo? info;
        BuildVersion target;
        try
        {
            // A fresh list is read because the row's Online and version may be older than the
            // server's state.
            var devices = await api.GetDevicesAsync(cancellationToken).ConfigureAwait(true);
            info = devices.FirstOrDefault(d => string.Equals(d.DeviceId, device.Id, StringComparison.OrdinalIgnoreCase));

            // The list showed the PC online, the server now has it offline: it is waited for.
            if (info is not null && !info.Online && device.Online)
                info = await WaitForRemotePcAsync(api, device, progress, timing, cancellationToken).ConfigureAwait(true);

            // Null means the PC is not on the account, or left it while it was waited for, so no
            // update is asked.
            if (info is null)
                return null;

            // The update is looked for on the channel that PC is on.
            var channel = RemotePcUpdate.ChannelOf(info);
            // A PC whose channel cannot be told is not updated.
            if (channel is null)
                return null;

            UpdateInfo build;
            // The update client uses the options' HTTP handler and build verifier (the built-in
            // keys when none is given) and is disposed right after the latest build is read.
            using (var updates = new UpdateClient(server, _options.HttpHandler, _options.BuildVerifier ?? UpdateVerifier.BuiltIn))
            {
                build = await updates.GetLatestAsync(channel, cancellationToken).ConfigureAwait(true);
            }

            // Target compares the PC's info with the latest build; when it gives no build, no
            // update is asked.
            target = RemotePcUpdate.Target(info, build);
            if (target is null)
                return null;

            // The watch below starts only after this request succeeded; a failure here also ends
            // in null.
            await api.RequestHostUpdateAsync(device.Id, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any failure returns null, including an OperationCanceledException while the caller's
            // token is not cancelled, such as a timeout; only the caller's own cancellation
            // escapes this catch.
            _log.LogInformation("{Device} is not brought to the newest build before connecting: {Error}", device.Name, error.Message);
            return null;
        }

        _log.LogInformation("{Device} runs {Running}; it is asked to install {Target} before connecting", device.Name, info.Version, target.Short);
        progress.ShowRemoteUpdate(target.Short);

        // The PC installs the build and starts again on its own. This watches the list until
        // it runs the new build or the watch gives up, and the connection goes on either way.
        var watch = new RemotePcUpdateWatch(device.Id, target, timing, DateTimeOffset.UtcNow);
        // Failed reads are given up on after StartLimit plus BackLimit from now; for example, 2
        // minutes plus 3 minutes stops retrying 5 minutes after the request.
        var deadline = DateTimeOffset.UtcNow + timing.StartLimit + timing.BackLimit;
        // Starting as Asked makes at least one poll happen; the loop runs while the state is Asked
        // or Restarting and ends on any other state Observe returns.
        var step = new RemotePcUpdateStep(RemotePcUpdateState.Asked, RemotePcUpdateTexts.Fetching);
        while (step.State is RemotePcUpdateState.Asked or RemotePcUpdateState.Restarting)
        {
            // Each read waits one Poll first; a cancellation during the wait or the read leaves
            // the method and reaches the caller.
            await Task.Delay(timing.Poll, cancellationToken).ConfigureAwait(true);
            IReadOnlyList<DeviceInfo> seen;
            try
            {
                seen = await api.GetDevicesAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The list could not be read this time: tried again at the next poll, until
                // the deadline has passed.
                if (DateTimeOffset.UtcNow > deadline)
                    step = new RemotePcUpdateStep(RemotePcUpdateState.GaveUp, RemotePcUpdateTexts.NotBack);
                // Continue skips Observe. Before the deadline the step is unchanged and the next
                // poll retries; after it, GaveUp ends the loop.
                continue;
            }

            // The watch was created with the request time, so it judges the elapsed time against
            // its own limits from timing.
            step = watch.Observe(seen, DateTimeOffset.UtcNow);
            // The connection window may have been closed while polling, so the detail is set only
            // while it exists.
            if (!progress.IsDisposed)
                progress.SetRemoteUpdateDetail(step.Text);
        }

        _log.LogInformation("The update of {Device} before connecting: {State} ({Text})", device.Name, step.State, step.Text);
        // Only giving up leaves a note on the list window; every ending step is returned so the
        // caller knows how the update went.
        if (step.State == RemotePcUpdateState.GaveUp)
        {
            var form = _devices;
            if (form is not null && !form.IsDisposed)
                form.SetMessage(RemotePcUpdateTexts.WentOnWithout(device.Name, step.Text));
        }

        return step;
    }

    /// <summary>
    /// Waits, in the connection window, until the PC is online again, is gone from the account,
    /// or the time allowed for it to come back has passed. Returns what the account knows of
    /// the PC then.
    /// </summary>
    private async Task<DeviceInfo?> WaitForRemotePcAsync(
        GalneviaApi api,
        DeviceRow device,
        ConnectingForm progress,
        RemotePcUpdateTiming timing,
        CancellationToken cancellationToken)
    {
        _log.LogInformation("{Device} went offline before connecting; the window waits for it to come back", device.Name);
        progress.ShowWaitingFor();
        // BackLimit is counted from this moment, not from the update request.
        var since = DateTimeOffset.UtcNow;
        DeviceInfo? info = null;
        // With a Poll of 5 s and a BackLimit of 60 s, for example, there are about twelve reads;
        // the last delay can end past the limit.
        while (DateTimeOffset.UtcNow - since <= timing.BackLimit)
        {
            await Task.Delay(timing.Poll, cancellationToken).ConfigureAwait(true);
            IReadOnlyList<DeviceInfo> seen;
            try
            {
                seen = await api.GetDevicesAsync(cancellationToken).ConfigureAwait(true);
                info = seen.FirstOrDefault(d => string.Equals(d.DeviceId, device.Id, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // A failed read keeps the info from the last good read and waits for the next
                // poll.
                continue;
            }

            // The wait ends early when the PC is gone from the account or back online; still
            // offline keeps it waiting.
            if (info is null || info.Online)
                break;
        }

        _log.LogInformation("{Device} after {Seconds:0} s of waiting: {State}",
            device.Name,
            (DateTimeOffset.UtcNow - since).TotalSeconds,
            info is null ? "no longer on the account" : info.Online ? "back online, " + info.Version : "still offline");
        // The window returns to connecting whatever the outcome, and an info still offline is
        // returned as is.
        progress.ShowConnecting();
        return info;
    }

    /// <summary>
    /// Puts this PC's controller to work on the signed-in account and the shown list, unless
    /// this is a viewer only.
    /// </summary>
    private void AttachThisPc()
    {
        var services = _options.ThisPc;
        var devices = _devices;
        // No controller is made when there are no services, for a viewer only, or when there is no
        // list window to show it.
        if (services is null || services.ClientOnly || devices is null)
            return;

        // The account is given as delegates that read the fields on every call, so a later sign-in
        // or token refresh reaches the controller without making a new one. Without an API,
        // removing does nothing and leaving answers false.
        var controller = new ThisPcController(
            services,
            new ThisPcAccount
            {
                ServerUrl = () => _serverUrl,
                Tokens = () => _tokens,
                RefreshDevices = RefreshDevicesAsync,
                RemoveDevice = (deviceId, cancellationToken) =>
                    _api is { } api ? api.RemoveDeviceAsync(deviceId, cancellationToken) : Task.CompletedTask,
                LeaveDevice = (deviceId, cancellationToken) =>
                    _api is { } api ? api.LeaveDeviceAsync(deviceId, cancellationToken) : Task.FromResult(false),
            },
            _options.HttpHandler);
        // DetachThisPc removes these three handlers before it disposes the controller.
        controller.Changed += OnThisPcChanged;
        controller.BusyChanged += OnThisPcBusyChanged;
        controller.Progressed += OnThisPcProgressed;
        devices.Strip.ActionRequested += OnStripAction;
        _thisPc = controller;
        // The offer flags are reset so a newly attached controller may offer preparation and an
        // update again.
        _offeredPreparation = false;
        _offeredUpdate = false;
        OfferUpdateOnStrip();
        StartPairing(services);
        // A list already applied is handed over at once; otherwise the controller refreshes by
        // itself, without being awaited.
        if (_lastDevices is { } known)
            controller.UpdateDevices(known);
        else
            controller.RefreshAsync();
    }

    /// <summary>
    /// Lets go of this PC's controller, its fix timer and an open setup window.
    /// </summary>
    private void DetachThisPc()
    {
        // The fields are cleared first, so the next controller starts without a stale list or a
        // stale mark.
        var controller = _thisPc;
        _thisPc = null;
        _lastDevices = null;
        _markedThisPc = null;
        if (controller is null) return;

        controller.Changed -= OnThisPcChanged;
        controller.BusyChanged -= OnThisPcBusyChanged;
        controller.Progressed -= OnThisPcProgressed;
        // The fix state is reset, so a later controller starts with no pending timer, running fix
        // or waiting failure.
        StopFixTimer();
        _fixing = false;
        _fixFailure = null;
        _fixNotBefore = default;
        controller.Dispose();

        var setup = _setup;
        if (setup is not null && !setup.IsDisposed)
        {
            // A committed setup window is disposed at once; one not committed is closed instead.
            if (setup.IsCommitted) setup.Dispose();
            else setup.Close();
        }

        _setup = null;
    }

    /// <summary>
    /// Starts pairing for the Windows account, where the services have it and there is a
    /// server and a sign-in.
    /// </summary>
    private void StartPairing(ThisPcServices services)
    {
        // Any earlier pairing is disposed first, so at most one runs; it stays null without
        // pairing services, a server or tokens.
        _pairing?.Dispose();
        _pairing = null;

        var parts = services.Pairing;
        if (parts is null) return;
        if (_serverUrl is not { } server || _tokens is not { } tokens) return;

        // The pairing's callback posts ShowFirstPair to the UI context, wherever the pairing calls
        // back from; when the services give no told-pairs store, a file in the state directory is
        // used.
        var ui = UiThread.Ensure();
        _pairing = new WindowsPairing(
            parts,
            server,
            tokens,
            _userName,
            parts.Told ?? new ToldPairsFile(Path.Combine(_stateDirectory, "pairs-told.txt")),
            _options.HttpHandler,
            _diagnostics.Loggers.CreateLogger("Pairs"),
            windowsAccount => ui.Post(_ => ShowFirstPair(windowsAccount), null));
    }

    /// <summary>
    /// Says on the list that the first Windows account was paired.
    /// </summary>
    private void ShowFirstPair(string windowsAccount)
    {
        var form = _devices;
        // The list window may be gone by the time the post runs.
        if (form is not null && !form.IsDisposed)
            form.SetMessage(PairTexts.FirstPair(windowsAccount));
    }

    /// <summary>
    /// Sign-out ends the pairing; the unpairing runs in the background.
    /// </summary>
    private void UnpairOnSignOut()
    {
        // The field is cleared before sign-out starts, so nothing else uses the ended pairing; the
        // task is kept so it can be awaited through Unpairing.
        var pairing = _pairing;
        _pairing = null;
        if (pairing is not null)
            _unpairing = pairing.SignOutAsync();
    }

    internal Task? Unpairing => _unpairing;
    internal WindowsPairing? Pairing => _pairing;

    /// <summary>
    /// Fresh information about this PC: passed to pairing and the strip, the list is redrawn
    /// when this PC's device changed, and the offers and the fix are reconsidered.
    /// </summary>
    private void OnThisPcChanged(object? sender, ThisPcSnapshot snapshot)
    {
        // Pairing sees every snapshot, even when the list window is gone.
        _pairing?.Consider(snapshot.DeviceId, snapshot.Facts.Devices);
        var form = _devices;
        if (form is null || form.IsDisposed) return;

        form.Strip.Apply(snapshot);
        // Rows are rebuilt only when the controller's device id differs, ignoring case, from the
        // one last marked, such as after this PC got its device or lost it through removal.
        if (_lastDevices is not null && !string.Equals(_markedThisPc, _thisPc?.ThisPcDeviceId, StringComparison.OrdinalIgnoreCase))
            form.SetDevices(RowsFor(_lastDevices));
        OfferPreparation(snapshot);
        UpdateInstalledCopy(snapshot);
        TakeInstalledCopy(snapshot);
        NoteTheServiceRuns(snapshot);
        // FixByItself runs last and decides the fix timer from this snapshot.
        FixByItself(form, snapshot);
    }

    /// <summary>
    /// Shows the step this PC's setup is on, on the strip.
    /// </summary>
    private void OnThisPcProgressed(object? sender, SetupProgress progress)
    {
        var form = _devices;
        if (form is not null && !form.IsDisposed)
            form.Strip.ShowStep(progress);
    }

    /// <summary>
    /// When this PC is in a state that fixes itself, a timer starts the fix after a grace
    /// period, or after the time a failed fix must wait; otherwise the timer is stopped.
    /// </summary>
    private void FixByItself(DeviceListForm form, ThisPcSnapshot snapshot)
    {
        // When any condition fails, the timer stops; the strip is cleared unless a fix is running,
        // since that run clears it when it ends.
        if (!ThisPcStrip.FixesItself(snapshot.Assessment.Action)
            || _thisPc is not { } controller
            || !controller.CanPrepare
            || _options.ThisPc is not { } services)
        {
            StopFixTimer();
            if (!_fixing) form.Strip.ShowFix(StripFix.None);
            return;
        }

        // While a fix runs or the controller is preparing, the timer and strip are left as they
        // are.
        if (_fixing || controller.IsPreparing) return;

        // A declined fix only shows its note and starts no timer.
        if (_fixDeclined)
        {
            form.Strip.ShowFix(StripFix.Failed, SetupTexts.FixDeclinedNote);
            return;
        }

        // The wait is the grace period, unless a failure must still wait: with _fixNotBefore 90 s
        // ahead, the wait is those 90 s.
        var wait = services.Timing.FixGrace;
        if (_fixFailure is { } failure && _fixNotBefore > services.Clock.GetUtcNow())
        {
            form.Strip.ShowFix(StripFix.Failed, SetupTexts.FixFailedNote(failure));
            wait = _fixNotBefore - services.Clock.GetUtcNow();
        }
        else
        {
            form.Strip.ShowFix(StripFix.Soon);
        }

        // A running timer is kept, so repeated snapshots do not restart the wait. The interval is
        // clamped to at least 1 ms, so a time just passed, for example -3 ms, still gives a valid
        // interval.
        if (_fixTimer is null)
        {
            _fixTimer = new System.Windows.Forms.Timer
            {
                Interval = (int)Math.Clamp(wait.TotalMilliseconds, 1, int.MaxValue),
            };
            _fixTimer.Tick += (_, _) => OnFixTimer();
            _fixTimer.Start();
        }
    }

    private void OnFixTimer()
    {
        // The timer fires once: it is stopped and disposed before anything else.
        StopFixTimer();
        // Everything is checked again, because the state may have changed during the wait.
        if (_thisPc is not { } controller || !controller.CanPrepare || controller.IsPreparing ||
            controller.Current is not { } snapshot || _fixing || _exiting ||
            !ThisPcStrip.FixesItself(snapshot.Assessment.Action))
        {
            return;
        }

        // When the failure wait has not passed yet, FixByItself starts a new timer for the rest of
        // it.
        if (_fixFailure is not null && _options.ThisPc is { } services && _fixNotBefore > services.Clock.GetUtcNow())
        {
            FixByItself(_devices!, snapshot);
            return;
        }

        // The run's task is stored in _setupRun and not awaited here.
        _setupRun = FixThisPcAsync(snapshot);
    }

    private void StopFixTimer()
    {
        _fixTimer?.Stop();
        _fixTimer?.Dispose();
        _fixTimer = null;
    }

    /// <summary>
    /// Runs this PC's setup without a window, when the PC still needs it, and notes how it ended.
    /// </summary>
    private async Task FixThisPcAsync(ThisPcSnapshot snapshot)
    {
        var controller = _thisPc;
        var list = _devices;
        if (controller is null || !controller.CanPrepare || controller.IsPreparing || list is null) return;

        // Set before the first await, so a timer or snapshot arriving during the check cannot
        // start a second fix.
        _fixing = true;
        // Looked at again right before the fix: the PC may no longer need it.
        var fresh = await StillToMendAsync(controller).ConfigureAwait(true);
        if (fresh is null)
        {
            _fixing = false;
            // The strip is touched only if the same list window is still current and open.
            if (ReferenceEquals(list, _devices) && !list.IsDisposed)
                list.Strip.ShowFix(StripFix.None);
            return;
        }

        snapshot = fresh;
        _log.LogInformation("This PC: {State}; Galnevia fixes it by itself", snapshot.State);
        list.Strip.ShowFix(StripFix.Running);

        // The quiet view collects the failure text instead of showing windows, and the run is
        // non-interactive.
        var view = new QuietSetupView();
        SetupResult result;
        try
        {
            result = await controller.RunAsync(view, remove: false).ConfigureAwait(true);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any exception except running out of memory becomes a Failed result carrying its
            // message, so the run is still noted.
            result = new SetupResult(SetupExit.Failed, error.Message, null, null);
            view.ShowFailure(SetupTexts.UnexpectedFailure(error.Message));
        }
        finally
        {
            // The finally block clears _fixing however the run ended.
            _fixing = false;
        }

        // NoteRun gets the result and the view's failure text before FixByItself is called below.
        NoteRun(result, view.Failure);
        _log.LogInformation("This PC: the fix ended: {Exit} {Detail}", result.Exit, view.Failure ?? result.Detail);
        if (ReferenceEquals(list, _devices) && !list.IsDisposed)
        {
            list.Strip.ShowFix(StripFix.None);
            // Reconsidering with the current snapshot schedules another attempt when the PC still
            // needs the fix.
            if (_thisPc?.Current is { } now) FixByItself(list, now);
        }
    }
}
