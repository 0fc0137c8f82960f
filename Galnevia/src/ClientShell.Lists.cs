/*
 * Reads the lists the device window shows through Galnevia's shells of the signed-in account: the
 * account's devices with the PCs added by number (DevicesShell, made anew for each sign-in), and
 * the journal of connections (JournalShell). Each read runs once at a time; a second request
 * while one runs is dropped, since the one running brings the same answer. A device read that
 * finds the sign-in gone signs out; any other failure keeps the list shown and says why above it.
 * The first good device read lets the vault run.
 */
using Galnevia.Client.Shell;
using Galnevia.Client.UI;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

internal sealed partial class ClientShell
{
    /// <summary>The device list of the signed-in account, made over <see cref="_deviceListAccount"/>.</summary>
    private DevicesShell? _deviceList;
    private ShellAccount? _deviceListAccount;
    /// <summary>Why the device list found the sign-in gone; the read that met it signs out on the window's thread.</summary>
    private string? _deviceListEnded;

    /// <summary>Reads the account's devices and the PCs added by number again, and shows them.</summary>
    internal async Task RefreshDevicesAsync()
    {
        UiThread.Ensure();
        var form = _devices;
        if (form is null || form.IsDisposed || _refreshing || SignedInAccount() is not { } account)
        {
            return;
        }

        // The list is made anew for each sign-in, and tells a sign-in gone to the read that met it.
        if (_deviceList is null || _deviceListAccount != account)
        {
            _deviceList?.Dispose();
            _deviceList = new DevicesShell(account, new DevicesShellOptions
            {
                SignOut = reason => _deviceListEnded = reason ?? DevicesShell.SignInExpiredReason,
            });
            _deviceListAccount = account;
        }

        var list = _deviceList;
        _refreshing = true;
        try
        {
            await list.RefreshAsync().ConfigureAwait(true);
        }
        finally
        {
            _refreshing = false;
        }

        // The list may have been replaced by a sign-out while the server answered.
        var ended = Interlocked.Exchange(ref _deviceListEnded, null);
        if (!ReferenceEquals(form, _devices) || form.IsDisposed)
        {
            return;
        }

        // A sign-in the server no longer takes ends the signed-in windows.
        if (ended is not null)
        {
            _log.LogInformation("The device list finds the sign-in gone: {Reason}", ended);
            SignOut(ended);
            return;
        }

        if (list.Devices is not { } devices)
        {
            return;
        }

        // A failed read keeps the rows shown; the words over the list say why.
        if (list.Status is { } failure && failure != ListTexts.EmptyDeviceList)
        {
            _log.LogInformation("The device list could not be read: {Reason}", failure);
            form.SetMessage(failure, true);
            return;
        }

        _lastAdded = list.Added;
        ApplyDevices(form, devices);
        form.SetMessage(list.Status);
        VaultAfterTheList();
    }

    /// <summary>The signed-in account as Galnevia's shells take it; null while signed out.</summary>
    private ShellAccount? SignedInAccount() => _api is { } api && _serverUrl is { } server && _tokens is { } tokens
        ? new ShellAccount(server, api, tokens, _userName)
        : null;

    /// <summary>Reads the journal of connections of the account and shows it in the list window.</summary>
    internal async Task RefreshJournalAsync()
    {
        UiThread.Ensure();
        var form = _devices;
        if (form is null || form.IsDisposed || _readingJournal || SignedInAccount() is not { } account)
        {
            return;
        }

        _readingJournal = true;
        var view = form.Journal;
        view.SetLoading();
        // Made for each read, so the directions follow this PC's device as it is known now.
        var journal = new JournalShell(account, new JournalShellOptions
        {
            ThisInstall = InstallId,
            ThisDevice = _thisPc?.ThisPcDeviceId,
            ThisNumber = () => _lastDevices?.FirstOrDefault(device => IsThisPc(device.DeviceId))?.Number,
        });
        try
        {
            await journal.RefreshAsync().ConfigureAwait(true);
        }
        finally
        {
            _readingJournal = false;
        }

        if (view.IsDisposed)
        {
            return;
        }

        if (journal.Problem is { } problem)
        {
            _log.LogInformation("The journal could not be read: {Reason}", problem);
            view.SetProblem(problem);
        }
        else
        {
            view.SetItems(journal.Items);
        }
    }

    /// <summary>Says a failure above the device list, when there is one.</summary>
    private Action ShowError(string message) => () =>
    {
        if (_devices is { IsDisposed: false } form)
        {
            form.SetMessage(message, true);
        }
    };
}
