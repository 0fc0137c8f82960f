/*
 * Drives the preparation of this PC and the Windows logins and SSH keys shown for remote PCs. Each
 * new this-PC snapshot goes through handlers that take a newer installed copy, offer the
 * preparation once, or ask the host service to update an older copy. Each run they start is kept
 * in _setupRun. Outcomes are recorded in _fixFailure, _fixNotBefore and _fixDeclined, and a
 * refusal is saved at once through _store so the next start does not prompt again. Login changes
 * follow one order: change the store or _settings, save, call VaultChanged, then refresh the list
 * and the settings view.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;
using static Galnevia.Client.Localization.Tr;
using Microsoft.Extensions.Logging;
using Galnevia.Client.Updates;
using Galnevia.Client.Settings;
using Galnevia.Client.Sessions;
using Galnevia.Client.Shell;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Diagnostics;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Session;
using Galnevia.Updates;
using Galnevia.Host.Service.Setup;

namespace Galnevia.Client;

/// <summary>Owns the managed main window, the tray icon and the client settings.</summary>
internal sealed partial class ClientShell : ApplicationContext
{
    /// <summary>
    /// Keeps the outcome of a run: a refused update is noted, a run submitted by another session
    /// clears the failure, and any other failure waits out the retry delay.
    /// </summary>
    private void NoteRun(SetupResult result, string? failure)
    {
        // With no this-PC services supplied, the system clock and default timing apply, so the
        // retry delay is always defined.
        TimeProvider clock = _options.ThisPc?.Clock ?? TimeProvider.System;
        ThisPcTiming timing = _options.ThisPc?.Timing ?? new ThisPcTiming();
        // These two exits return before the success test: a declined update leaves the failure and
        // retry time as they were, and a run from another session clears the failure without
        // setting a retry time.
        switch (result.Exit)
        {
            case SetupExit.Declined:
                _fixDeclined = true;
                return;
            case SetupExit.AnotherSession:
                _fixFailure = null;
                return;
        }

        // A run that succeeded but comes with a failure text from the caller is still kept as a
        // failure.
        if (result.Succeeded && failure == null)
        {
            _fixFailure = null;
            return;
        }

        // The caller's text wins over the generic one. For example, with a FixRetry of five
        // minutes and a clock at 10:00 UTC, no retry comes before 10:05.
        _fixFailure = failure ?? SetupTexts.Failure(result);
        _fixNotBefore = clock.GetUtcNow() + timing.FixRetry;
    }

    /// <summary>Moves these windows to the installed copy of this PC when that copy is newer.</summary>
    private void TakeInstalledCopy(ThisPcSnapshot snapshot)
    {
        if (snapshot.State != ThisPcState.ExecutableDowngradePending)
        {
            return;
        }
        if (!_inTray)
        {
            // Outside the tray the newer build is only announced.
            if (_newerOut is null && BuildVersion.TryParse(snapshot.Facts.Summary?.Version, out BuildVersion version))
            {
                OnNewerBuildOut(version);
            }
            return;
        }

        // When busy, the flag stays unset, so a later snapshot can still take the copy.
        if (_tookInstalledCopy || IsBusyForSelfUpdate())
        {
            return;
        }

        // The flag is set before the update starts, so snapshots that arrive meanwhile do not
        // start a second one; the task is not awaited.
        _tookInstalledCopy = true;
        _log.LogInformation("The installed copy of this PC is newer than these windows; they take it");
        _ = UpdateTheseWindowsAsync();
    }


    /// <summary>Offers the preparation of a PC not yet prepared, once, unless it was refused.</summary>
    private void OfferPreparation(ThisPcSnapshot snapshot)
    {
        if (_offeredPreparation || _settings.SkipAutomaticPreparation) return;
        var pc = _thisPc;
        if (pc is not { CanPrepare: true } || snapshot.State != ThisPcState.NotPrepared) return;

        // The flag is set before the store is read, so a refusal found there also ends the offers
        // for this session.
        _offeredPreparation = true;
        // Another copy of the windows may have answered the earlier offer since this one was
        // adopted; a refusal already kept is not asked again.
        if (_store.Load().SkipAutomaticPreparation)
        {
            _settings.SkipAutomaticPreparation = true;
            return;
        }

        _setupRun = OnThisPcActionAsync(ThisPcAction.Setup);
    }

    /// <summary>Asks the service whose copy of this PC is older to update it, once this session
    /// knows the devices.</summary>
    private void UpdateInstalledCopy(ThisPcSnapshot snapshot)
    {
        // The flag is set only after every condition holds, so a snapshot that comes before the
        // devices are known leaves the request to a later one.
        if (_offeredUpdate) return;
        var pc = _thisPc;
        if (pc is not { CanPrepare: true } || pc.IsPreparing
            || snapshot.State != ThisPcState.ExecutableUpdatePending || _lastDevices is not { } last) return;

        _offeredUpdate = true;
        string? deviceId = snapshot.DeviceId;
        // Device ids match without regard to case. A missing id or an unlisted device gives null,
        // and the request then only logs and returns false.
        DeviceInfo? device = deviceId is null ? null
            : last.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        _setupRun = AskThisPcToUpdateAsync(device);
    }

    /// <summary>Asks the service of <paramref name="device"/> to update its installed copy to
    /// this session's version; false when it cannot be asked or the request fails.</summary>
    internal async Task<bool> AskThisPcToUpdateAsync(DeviceInfo? device)
    {
        // The request is sent only when a device is known, the device can update on request and an
        // API client exists; otherwise it only logs.
        if (device is not null && RemotePcUpdate.CanUpdateOnRequest(device) && _api is { } asked)
        {
            try
            {
                // CancellationToken.None lets the request run to its end. ConfigureAwait(true)
                // resumes on the calling UI context.
                await asked.RequestHostUpdateAsync(device.DeviceId, CancellationToken.None).ConfigureAwait(true);
                _log.LogInformation(
                    "The installed copy of this PC ({Version}) is older than these windows; its service was asked to update it",
                    device.Version);
                return true;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Any failure except running out of memory is logged and reported as false rather
                // than thrown.
                _log.LogInformation(
                    "The service of this PC could not be asked to update: {Error}; it updates itself in time", e.Message);
            }
        }
        else
        {
            _log.LogInformation(
                "The installed copy of this PC is older than these windows; its service updates it by itself (within six hours for a host of that age)");
        }

        return false;
    }

    private void OnThisPcBusyChanged(object? sender, bool busy)
    {
        // Busy changes that come after the device list has closed are ignored.
        if (_devices is null || _devices.IsDisposed)
        {
            return;
        }

        // Signing out stays off while a run holds this PC.
        _devices.SignOutEnabled = !busy;

        // Auto refresh pauses for the whole run. When the run ends, the strip ends its run before
        // refreshing starts again.
        if (busy) _devices.StopAutoRefresh();
        else
        {
            _devices.Strip.EndRun();
            _devices.StartAutoRefresh();
        }
    }

    private void OnStripAction(object? sender, ThisPcAction action)
    {
        // With the windows hidden nothing is asked, so a restart or shutdown runs at once.
        if (_options.ShowWindows && !Confirmed(action))
        {
            return;
        }

        _setupRun = OnThisPcActionAsync(action);
    }

    /// <summary>Asks before the actions that restart or turn off this PC.</summary>
    private bool Confirmed(ThisPcAction action)
    {
        string? question = action switch
        {
            ThisPcAction.Restart => SetupTexts.RestartQuestion,
            ThisPcAction.Remove => SetupTexts.TurnOffQuestion,
            _ => null,
        };
        // A null question means the action needs no confirmation; any answer but Yes, including
        // closing the box, cancels.
        return question is null
            || MessageBox.Show(_devices, question, "Galnevia", MessageBoxButtons.YesNo,
                   MessageBoxIcon.Question) == DialogResult.Yes;
    }

    private async Task StartSetupAsync(bool remove)
    {
        var pc = _thisPc;
        DeviceListForm? form = _devices;
        ThisPcServices? services = _options.ThisPc;
        // Any missing piece, or a run already in progress, ends the request silently.
        if (pc is null || !pc.CanPrepare || pc.IsPreparing || form is null || services is null)
        {
            return;
        }

        // Marking the offer as made keeps OfferPreparation from starting a second run.
        _offeredPreparation = true;
        // The person chose to remove the preparation from this PC, so the automatic offer does
        // not switch it back on at the next start.
        if (remove)
        {
            RememberPreparationSkipped();
        }

        SetupForm setup = new(services.DeviceName, remove);
        _setup = setup;
        setup.NotNowRequested += OnSetupNotNow;
        // The form is forgotten once it closes.
        setup.FormClosed += (_, _) => { if (ReferenceEquals(_setup, setup)) _setup = null; };
        if (_options.ShowWindows)
        {
            setup.Show(form);
        }
        else
        {
            // Reading Handle creates the native window without showing it, so the form still works
            // during a run with the windows hidden.
            _ = setup.Handle;
        }

        SetupResult result;
        try
        {
            result = await pc.RunAsync(setup, remove).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A run that throws shows its failure if the form is still open and counts as a
            // refusal; NoteRun is skipped, so the retry state stays as it was.
            if (!setup.IsDisposed)
            {
                setup.ShowFailure(SetupTexts.UnexpectedFailure(e.Message));
            }
            RememberPreparationSkipped();
            return;
        }

        // Only a preparation run updates the retry state; a removal never does.
        if (!remove)
        {
            NoteRun(result, result.Succeeded ? null : SetupTexts.Failure(result));
        }
        // A removal is always kept as a refusal, and so is a failed preparation unless another
        // session submitted it; a successful preparation is not.
        if ((remove || !result.Succeeded) && result.Exit != SetupExit.AnotherSession)
        {
            // A run submitted by another session is not a refusal.
            RememberPreparationSkipped();
        }
    }

    /// <summary>The prompt's choice not to start the preparation now.</summary>
    private void OnSetupNotNow(object? sender, EventArgs e)
    {
        // The refusal is saved before the run is cancelled, so it is kept even if cancelling ends
        // the run.
        RememberPreparationSkipped();
        _thisPc?.CancelRun();
    }

    /// <summary>
    /// Remembers at once that the preparation of this PC was refused, so the copy of the
    /// windows taking the place of this one does not start with the prompt either.
    /// </summary>
    private void RememberPreparationSkipped()
    {
        // An existing refusal returns early so the store is not written again. The result of
        // TrySave is ignored, so the flag stays set in memory even if saving fails.
        if (_settings.SkipAutomaticPreparation)
        {
            return;
        }

        _settings.SkipAutomaticPreparation = true;
        _store.TrySave(_settings);
    }

    /// <summary>
    /// The store is built once and cached: the one from the options if given, else a credential
    /// store with that prefix.
    /// </summary>
    private IWindowsLoginStore Logins =>
        _loginStore ??= _options.Logins ?? new CredentialLoginStore("Galnevia/WindowsLogin/");

    /// <summary>The kept logins, each with the names of the PCs that sign in with it.</summary>
    internal IReadOnlyList<LoginShown> LoginsShown()
    {
        // Ids of PCs not in the current list find no name; OfType<string> drops those nulls, so
        // only listed PCs are named, sorted without regard to case.
        Dictionary<string, string> names = (_devices?.Devices ?? Array.Empty<DeviceRow>())
            .ToDictionary(device => device.Id, device => device.Name, StringComparer.OrdinalIgnoreCase);
        return
        [
            .. Logins.List().Select(login => new LoginShown(login,
                [
                    .. _settings.PcsWithLogin(login.Id)
                        .Select(id => names.GetValueOrDefault(id))
                        .OfType<string>()
                        .Order(StringComparer.OrdinalIgnoreCase),
                ])),
        ];
    }

    internal void ChooseLogin(DeviceListForm form, string? loginId)
    {
        DeviceRow? device = form.SelectedDevice;
        // The method stops when the selection is empty or this PC, or when the settings report no
        // change, so nothing is saved or logged then.
        if (device is null || device.ThisPc || !_settings.ChooseLogin(device.Id, loginId))
        {
            return;
        }

        _store.TrySave(_settings);
        VaultChanged();
        // A null id means the PC now signs in with no login.
        if (loginId is null)
        {
            _log.LogInformation("{Device} ({DeviceId}) signs in to Windows with no login now", device.Name, device.Id);
        }
        else
        {
            _log.LogInformation("{Device} ({DeviceId}) signs in to Windows with the login {Login} now",
                device.Name, device.Id, loginId);
        }
        ShowLoginsEverywhere();
    }

    /// <summary>Asks for a new login or a change to <paramref name="login"/>; with
    /// <paramref name="forDevice"/> the login kept becomes the selected PC's.</summary>
    internal WindowsLogin? AskLogin(WindowsLogin? login, bool forDevice = false)
    {
        UiThread.Ensure();
        DeviceListForm? form = _devices;
        if (form is null || form.IsDisposed || !_options.ShowWindows)
        {
            return null;
        }

        // The device is captured before the dialog opens, so changing the selection while it is
        // open does not move the login to another PC.
        DeviceRow? device = forDevice ? form.SelectedDevice : null;
        WindowsLogin? kept = null;
        using (WindowsLoginForm dialog = new(
            (user, password, description) => SaveLogin(login?.Id, user, password, description, out kept), login))
        {
            dialog.ShowDialog(form);
        }

        // Only a kept login with a remote PC selected is bound; a cancelled dialog leaves kept
        // null.
        if (kept is not null && device is not null && !device.ThisPc)
        {
            _settings.ChooseLogin(device.Id, kept.Id);
            _store.TrySave(_settings);
            VaultChanged();
        }
        // The lists are refreshed even when the dialog was cancelled.
        ShowLoginsEverywhere();
        return kept;
    }

    /// <summary>Saves a login in the store; returns the message to show, or null when it was kept.</summary>
    internal string? SaveLogin(string? id, string user, string? password, string? description, out WindowsLogin? kept)
    {
        kept = null;
        try
        {
            WindowsLogin saved = Logins.Save(id, user, password, description);
            kept = saved;
            _log.LogInformation("The login {Login} of the store of Windows logins is saved", saved.Id);
            VaultChanged();
            // Refusals are cleared only when an existing login gets a new password. A new login
            // has none yet, and an edit without a password keeps them; for example, two refusing
            // PCs give a count of 2 and a save.
            if (id != null && password != null)
            {
                int forgotten = _settings.ForgetRefusals(saved.Id);
                if (forgotten > 0)
                {
                    _store.TrySave(_settings);
                    _log.LogInformation("The login {Login} has a new password: {Count} PC(s) sign in with it again",
                        saved.Id, forgotten);
                }
            }
            return null;
        }
        catch (WindowsLoginStoreException e)
        {
            _log.LogWarning("Windows did not keep a login of the store: {Reason}", e.Message);
            return F("Windows did not keep the login: {0}", e.Message);
        }
    }

    internal void RemoveLogin(WindowsLogin login)
    {
        UiThread.Ensure();
        // The PCs named come from LoginsShown, so only PCs in the current list appear in the
        // question.
        IReadOnlyList<string> usedBy = LoginsShown().FirstOrDefault(shown => shown.Login.Id == login.Id)?.UsedBy
            ?? Array.Empty<string>();
        string question = usedBy.Count == 0
            ? F("Remove the login {0}?\n\nIts password is erased from the credential store of Windows.", login.User)
            : F("Remove the login {0}?\n\nThe PCs that sign in with it ({1}) show the lock screen after the connection, and its password is erased from the credential store of Windows.",
                login.User, string.Join(", ", usedBy));
        // No is the default button. With the windows hidden, the login is removed without asking.
        if (_options.ShowWindows
            && MessageBox.Show(_devices, question, "Galnevia", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                   MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        Logins.Remove(login.Id);
        // Settings are saved only when at least one PC lost this login.
        if (_settings.ForgetLogin(login.Id) > 0)
        {
            _store.TrySave(_settings);
        }
        VaultChanged();
        _log.LogInformation("The login {Login} is out of the store of Windows logins", login.Id);
        ShowLoginsEverywhere();
    }

    /// <summary>Notes that Windows on <paramref name="deviceId"/> did not take the password of the login.</summary>
    internal void LoginRefused(string deviceId, string loginId, DateTimeOffset? at = null)
    {
        UiThread.Ensure();
        // Without a time the local current time is used. A false result means the PC no longer
        // signs in with this login, so the refusal is only logged.
        if (!_settings.RefuseLogin(deviceId, loginId, at ?? DateTimeOffset.Now))
        {
            _log.LogInformation(
                "Windows on {DeviceId} did not take the password of the login {Login}, which it does not sign in with any more",
                deviceId, loginId);
            return;
        }

        _store.TrySave(_settings);
        VaultChanged();
        _log.LogWarning(
            "Windows on {DeviceId} did not take the password of the login {Login}: it is not typed there until it is changed",
            deviceId, loginId);
        ShowLoginsEverywhere();
    }

    /// <summary>Signs in to Windows on <paramref name="device"/> with the login chosen for it;
    /// null when there is nothing to sign in with or the connection has to be made again.</summary>
    internal async Task<WindowsSignInStatus?> SignInToWindowsAsync(DeviceRow device, IClientSession session,
        ConnectingForm? progress, CancellationToken cancellationToken)
    {
        UiThread.Ensure();
        // The device, the host's feature flag and a connected session must all allow it; otherwise
        // null means there is nothing to sign in with.
        if (!device.SupportsWindowsSignIn || (session.Host & HostFeatures.WindowsSignIn) == 0
            || session.Current.State != RemoteSessionState.Active)
        {
            return null;
        }

        string? loginId = _settings.LoginToSignInWith(device.Id);
        if (loginId is null)
        {
            return null;
        }

        WindowsLogin? login = Logins.List()
            .FirstOrDefault(kept => string.Equals(kept.Id, loginId, StringComparison.OrdinalIgnoreCase));
        if (login is null)
        {
            return null;
        }

        byte[]? password;
        try
        {
            // A failed read is treated the same as having no password.
            password = Logins.PasswordUtf8Of(login.Id);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.LogWarning("The password of the login {Login} could not be read for {DeviceId}: {Reason}",
                login.Id, device.Id, e.Message);
            return null;
        }

        // A null or empty password has nothing to send and nothing to clear.
        if (password is null || password.Length <= 0)
        {
            _log.LogWarning("The login {Login} has no password to sign in to Windows on {DeviceId} with",
                login.Id, device.Id);
            return null;
        }

        progress?.ShowSigningIn(login.User);
        _log.LogInformation("Signing in to Windows on {Device} ({DeviceId}) with the login {Login}",
            device.Name, device.Id, login.Id);

        WindowsSignInStatus status;
        try
        {
            // Cancellation is not caught here and reaches the caller; other errors count as
            // Failed.
            status = await session.SignInToWindowsAsync(login.User, password, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            _log.LogWarning("Signing in to Windows on {DeviceId} did not work: {Reason}", device.Id, e.Message);
            status = WindowsSignInStatus.CannotSignIn;
        }
        finally
        {
            // The password bytes are cleared on every path, cancellation included, once the call
            // ends.
            CryptographicOperations.ZeroMemory(password);
        }

        // A failure during which the session moved to another Windows session returns null so the
        // caller connects again instead of treating it as a failed sign-in.
        if (status == WindowsSignInStatus.CannotSignIn
            && session.Current is { State: RemoteSessionState.Ended, Move: not null })
        {
            _log.LogInformation(
                "Windows sign-in on {DeviceId} ended with a Windows session handoff before its result arrived; connecting again",
                device.Id);
            progress?.ShowConnecting();
            return null;
        }

        switch (status)
        {
            case WindowsSignInStatus.SignedIn:
                _log.LogInformation("Windows on {Device} ({DeviceId}) took the login {Login}",
                    device.Name, device.Id, login.Id);
                break;
            case WindowsSignInStatus.WrongPassword:
                // A refusal goes through LoginRefused, which saves it, refreshes the lists and
                // keeps this PC from typing the password again.
                LoginRefused(device.Id, login.Id);
                break;
            // Every other status, Failed included, leaves the lock screen for the person.
            default:
                _log.LogInformation(
                    "Windows on {Device} ({DeviceId}) did not sign in with the login {Login}: the lock screen stays for the person",
                    device.Name, device.Id, login.Id);
                break;
        }

        return status;
    }

    private void ManageLogins()
    {
        DeviceListForm? form = _devices;
        if (form is null || form.IsDisposed)
        {
            return;
        }

        ShowSettings();
        // The logins page opens only if the settings view exists after ShowSettings.
        form.KeptSettings?.Open(SettingsPage.Logins);
    }

    private void ShowLoginsEverywhere()
    {
        DeviceListForm? form = _devices;
        if (form is null || form.IsDisposed)
        {
            return;
        }

        ShowLoginOf(form);
        form.KeptSettings?.ShowLogins();
    }

    private void ShowLoginOf(DeviceListForm form)
    {
        DeviceRow? device = form.SelectedDevice;
        // This PC is never shown a login; its row leaves the logins as they were.
        if (device is not null && !device.ThisPc)
        {
            form.SetLogins(Logins.List(), _settings.LoginOf(device.Id), _settings.RefusalOf(device.Id)?.At);
        }
    }

    private void WireLogins(DeviceListForm form)
    {
        // A new login asked for from the device list binds to the selected PC; a changed login
        // keeps its bindings.
        form.LoginChosen += (_, login) => ChooseLogin(form, login);
        form.NewLoginRequested += (_, _) => AskLogin(null, true);
        form.ChangeLoginRequested += (_, login) => AskLogin(login, false);
        form.ManageLoginsRequested += (_, _) => ManageLogins();
    }

    private void WireLogins(SettingsView view)
    {
        // Logins added from the settings view are never bound to a PC.
        view.AddLoginRequested += (_, _) => AskLogin(null, false);
        view.ChangeLoginRequested += (_, login) => AskLogin(login, false);
        view.RemoveLoginRequested += (_, login) => RemoveLogin(login);
    }

    private ISshKeyLink SshLink => _options.SshKeys ?? DefaultSshLink;

    /// <summary>
    /// The bank is built from the settings and the key folder on every call, so it follows changes
    /// in both.
    /// </summary>
    private SshKeyBank SshBank() => _settings.SshBank(_options.SshKeyFolder);

    /// <summary>The SSH keys, each with the known PCs and accounts that use it.</summary>
    internal IReadOnlyList<SshKeyShown> SshKeysShown()
    {
        Dictionary<string, string> names = (_devices?.Devices ?? Array.Empty<DeviceRow>())
            .ToDictionary(device => device.Id, device => device.Name, StringComparer.OrdinalIgnoreCase);
        return
        [
            .. SshBank().Keys.Select(key => new SshKeyShown(key,
                [
                    .. _settings.SshUsesOf(key.Id)
                        .Select(use => names.TryGetValue(use.Item1, out string? pc)
                            ? new SshKeyUse(use.Item1, pc, use.Item2, _sshBusy.Contains(use.Item1))
                            : null)
                        .OfType<SshKeyUse>()
                        .OrderBy(use => use.Pc, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(use => use.Account, StringComparer.OrdinalIgnoreCase),
                ])),
        ];
    }

    /// <summary>The first key bound to <paramref name="deviceId"/> that is still on disk.</summary>
    internal SshBoundKey? SshBoundKeyOf(string deviceId)
    {
        SshKeyBank bank = SshBank();
        // Bindings are tried in their settings order; keys missing from the bank or lost from disk
        // are skipped, so a later binding can be chosen.
        foreach (SshBinding binding in _settings.SshBindingsOf(deviceId))
        {
            SshKey? key = bank.Find(binding.Key);
            if (key is not null && !key.IsLost)
            {
                return new SshBoundKey(key.Name, key.PrivateKeyPath, key.PublicKeyPath, binding.User);
            }
        }
        return null;
    }

    /// <summary>
    /// Unlike SshBoundKeyOf, lost keys stay in this list; only bindings whose key is missing from
    /// the bank are dropped.
    /// </summary>
    private IReadOnlyList<SshAttachedKey> SshAttachedTo(string deviceId, SshKeyBank bank) =>
    [
        .. _settings.SshBindingsOf(deviceId)
            .Select(binding => bank.Find(binding.Key) is { } key ? new SshAttachedKey(key, binding.User) : null)
            .OfType<SshAttachedKey>(),
    ];
}
