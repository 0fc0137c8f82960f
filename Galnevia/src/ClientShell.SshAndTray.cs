/*
 * Manages SSH keys in a local bank that is mirrored into the settings, and attaches or detaches
 * them on remote PCs, then keeps the program alive in the tray. All remote work goes through
 * SshOperationAsync, which allows one operation per PC through _sshBusy and records the time of
 * each try in _sshTried, shown problems in _sshProblems and answer deadlines in _sshAnswersBy.
 * Detaches for PCs that cannot be asked now are queued in the settings; FlushSshSoon sends them
 * once those PCs are online, chosen in the list or after a key is removed. Each change ends with
 * TrySave, VaultChanged and ShowSshEverywhere, so the device list and the settings view both
 * redraw. The tray part sets the context's main form (later, through Application.Idle, when
 * starting in the tray), hides the main windows instead of closing them, and brings them back
 * through ComeForward.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Client.Updates;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

internal sealed partial class ClientShell : ApplicationContext
{
    /// <summary>
    /// Makes a new key in the bank under the given name. Null when it worked,
    /// otherwise the text of the problem.
    /// </summary>
    internal async Task<string?> MakeSshKeyAsync(string name, Action<SshKey>? made = null)
    {
        // The rest of the method touches _settings and the forms, so it must start on the UI
        // thread; ConfigureAwait(true) below brings it back there after the file work.
        UiThread.Ensure();
        var folder = _options.SshKeyFolder ?? SshKeyBank.DefaultFolder();
        SshKey key;
        try
        {
            // The bank is built only for this call, and Create runs on a pool thread so the window
            // stays responsive while the key files are written.
            key = await Task.Run(() =>
                new SshKeyBank(folder, [], null).Create(name)).ConfigureAwait(true);
        }
        catch (SshKeyBankException error)
        {
            _log.LogWarning("An SSH key could not be made: {Reason} {Detail}", error.Message, error.Detail);
            // A bank exception's message is passed through Tr.T as the text shown to the person,
            // while Detail goes only to the log.
            return Tr.T(error.Message);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log.LogWarning("An SSH key could not be made: {Reason}", error.Message);
            return Tr.T("The key could not be made.");
        }
        // The settings entry is added only after Create succeeded, so a failed make leaves the
        // settings untouched.
        _settings.SshKeys.Add(new() { Id = key.Id, Name = key.Name, Created = key.Created, PublicKey = key.PublicKey });
        _store.TrySave(_settings);
        VaultChanged();
        _log.LogInformation("The SSH key {Key} is in the bank", key.Id);
        // The callback runs after the save and before the redraw; AskNewSshKey uses it to learn
        // which key the dialog made.
        made?.Invoke(key);
        ShowSshEverywhere();
        return null;
    }

    /// <summary>
    /// Gives a key in the bank a new name. Null when it worked or nothing was
    /// changed, otherwise the text of the problem.
    /// </summary>
    internal string? RenameSshKey(string id, string name)
    {
        try
        {
            // False means nothing changed, so nothing is saved, logged or redrawn; exceptions
            // other than SshKeyBankException are not caught here.
            if (!SshBank().Rename(id, name)) return null;
        }
        catch (SshKeyBankException error)
        {
            return Tr.T(error.Message);
        }
        _store.TrySave(_settings);
        VaultChanged();
        _log.LogInformation("The SSH key {Key} has a new name", id);
        ShowSshEverywhere();
        return null;
    }

    /// <summary>
    /// Removes the key from the bank after asking, and lets the PCs it is
    /// attached to lose it once they are online.
    /// </summary>
    internal void RemoveSshKey(SshKey key)
    {
        UiThread.Ensure();
        // The bindings are read before the delete, so their PCs can still be taken out of
        // _sshTried afterwards.
        var bound = _settings.SshUsesOf(key.Id);
        // The names come from the shown list, with duplicates removed so a PC bound through two
        // accounts is named once; when the key is not shown, the array is empty and the shorter
        // question is asked.
        var wanted = SshKeysShown().FirstOrDefault(shown => shown.Key.Id == key.Id)?
            .Uses.Select(use => use.Pc).Distinct().ToArray() ?? [];
        var lines = wanted.Length == 0
            ? Tr.F("Remove the key {0}?\n\nIts files are deleted from this PC.", key.Name)
            : Tr.F("Remove the key {0}?\n\nIts files are deleted from this PC, and the PCs it is attached to ({1}) lose it as soon as they are online.",
                key.Name, string.Join(", ", wanted));
        // With windows turned off, no question is asked and the key is removed at once; in the
        // dialog, No is the default button.
        if (_options.ShowWindows &&
            MessageBox.Show(_devices, lines, "Galnevia", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // The old status is cleared first, so only a failure of this removal is left on the page.
        _devices?.KeptSettings?.SetKeysStatus(null);
        try
        {
            // On a bank exception the method stops here: nothing is saved, no retry times are
            // cleared and no flush is started.
            _settings.DeleteSshKey(key.Id, _options.SshKeyFolder);
        }
        catch (SshKeyBankException error)
        {
            _log.LogWarning("The SSH key {Key} could not be deleted: {Reason} {Detail}", key.Id, error.Message, error.Detail);
            _devices?.KeptSettings?.SetKeysStatus(Tr.T(error.Message));
            return;
        }
        // Clearing the last try lets FlushSshSoon ask these PCs right away instead of waiting for
        // the retry span.
        foreach (var (pc, _) in bound) _sshTried.Remove(pc);
        _store.TrySave(_settings);
        VaultChanged();
        _log.LogInformation("The SSH key {Key} is out of the bank; {Count} PC(s) lose it when they are online",
            key.Id, bound.Count);
        ShowSshEverywhere();
        // Only the PCs that are online when the list is open are flushed here; the others are
        // flushed when a later FlushSshSoon finds them online.
        if (_devices is { IsDisposed: false } form)
            FlushSshSoon(form);
    }

    /// <summary>
    /// Asks for a new key in a dialog over the device list. Null when nothing
    /// was made or there is no list to show the dialog over.
    /// </summary>
    internal SshKey? AskNewSshKey()
    {
        UiThread.Ensure();
        var owner = _devices;
        // The dialog needs a live owner and shown windows; otherwise no key is made and null is
        // returned.
        if (owner is not { IsDisposed: false } || !_options.ShowWindows)
            return null;
        _devices?.KeptSettings?.SetKeysStatus(null);
        SshKey? made = null;
        // made is set only through the success callback of MakeSshKeyAsync, so a cancelled or
        // failed dialog returns null; null as the second argument is where a rename passes the
        // key.
        using var form = new SshKeyForm(name => MakeSshKeyAsync(name, key => made = key), null);
        form.ShowDialog(owner);
        return made;
    }

    /// <summary>
    /// Asks for a new name of the key in a dialog over the device list.
    /// </summary>
    internal void AskRenameSshKey(SshKey key)
    {
        UiThread.Ensure();
        var owner = _devices;
        if (owner is not { IsDisposed: false } || !_options.ShowWindows)
            return;
        // The rename is synchronous, so its answer is wrapped in a finished task to fit the
        // dialog's delegate.
        using var form = new SshKeyForm(
            name => Task.FromResult(RenameSshKey(key.Id, name)), key);
        form.ShowDialog(owner);
    }

    /// <summary>
    /// Attaches the key to the PC. The binding is kept once the PC has it in
    /// place; a key that left the bank in the meantime is queued to be taken
    /// off the PC again.
    /// </summary>
    internal Task AttachSshKeyAsync(DeviceRow device, SshKey key) =>
        SshOperationAsync(device,
            (request, token) => SshLink.AttachAsync(request, key, token),
            result =>
            {
                // When the PC did not finish, nothing is kept; SshOperationAsync has already
                // logged the outcome and recorded the problem.
                if (!result.IsDone) return;
                // The bank is checked after the answer because the PC may have waited a long time
                // for consent.
                if (SshBank().Find(key.Id) is null)
                {
                    // The person had dropped the key while the PC was asked:
                    // taken back off the PC, not kept as an attached key.
                    _settings.QueueSshDetach(device.Id, result.User, key.PublicKey);
                    _sshTried.Remove(device.Id);
                }
                else
                {
                    // The binding stores the account the PC reported in its result, not an account
                    // chosen here.
                    _settings.BindSshKey(device.Id, key.Id, result.User);
                }
                _log.LogInformation("The SSH key {Key} is in place on {Device} ({DeviceId}) for the account {User}",
                    key.Id, device.Name, device.Id, result.User);
            },
            showsProblem: true,
            purpose: device.Added ? "ssh-key" : null,
            askedSshKey: device.Added && !key.IsLost ? key.Line : null);

    /// <summary>
    /// Takes the key away from the PC: from the first account it is bound to
    /// when <paramref name="user"/> is not given, otherwise only from that
    /// account.
    /// </summary>
    internal Task DetachSshKeyAsync(DeviceRow device, SshKey key, string? user = null)
    {
        // Key ids and account names are compared without regard to case; with no user given, the
        // first binding of the key wins.
        var bound = _settings.SshBindingsOf(device.Id)
            .FirstOrDefault(one => string.Equals(one.Key, key.Id, StringComparison.OrdinalIgnoreCase)
                                   && (user is null || string.Equals(one.User, user, StringComparison.OrdinalIgnoreCase)));
        // When there is no matching binding, the PC is never asked.
        if (bound is null) return Task.CompletedTask;
        // The account is taken from the binding, so the PC, the unbinding and the log all use the
        // same account even when user was null.
        var account = bound.User;
        return SshOperationAsync(device,
            (request, token) => SshLink.DetachAsync(request, account, key.PublicKey, token),
            result =>
            {
                if (!result.IsDone) return;
                // The binding is dropped only after the PC reports the detach as done, so a failed
                // detach stays visible as attached.
                _settings.UnbindSshKey(device.Id, key.Id, account);
                _log.LogInformation("The SSH key {Key} is taken away from {Device} ({DeviceId}), from the account {User}",
                    key.Id, device.Name, device.Id, account);
            },
            showsProblem: true,
            purpose: device.Added ? "ssh-key-detach" : null);
    }

    /// <summary>
    /// A detach chosen on the settings page. An online PC is asked right away;
    /// otherwise the binding is dropped and the detach waits until the PC is
    /// online. Null when there is nothing to tell, otherwise the problem.
    /// </summary>
    internal async Task<string?> DetachSshKeyFromPageAsync(SshKeyDetach chosen)
    {
        UiThread.Ensure();
        var key = chosen.Key;
        var use = chosen.Use;
        // A PC that is already busy is skipped without any message.
        if (_sshBusy.Contains(use.DeviceId)) return null;

        var device = (_devices?.Devices ?? []).FirstOrDefault(one =>
            string.Equals(one.Id, use.DeviceId, StringComparison.OrdinalIgnoreCase));
        // Only an online remote PC is asked while signing in works; an online PC without a server
        // or tokens takes the queued path below.
        if (device is { Online: true, ThisPc: false } && _serverUrl is not null && _tokens is not null)
        {
            await DetachSshKeyAsync(device, key, use.Account);
            // The problem is read back from _sshProblems, which is filled because
            // DetachSshKeyAsync passes showsProblem as true.
            return _sshProblems.TryGetValue(device.Id, out var problem) ? SshKeyLines.NotDetached(device.Name, problem) : null;
        }
        // False means there was no such binding, so nothing is queued or saved.
        if (!_settings.UnbindSshKey(use.DeviceId, key.Id, use.Account)) return null;
        _settings.QueueSshDetach(use.DeviceId, use.Account, key.PublicKey);
        // The PC's last try is forgotten, so the next FlushSshSoon does not skip it for the retry
        // span.
        _sshTried.Remove(use.DeviceId);
        _store.TrySave(_settings);
        VaultChanged();
        _log.LogInformation("The SSH key {Key} is detached from {DeviceId}; it is taken away from the account {User} once the PC is online",
            key.Id, use.DeviceId, use.Account);
        ShowSshEverywhere();
        return null;
    }

    /// <summary>
    /// Asks the PC to carry out the detaches that wait for it.
    /// </summary>
    internal Task FlushSshAsync(DeviceRow device) =>
        SshOperationAsync(device,
            (request, token) => SshLink.FlushAsync(request, token),
            done: null, showsProblem: false, device.Added ? "ssh-key-detach" : null);

    /// <summary>
    /// Starts a flushing for the online PCs that have detaches waiting for
    /// them and were not tried too recently.
    /// </summary>
    private void FlushSshSoon(DeviceListForm form)
    {
        if (_serverUrl is null || _tokens is null) return; // only while signing in works
        // With the default of one minute, a PC tried 40 seconds ago is skipped, and one tried 70
        // seconds ago is asked again.
        var retry = _options.SshFlushEvery ?? TimeSpan.FromMinutes(1);
        // A copy of the list is walked, so the list may change while the flushes start.
        foreach (var device in form.Devices.ToArray())
        {
            if (device is null || !device.Online || device.ThisPc || _sshBusy.Contains(device.Id)) continue;
            if (_settings.SshDetachOf(device.Id).Count == 0) continue; // nothing to detach from it
            if (_sshTried.TryGetValue(device.Id, out var tried) && DateTimeOffset.UtcNow - tried < retry) continue;
            // The task is not awaited: flushes for several PCs run side by side, and _sshBusy
            // keeps a second one off the same PC.
            FlushSshAsync(device);
        }
    }

    /// <summary>
    /// One ask to the PC, one at a time per PC. While the PC waits for the
    /// person there to allow a key, the time left is counted down on the page;
    /// the detaches the PC carried out are forgotten, and a problem is shown
    /// on the page when <paramref name="showsProblem"/> is set.
    /// </summary>
    private async Task SshOperationAsync(DeviceRow device,
        Func<SshKeyRequest, CancellationToken, Task<SshKeyResult>> operation,
        Action<SshKeyResult>? done, bool showsProblem, string? purpose = null, string? askedSshKey = null)
    {
        UiThread.Ensure();
        // Add returns false when the PC already has an operation running; the call then ends
        // without changing any state.
        if (_serverUrl is null || _tokens is null || !_sshBusy.Add(device.Id)) return; // only while signing in works, one at a time
        // The old problem is cleared and the try is stamped before asking, so the redraw shows the
        // PC as busy with no stale problem.
        _sshProblems.Remove(device.Id);
        _sshTried[device.Id] = DateTimeOffset.UtcNow;
        ShowSshEverywhere();
        // The queued detaches are copied into the request, so the PC is told only of those waiting
        // at this moment.
        var request = new SshKeyRequest(_serverUrl, _tokens, _identity, ClientName,
            device.Id, device.Name, WithSessionLog(_options.SessionOptions),
            [.. _settings.SshDetachOf(device.Id)], purpose, askedSshKey,
            null, ObserveTrust(device));

        // The Windows Forms timer ticks on the UI thread once a second, and exists only when the
        // PC is asked to allow a key.
        System.Windows.Forms.Timer? countdown = askedSshKey is not null
            ? new System.Windows.Forms.Timer { Interval = 1000 }
            : null;
        try
        {
            bool answered = false;
            SshKeyResult result;
            int kept;
            if (countdown is not null)
            {
                countdown.Tick += (_, _) =>
                {
                    // The tick stops the timer once the deadline is gone or reached, but still
                    // redraws once so the page can show 0 or drop the line.
                    if (SshSecondsLeft(device.Id) is null or 0) countdown.Stop();
                    ShowSshWaiting(device.Id);
                };
                // The Progress is made on the UI thread, so its reports run there and may touch
                // the timer and _sshAnswersBy.
                IProgress<TimeSpan> asking = new Progress<TimeSpan>(answerIn =>
                {
                    // Reports are posted and run later, so without this flag a late one could
                    // restart the countdown after the operation ended.
                    if (answered) return; // a report can still arrive after the answer
                    // A zero or negative time means the PC stopped waiting for the person.
                    if (answerIn <= TimeSpan.Zero)
                    {
                        _sshAnswersBy.Remove(device.Id);
                        countdown.Stop();
                    }
                    else
                    {
                        // A report of 30 seconds stores now plus 30 seconds; the ticks then count
                        // down from that deadline instead of counting the ticks themselves.
                        _sshAnswersBy[device.Id] = DateTimeOffset.UtcNow + answerIn;
                        countdown.Start();
                    }
                    ShowSshWaiting(device.Id);
                });
                // The with expression makes a copy of the request that carries the report
                // callback.
                request = request with { Asking = asking.Report };
            }
            try
            {
                // One cancellation source is made on first use and shared by every SSH operation,
                // so cancelling it ends all of them.
                _sshCancellation ??= new();
                result = await operation(request, _sshCancellation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // A cancelled operation skips the callback, the save and the problem; only the
                // busy flag and the deadline are cleared, and the timer is disposed by the outer
                // finally.
                _sshBusy.Remove(device.Id);
                _sshAnswersBy.Remove(device.Id);
                ShowSshEverywhere();
                return;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                _log.LogWarning("The SSH keys of {Device} ({DeviceId}): the link did not work: {Reason}",
                    device.Name, device.Id, error.Message);
                // Any other failure becomes a Failed result with no account and no completed
                // detaches, so the rest of the path runs as for a refused answer.
                result = new(SshKeyOutcome.Failed, Tr.T("The PC could not do it."), string.Empty, []);
            }
            finally
            {
                // This runs on every path, including cancellation, so no later report or tick can
                // start the countdown again.
                answered = true;
                countdown?.Stop();
                _sshAnswersBy.Remove(device.Id);
            }
            // The detaches the PC has carried out are not asked about again.
            kept = _settings.ForgetSshDetach(device.Id, result.PendingDone);
            if (kept > 0)
                _log.LogInformation("{Count} SSH key(s) that waited are taken away from {Device} ({DeviceId})",
                    kept, device.Name, device.Id);
            // The callback runs while the PC is still marked busy, and the save below also covers
            // the bindings it changes.
            done?.Invoke(result);
            if (!result.IsDone)
            {
                _log.LogWarning("The SSH keys of {Device} ({DeviceId}): {Outcome}: {Text}",
                    device.Name, device.Id, result.Outcome, result.Text);
                // Without showsProblem the failure is only logged, and the problem cleared at the
                // start stays cleared.
                if (showsProblem) _sshProblems[device.Id] = result.Text;
            }
            // The busy mark is removed before the save and redraw, so the page shows the final
            // state.
            _sshBusy.Remove(device.Id);
            _store.TrySave(_settings);
            VaultChanged();
            ShowSshEverywhere();
        }
        finally
        {
            // The timer is disposed on every path, including the early return after a
            // cancellation.
            countdown?.Dispose();
        }
    }

    /// <summary>
    /// The whole seconds left until the PC stops waiting for an answer, or null
    /// when it is not waiting.
    /// </summary>
    private int? SshSecondsLeft(string deviceId) =>
        _sshAnswersBy.TryGetValue(deviceId, out var until)
            ? Math.Max(0, (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds))
            : null;

    /// <summary>
    /// Shows the waiting line on the page of the PC, when that PC is the
    /// selected one.
    /// </summary>
    private void ShowSshWaiting(string deviceId)
    {
        // Deadlines stay stored for PCs that are not selected, so their countdown appears when
        // they are chosen.
        if (_devices is not { IsDisposed: false } form) return;
        if (form.SelectedDevice is not { } device || !string.Equals(device.Id, deviceId, StringComparison.OrdinalIgnoreCase)) return;
        form.SshAccessPart.ShowWaiting(SshWaitingOf(deviceId));
    }

    /// <summary>
    /// The seconds are rounded up, so 2.3 seconds left shows 3, and a passed deadline shows 0
    /// instead of a negative number; the text is null only when no deadline is stored.
    /// </summary>
    private string? SshWaitingOf(string deviceId) =>
        SshSecondsLeft(deviceId) is { } seconds
            ? Tr.F("Waiting for the person at the PC to allow the key: {0} s.", seconds)
            : null;

    /// <summary>
    /// Shows the SSH keys of the selected PC that is not one of the user's own
    /// (<seealso cref="ForeignSshKeysForm"/>), one window per PC.
    /// </summary>
    private void ShowForeignSshKeys(DeviceListForm owner)
    {
        // Only a PC that is not Added, not this PC, online and not a Mac is shown, and only while
        // signing in works.
        if (owner.SelectedDevice is not { } device || device.Added || device.ThisPc || !device.Online || device.IsMac
            || _serverUrl is null || _tokens is null) return;
        // A second request for the same PC brings the open window to the front instead of making
        // another.
        if (_foreignSshWindows.TryGetValue(device.Id, out var already))
        {
            already.Activate();
            return;
        }
        var form = new ForeignSshKeysForm(device.Name);
        _foreignSshWindows.Add(device.Id, form);
        // The entry goes away when the window is disposed, so a later request opens a fresh
        // window.
        form.Disposed += (_, _) => _foreignSshWindows.Remove(device.Id);
        owner.AddOwnedForm(form);
        Present(form); // shown before it is asked about: the person can watch it wait
        // The run is not awaited; the window shows its own progress and answer.
        form.RunAsync(new SshKeyRequest(_serverUrl, _tokens, _identity, ClientName,
            device.Id, device.Name, WithSessionLog(_options.SessionOptions), null, null, null, null, null));
    }

    /// <summary>
    /// Opens the settings on the page of the SSH keys.
    /// </summary>
    private void ManageSshKeys()
    {
        if (_devices is not { IsDisposed: false } owner) return;
        // The settings are shown first, and the key page is opened only when the list keeps a
        // settings view.
        ShowSettings();
        owner.KeptSettings?.Open(SettingsPage.SshKeys);
    }

    /// <summary>
    /// Shows the keys both in the device list (<see cref="ShowSshOf"/>) and in
    /// the settings view.
    /// </summary>
    private void ShowSshEverywhere()
    {
        // When the list is closed, nothing is drawn, since the settings view is reached through
        // the list.
        if (_devices is not { IsDisposed: false } form) return;
        ShowSshOf(form);
        form.KeptSettings?.ShowSshKeys();
    }

    /// <summary>The keys of the selected PC in the device list.</summary>
    private void ShowSshOf(DeviceListForm form)
    {
        if (form.SelectedDevice is not { } device || device.ThisPc) return; // nothing at all on this PC
        var bank = SshBank();
        // The busy mark, the problem and the waiting line all belong to the selected PC, so a
        // running operation elsewhere does not show here.
        form.SetSshKeys(bank.Keys, SshAttachedTo(device.Id, bank), _sshBusy.Contains(device.Id),
            _sshProblems.GetValueOrDefault(device.Id), SshWaitingOf(device.Id));
    }

    /// <summary>
    /// The list's actions: attach, detach, make a key, open the program's key
    /// settings, show the keys of another user's PC.
    /// </summary>
    private void WireSshKeys(DeviceListForm form)
    {
        // Choosing any PC also starts flushes for every online PC with waiting detaches, not only
        // for the chosen one.
        form.DeviceChosen += (_, _) =>
        {
            ShowSshOf(form);
            FlushSshSoon(form);
        };
        form.AttachSshKeyRequested += async (_, key) =>
        {
            // The selection is read when the event fires; this PC never gets keys.
            if (form.SelectedDevice is { ThisPc: false } device)
                await AttachSshKeyAsync(device, key);
        };
        form.DetachSshKeyRequested += async (_, key) =>
        {
            if (form.SelectedDevice is { ThisPc: false } device)
                await DetachSshKeyAsync(device, key);
        };
        form.NewSshKeyRequested += async (_, _) =>
        {
            if (form.SelectedDevice is not { ThisPc: false } device) return;
            // The dialog is modal, and the made key is attached to the PC selected before it
            // opened; a cancelled dialog attaches nothing.
            var made = AskNewSshKey();
            if (made is not null) await AttachSshKeyAsync(device, made);
        };
        form.ManageSshKeysRequested += (_, _) => ManageSshKeys();
        form.ForeignSshKeysRequested += (_, _) => ShowForeignSshKeys(form);
    }

    /// <summary>
    /// The same actions on the program's own key page; the answer of a detach
    /// is shown in the page itself (<seealso cref="SettingsView.SetKeysStatus"/>).
    /// </summary>
    private void WireSshKeys(SettingsView view)
    {
        // A key made on the settings page is not attached to any PC.
        view.NewKeyRequested += (_, _) => AskNewSshKey();
        view.RenameKeyRequested += (_, key) => AskRenameSshKey(key);
        view.RemoveKeyRequested += (_, key) => RemoveSshKey(key);
        view.DetachKeyRequested += async (_, chosen) =>
        {
            view.SetKeysStatus(null); // a second one should not say the old one
            view.SetKeysStatus(await DetachSshKeyFromPageAsync(chosen));
        };
    }

    #region The tray (TrayIcon)

    /// <summary>True when the window was put into the tray and its form is hidden.</summary>
    internal bool InTray => _inTray;

    /// <summary>The program's tray icon.</summary>
    internal TrayIcon? Tray => _tray;

    /// <summary>
    /// Makes the tray icon, hooks the closing of the sign-in window and sets
    /// the main form, and turns remote access on in the background when this
    /// PC has a switch for it.
    /// </summary>
    private void StartTray()
    {
        // The tray icon is told whether windows are shown at all.
        _tray = new(_options.ShowWindows);
        _tray.OpenRequested += (_, _) =>
        {
            var form = ComeForward();
            if (form is not null) SingleWindows.BringForward(form);
        };
        // The handler is async void; ExitFromTrayAsync is awaited only inside it.
        _tray.ExitRequested += async (_, _) => await ExitFromTrayAsync();

        _signIn.FormClosing += OnMainWindowClosing;

        _inTray = _options.StartInTray;

        // When the program starts in the tray, MainForm is left unset here, so no window is made
        // the main form at start.
        if (_inTray)
        {
            // The main form is taken once the message loop runs.
            Application.Idle += TakeMainForm;
        }
        else
        {
            MainForm = _signIn;
        }

        var thisPc = _options.ThisPc;
        if (thisPc?.Switch is not null)
        {
            var log = _log;
            // The switch runs on a pool thread and is not awaited; only a done or failed outcome
            // is logged, through the copied logger.
            Task.Run(() =>
            {
                var turned = RemoteAccessSwitch.TurnOn(thisPc);
                if (turned.Done || turned.Failed)
                    log.Log(turned.Failed ? LogLevel.Warning : LogLevel.Information,
                        "Remote access at the start of the program: {Outcome}", turned.Text);
            });
        }
    }

    /// <summary>
    /// Makes the device list, or else the sign-in window, the main form once
    /// the message loop runs, unless there is one already.
    /// </summary>
    private void TakeMainForm(object? sender, EventArgs e)
    {
        // The handler removes itself first, so the main form is taken only once, on the first
        // idle.
        Application.Idle -= TakeMainForm;
        // A form that was already set, or a shutdown in progress, keeps the current state.
        if (_shutDown || MainForm is not null) return;
        MainForm = _devices is { IsDisposed: false } owner ? owner : _signIn;
    }

    /// <summary>
    /// The tray icon without its timers and forms
    /// (<seealso cref="TrayIcon.Dispose"/>)
    /// </summary>
    private void DisposeTray()
    {
        // The idle handler is removed here too, for a tray that is disposed before the message
        // loop went idle.
        Application.Idle -= TakeMainForm;
        _tray?.Dispose();
        _tray = null;
    }

    /// <summary>
    /// The window to bring to the front: out of the tray the device list, or
    /// else the sign-in window; otherwise the newest window of this thread.
    /// Null while the program is leaving.
    /// </summary>
    internal Form? ComeForward()
    {
        if (_shutDown || _exiting) return null;
        // Leaving the tray clears the flag; while a session runs, the newest window of the thread
        // is returned instead of the list.
        if (_inTray)
        {
            _inTray = false;
            if (_session is null)
            {
                if (_devices is { IsDisposed: false } owner)
                {
                    Present(owner);
                    // The refresh is not awaited, so the list is returned at once and fills in
                    // later.
                    RefreshDevicesAsync();
                    PrepareSettingsSoon(owner);
                    return owner;
                }
                Present(_signIn);
                return _signIn;
            }
        }
        // Outside the tray, or with a session running, no window is shown here; the newest one is
        // only found.
        return BringForwardFilter.NewestOfThisThread();
    }

    /// <summary>
    /// The window's cross: hides the sign-in window or the device list into
    /// the tray when <seealso cref="RemoteAccessSwitch.IsInstalled"/>;
    /// otherwise the window closes.
    /// </summary>
    private void OnMainWindowClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a close by the person is turned into hiding; closes from Exit, shutdown or code go
        // ahead.
        if (e.CloseReason != CloseReason.UserClosing || _exiting || _shutDown) return;
        if (_tray is null || sender is not Form page || (page != _signIn && page != _devices)) return;
        // Without an installed remote access switch, the window closes normally.
        if (!RemoteAccessSwitch.IsInstalled(_options.ThisPc)) return;
        // Cancelling keeps the form and its handle alive, so ComeForward can show it again later.
        e.Cancel = true;
        page.Hide();
        _inTray = true;
        _log.LogInformation("The window was closed; Galnevia runs on in the tray");
        // Said once, not every time this happens
        if (!_settings.ToldStillRunning)
        {
            _tray.TellStillRunning();
            // The flag is saved at once, so the notice is not shown again after a restart.
            _settings.ToldStillRunning = true;
            _store.TrySave(_settings);
        }
        UpdateWhenAway();
    }

    #endregion
}
