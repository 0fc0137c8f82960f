/*
 * Reads the lists the device window shows: the account's devices with the PCs added by number,
 * and the journal of connections. Each read runs once at a time; a second request while one runs
 * is dropped, since the one running brings the same answer. A device read that finds the sign-in
 * gone signs out; any other failure keeps the list shown and says why above it.
 */
using System.Net;
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

internal sealed partial class ClientShell
{
    /// <summary>How many journal entries a read asks for.</summary>
    private const int JournalPage = 200;

    /// <summary>Reads the account's devices and the PCs added by number again, and shows them.</summary>
    internal async Task RefreshDevicesAsync()
    {
        UiThread.Ensure();
        var api = _api;
        var form = _devices;
        if (api is null || form is null || form.IsDisposed || _refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            var devices = await api.GetDevicesAsync().ConfigureAwait(true);
            _lastAdded = await ReadAddedPcsAsync(api).ConfigureAwait(true) ?? _lastAdded;
            // The list may have been replaced by a sign-out while the server answered.
            if (!ReferenceEquals(form, _devices) || form.IsDisposed)
            {
                return;
            }

            ApplyDevices(form, devices);
            form.SetMessage(devices.Count == 0 && _lastAdded.Count == 0 ? ListTexts.EmptyDeviceList : null);
        }
        catch (Exception error) when (error is GalneviaApiException or SignedOutException or TokenRefreshException
            or HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
            if (!ReferenceEquals(form, _devices) || form.IsDisposed)
            {
                return;
            }

            // A sign-in the server no longer takes ends the signed-in windows.
            if (error is SignedOutException || error is GalneviaApiException { StatusCode: HttpStatusCode.Unauthorized })
            {
                _log.LogInformation("The device list finds the sign-in gone: {Reason}", error.Message);
                SignOut(error is SignedOutException ? error.Message : SessionTexts.ConnectFailure(error));
                return;
            }

            _log.LogInformation("The device list could not be read: {Reason}", error.Message);
            form.SetMessage(SessionTexts.ConnectFailure(error), true);
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>Reads the journal of connections of the account and shows it in the list window.</summary>
    internal async Task RefreshJournalAsync()
    {
        UiThread.Ensure();
        var api = _api;
        var form = _devices;
        if (api is null || form is null || form.IsDisposed || _readingJournal)
        {
            return;
        }

        _readingJournal = true;
        var journal = form.Journal;
        journal.SetLoading();
        try
        {
            var entries = await api.GetSessionsAsync(JournalPage).ConfigureAwait(true);
            var thisDevice = _thisPc?.ThisPcDeviceId;
            var items = entries.Select(entry => JournalItem.From(entry, InstallId, thisDevice)).ToList();
            if (!journal.IsDisposed)
            {
                journal.SetItems(items);
            }
        }
        catch (Exception error) when (error is GalneviaApiException or SignedOutException or TokenRefreshException
            or HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
            _log.LogInformation("The journal could not be read: {Reason}", error.Message);
            if (!journal.IsDisposed)
            {
                journal.SetProblem(SessionTexts.ConnectFailure(error));
            }
        }
        finally
        {
            _readingJournal = false;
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
