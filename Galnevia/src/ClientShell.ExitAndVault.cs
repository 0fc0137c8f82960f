/*
 * Ends the app from the tray, checks whether the local service needs repair, opens trust windows
 * and keeps the credential vault in sync with the account. ExitFromTrayAsync may ask the user
 * first, then turns remote access off on a worker thread and always ends the message loop.
 * StillToMendAsync and NoteTheServiceRuns share _turnedOnByFix so that a stopped service is turned
 * on at most once until it is seen running again. StartVault builds the sync object and two
 * timers. Every sync path goes through SyncVaultAsync, which drops its result if StopVault or
 * StartVault replaced _vault while it was awaiting.
 */
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Core.Vault;
using Galnevia.Client.Sessions;
using Galnevia.Client.Shell;
using Galnevia.Client.Settings;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using ThisPcState = Galnevia.Host.Service.Setup.ThisPc.ThisPcState;

namespace Galnevia.Client;

internal sealed partial class ClientShell : ApplicationContext
{
    internal static readonly TimeSpan SignInMovesWithin = TimeSpan.FromMinutes(1);

    private static readonly ISshKeyLink DefaultSshLink = new SshKeyControllerLink();

    internal async Task ExitFromTrayAsync() {
        UiThread.Ensure();
        // _askingToExit blocks a second prompt while the modal box is open, because it keeps
        // pumping messages and tray clicks can call this again.
        if (_exiting || _shutDown || _askingToExit) {
            return;
        }
        _askingToExit = true;
        try {
            // An open session takes precedence over someone being connected to this PC; a null
            // question means exit goes ahead without asking.
            var question = _session is not null
                ? TrayTexts.SessionIsOpen(_sessionDevice?.Name ?? string.Empty)
                : RemoteAccessSwitch.SomebodyIsConnected(_options.ThisPc) ? TrayTexts.SomebodyIsConnected : null;
            // Button2 (No) is the default, so Enter cancels. With ShowWindows off, exit never
            // asks.
            if (question is not null && _options.ShowWindows
                && MessageBox.Show(question, "Galnevia", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                return;
            }
        } finally {
            _askingToExit = false;
        }
        // This is set before any await, so StillToMendAsync sees it and returns null instead of
        // repairing while the app is leaving.
        _exiting = true;
        try {
            _log.LogInformation("Exit from the tray: Galnevia ends, and remote access to this PC with it");
            StopFixTimer();
            _tray?.ShowLeaving();
            _devices?.Hide();
            _signIn.Hide();
            var services = _options.ThisPc;
            // TurnOff runs on the thread pool. ConfigureAwait(true) brings the code back to the UI
            // thread for logging and the MessageBox.
            var outcome = await Task.Run(() => RemoteAccessSwitch.TurnOff(services)).ConfigureAwait(true);
            _log.Log(outcome.Failed ? LogLevel.Warning : LogLevel.Information,
                "Remote access at the exit: {Outcome}", outcome.Text);
            if (outcome.Failed && _options.ShowWindows) {
                MessageBox.Show(TrayTexts.TurnOffFailed(outcome.Text), "Galnevia", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        } finally {
            // This runs in finally, so the app still ends if TurnOff or the UI calls throw.
            ExitThread();
        }
    }

    /// <summary>
    /// Clearing the flag re-arms the one-time turn-on in StillToMendAsync for the next time the
    /// service stops.
    /// </summary>
    private void NoteTheServiceRuns(ThisPcSnapshot snapshot) {
        if (snapshot.State == ThisPcState.Ready) {
            _turnedOnByFix = false;
        }
    }

    /// <summary>
    /// Returns the snapshot only when it still needs a self-fix and the windows are showing;
    /// otherwise it returns null.
    /// </summary>
    private async Task<ThisPcSnapshot?> StillToMendAsync(ThisPcController controller) {
        await controller.RefreshAsync().ConfigureAwait(true);
        var snapshot = _exiting ? null : controller.Current;
        if (snapshot is null || !ThisPcStrip.FixesItself(snapshot.Assessment.Action)) {
            return null;
        }
        // The service is turned on only once while _turnedOnByFix stays set, and only when a
        // Switch is configured.
        if (snapshot.State == ThisPcState.ServiceStopped && !_turnedOnByFix
            && _options.ThisPc is { Switch: not null } services) {
            _turnedOnByFix = true;
            var outcome = await Task.Run(() => RemoteAccessSwitch.TurnOn(services)).ConfigureAwait(true);
            _log.LogInformation("This PC: the service is stopped; {Outcome}", outcome.Text);
            await controller.RefreshAsync().ConfigureAwait(true);
            // After turning the service on, the state is read again, since starting it may already
            // have cleared the need for a fix. _exiting is rechecked because the await let exit
            // begin.
            snapshot = _exiting ? null : controller.Current;
            if (snapshot is null || !ThisPcStrip.FixesItself(snapshot.Assessment.Action)) {
                return null;
            }
        }
        // While the windows are in the tray, no fix is returned; it is left for when they are
        // opened.
        if (_inTray) {
            _log.LogInformation("This PC: {State}; the windows are in the tray, so the fix waits until they are opened",
                snapshot.State);
            return null;
        }
        return snapshot;
    }

    private Action<bool> ObserveTrust(DeviceRow device) =>
        TrustObservation.ForPc(device, _settings, _store, () => _devices?.ShowTrust());

    private void ShowTrustRequest(DeviceListForm owner, DeviceRow device) {
        UiThread.Ensure();
        // Number, or Id when Number is null, keys both the open-window map and the TrustTarget.
        var number = device.Number ?? device.Id;
        if (!device.CanAskForTrust(_settings.TrustedOf(number)) || _serverUrl is null || _tokens is null) {
            return;
        }
        // Only one request window is kept per PC; asking again brings the open window to the
        // front.
        if (_trustRequests.TryGetValue(number, out var open)) {
            open.Activate();
            return;
        }
        var request = new TrustRequestForm(device.Name);
        var target = new TrustTarget(_serverUrl, _tokens, _identity, ClientName, number);
        var observe = ObserveTrust(device);
        _trustRequests.Add(number, request);
        // Removing the entry on Disposed lets the next request open a new window.
        request.Disposed += (_, _) => _trustRequests.Remove(number);
        owner.AddOwnedForm(request);
        Present(request);
        request.RunAsync((asking, token) => TrustRequestController.RunAsync(target, asking, observe, token));
    }

    private void ShowTrustedAccounts(DeviceListForm owner, DeviceRow device) {
        UiThread.Ensure();
        if (!device.CanManageTrust || _serverUrl is null || _tokens is null) {
            return;
        }
        // Unlike trust requests, this window is keyed by device.Id.
        if (_trustedAccounts.TryGetValue(device.Id, out var open)) {
            open.Activate();
            return;
        }
        var accounts = new TrustedAccountsForm(device.Name);
        var target = new TrustTarget(_serverUrl, _tokens, _identity, ClientName, device.Id);
        _trustedAccounts.Add(device.Id, accounts);
        accounts.Disposed += (_, _) => _trustedAccounts.Remove(device.Id);
        owner.AddOwnedForm(accounts);
        Present(accounts);
        accounts.RunAsync(token =>
            TrustedAccountsController.StartAsync(target, WithSessionLog(_options.SessionOptions), token));
    }

    private void StartVault() {
        // Stopping first means repeated calls never leave old timers or syncs running.
        StopVault();
        var options = _options.Vault ?? new VaultOptions();
        if (!options.Enabled || _api is not { } api) {
            return;
        }
        // The logger is created once and kept across restarts of the vault.
        var log = _vaultLog ??= _diagnostics.Loggers.CreateLogger("Vault");
        var sshFolder = _options.SshKeyFolder ?? SshKeyBank.DefaultFolder();
        _vaultLocal = new FileVaultLocal(_settings, () => Logins, sshFolder, () => _store.TrySave(_settings),
            UiThread.Ensure());
        var cache = new VaultCache(Path.Combine(_stateDirectory, "vault.bin"), null,
            text => log.LogWarning("The vault cache: {Text}", text));
        _vault = new VaultSync(api, _vaultLocal, cache, text => log.LogWarning("{Text}", text));
        _vaultCancellation = new CancellationTokenSource();
        if (options.Every > TimeSpan.Zero) {
            // A periodic sync exists only when Every is positive.
            _vaultTimer = new System.Windows.Forms.Timer {
                Interval = (int)Math.Clamp(options.Every.TotalMilliseconds, 1d, int.MaxValue),
            };
            _vaultTimer.Tick += async (_, _) => await RunVaultAsync().ConfigureAwait(true);
            _vaultTimer.Start();
        }
        // This one-shot timer is created stopped; VaultChanged starts it.
        _vaultSoon = new System.Windows.Forms.Timer {
            Interval = (int)Math.Clamp(options.Delay.TotalMilliseconds, 1d, int.MaxValue),
        };
        _vaultSoon.Tick += async (_, _) => {
            // It stops itself before syncing, so it fires once per change burst.
            _vaultSoon?.Stop();
            await RunVaultAsync().ConfigureAwait(true);
        };
    }

    private void StopVault() {
        _vaultTimer?.Stop();
        _vaultTimer?.Dispose();
        _vaultTimer = null;
        _vaultSoon?.Stop();
        _vaultSoon?.Dispose();
        _vaultSoon = null;
        // Cancelling ends any sync that is still running. Setting _vault to null below makes that
        // sync's ReferenceEquals check fail, so its result is not applied.
        _vaultCancellation?.Cancel();
        _vaultCancellation = null;
        _vaultLocal?.Close();
        _vaultLocal = null;
        _vault = null;
        _vaultAccount = null;
        _vaultLastOutcome = null;
        // Clearing this lets the next StartVault do its first sync again after the list is read.
        _vaultListRead = false;
        _vaultNamesNoAccount = false;
    }

    /// <summary>
    /// The first sync runs once per StartVault, after the device list has been read.
    /// </summary>
    private void VaultAfterTheList() {
        if (_vault is null || _vaultListRead) {
            return;
        }
        _vaultListRead = true;
        // Fire-and-forget is used here; RunVaultAsync catches and logs failures.
        _ = RunVaultAsync();
    }

    /// <summary>
    /// Restarting the timer debounces changes. With a 2 s Delay, changes at 0 s and 1.5 s give a
    /// single sync at 3.5 s.
    /// </summary>
    private void VaultChanged() {
        if (_vaultSoon is { } soon) {
            soon.Stop();
            soon.Start();
        }
    }

    /// <summary>
    /// This wrapper serves timers and fire-and-forget calls, so no exception escapes to the UI
    /// thread.
    /// </summary>
    private async Task RunVaultAsync() {
        UiThread.Ensure();
        try {
            await SyncVaultAsync().ConfigureAwait(true);
        } catch (Exception error) when (error is not OutOfMemoryException) {
            _vaultLog?.LogWarning("A run of the vault failed: {Reason}", error.GetType().Name);
        }
    }

    /// <summary>
    /// Returns null when the vault is off, signed out, cancelled, past limit or failed; limit caps
    /// the run time.
    /// </summary>
    internal async Task<VaultSyncResult?> SyncVaultAsync(TimeSpan? limit = null) {
        UiThread.Ensure();
        // The captured instance detects whether the vault was replaced across awaits.
        var vault = _vault;
        if (vault is null || _vaultCancellation is not { } cancellation || _tokens is not { } tokens
            || _serverUrl is not { } serverUrl) {
            return null;
        }
        var stop = cancellation.Token;
        try {
            // The linked source lets both StopVault and the optional limit cancel the sync and the
            // token fetch before it.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop);
            if (limit is { } within) {
                linked.CancelAfter(within);
            }
            var account = _vaultAccount;
            if (account is null) {
                // The account key is worked out once per vault and cached in _vaultAccount.
                var accessToken = await tokens.GetAccessTokenAsync(TimeSpan.Zero, linked.Token).ConfigureAwait(true);
                account = VaultAccount.KeyOf(serverUrl, accessToken);
                if (!ReferenceEquals(vault, _vault)) {
                    return null;
                }
                if (account is null) {
                    // The missing account is logged only once per vault run to avoid repeating it
                    // every tick.
                    if (!_vaultNamesNoAccount) {
                        _vaultNamesNoAccount = true;
                        _vaultLog?.LogInformation("The vault is not kept in step: the sign-in names no account");
                    }
                    return null;
                }
                _vaultAccount = account;
            }
            // CancellationToken.None ensures the task starts; cancellation reaches the sync only
            // through linked.Token.
            var result = await Task.Run(() => vault.SyncAsync(account, linked.Token), CancellationToken.None)
                .ConfigureAwait(true);
            // If the vault was replaced meanwhile, the result is returned without logging or
            // updating shared state.
            if (!ReferenceEquals(vault, _vault)) {
                return result;
            }
            // A line is logged only when something changed locally or the outcome differs from the
            // previous run.
            if (result.LocalChanged || _vaultLastOutcome != result.Outcome) {
                _vaultLog?.Log(result.Outcome == VaultSyncOutcome.Failed ? LogLevel.Warning : LogLevel.Information,
                    "The vault is {Outcome}{Changed}", result.Outcome,
                    result.LocalChanged ? "; this PC was changed by it" : string.Empty);
            }
            _vaultLastOutcome = result.Outcome;
            if (result.LocalChanged) {
                OnVaultChangedLocally();
            }
            return result;
        } catch (OperationCanceledException) {
            return null;
        } catch (Exception error) when (error is SignedOutException or TokenRefreshException or ObjectDisposedException) {
            _vaultLog?.LogInformation("The vault could not be reached for now: {Reason}", error.GetType().Name);
            return null;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            _vaultLog?.LogWarning("A run of the vault failed: {Reason}", error.GetType().Name);
            return null;
        }
    }

    private void OnVaultChangedLocally() {
        // Vault changes to settings are saved, then the SSH and login views are redrawn.
        _store.TrySave(_settings);
        ShowSshEverywhere();
        ShowLoginsEverywhere();
    }

    internal async Task SignOutAsync() {
        UiThread.Ensure();
        if (_signingOut) {
            return;
        }
        _signingOut = true;
        try {
            // The final sync is skipped while a session is open or this PC is preparing, and is
            // bounded by SignOutLimit.
            if (_vault is not null && _session is null && _thisPc is not { IsPreparing: true }) {
                await SyncVaultAsync((_options.Vault ?? new VaultOptions()).SignOutLimit).ConfigureAwait(true);
            }
        } finally {
            _signingOut = false;
        }
        // Sign-out proceeds only when the device window exists.
        if (_devices is not null) {
            SignOut(null);
        }
    }
}
