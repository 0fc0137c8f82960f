/*
 * Moves the user from sign-in to the device list, and from the list into SSH windows, settings and
 * remote sessions, then back to sign-in on sign-out. The fields are shared by every handler:
 * _devices is the live list form and is null when signed out, _tokens and _identitySignIn hold the
 * sign-in, and _session with _sessionDevice, _sessionPlan and _sessionShared describe the running
 * session. ShowDeviceList wires every list event to a handler and makes the list the main form.
 * OnSessionFinished writes the report, clears the session state and brings the list back. SignOut
 * takes things down and returns to sign-in. Every change to per-PC choices or camera modes is
 * saved at once through _store.TrySave.
 */
using System.Diagnostics;
using System.Reflection;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Rendering;
using Galnevia.Client.Settings;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Host.Streamer.Platform;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

/// <summary>
/// The shell of the app: sign in, list the devices, connect.
/// </summary>
internal sealed partial class ClientShell : ApplicationContext
{
    /// <summary>
    /// Acts only when all three hold: the notice comes from the current identity sign-in, the
    /// current tokens are still that sign-in's own, and a device list is up. A notice from a
    /// replaced sign-in, or one arriving after the tokens were swapped, is ignored.
    /// </summary>
    private void OnIdentitySignedOut(OidcAuthentication auth, SignedOutNotice notice)
    {
        if (ReferenceEquals(auth, _identitySignIn) && ReferenceEquals(_tokens, auth.Tokens) && _devices is not null)
        {
            SignOut(notice.Message);
        }
    }

    /// <summary>
    /// Lets go of an identity sign-in, and its tokens too when they are its own.
    /// </summary>
    private void ForgetIdentitySignIn()
    {
        // The field is cleared before Dispose runs, so the shell no longer refers to the object
        // while it is being disposed.
        OidcAuthentication? auth = _identitySignIn;
        _identitySignIn = null;
        // Tokens that did not come from this sign-in are kept; only its own are dropped.
        if (auth is not null && ReferenceEquals(_tokens, auth.Tokens))
        {
            _tokens = null;
        }

        auth?.Dispose();
    }

    /// <summary>
    /// Asks the account to forget its sign-in, without waiting; what goes wrong on the way is let go.
    /// </summary>
    private static void ForgetIdentityTokens(OidcAuthentication auth)
    {
        try
        {
            // The continuation runs only on fault and reads task.Exception, which marks the fault
            // as observed so it does not surface later as an unobserved task exception; nothing
            // waits for the sign-out itself. The catch covers what SignOutAsync throws before it
            // returns a task.
            auth.SignOutAsync().ContinueWith(
                static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The open windows to SSH to a PC.
    /// </summary>
    internal IReadOnlyList<SshTunnelForm> SshWindows => _sshWindows;

    private void OnSshRequested(DeviceRow device)
    {
        UiThread.Ensure();
        DeviceListForm? form = _devices;
        // A missing list, server URL or tokens means no one is signed in, and the request is
        // dropped without a message.
        if (form is null || _serverUrl is null || _tokens is null)
        {
            return;
        }

        if (device.ThisPc)
        {
            form.SetMessage(SetupTexts.ThisPcCannotBeConnected);
            return;
        }

        // Clears any earlier message, such as the this-PC notice, once a valid request goes ahead.
        form.SetMessage(null);

        SshTunnelForm window = new(device.Name);
        _sshWindows.Add(window);
        // The window stays in _sshWindows until it closes, so SshWindows lists only open windows.
        window.FormClosed += (_, _) => _sshWindows.Remove(window);
        Present(window);
        // Not awaited: the window reports its own progress. The relay port is fixed at 2222. Only
        // added PCs are linked by number and get a waiting callback (window.ShowAsking), and a
        // trusted key found for the device is passed as the bound key.
        _ = window.RunAsync(new SshTunnelRequest(
            _serverUrl,
            _tokens,
            _identity,
            ClientName,
            device.Id,
            device.Name,
            WithSessionLog(_options.SessionOptions),
            PreferredPort: 2222,
            BoundKey: SshBoundKeyOf(device.Id),
            ByNumber: device.Added,
            Asking: device.Added ? window.ShowAsking : null,
            ObserveTrust: ObserveTrust(device)));
    }

    private void ShowDeviceList()
    {
        DeviceListForm form = new(_userName,
            _screens,
            _options.Catalogues ?? SystemDeviceCatalogues.Instance);
        // Async handlers resume with ConfigureAwait(true), so their continuations run back on the
        // UI thread that owns the forms.
        form.RefreshRequested += async (_, _) => await RefreshDevicesAsync().ConfigureAwait(true);
        form.ConnectRequested += async (_, device) => await ConnectAsync(device).ConfigureAwait(true);
        form.AddRequested += (_, _) => OnAddPcRequested();
        form.SshRequested += (_, device) => OnSshRequested(device);
        form.UseTrust(_settings.TrustedOf);
        form.TrustRequested += (_, device) => ShowTrustRequest(form, device);
        form.TrustedAccountsRequested += (_, device) => ShowTrustedAccounts(form, device);
        form.SignOutRequested += async (_, _) => await SignOutAsync().ConfigureAwait(true);
        form.RemoveRequested += async (_, device) => await OnRemoveRequestedAsync(device).ConfigureAwait(true);
        form.RenameRequested += (_, device) => OnRenameRequested(device);
        form.SettingsRequested += (_, _) => ShowSettings();
        form.JournalRequested += async (_, _) => await RefreshJournalAsync().ConfigureAwait(true);
        form.DeviceChosen += (_, _) => ShowConnectChoices(form);
        form.ChoicesChanged += (_, _) => RememberConnectChoices(form);
        form.ChoicesReset += (_, _) => ForgetConnectChoices(form);
        WireLogins(form);
        WireSshKeys(form);
        form.FormClosing += OnMainWindowClosing;
        // _devices is set before the form is shown, so handlers and checks elsewhere see a
        // signed-in state from the first message on.
        _devices = form;
        // As the ApplicationContext's MainForm, closing the list would end the message loop;
        // SignOut moves MainForm back to the sign-in window before it closes the list.
        MainForm = form;
        Present(form);
        // The sign-in window is hidden only when windows are shown at all; otherwise it was never
        // shown.
        if (_options.ShowWindows)
        {
            _signIn.Hide();
        }

        form.StartAutoRefresh();
        // The first refresh is not awaited; auto-refresh keeps the list current after that.
        _ = RefreshDevicesAsync();
        PrepareSettingsSoon(form);
    }

    /// <summary>
    /// Builds the settings dialog ahead of time, once the device list is up. Nothing is built
    /// when there is no screen to show or the program sits in the tray.
    /// </summary>
    private void PrepareSettingsSoon(DeviceListForm form)
    {
        if (!_options.ShowWindows || _inTray)
        {
            return;
        }

        // BeginInvoke defers building until after the current message, so the list appears first
        // and the settings dialog is built afterwards.
        form.BeginInvoke(new Action(() =>
        {
            // By the time this runs, the user may have signed out (the form was replaced or
            // disposed) or opened settings (KeptSettings is set), so the dialog is built only if
            // still needed.
            if (ReferenceEquals(form, _devices) && !form.IsDisposed && form.KeptSettings is null)
            {
                form.PrepareSettings(OpenSettings());
            }
        }));
    }

    /// <summary>
    /// Shows a window unless windows are not to be shown, or the program sits in the tray and the
    /// window is the sign-in or the device list; a window not shown still gets its handle.
    /// </summary>
    private void Present(Form form)
    {
        // The or-pattern binds inside is, so a window is kept hidden only when it is the sign-in
        // or the device list while in the tray.
        bool shown = _options.ShowWindows && !(_inTray
            && form is SignInForm or DeviceListForm);
        if (shown)
        {
            form.Show();
        }
        else
        {
            // Reading Handle creates the native window, which BeginInvoke and Invoke need even on
            // a form that is never shown.
            _ = form.Handle;
        }
    }

    private Task<ConnectPlan> HiddenInsteadAsync(DeviceRow device)
    {
        // The question callback answers no when windows are hidden or the list is gone, and yes
        // only when the user clicks Yes.
        return OpenFallback.HiddenInsteadAsync(
            device.Name,
            _settings.ConnectOptionsFor(device.Id),
            _screens.GetScreens(),
            (question, _) =>
            {
                bool yes = false;
                if (_options.ShowWindows && _devices is { IsDisposed: false } form)
                {
                    yes = MessageBox.Show(form, question, "Galnevia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                }

                return Task.FromResult(yes);
            },
            CancellationToken.None);
    }

    internal async Task OnConnectByNumberAsync(string number)
    {
        UiThread.Ensure();
        DeviceListForm? form = _devices;
        // Ignored when signed out, when a session runs, or while a connect is pending (its
        // cancellation source is still set).
        if (form is null || _session is not null || _connectCancellation is not null)
        {
            return;
        }

        // NumberTarget gives a list row whose Number matches, or else a new row whose Id is the
        // number itself. Example: "123456789" matching a row with Id "a1" gives Id "a1", so that
        // row is chosen; no match keeps Id "123456789", and the log notes it.
        DeviceRow device = NumberTarget(form.Devices, number);
        if (device.Id != number)
        {
            form.Choose(device.Id);
            // Both the row flag and IsThisPc are checked, so a matching row for this PC is refused
            // even when its flag is not set.
            if (device.ThisPc || IsThisPc(device.Id))
            {
                form.SetMessage(SetupTexts.ThisPcCannotBeConnected);
                return;
            }
        }
        else
        {
            _log.LogInformation("Connecting to the PC with the number {Number}, which is not of this account", number);
        }

        await ConnectAsync(device).ConfigureAwait(true);
    }

    internal static DeviceRow NumberTarget(IEnumerable<DeviceRow> rows, string number)
    {
        // The first row with an equal Number wins. Without a match, the new row carries the raw
        // number as Id and Number and the formatted number as its name.
        return rows.FirstOrDefault(row => row.Number == number)
            ?? new DeviceRow(number, DeviceNumber.Format(number), true, null, false, null, number, true, null, null, "windows-x64");
    }

    private async Task<DeviceChoices> RememberedDevicesAsync(string deviceId)
    {
        using DevicesSection devices = new(
            _options.Catalogues ?? SystemDeviceCatalogues.Instance,
            _settings.DevicesFor(deviceId),
            null,
            420,
            false);
        // Loads the remembered device settings for this PC; the section is disposed when the
        // method returns, and only its Choices are returned.
        await devices.LoadAsync().ConfigureAwait(true);
        if (devices.NoteText.Length > 0)
        {
            _log.LogInformation("Devices of this PC for the session: {Note}", devices.NoteText);
        }

        return devices.Choices;
    }

    private void ShowConnectChoices(DeviceListForm form)
    {
        DeviceRow? device = form.SelectedDevice;
        // With no selection, or with this PC selected, nothing changes and the previous offer and
        // choices stay on screen.
        if (device is not null && !device.ThisPc)
        {
            form.ShowOffer(OfferFor(device));
            form.SetChoices(_settings.ChoicesFor(device.Id), _settings.HasOwnChoices(device.Id));
            ShowLoginOf(form);
        }
    }

    private OpenModeOffer OfferFor(DeviceRow? device)
    {
        if (device is null || device.Added || device.ThisPc)
        {
            // Added PCs get an offer built from their trust, looked up by Number and falling back
            // to Id; this PC and no selection get None.
            return device is { Added: true }
                ? OpenModeOffer.ForAdded(_settings.TrustedOf(device.Number ?? device.Id))
                : OpenModeOffer.None;
        }

        // Account PCs are matched case-insensitively against the last listing; when none is found,
        // Of receives null.
        DeviceInfo? info = _lastDevices?.FirstOrDefault(
            known => string.Equals(known.DeviceId, device.Id, StringComparison.OrdinalIgnoreCase));
        return OpenModeOffer.Of(info);
    }

    private void RememberConnectChoices(DeviceListForm form)
    {
        DeviceRow? device = form.SelectedDevice;
        if (device is null || device.ThisPc)
        {
            return;
        }

        // Read before KeepChoices, which makes HasOwnChoices true; afterwards it could not tell
        // the first save from later ones.
        bool first = !_settings.HasOwnChoices(device.Id);
        _settings.KeepChoices(device.Id, form.Choices);
        _store.TrySave(_settings);
        if (first)
        {
            _log.LogInformation("{Device} ({DeviceId}) has connect choices of its own now", device.Name, device.Id);
            // On the first save the choices are shown again, so the display switches from the
            // general settings to this PC's own choices.
            ShowConnectChoices(form);
        }
    }

    private void ForgetConnectChoices(DeviceListForm form)
    {
        DeviceRow? device = form.SelectedDevice;
        // ForgetChoices returns false when the PC had no choices of its own; then nothing is saved
        // or logged.
        if (device is null || !_settings.ForgetChoices(device.Id))
        {
            return;
        }

        _store.TrySave(_settings);
        _log.LogInformation("{Device} ({DeviceId}) connects with the settings again", device.Name, device.Id);
        ShowConnectChoices(form);
    }

    internal void RememberCameraModes(string cameraId, IReadOnlyList<NativeCameraMode> modes)
    {
        ArgumentNullException.ThrowIfNull(modes);
        List<CameraModeSettings> kept = CameraChoiceSettings.Keep(modes);
        // An empty result stores nothing, so earlier modes are kept.
        if (kept.Count == 0)
        {
            return;
        }

        bool changed = false;
        // Covers the general camera choice first, then every PC's own camera choice; PCs without
        // one are skipped by OfType.
        IEnumerable<CameraChoiceSettings> cameras = _settings.Pcs.Values
            .Select(pc => pc.Devices?.Camera)
            .OfType<CameraChoiceSettings>()
            .Prepend(_settings.Devices.Camera);
        foreach (CameraChoiceSettings camera in cameras)
        {
            // Only cameras with a non-empty id equal to cameraId, ignoring case, are updated.
            if (camera.Id.Length == 0 || !string.Equals(camera.Id, cameraId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Lists are compared by each mode's text and in order, so an identical list is skipped
            // and needs no save.
            if (camera.Modes is not null
                && camera.Modes.Select(mode => mode.ToString()).SequenceEqual(kept.Select(mode => mode.ToString())))
            {
                continue;
            }

            // Each camera gets its own new list, so the entries share no list instance.
            camera.Modes = kept.ToList();
            changed = true;
        }

        // Saves once for all cameras, and only when one actually changed.
        if (changed)
        {
            _store.TrySave(_settings);
        }
    }

    private static IReadOnlyList<string> SharedWith(DeviceChoices? devices, bool clipboard)
    {
        // Names are added in the fixed order sound, microphone, camera, printers, clipboard.
        // Example: PlaySound on, one printer, clipboard off gives ["sound", "printers"]; null
        // devices give at most "clipboard".
        List<string> shared = new();
        if (devices is not null && devices.PlaySound)
        {
            shared.Add("sound");
        }

        if (devices is not null && devices.UseMicrophone)
        {
            shared.Add("microphone");
        }

        if (devices?.Camera is not null)
        {
            shared.Add("camera");
        }

        if (devices?.Printers is { Count: > 0 })
        {
            shared.Add("printers");
        }

        if (clipboard)
        {
            shared.Add("clipboard");
        }

        return shared;
    }

    private SystemClipboard? Clipboard()
    {
        if (!_options.ShowWindows)
        {
            return null;
        }

        // Starting is tried only once. A failed start leaves _clipboard null and is not retried,
        // because _clipboardTried stays set.
        if (!_clipboardTried)
        {
            _clipboardTried = true;
            _clipboard = SystemClipboard.TryStart(_diagnostics.Loggers.CreateLogger("Clipboard"));
        }

        return _clipboard;
    }

    internal SettingsView OpenSettings(SettingsPage page = SettingsPage.Connection)
    {
        SettingsContext context = new(
            _userName,
            ProgramVersion(),
            _options.Catalogues ?? SystemDeviceCatalogues.Instance,
            _screens,
            LoginsShown,
            SshKeysShown,
            SystemGraphicsCatalogue.Instance,
            _log,
            GraphicsDevice.SpatialUpscalersAsync,
            GraphicsDevice.SpatialUpscalerReasonsAsync);
        SettingsView dialog = new(_settings, context, page);
        WireLogins(dialog);
        WireSshKeys(dialog);
        dialog.SettingsClosed += (_, _) =>
        {
            // _restarting is set only by the restart handler below, so closing the dialog ends the
            // app's thread only after a restart was accepted.
            if (_restarting)
            {
                ExitThread();
            }
        };
        dialog.Changed += (_, _) =>
        {
            // Every change is saved at once, the decoder card preference is updated, and a running
            // session gets the new upscaler.
            _store.TrySave(_settings);
            PreferDecoderCard();
            _session?.SetUpscaler(VideoUpscalerChoices.Parse(_settings.VideoUpscaler));
            if (_devices is { IsDisposed: false } form)
            {
                ShowConnectChoices(form);
            }
        };
        dialog.RestartRequested += (_, _) =>
        {
            // Refuses while a session runs or a connect is pending, because starting again would
            // end it.
            if (_session is not null || _connectCancellation is not null)
            {
                dialog.SetLanguageStatus(Tr.T("End the session first: starting again would end it."));
                return;
            }

            // A missing Restart delegate counts as a failure, the same as one that returns false.
            if (_options.Restart?.Invoke() != true)
            {
                dialog.SetLanguageStatus(Tr.T("Galnevia could not start again. Close it and start it yourself."));
                return;
            }

            _log.LogInformation("Started anew for the language of the windows ({Language})", _settings.Language);
            // The flag must be set before CloseSettings, so the SettingsClosed handler sees it and
            // exits.
            _restarting = true;
            dialog.CloseSettings();
        };
        dialog.OpenLogsRequested += (_, _) =>
        {
            string logs = Path.Combine(_stateDirectory, "logs");
            if (Directory.Exists(logs))
            {
                // With UseShellExecute off and ArgumentList, the log path reaches explorer.exe as
                // one argument even with spaces; the Process object is disposed at once.
                ProcessStartInfo start = new("explorer.exe") { UseShellExecute = false };
                start.ArgumentList.Add(logs);
                using (Process.Start(start))
                {
                }
            }
        };
        return dialog;
    }

    private static string ProgramVersion()
    {
        Assembly assembly = typeof(ClientShell).Assembly;
        // Prefers the informational version, then the assembly version, then a translated
        // "unknown".
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? Tr.T("unknown");
        int plus = version.IndexOf('+', StringComparison.Ordinal);
        // Cuts build metadata after '+': "1.4.2+abc123" becomes "1.4.2". With no '+', or a '+' at
        // index 0, the whole text is kept, so the result is never empty.
        return plus <= 0 ? version : version.Substring(0, plus);
    }

    private void ShowSettings()
    {
        DeviceListForm? form = _devices;
        if (form is null || form.IsDisposed)
        {
            return;
        }

        // Uses the dialog prepared ahead by PrepareSettingsSoon when there is one, and builds a
        // new one otherwise.
        form.ShowSettings(form.KeptSettings ?? OpenSettings());
        RunVaultAsync();
    }

    private RemoteSessionOptions SessionOptionsFor(ConnectPlan plan)
    {
        RemoteSessionOptions options = WithSessionLog(_options.SessionOptions);
        // A stream trace given by the caller wins; the default logs each line together with the
        // render times.
        if (options.StreamTrace is null)
        {
            options = options with
            {
                StreamTrace = line => _videoLog.LogInformation("{Line}; {Windows}", line, RenderTimes.Describe()),
            };
        }

        // A decoder factory given by the caller is kept; otherwise one is made from the chosen
        // decoder setting.
        if (options.DecoderFactory is not null)
        {
            return options;
        }

        return options with { DecoderFactory = VideoDecoders.Factory(_settings.VideoDecoder, _videoLog, null) };
    }

    private RemoteSessionOptions WithSessionLog(RemoteSessionOptions? options)
    {
        // The with expression makes a copy, so _options.SessionOptions itself never gets the
        // trace.
        options ??= new RemoteSessionOptions();
        if (options.SessionTrace is not null)
        {
            return options;
        }

        return options with { SessionTrace = line => _sessionLog.LogInformation("{Line}", line) };
    }

    private void PreferDecoderCard()
    {
        GraphicsDevice.Shared.Prefer(VideoDecoderChoice.CardFor(_settings.VideoDecoder, _settings.DecoderCard));
    }

    private void NoteDecoderCard(GraphicsInstance? made)
    {
        string? card = VideoDecoderChoice.CardFor(_settings.VideoDecoder, _settings.DecoderCard);
        // Warns only when a card was chosen and the graphics instance that was made reports why
        // the preference went unmet.
        if (card is not null && made is not null && !string.IsNullOrEmpty(made.PreferenceUnmet))
        {
            _videoLog.LogWarning(
                "The card chosen for decoding, {Card}, is not used: {Reason}. The device is on {Used}",
                card,
                made.PreferenceUnmet,
                made.AdapterName);
        }
    }

    private void ReportSessionEnd(SessionController controller, SessionOutcome outcome)
    {
        try
        {
            DeviceRow? device = _sessionDevice;
            ConnectPlan? plan = _sessionPlan;
            // Clamped at zero, so a start time later than now gives 0 s rather than a negative
            // duration.
            double seconds = Math.Max(0d, (DateTimeOffset.UtcNow - controller.StartedAt).TotalSeconds);
            // The rate is null when there is no plan or the planned rate is zero or negative;
            // otherwise it is truncated to whole frames.
            int? fps = plan is null || plan.Fps <= 0 ? null : (int)plan.Fps;
            SessionReport report = SessionReportBuilder.Build(
                controller.LastStatistics,
                device?.Name,
                seconds,
                outcome.Reason,
                outcome.Text,
                default(SessionProfile),
                plan?.Quality,
                fps,
                null,
                _sessionShared,
                null,
                plan?.Mode);
            _log.LogInformation(
                "Session {SessionId} with {Device} ({DeviceId}) ended after {Seconds:0} s: {Reason} {Text}",
                controller.SessionId,
                device?.Name,
                device?.Id,
                seconds,
                outcome.Reason,
                outcome.Text);
            _diagnostics.ReportSession(report, SessionReportBuilder.Title(report), device?.Id, controller.SessionId, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except running out of memory is only logged, so the session still ends
            // normally after a failed report.
            _log.LogWarning(ex, "The report of the session could not be written");
        }
    }

    private void LetGoOfSessionHolds()
    {
        // Each hold is nulled after Dispose, so a second call does nothing.
        _graphicsHold?.Dispose();
        _graphicsHold = null;
        _wifi?.Dispose();
        _wifi = null;
    }

    private void OnSessionFinished(SessionOutcome outcome)
    {
        SessionController? session = _session;
        if (session is not null)
        {
            // Must run before the fields below are cleared, because the report reads
            // _sessionDevice, _sessionPlan and _sessionShared.
            ReportSessionEnd(session, outcome);
        }

        _session = null;
        _sessionDevice = null;
        _sessionPlan = null;
        _sessionShared = null;
        _diagnostics.InSession = false;
        LetGoOfSessionHolds();
        OfferUpdateOnStrip();
        DeviceListForm? form = _devices;
        if (form is null || form.IsDisposed)
        {
            return;
        }

        Present(form);
        if (_options.ShowWindows)
        {
            form.Activate();
        }

        // The message is marked as a problem only for Error or Timeout endings.
        form.SetMessage(outcome.Message, outcome.Reason is EndReason.Error or EndReason.Timeout);
        form.StartAutoRefresh();
        _ = RefreshDevicesAsync();
        UpdateTheseWindowsAsync();
    }

    internal void SignOut(string? message = null)
    {
        // Sign-out is refused without a message while a session runs or while this PC is being
        // prepared.
        if (_session is not null)
        {
            return;
        }

        if (_thisPc is { IsPreparing: true })
        {
            return;
        }

        UnpairOnSignOut();
        DetachThisPc();
        StopVault();
        DeviceListForm? form = _devices;
        // _devices is cleared early, so OnIdentitySignedOut and the connect handlers treat the
        // shell as signed out from here on.
        _devices = null;
        _api?.Dispose();
        _api = null;
        OidcAuthentication? auth = _identitySignIn;
        // Only tokens that belong to the identity sign-in are signed out at the account; tokens
        // from elsewhere are only dropped.
        if (auth is not null && ReferenceEquals(_tokens, auth.Tokens))
        {
            ForgetIdentityTokens(auth);
        }

        _tokens = null;
        _diagnostics.SignedOut();
        _log.LogInformation("Signed out{Reason}", message is null ? string.Empty : ": " + message);
        // The sign-in window becomes MainForm before the old list closes, so closing the list does
        // not end the application's message loop.
        MainForm = _signIn;
        Present(_signIn);
        if (_options.ShowWindows)
        {
            _signIn.Activate();
        }

        if (message is not null)
        {
            // The message is translated here, so callers pass the untranslated text.
            _signIn.ShowError(Tr.T(message));
        }

        if (form is not null)
        {
            form.StopAutoRefresh();
            form.Close();
            form.Dispose();
        }
    }
}
