/*
 * Runs the connect flow for one PC from the account's list, with at most one attempt held at a
 * time through _gate and _cancellation. ConnectAsync plans the screen layout. When the plan or the
 * PC refuses, it may ask the person about opening hidden and retry once. ConnectWithAsync then
 * updates a PC that is behind, lends devices, starts the session through the connector and signs
 * in to Windows with the chosen login. Changed choices, refused logins and trust are saved through
 * the optional store. ForSession prepares a connected session's coordinator so a moved session
 * comes back on the same plan.
 */
using System.Security.Cryptography;
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Session;
using Galnevia.Updates;

namespace Galnevia.Client.Shell;

/// <summary>
/// The connect flow for a PC in the account's list. It plans the connection, updates the remote
/// PC first when it is behind, lends devices, asks before taking the PC over, signs in to Windows,
/// and brings a moved session back.
/// </summary>
internal sealed class ConnectShell
{
    private readonly ConnectShellOptions _options;
    private readonly ClientSettings _settings;
    private readonly IConnectServer _server;
    private readonly IWaiting _waiting;
    private readonly TimeProvider _clock;
    private readonly RemotePcUpdateTiming _timing;
    /// <summary>
    /// Guards _cancellation and _countdown, which the connect flow, Cancel and the countdown timer
    /// callbacks all touch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-null exactly while ConnectWithAsync holds an attempt; Connecting, ConnectWithAsync and
    /// Question all read it as the one-at-a-time flag.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The timer that refreshes the countdown each second; Question replaces it and StopCountdown
    /// disposes it.
    /// </summary>
    private ITimer? _countdown;

    public ConnectShell(ShellAccount account, ConnectShellOptions options)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // Settings given in options win over the store's saved ones, and with neither, fresh
        // defaults are used; saves are skipped when there is no store.
        _settings = options.Settings ?? options.Store?.Load() ?? new ClientSettings();
        // Each collaborator not given in options falls back to a default here, so the shell can
        // run with few options set.
        _server = options.Server ?? new AccountConnectServer(account);
        _waiting = options.Waiting ?? NoWaiting.Instance;
        _clock = options.Clock ?? TimeProvider.System;
        _timing = options.RemoteUpdate ?? new RemotePcUpdateTiming();
        Dialogs = options.Dialogs;
    }

    /// <summary>The settings the shell works with.</summary>
    public ClientSettings Settings => _settings;

    /// <summary>Asks the person whether to open hidden instead.</summary>
    public IDialogs? Dialogs { get; set; }

    /// <summary>A Windows login was rejected by the PC and is now refused for it.</summary>
    public event Action<string, string>? LoginRefused;

    /// <summary>The trust remembered for a PC changed.</summary>
    public event Action? TrustChanged;

    /// <summary>Whether a connection is being planned or held.</summary>
    public bool Connecting
    {
        get
        {
            lock (_gate)
            {
                // Read under the lock because ConnectWithAsync sets and clears the source from
                // other threads.
                return _cancellation != null;
            }
        }
    }

    /// <summary>The connect choices for this PC.</summary>
    public ConnectChoices ChoicesOf(string deviceId)
    {
        return _settings.ChoicesFor(deviceId);
    }

    /// <summary>Whether this PC is remembered on its own account.</summary>
    public bool HasOwnChoices(string deviceId)
    {
        return _settings.HasOwnChoices(deviceId);
    }

    /// <summary>Remembers choices for this PC alone and saves the settings.</summary>
    public void KeepChoices(string deviceId, ConnectChoices choices)
    {
        _settings.KeepChoices(deviceId, choices);
        // The result of TrySave is ignored, so the choice is still changed in these settings even
        // when saving fails.
        _options.Store?.TrySave(_settings);
    }

    /// <summary>Takes this PC's choices back to the defaults and saves the settings.</summary>
    public bool ForgetChoices(string deviceId)
    {
        // Nothing is saved when the PC had no choices of its own to forget.
        if (!_settings.ForgetChoices(deviceId))
        {
            return false;
        }

        _options.Store?.TrySave(_settings);
        return true;
    }

    /// <summary>Plans this PC's connection from its own answers, without holding anything.</summary>
    public bool TryPlan(string deviceId, out ConnectPlan? plan, out string error, OpenModeOffer? offer = null)
    {
        // The kind of refusal is discarded; callers that need it use the overload below.
        return TryPlan(deviceId, out plan, out error, out _, offer);
    }

    /// <summary>Plans this PC's connection from its own answers, also telling what kind of error refused it.</summary>
    public bool TryPlan(string deviceId, out ConnectPlan? plan, out string error, out PlanError kind, OpenModeOffer? offer = null)
    {
        // With no offer given, OpenModeOffer.None is used.
        offer ??= OpenModeOffer.None;
        var options = _settings.ConnectOptionsFor(deviceId);
        // Only Mode is replaced, by what the offer picks from the remembered mode; the offer is
        // also passed to the planner, and the screens are read again on every plan.
        return LayoutPlanner.TryPlan(options with { Mode = offer.ModeFor(options.Mode) }, _options.Screens.GetScreens(), out plan, out error, out kind, offer);
    }

    /// <summary>The row for a device number: the listed PC with that number, or a stand-in for it.</summary>
    public static DeviceRow NumberTarget(IEnumerable<DeviceRow> rows, string number)
    {
        // Matches the number exactly, case-sensitive; with no match, a new row is built from the
        // number alone, so callers always get a row back.
        return rows.FirstOrDefault(row => row.Number == number)
            ?? new DeviceRow(number, DeviceNumber.Format(number), true, null, false, null, number, true, null, null, "windows-x64");
    }

    /// <summary>Cancels the connection being planned or made, if any.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            // Only signals the linked source; ConnectWithAsync sees this through its token and
            // clears _cancellation itself. Does nothing when no attempt is held.
            _cancellation?.Cancel();
        }
    }

    /// <summary>
    /// Connects to this PC, on the given offer or else on its own remembered choices, and offers to
    /// open hidden instead when the plan or the PC refuses.
    /// </summary>
    public async Task<ConnectResult> ConnectAsync(DeviceRow device, CancellationToken cancellationToken = default, OpenModeOffer? offer = null)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The local PC is refused either when its row says so or when its id matches
        // ThisPcDeviceId, ignoring case.
        if (device.ThisPc || (_options.ThisPcDeviceId is { } thisPcId && string.Equals(thisPcId, device.Id, StringComparison.OrdinalIgnoreCase)))
        {
            return new ConnectResult(ConnectOutcome.NotAllowed, ListTexts.ThisPcCannotBeConnected, null);
        }

        // An added PC gets an offer built from the trust remembered under its number, or under its
        // id when it has no number; other PCs plan on their own choices.
        OpenModeOffer planned = offer ?? (device.Added ? OpenModeOffer.ForAdded(_settings.TrustedOf(device.Number ?? device.Id)) : OpenModeOffer.None);
        if (!TryPlan(device.Id, out ConnectPlan? plan, out string? error, out PlanError refusal, planned) || plan is null)
        {
            // OpenFallback decides from the refusal kind and the offer whether asking about hidden
            // is worth it; a no, a missing dialog or a failed ask returns the planner's error.
            if (!OpenFallback.BeforeConnecting(refusal, planned) || await HiddenInsteadAsync(device, cancellationToken).ConfigureAwait(false) is not { } hidden)
            {
                return new ConnectResult(ConnectOutcome.Failed, error);
            }
            plan = hidden;
        }

        ConnectResult result = await ConnectWithAsync(device, plan, cancellationToken).ConfigureAwait(false);
        // Only a failure carrying an exception can lead to the hidden retry, and it happens at
        // most once; the second result is returned whatever it is.
        if (result is { Outcome: ConnectOutcome.Failed, Failure: not null } && OpenFallback.AfterRefusal(plan, result.Failure, planned)
            && await HiddenInsteadAsync(device, cancellationToken).ConfigureAwait(false) is { } again)
        {
            result = await ConnectWithAsync(device, again, cancellationToken).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Asks whether to open hidden instead; null when there is no one to ask, the answer is no, or
    /// asking failed.
    /// </summary>
    private async Task<ConnectPlan?> HiddenInsteadAsync(DeviceRow device, CancellationToken cancellationToken)
    {
        // Without dialogs nobody can be asked, so the fallback is skipped.
        if (Dialogs is not { } asking)
        {
            return null;
        }

        try
        {
            // The plan is built from the PC's own remembered options, not the offer-adjusted ones,
            // with the screens read again at the moment of asking.
            return await OpenFallback.HiddenInsteadAsync(
                device.Name,
                _settings.ConnectOptionsFor(device.Id),
                _options.Screens.GetScreens(),
                async (text, token) => await asking.AskAsync(ShellQuestion.ConnectHiddenInstead, text, token).ConfigureAwait(false) == ShellAnswer.Yes,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure, cancellation included, counts as no, so the caller returns its own
            // failure instead.
            return null;
        }
    }

    /// <summary>Makes one connection on the given plan; only one may be made at a time.</summary>
    private async Task<ConnectResult> ConnectWithAsync(DeviceRow device, ConnectPlan plan, CancellationToken cancellationToken)
    {
        CancellationTokenSource linked;
        // The check and the claim happen under one lock so two concurrent calls cannot both start;
        // the second gets NotAllowed without touching the attempt already held.
        lock (_gate)
        {
            if (_cancellation != null)
            {
                return new ConnectResult(ConnectOutcome.NotAllowed);
            }

            // Linking lets both the caller's token and Cancel stop this attempt.
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cancellation = linked;
        }

        try
        {
            CancellationToken token = linked.Token;
            ConnectChoices choices = _settings.ChoicesFor(device.Id);
            SessionFrames frames = new();
            StreamLag lag = new();
            LentDevices? made = null;
            // The observer for this PC is fed once: Ready on success, or Refused with the
            // exception on failure. Its callback raises TrustChanged.
            Action<bool>? trust = TrustObservation.ForPc(device, _settings, _options.Store, () => TrustChanged?.Invoke());
            // started and made own the session and the lent devices until ConnectedSession takes
            // them; the finally block disposes whatever is still set.
            IClientSession? started = null;
            try
            {
                // The remote PC is updated first when it is behind.
                RemotePcUpdateStep? step = await UpdateRemotePcAsync(device, token).ConfigureAwait(false);
                // Only a step that ended without the update is worth a warning.
                string? warning = step is { State: RemotePcUpdateState.Refused or RemotePcUpdateState.GaveUp } ? RemotePcUpdateTexts.WentOnWithout(device.Name, step.Text) : null;

                // Devices are lent only when a lending hook is configured; otherwise made stays
                // null, which also leaves the devices out of SharedWith.
                if (_options.LendDevices is { } lendDevices)
                {
                    _waiting.Show(new WaitingState(WaitingStage.GettingDevicesReady, WaitingTexts.GettingDevicesReady, ""));
                    made = await lendDevices(device.Id, choices.Devices, token).ConfigureAwait(false);
                }

                _waiting.Show(new WaitingState(WaitingStage.Connecting, WaitingTexts.Connecting(device.Name), WaitingTexts.GettingReady));
                // questions: true makes the connector's asking and waiting callbacks drive the
                // countdown display.
                SessionRequest request = new(device.Id, plan, frames, OptionsFor(device, lag, questions: true), made?.Options, choices.Clipboard);
                started = await _options.Connector.ConnectAsync(request, token).ConfigureAwait(false);
                TrustObservation.Ready(trust, started.ByTrust, started.Completion);
                // Once connected, the countdown started by a question must stop, or its timer
                // would keep overwriting the waiting display.
                StopCountdown();

                // A sign-in that is skipped, rejected or failed still leaves the connection
                // standing; only Succeeded stamps SignedInAt.
                WindowsSignInStatus? signedIn = await SignInToWindowsAsync(device, started, show: true, token).ConfigureAwait(false);

                ConnectedSession connected = new(
                    device,
                    plan,
                    started,
                    frames,
                    made,
                    SharedWith(choices, devicesLent: made is not null),
                    lag,
                    SignedInAt: signedIn == WindowsSignInStatus.SignedIn ? _clock.GetUtcNow() : null);
                // Clearing both locals hands ownership to ConnectedSession, so the finally block
                // will not dispose them.
                started = null;
                made = null;
                return new ConnectResult(ConnectOutcome.Connected, warning, connected, warning);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return new ConnectResult(ConnectOutcome.Cancelled, WaitingTexts.Cancelled);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                TrustObservation.Refused(trust, exception);
                // UpdateRequired is taken only from a signaling exception; Failure lets
                // ConnectAsync judge whether a hidden retry fits.
                return new ConnectResult(ConnectOutcome.Failed, SessionTexts.ConnectFailure(exception))
                {
                    UpdateRequired = (exception as ClientSignalingException)?.UpdateRequired,
                    Failure = exception
                };
            }
            finally
            {
                // Stopped again here because a failure or cancellation can leave a countdown
                // running.
                StopCountdown();
                lock (_gate)
                {
                    // Releasing the claim lets the next attempt start and makes Connecting read
                    // false. The countdown is stopped under the same lock, so a late question
                    // cannot leave a timer running.
                    StopCountdown();
                    _cancellation = null;
                }

                _waiting.Hide();
                if (started is not null || made is not null)
                {
                    // Something failed after connecting: dispose the session and the devices rather than leak them.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (started is not null)
                            {
                                await started.DisposeAsync().ConfigureAwait(false);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        made?.Dispose();
                    });
                }
            }
        }
        finally
        {
            // Disposed only after the inner finally has cleared _cancellation under the lock, so
            // Cancel never signals a disposed source.
            linked.Dispose();
        }
    }

    /// <summary>How soon after the first sign-in to Windows a returning session signs in again.</summary>
    public static readonly TimeSpan SignInMovesWithin = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The coordinator options for a connected session: coming back reconnects on the same plan
    /// with the devices lent again, and signs in to Windows again when the first sign-in was recent.
    /// </summary>
    public SessionCoordinatorOptions ForSession(ConnectedSession connected, SessionCoordinatorOptions options)
    {
        ArgumentNullException.ThrowIfNull(connected);
        ArgumentNullException.ThrowIfNull(options);
        // One observer serves every return of this session, feeding it the same way
        // ConnectWithAsync does.
        Action<bool>? trust = TrustObservation.ForPc(connected.Device, _settings, _options.Store, () => TrustChanged?.Invoke());
        // The holder is shared by all returns, so clearing its time on the first return stops
        // later returns from signing in.
        SignedInHolder signedIn = new() { At = connected.SignedInAt };
        return options with
        {
            Clock = options.Clock ?? _clock,
            ComeBack = (move, cancellationToken) => ComeBackAsync(connected, move, trust, cancellationToken),
            Returned = async session =>
            {
                DateTimeOffset? at = signedIn.At;
                // The time is cleared before signing in, so even a failed sign-in is never tried
                // again on a later return.
                signedIn.At = null;
                // Example: signed in at time t, a return at t+45s is within the minute and signs
                // in again; a return at t+90s does not.
                if (at is { } signed && _clock.GetUtcNow() - signed <= SignInMovesWithin)
                {
                    try
                    {
                        // show: false leaves the waiting display untouched during a return, and no
                        // token is passed because the return is already settled.
                        await SignInToWindowsAsync(connected.Device, session, show: false, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Coming back is already settled; there is no one left to hear about this.
                    }
                }
            }
        };
    }

    /// <summary>
    /// Updates the remote PC before connecting when a newer build is out for its channel, and waits
    /// for it to come back. Null when nothing was asked of the PC or looking it up failed.
    /// </summary>
    internal async Task<RemotePcUpdateStep?> UpdateRemotePcAsync(DeviceRow device, CancellationToken cancellationToken)
    {
        BuildVersion target;
        try
        {
            IReadOnlyList<DeviceInfo> current = await _server.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
            DeviceInfo? info = Find(current, device.Id);
            if (info is { Online: false } && device.Online)
            {
                // A PC listed as offline while its row shows it online is waited for first, so the
                // lookup below uses its latest listing.
                info = await WaitForRemotePcAsync(device, cancellationToken).ConfigureAwait(false);
            }

            // With no listing, or no channel for the PC, there is nothing to compare against, so
            // nothing is asked of it.
            if (info is not { } found || RemotePcUpdate.ChannelOf(found) is not { } channel)
            {
                return null;
            }

            UpdateInfo? latest = await _server.GetLatestAsync(channel, cancellationToken).ConfigureAwait(false);
            if (RemotePcUpdate.Target(found, latest) is not { } update)
            {
                // With no update target, an online PC for which RemotePcUpdate.Newer gives a
                // version yields CannotUpdate with that version's short form; ConnectWithAsync
                // gives no warning for this state.
                if (found.Online && RemotePcUpdate.Newer(found, latest) is { } running)
                {
                    return new RemotePcUpdateStep(RemotePcUpdateState.CannotUpdate, RemotePcUpdateTexts.TooOld(running.Short));
                }

                return null;
            }

            target = update;
            await _server.RequestHostUpdateAsync(device.Id, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any failure looking up or requesting returns null and connecting goes on; only a
            // cancellation of this call's own token escapes.
            return null;
        }

        string title = RemotePcUpdateTexts.Title(device.Name, target.Short);
        DateTimeOffset now = _clock.GetUtcNow();
        RemotePcUpdateWatch watch = new(device.Id, target, _timing, now);
        // This deadline only decides when failed list reads should give up. Example: a StartLimit
        // of 5 minutes and a BackLimit of 10 give up 15 minutes after the request.
        DateTimeOffset deadline = now + _timing.StartLimit + _timing.BackLimit;

        RemotePcUpdateStep step = new(RemotePcUpdateState.Asked, RemotePcUpdateTexts.Fetching);
        _waiting.Show(new WaitingState(WaitingStage.UpdatingPc, title, step.Text));
        // Polls until the watch reports a state other than Asked or Restarting, or failed reads pass
        // the deadline.
        while (step.State is RemotePcUpdateState.Asked or RemotePcUpdateState.Restarting)
        {
            // Delays on the injected TimeProvider; cancellation throws out of the loop to the
            // caller.
            await Task.Delay(_timing.Poll, _clock, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<DeviceInfo> observed;
            try
            {
                observed = await _server.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One failed look at the list is not a reason to give up; the deadline decides.
                if (_clock.GetUtcNow() > deadline)
                {
                    // GaveUp ends the loop on its next check.
                    step = new RemotePcUpdateStep(RemotePcUpdateState.GaveUp, RemotePcUpdateTexts.NotBack);
                }

                // Skips observing this round, so the watch only sees real listings.
                continue;
            }

            step = watch.Observe(observed, _clock.GetUtcNow());
            _waiting.Show(new WaitingState(WaitingStage.UpdatingPc, title, step.Text));
        }

        return step;
    }

    /// <summary>
    /// Signs in to Windows on the PC with the login chosen for it, when the PC and the session allow
    /// it. A rejected login is refused for this PC and reported once.
    /// </summary>
    internal async Task<WindowsSignInStatus?> SignInToWindowsAsync(DeviceRow device, IClientSession session, bool show, CancellationToken cancellationToken)
    {
        // Every condition must hold: the row and the session's host support sign-in, the session
        // is still connected, a login store exists and a login is chosen for this PC. Otherwise
        // null means nothing was tried.
        if (!device.SupportsWindowsSignIn
            || (session.Host & HostFeatures.WindowsSignIn) == 0
            || session.Current.State != RemoteSessionState.Active
            || _options.Logins is not { } logins
            || _settings.LoginToSignInWith(device.Id) is not { } loginId)
        {
            return null;
        }

        WindowsLogin? login;
        byte[]? password;
        try
        {
            // The chosen id is matched ignoring case; a login no longer in the store gives null
            // and no attempt.
            login = logins.List().FirstOrDefault(kept => string.Equals(kept.Id, loginId, StringComparison.OrdinalIgnoreCase));
            password = login is null ? null : logins.PasswordUtf8Of(login.Id);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure reading the store also means no attempt.
            return null;
        }

        // An empty password is treated the same as no login.
        if (login is null || password is null || password.Length <= 0)
        {
            return null;
        }

        if (show)
        {
            _waiting.Show(new WaitingState(WaitingStage.SigningIn, WaitingTexts.SigningIn(device.Name), WaitingTexts.Login(login.User)));
        }
        WindowsSignInStatus status;
        try
        {
            // The password bytes are zeroed in finally whether sign-in succeeds, fails or is
            // cancelled; a cancellation still propagates after that.
            status = await session.SignInToWindowsAsync(login.User, password, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // The refusal is theirs; the session connected anyway, which is what was asked for.
            status = WindowsSignInStatus.CannotSignIn;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
        }

        // Only Rejected refuses the login, and the save and the event happen only when RefuseLogin
        // returns true, so a login that is already refused is not reported again.
        if (status == WindowsSignInStatus.WrongPassword && _settings.RefuseLogin(device.Id, login.Id, _clock.GetLocalNow()))
        {
            _options.Store?.TrySave(_settings);
            LoginRefused?.Invoke(device.Id, login.Id);
        }

        return status;
    }

    /// <summary>
    /// Lists what the connection shares, in a fixed order: the enabled devices, only when devices
    /// were actually lent, then the clipboard when chosen. Example: with sound and camera enabled,
    /// devices lent and clipboard on, it gives sound, camera, clipboard; with devices not lent, it
    /// gives only clipboard.
    /// </summary>
    internal static IReadOnlyList<string> SharedWith(ConnectChoices choices, bool devicesLent)
    {
        List<string> result = new();
        if (devicesLent)
        {
            DeviceSettings devices = choices.Devices;
            if (devices.Sound.Enabled)
            {
                result.Add("sound");
            }

            if (devices.Microphone.Enabled)
            {
                result.Add("microphone");
            }

            if (devices.Camera.Enabled)
            {
                result.Add("camera");
            }

            if (devices.Printers.Enabled)
            {
                result.Add("printers");
            }
        }

        if (choices.Clipboard)
        {
            result.Add("clipboard");
        }

        return result;
    }

    private static DeviceInfo? Find(IReadOnlyList<DeviceInfo> devices, string deviceId)
    {
        // Matches the id ignoring case; null when the PC is not listed.
        return devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The countdown's tick.</summary>
    private static readonly TimeSpan Second = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Waits, up to the back limit, for a PC that is listed but offline to come back online or
    /// leave the list.
    /// </summary>
    private async Task<DeviceInfo?> WaitForRemotePcAsync(DeviceRow device, CancellationToken cancellationToken)
    {
        // Waiting ends when the PC shows online, drops off the list, or the back limit passes;
        // whatever was last read is returned.
        _waiting.Show(new WaitingState(WaitingStage.WaitingForPc, WaitingTexts.WaitingFor(device.Name), RemotePcUpdateTexts.Away));
        DateTimeOffset since = _clock.GetUtcNow();
        // Starts null, so if every read fails the PC counts as unlisted and UpdateRemotePcAsync
        // asks nothing of it.
        DeviceInfo? info = null;
        while (_clock.GetUtcNow() - since <= _timing.BackLimit)
        {
            await Task.Delay(_timing.Poll, _clock, cancellationToken).ConfigureAwait(false);
            try
            {
                IReadOnlyList<DeviceInfo> observed = await _server.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
                info = Find(observed, device.Id);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One failed look is not the reason to give up on an update.
                continue;
            }

            // Leaving the list also ends the wait, since no later read can make an unlisted PC
            // online.
            if (info is null || info.Online)
            {
                break;
            }
        }

        // The display goes back to connecting whatever the outcome, because connecting comes next
        // either way.
        _waiting.Show(new WaitingState(WaitingStage.Connecting, WaitingTexts.Connecting(device.Name), WaitingTexts.GettingReady));
        return info;
    }

    /// <summary>
    /// Reconnects a moved session on the original plan, frames and lag, without the countdown
    /// questions, lending devices again only if they were lent the first time.
    /// SessionReturn.ConnectAsync calls the connector with each attempt's own token. On any failure
    /// the trust observer hears of it, the newly lent devices are disposed, and the exception is
    /// rethrown to the coordinator.
    /// </summary>
    private async Task<ReturnedSession> ComeBackAsync(ConnectedSession connected, SessionMove move, Action<bool>? trust, CancellationToken cancellationToken)
    {
        string deviceId = connected.Device.Id;
        // Choices are read again, so device and clipboard changes made since connecting apply to
        // the return.
        ConnectChoices choices = _settings.ChoicesFor(deviceId);
        LentDevices? again = null;
        try
        {
            if (connected.Devices is not null && _options.LendDevices is { } lendDevices)
            {
                again = await lendDevices(deviceId, choices.Devices, cancellationToken).ConfigureAwait(false);
            }

            SessionRequest request = new(
                deviceId,
                connected.Plan,
                connected.Frames,
                OptionsFor(connected.Device, connected.Lag, questions: false),
                again?.Options,
                Clipboard: choices.Clipboard);
            IClientSession session = await SessionReturn.ConnectAsync(
                move,
                attempt => _options.Connector.ConnectAsync(request, attempt),
                _clock,
                cancellationToken).ConfigureAwait(false);
            TrustObservation.Ready(trust, session.ByTrust, session.Completion);
            return new ReturnedSession(session, again);
        }
        catch (Exception exception)
        {
            TrustObservation.Refused(trust, exception);
            again?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The options one connection carries: stream traces also go to <paramref name="lag"/>, and,
    /// when <paramref name="questions"/> is set, asking before taking over and waiting for the PC
    /// show a countdown.
    /// </summary>
    private RemoteSessionOptions OptionsFor(DeviceRow device, StreamLag lag, bool questions)
    {
        RemoteSessionOptions options = _options.SessionOptions ?? new RemoteSessionOptions();
        Action<string>? otherTrace = options.StreamTrace;
        // An existing stream trace is kept, and lag.Add is combined with it as a multicast
        // delegate, so both receive every trace.
        options = options with { StreamTrace = otherTrace is null ? lag.Add : otherTrace + lag.Add };
        if (!questions)
        {
            return options;
        }

        // Both callbacks receive the time left to answer, which Question turns into a countdown.
        return options with
        {
            Asking = left => Question(device, waitingForPc: false, left),
            WaitingForPc = left => Question(device, waitingForPc: true, left)
        };
    }

    /// <summary>
    /// Shows a question about the PC — waiting for it to be free or asking before taking it over —
    /// with a countdown while the answer can still come; with no time left it shows connecting.
    /// </summary>
    private void Question(DeviceRow device, bool waitingForPc, TimeSpan answerIn)
    {
        // The previous countdown is stopped first so only one timer refreshes the display.
        StopCountdown();
        // With zero or negative time left, no countdown is shown.
        if (answerIn <= TimeSpan.Zero)
        {
            _waiting.Show(new WaitingState(WaitingStage.Connecting, WaitingTexts.Connecting(device.Name), WaitingTexts.GettingReady));
            return;
        }

        WaitingStage stage = waitingForPc ? WaitingStage.WaitingForDeviceFree : WaitingStage.AskingBeforeTaking;
        string text = waitingForPc ? WaitingTexts.WaitingForFree(device.Name) : WaitingTexts.Asking(device.Name);
        DateTimeOffset deadline = _clock.GetUtcNow() + answerIn;
        lock (_gate)
        {
            // A question arriving after the attempt was released starts no timer, since nothing
            // would stop it.
            if (_cancellation is null)
            {
                return;
            }

            void Show()
            {
                // Rounds up and clamps at zero. Example: 2.3 seconds left shows 3, and a late tick
                // past the deadline shows 0 rather than a negative number.
                int seconds = (int)Math.Max(0, Math.Ceiling((deadline - _clock.GetUtcNow()).TotalSeconds));
                _waiting.Show(new WaitingState(stage, text, WaitingTexts.Countdown(waitingForPc, seconds), seconds));
            }

            Show();
            // The first update is immediate, then the injected clock ticks every second until
            // StopCountdown disposes the timer.
            _countdown = _clock.CreateTimer(_ => Show(), null, Second, Second);
        }
    }

    private void StopCountdown()
    {
        // Disposing and clearing under the lock keeps Question from storing a new timer at the
        // same moment and losing it.
        lock (_gate)
        {
            _countdown?.Dispose();
            _countdown = null;
        }
    }

    /// <summary>When the session signed in to Windows, kept for its next return.</summary>
    private sealed class SignedInHolder
    {
        public DateTimeOffset? At { get; set; }
    }
}
