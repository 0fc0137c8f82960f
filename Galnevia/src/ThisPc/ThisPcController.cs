/*
 * Drives setup of the host service from the client's UI thread and turns machine readings and
 * account data into one published snapshot. Readings run on the thread pool, one at a time, and
 * land in _machine. Publish combines the latest reading with the device list, the update offer and
 * the run flags, asks ThisPcStates for an assessment and raises Changed. RunAsync owns a single
 * run at a time: it sets the run fields, and the launcher calls back through OnProgress,
 * ConfirmStartAsync and IssueEnrollmentCodeAsync. After a successful run, FinishAsync handles the
 * Start menu entry, the account cleanup and the wait for the device to come online. Engine
 * callbacks reach the UI context through PostToUi or OnUiThreadAsync, and posted work is dropped
 * once the controller is disposed.
 */
using System.IO;
using Galnevia.Client.Core;
using Galnevia.Client.Updates;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// It runs setup from the client — the same engine the installer and the command line use — and
/// owns everything that has to happen once all that work is done: the Start menu entry, the
/// device's place on this account, and proof that it actually came online.
/// </summary>
/// <remarks>
/// <para>
/// One controller serves every window the client opens, so opening a second one is a conversation
/// about the same setup rather than a second copy of it. The setup window shows how it is going;
/// the full window shows how the device is doing.
/// </para>
/// <para>
/// Every word of the engine's progress arrives on a thread the engine chose, so it is handed
/// across before anything here touches a window — updating the window's labels off the thread
/// that made them is exactly the crash this code exists to prevent.
/// </para>
/// <para>
/// The machine is read off the thread pool: each of those calls ends in running a window service
/// to completion, and doing that on the UI thread would freeze every window while a service
/// starts or stops.
/// </para>
/// </remarks>
internal sealed partial class ThisPcController : ISetupObserver, IDisposable
{
    /// <summary>What one machine reading gathers en bloc, so it lands as a single snapshot.</summary>
    /// <remarks>
    /// Reading the service, its binary and the live status separately would leave a gap in which
    /// the service has stopped but the status file has not yet caught up.
    /// </remarks>
    private sealed record MachineReading(
        ServiceDetails Service, HostSummary? Summary, HostLiveStatus? Live, DisplayDeviceStatus Display,
        RunningExecutable Executable, DateTimeOffset? ServiceStartedAt,
        DateTimeOffset BootTime, bool OsSupported, bool RemovalPending, bool SetupLocked);

    private readonly ThisPcServices _services;
    private readonly ThisPcAccount _account;
    private readonly EnrollmentCodes _codes;
    /// <summary>
    /// Every post from engine threads goes to this context, which is captured once at construction.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Read once, on first use inside ReadMachine, and reused by every later reading;
    /// ReadExecutable turns a failing read into Unknown, and that result is kept rather than read
    /// again.
    /// </summary>
    private readonly Lazy<RunningExecutable> _executable;
    /// <summary>
    /// Lets only one RefreshAsync read the machine at a time; a second caller waits and then takes
    /// its own reading, so its result is never older than the one it queued behind.
    /// </summary>
    private readonly SemaphoreSlim _reading = new(1, 1);

    /// <summary>
    /// The last reading; null until the first RefreshAsync finishes, and Publish does nothing while
    /// it is null.
    /// </summary>
    private MachineReading? _machine;
    /// <summary>
    /// The account's devices as last handed in by UpdateDevices; WaitUntilOnlineAsync looks only at
    /// this field, so it sees a device come online only once UpdateDevices has been called with
    /// that list.
    /// </summary>
    private IReadOnlyList<Galnevia.Protocol.Rest.DeviceInfo>? _devices;
    private ThisPcSnapshot? _current;
    private string? _newerBuild;

    /// <summary>Null while no setup run is in flight; set on the UI thread.</summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// The window of the current run; progress and the committed notice go to it only while it is
    /// set and not disposed.
    /// </summary>
    private ISetupView? _form;
    private bool _removing;
    /// <summary>
    /// True while a run re-enrolls a device whose facts mark it as another account's; OnProgress
    /// uses it to soften warnings, and it is cleared when the run ends.
    /// </summary>
    private bool _joining;
    /// <summary>
    /// Separates a stop the window or Dispose asked for from an engine failure when the token
    /// throws.
    /// </summary>
    private bool _cancelled;
    /// <summary>
    /// Set once ConfirmStartAsync lets the engine past its last stoppable point; from then on
    /// CancelRun refuses.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Never reset: once any code request reports ServerTooOld, every later snapshot carries it.
    /// </summary>
    private bool _serverTooOld;
    /// <summary>
    /// The last code request failure of the current run, used to word the failure text; reset at
    /// the start of each run.
    /// </summary>
    private EnrollmentCodeFailure? _codeFailure;
    /// <summary>
    /// The process id and the time this controller first saw it running, used when the OS cannot
    /// say when that process started.
    /// </summary>
    private (int ProcessId, DateTimeOffset StartedAt)? _seenService;
    private bool _disposed;

    /// <summary>
    /// httpHandler goes only to the enrollment code client; null leaves the choice of handler to
    /// EnrollmentCodes.
    /// </summary>
    public ThisPcController(ThisPcServices services, ThisPcAccount account, HttpMessageHandler? httpHandler = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(account);
        _services = services;
        _account = account;
        _codes = new EnrollmentCodes(httpHandler);
        _ui = UiThread.Ensure();
        // Deferred so that the running executable is first read inside ReadMachine on the thread
        // pool, not here.
        _executable = new Lazy<RunningExecutable>(ReadExecutable);
    }

    /// <summary>Fires on the UI thread whenever the snapshot changes.</summary>
    public event EventHandler<ThisPcSnapshot>? Changed;

    /// <summary>Fires on the UI thread when a setup run starts and when it ends.</summary>
    public event EventHandler<bool>? BusyChanged;

    /// <summary>Fires on the UI thread as the running one moves, so a caller can hear about it.</summary>
    public event EventHandler<SetupProgress>? Progressed;

    /// <summary>The state as it currently stands, or null before the first reading finishes.</summary>
    public ThisPcSnapshot? Current => _current;

    /// <summary>Whether a setup run is in flight — install, add, remove or repair. UI thread.</summary>
    public bool IsPreparing => _run != null;

    /// <summary>
    /// Whether preparing can be offered at all: this build has to carry the engine and this
    /// machine has to be one the host can run on.
    /// </summary>
    public bool CanPrepare => _services.Launcher != null && !_services.ClientOnly;

    /// <summary>Whether this window can restart the PC itself.</summary>
    public bool CanRestart => _services.Restart != null;

    /// <summary>The device id this PC installed under on this account, for highlighting the matching account element.</summary>
    public string? ThisPcDeviceId => OwnDeviceId(_current?.DeviceId);

    /// <summary>Reads the machine and publishes the result.</summary>
    public async Task RefreshAsync()
    {
        UiThread.Ensure();
        if (_disposed)
        {
            return;
        }

        // ConfigureAwait(true) keeps each continuation on the UI context, so _machine and Publish
        // are only touched there.
        await _reading.WaitAsync().ConfigureAwait(true);
        try
        {
            // Checked again after the wait, because Dispose may have run while this call was
            // queued behind another reading.
            if (_disposed)
            {
                return;
            }

            // Only the gathering leaves the UI thread; the assignment and Publish run after the
            // await returns to it.
            MachineReading reading = await Task.Run(ReadMachine).ConfigureAwait(true);
            _machine = reading;
            Publish();
        }
        finally
        {
            _reading.Release();
        }
    }

    /// <summary>
    /// Hands over a build that is live and newer than the one running, which only the client
    /// learns — its own updater is what finds the release and lets it go live.
    /// </summary>
    public void OfferUpdate(string version)
    {
        // A repeated offer of the same version returns before Publish, so listeners get Changed
        // only for a version that differs by ordinal comparison.
        if (string.Equals(_newerBuild, version, StringComparison.Ordinal))
        {
            return;
        }

        _newerBuild = version;
        Publish();
    }

    /// <summary>Hands over the devices the signed-in account has, as the account page last read them.</summary>
    /// <remarks>
    /// The list already is shown elsewhere, so acting on what it holds removes a row the moment
    /// the answer comes back instead of once the server has been asked again; holding a second
    /// copy here is what lets the tile and the list reach the same decision.
    /// </remarks>
    public void UpdateDevices(IReadOnlyList<Galnevia.Protocol.Rest.DeviceInfo> devices)
    {
        // Stored and published against the reading already held, so the list shows at once; the
        // fresh reading below follows.
        _devices = devices;
        Publish();

        // Republished at once — the set of this PC's devices has changed, so which element is
        // highlighted has to follow the account rather than what setup last said.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Runs setup — a fresh install, an add, a repair or a removal — and keeps the window it was
    /// given informed throughout.
    /// </summary>
    public async Task<SetupResult> RunAsync(ISetupView form, bool remove)
    {
        ArgumentNullException.ThrowIfNull(form);
        UiThread.Ensure();

        if (_run != null)
        {
            // Two engine runs in one machine's state would fight over it; the window a user
            // reaches this from is the one that owns the run, so this is never what they meant.
            return new SetupResult(SetupExit.AnotherSession, SetupTexts.AnotherRunInThisWindow, null, null);
        }

        // ClientOnly blocks the run even when a launcher exists, matching what CanPrepare reports.
        ISetupLauncher? launcher = _services.Launcher;
        if (launcher is null || _services.ClientOnly)
        {
            return new SetupResult(SetupExit.BadRequest, SetupTexts.NoLauncher, null, null);
        }

        Uri? server = _account.ServerUrl();
        if (server is null)
        {
            // The window offers the button only when signed in, but the account can go stale
            // between drawing and clicking, and an empty server address is the one answer that
            // would turn setup's own validation into "An unexpected value: server".
            return new SetupResult(SetupExit.BadRequest, SetupTexts.NotSignedIn, null, null);
        }

        // One token source per run. It is disposed in the outer finally, after _run has been
        // cleared and the final refresh done, so _run never holds a disposed source.
        CancellationTokenSource cancellation = new();
        try
        {
            // Captured before the run changes the machine; a removal uses it to know which account
            // device to drop.
            string? deviceBefore = _current?.DeviceId;
            // Only an install or repair can re-enroll: a current snapshot whose facts mark the
            // device as another account's turns a non-removal run into a join, and with no
            // snapshot yet it never does.
            bool enrollAgain = !remove && _current is { } current && ThisPcStates.IsOtherAccountsDevice(current.Facts);

            // All run state is reset together before BusyChanged and Publish, so listeners never
            // see the previous run's flags alongside the new run.
            _run = cancellation;
            _form = form;
            _removing = remove;
            _joining = enrollAgain;
            _cancelled = false;
            _started = false;
            _codeFailure = null;

            BusyChanged?.Invoke(this, true);
            Publish();

            bool left = false;
            SetupResult result;
            try
            {
                // For a removal, leaving a shared device is tried first; when that reports true,
                // the engine is never launched.
                if (remove && await LeaveSharedDeviceAsync(deviceBefore, cancellation.Token).ConfigureAwait(true))
                {
                    // Only this person's sign-in went: the device belongs to others, so there
                    // is nothing on this PC to remove and no consent to take for removing it.
                    left = true;
                    result = new SetupResult(SetupExit.Completed, null, null, null);
                }
                else
                {
                    // The launcher gets the server text without a trailing slash, the configured
                    // device name, and whether to remove or to enroll again.
                    SetupLaunchRequest request = new(ServerText(server), _services.DeviceName, remove, enrollAgain);
                    result = await launcher
                        .RunAsync(request, this, cancellation.Token)
                        .ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as Cancelled only when _cancelled was set, either by
                // CancelRun or by Dispose; any other cancellation is reported as a failure.
                result = new SetupResult(_cancelled ? SetupExit.Cancelled : SetupExit.Failed, null, null, null);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any other engine exception becomes a failed result that carries its message, so
                // the window can still say why the run stopped.
                result = new SetupResult(SetupExit.Failed, exception.Message, null, null);
            }

            // Finish on the next turn rather than here, so whatever the run's last report set
            // off on this stack — the window's controls going away among it — is done first.
            await Task.Yield();

            try
            {
                if (_cancelled || !result.Succeeded)
                {
                    // The failure is reported here rather than left to the engine's progress: a
                    // window that had finished cannot move to show one, and the reason given is
                    // far more useful than the single step that stopped and its technical brief.
                    if (!_cancelled && !form.IsDisposed)
                    {
                        // Passing _codeFailure lets the failure text name the account problem,
                        // such as being signed out, behind a failed enrollment.
                        form.ShowFailure(SetupTexts.Failure(result, _codeFailure));
                    }
                }
                else
                {
                    // When only a shared sign-in was left, no device id is passed on, so
                    // FinishAsync removes nothing from the account.
                    await FinishAsync(form, result, remove, left ? null : deviceBefore, cancellation.Token)
                        .ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cleared in finally, even when the finishing work is cancelled, so IsPreparing
                // goes false and a new run can start.
                _run = null;
                _form = null;
                _joining = false;
                BusyChanged?.Invoke(this, false);
            }

            // One more reading after the run fields are cleared, so the published facts no longer
            // show a setup running.
            await RefreshAsync().ConfigureAwait(true);
            return result;
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>Whether the running setup has been let past the point where it can still be stopped.</summary>
    internal bool IsCommitted => _run != null && _started;

    /// <summary>Asks the run to stop. UI thread.</summary>
    /// <returns>True when the run was asked to stop, false once there is nothing safe to stop.</returns>
    public bool CancelRun()
    {
        // Once the engine has passed ConfirmStartAsync, the stop is refused and the caller is told
        // so with false.
        if (IsCommitted)
        {
            return false;
        }

        CancellationTokenSource? run = _run;
        // A source that is already cancelled is left alone; with no run at all the method still
        // returns true, since nothing committed is left to protect.
        if (run is not null && !run.IsCancellationRequested)
        {
            _cancelled = true;
            run.Cancel();
        }

        return true;
    }

    /// <summary>Restarts the PC once setup has asked for it. UI thread.</summary>
    public bool RestartPc()
    {
        // Null when this build cannot restart the PC; the caller then gets false and nothing is
        // scheduled.
        IPcRestart? restart = _services.Restart;
        if (restart is null)
        {
            return false;
        }

        restart.RestartSoon();
        return true;
    }

    public void Dispose()
    {
        // Set first, so queued posts, waiting readings and Publish all see it and do nothing more.
        _disposed = true;

        // Closing the last window should not leave an elevated install running unattended, and
        // setup rolls a cancelled run back on its own. Cancelling cannot report anywhere once
        // there is no window left, so forgetting the form is enough.
        CancellationTokenSource? run = _run;
        if (run is not null && !run.IsCancellationRequested)
        {
            _cancelled = true;
            run.Cancel();
        }

        _form = null;
    }

    /// <summary>Hands the running setup's words to whatever window is up, on the UI thread.</summary>
    public void OnProgress(SetupProgress progress)
    {
        // Called on an engine thread; the record is captured here and handled later on the UI
        // context.
        ArgumentNullException.ThrowIfNull(progress);
        PostToUi(() =>
        {
            // For example, a Warning step becomes Done with its detail cleared, and a Running step
            // stays Running but also loses its detail; a Failed step passes through unchanged.
            if (_joining && progress.State != SetupStepState.Failed)
            {
                // Setup warns about a device enrolled elsewhere; here it is only joining it to
                // this account, so that warning comes off rather than being believed.
                progress = progress with
                {
                    State = progress.State == SetupStepState.Warning ? SetupStepState.Done : progress.State,
                    Detail = null,
                };
            }

            // _form is read when the post runs rather than when it was queued, so a report that
            // arrives after the run ended reaches no window but still raises Progressed.
            ISetupView? form = _form;
            if (form is not null && !form.IsDisposed)
            {
                form.Apply(progress);
            }

            Progressed?.Invoke(this, progress);
        });
    }

    /// <summary>
    /// Offers setup the chance to stop while every step is still only a promise.
    /// </summary>
    /// <returns>True to keep going; false once the window has asked the run to stop.</returns>
    public Task<bool> ConfirmStartAsync(CancellationToken cancellationToken)
        => OnUiThreadAsync(
            () =>
            {
                // A run the window stopped, a disposed controller and a run that has already ended
                // all answer false, telling the engine not to go on.
                if (_cancelled || _disposed || _run is null)
                {
                    return false;
                }

                // From here CancelRun refuses and IsCommitted stays true until _run is cleared.
                _started = true;
                ISetupView? form = _form;
                if (form is not null && !form.IsDisposed)
                {
                    form.ShowCommitted();
                }

                return true;
            },
            cancellationToken);

    /// <summary>Issues the code setup types in, using the signed-in account.</summary>
    /// <remarks>
    /// Nothing is recorded here: the code is a key into the server's own record, and the record
    /// already knows which device that code was issued to, so the controller is told their
    /// connection through probing rather than keeping a copy of its own that could lag behind.
    /// </remarks>
    public async Task<string?> IssueEnrollmentCodeAsync(CancellationToken cancellationToken)
    {
        (Uri? server, IAccessTokenProvider? tokens) = await OnUiThreadAsync(
            () => (_account.ServerUrl(), _account.Tokens()),
            cancellationToken).ConfigureAwait(false);

        // The account is read on the UI thread, while the token and the request continue on
        // whatever thread the engine called from, hence ConfigureAwait(false) throughout.
        EnrollmentCodeAnswer answer;
        // A missing server or token source is treated as signed out, with no network call made.
        if (server is null || tokens is null)
        {
            answer = new EnrollmentCodeAnswer(null, null, EnrollmentCodeFailure.SignedOut, null);
        }
        else
        {
            try
            {
                // Only the two failures caught below are turned into answers; anything else thrown
                // here reaches the engine.
                string token = await tokens.GetAccessTokenAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
                answer = await _codes.RequestAsync(server, token, cancellationToken).ConfigureAwait(false);
            }
            catch (SignedOutException exception)
            {
                answer = new EnrollmentCodeAnswer(null, null, EnrollmentCodeFailure.SignedOut, exception.Message);
            }
            catch (TokenRefreshException exception)
            {
                // A token that could not be refreshed is reported as unreachable, not as signed
                // out.
                answer = new EnrollmentCodeAnswer(null, null, EnrollmentCodeFailure.Unreachable, exception.Message);
            }
        }

        // The failure is recorded on the UI thread, where _codeFailure and Publish belong; the
        // engine does not wait for that and gets the null code at once.
        if (!answer.Issued)
        {
            PostToUi(() => NoteCodeFailure(answer.Failure));
        }

        return answer.Code;
    }

    /// <summary>
    /// Does what follows a successful run: the Start menu entry, the account, and waiting for
    /// the device to come online.
    /// </summary>
    private async Task FinishAsync(
        ISetupView form, SetupResult result, bool remove, string? deviceBefore, CancellationToken cancellationToken)
    {
        // The last reading was taken before the run changed the machine, so it is read again first.
        await RefreshAsync().ConfigureAwait(true);

        if (remove)
        {
            // Take the Start menu entry away and remove the device from the account the PC enrolled with.
            TryDo(() => _services.StartMenu?.Remove());
            // deviceBefore is the id from before the run, and with nothing to keep it is removed
            // whenever it is present.
            await RemoveFromAccountAsync(deviceBefore, null, cancellationToken).ConfigureAwait(true);

            // A device removed above is only reflected on the tile once the account has been
            // read again.
            await _account.RefreshDevices().ConfigureAwait(true);
            ShowOutcome(form, SetupTexts.TurnedOff, ThisPcKind.Neutral);
            // Only a successful outcome lingers and then closes the window; the restart and
            // not-online outcomes leave it open.
            await LingerAsync(form, cancellationToken).ConfigureAwait(true);
            return;
        }

        // The updater's own copy, once it exists, is where the shortcut points; otherwise it
        // points at the installed host.
        string target = _current?.Facts.Summary is { } summary
            ? ThisPcStates.InstalledExecutable(summary) ?? SetupLayout.InstalledExecutable
            : SetupLayout.InstalledExecutable;
        // An existing file at AppCopy.Executable takes precedence over the installed path,
        // whatever the summary says.
        if (File.Exists(AppCopy.Executable))
        {
            target = AppCopy.Executable;
        }

        // A null StartMenu skips the shortcut, and failures of the kinds TryDo catches leave the
        // run's success standing.
        TryDo(() => _services.StartMenu?.Create(target));

        // Setup may have replaced an enrolled device with this one. Only the device that run
        // reports as replaced is removed here, never the one it enrolled: the reading setup last
        // produced can have been taken before this device was enrolled.
        await RemoveFromAccountAsync(result.ReplacedDeviceId, result.DeviceId, cancellationToken).ConfigureAwait(true);

        // A run that needs a restart ends here, with no online wait and the window left open.
        if (result.Exit == SetupExit.RebootRequired)
        {
            ShowOutcome(form, SetupTexts.RestartToFinish, ThisPcKind.Warning);
            return;
        }

        if (!form.IsDisposed)
        {
            // The host has to come up under its own new code and say so: a device that has not
            // heard of itself yet is not yet one anyone here can reach.
            form.ShowWaitingForTheServer();
        }

        // Raised directly rather than through OnProgress, since this code already runs on the UI
        // context.
        Progressed?.Invoke(this, new SetupProgress(SetupStep.Online, SetupStepState.Running, null));

        // The run's own id is preferred, with the freshly read snapshot as the fallback; with
        // neither, the wait reports not online at once.
        string? deviceId = result.DeviceId ?? _current?.DeviceId;
        bool online = await WaitUntilOnlineAsync(deviceId, cancellationToken).ConfigureAwait(true);

        if (online)
        {
            ShowOutcome(form, SetupTexts.PreparedAndReady, ThisPcKind.Good);
            await LingerAsync(form, cancellationToken).ConfigureAwait(true);
        }
        else
        {
            // Setup succeeded — the host is installed and running — but this device never
            // appeared on the account it was prepared under within the window given to wait.
            ShowOutcome(form, SetupTexts.PreparedButNotOnline, ThisPcKind.Warning);
        }
    }

    /// <summary>
    /// Re-reads the account until the device setup prepared is online, or the wait runs out.
    /// </summary>
    /// <remarks>
    /// Setup can say the service is running before the device has connected, and a window that
    /// closed on that claim would be announcing a success it had not seen.
    /// </remarks>
    private async Task<bool> WaitUntilOnlineAsync(string? deviceId, CancellationToken cancellationToken)
    {
        // Without an id there is nothing to look for, so the answer is "not online" without any
        // waiting.
        if (string.IsNullOrEmpty(deviceId))
        {
            return false;
        }

        ThisPcTiming timing = _services.Timing;
        TimeProvider clock = _services.Clock;
        // For example, with an OnlineWait of 60 seconds and an OnlinePoll of 5, the account is
        // read about 13 times, at 0, 5, … 60 seconds, before the wait gives up.
        DateTimeOffset deadline = clock.GetUtcNow() + timing.OnlineWait;

        // Disposal ends the loop at its next turn and counts as not online.
        while (!_disposed)
        {
            await _account.RefreshDevices().ConfigureAwait(true);

            // Device ids are compared ignoring case, and the matching row must also be online; a
            // device that is listed but offline keeps the loop going.
            if (_devices is { } devices && devices.Any(
                    d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) && d.Online))
            {
                return true;
            }

            // The deadline is checked only after the first read, so even a zero wait gets one look
            // at the account.
            if (clock.GetUtcNow() >= deadline)
            {
                return false;
            }

            // The delay runs on the services' TimeProvider, so a substituted clock controls the
            // pacing; cancelling the run throws here and ends the wait.
            await Task.Delay(timing.OnlinePoll, clock, cancellationToken).ConfigureAwait(true);
        }

        return false;
    }

    /// <summary>Holds the success outcome on screen briefly, then closes the window.</summary>
    private async Task LingerAsync(ISetupView form, CancellationToken cancellationToken)
    {
        // A zero or negative linger closes the window straight away.
        if (_services.Timing.SuccessLinger > TimeSpan.Zero)
        {
            await Task.Delay(_services.Timing.SuccessLinger, _services.Clock, cancellationToken)
                .ConfigureAwait(true);
        }

        if (!form.IsDisposed)
        {
            form.Close();
        }
    }

    /// <summary>Removes the device from the account, unless there is none or it is the one to keep.</summary>
    private async Task RemoveFromAccountAsync(string? deviceId, string? except, CancellationToken cancellationToken)
    {
        // Ids are compared ignoring case: a replaced id that equals the newly enrolled one,
        // whatever its casing, is left on the account.
        if (string.IsNullOrEmpty(deviceId) || string.Equals(deviceId, except, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Only the API's own error is swallowed here; cancellation still ends the finishing
            // work.
            await _account.RemoveDevice(deviceId, cancellationToken).ConfigureAwait(true);
        }
        catch (GalneviaApiException)
        {
            // The device list says what ended up where; its own page is the place to put this
            // right, and saying so here first would announce a failure the work behind it did not have.
        }
    }

    /// <summary>Shows the outcome, unless the window is already gone.</summary>
    private static void ShowOutcome(ISetupView form, string text, ThisPcKind kind)
    {
        if (!form.IsDisposed)
        {
            form.ShowSuccess(text, kind);
        }
    }

    /// <summary>Remembers an account failure so the enrolment messages can say which one it was.</summary>
    private void NoteCodeFailure(EnrollmentCodeFailure failure)
    {
        // Every failure is kept for the failure text, but only ServerTooOld changes the published
        // facts, so only it republishes.
        _codeFailure = failure;
        if (failure == EnrollmentCodeFailure.ServerTooOld)
        {
            _serverTooOld = true;
            Publish();
        }
    }

    /// <summary>
    /// Gathers everything the classification reads. Runs on the thread pool: the service calls
    /// end in running a window service to completion, which on the UI thread would freeze it.
    /// </summary>
    private MachineReading ReadMachine()
    {
        // A query that throws reads as Other; an absent inspector or a null result reads as
        // NotInstalled.
        ServiceDetails service = Safely(
                () => _services.Service?.Inspect("GalneviaHost"),
                new ServiceDetails(ServiceRunState.Other, null, null))
            ?? new ServiceDetails(ServiceRunState.NotInstalled, null, null);

        // The summary and the live status are read separately, and either may be null on its own.
        HostSummary? summary = Safely(() => _services.Summary?.ReadSummary());
        HostLiveStatus? live = Safely(() => _services.Summary?.ReadLive());
        // As with the service, a throwing query gives QueryFailed and an absent or empty one gives
        // Unknown.
        DisplayDeviceStatus display = Safely(
                () => _services.Display?.Query(),
                new DisplayDeviceStatus(DisplayDeviceState.QueryFailed, null, 0, null))
            ?? new DisplayDeviceStatus(DisplayDeviceState.Unknown, null, 0, null);

        TimeProvider clock = _services.Clock;
        DateTimeOffset now = clock.GetUtcNow();
        // An injected boot time is used when one is given; the OS value passed as the fallback is
        // computed up front, before the read is tried.
        DateTimeOffset bootTime = Safely(
            () => _services.BootTime?.Invoke() ?? WindowsBootTime.Now(clock),
            WindowsBootTime.Now(clock));

        // An injected answer wins; otherwise the running OS version and architecture decide.
        bool osSupported = _services.OsSupported
            ?? ThisPcStates.IsSupportedWindows(Environment.OSVersion.Version, System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
        bool removalPending = Safely(() => _services.Summary?.IsRemovalPending() ?? false);

        // A summary that names no installed path and no summary at all both fall back to the setup
        // layout's path, and that path's folder is what the lock check is asked about.
        string? installed = summary is null ? null : ThisPcStates.InstalledExecutable(summary) ?? SetupLayout.InstalledExecutable;
        installed ??= SetupLayout.InstalledExecutable;
        string installDirectory = Path.GetDirectoryName(installed) ?? SetupLayout.InstallDirectory;

        // Whether some setup holds the lock on that folder; Publish shows it as SetupElsewhere
        // only while this controller runs none.
        bool setupLocked = Safely(() => _services.SetupLockHeld?.Invoke(installDirectory) ?? false);

        // _executable.Value is first evaluated here, on the pool thread.
        return new MachineReading(
            service,
            summary,
            live,
            display,
            _executable.Value,
            ServiceStart(service, now),
            bootTime,
            osSupported,
            removalPending,
            setupLocked);
    }

    /// <summary>
    /// An absent reader and a failing reader both give Unknown, and because the Lazy keeps the
    /// result, it is never read again.
    /// </summary>
    private RunningExecutable ReadExecutable()
        => Safely(() => _services.Executable?.Invoke() ?? RunningExecutable.Unknown, RunningExecutable.Unknown);

    /// <summary>When the elevated service started, for whatever it is that is running.</summary>
    /// <remarks>
    /// The moment this controller first saw that process stands in when the OS gives no figure —
    /// a query that fails under exactly the conditions that make a starting service slow is the
    /// common case, and without a stand-in a start in progress would never leave the "starting" state.
    /// </remarks>
    private DateTimeOffset? ServiceStart(ServiceDetails service, DateTimeOffset now)
    {
        // Any state other than running or starting, or a missing process id, forgets the
        // remembered process, so a later start gets a fresh first-sighting time.
        if (service.State is not (ServiceRunState.Running or ServiceRunState.StartPending)
            || service.ProcessId is not { } processId)
        {
            _seenService = null;
            return null;
        }

        // The OS figure is used whenever it is available.
        if (Safely(() => _services.ProcessStartTime?.Invoke(processId)) is { } started)
        {
            return started;
        }

        // For the same process as before, the first sighting is kept, so the time since start
        // keeps growing across readings.
        if (_seenService is { } seen && seen.ProcessId == processId)
        {
            return seen.StartedAt;
        }

        // For example, process 42 first seen at time T with no OS figure returns T now and on
        // every later reading until its id changes or it stops.
        _seenService = (processId, now);
        return now;
    }

    /// Requires the caller to be on the UI thread and raises <see cref="Changed"/> there.
    private void Publish()
    {
        // Nothing is published before the first reading; devices or an update offer that arrive
        // earlier are folded in with the next Publish.
        MachineReading? machine = _machine;
        if (machine is null || _disposed)
        {
            return;
        }

        // The same path rule as ReadMachine, so the running executable is compared with where the
        // host is installed.
        string installedPath = (machine.Summary is null ? null : ThisPcStates.InstalledExecutable(machine.Summary))
            ?? SetupLayout.InstalledExecutable;

        // Run flags come from live fields and machine facts from the last reading, so a Publish
        // during a run reflects the run at once without reading the machine again.
        ThisPcFacts facts = new()
        {
            Service = machine.Service,
            Summary = machine.Summary,
            Live = machine.Live,
            Display = machine.Display,
            Devices = _devices,
            ServerUrl = _account.ServerUrl() is { } server ? ServerText(server) : null,
            RunningVersion = machine.Executable.Version,
            RunningSha256 = machine.Executable.Sha256,
            RunningIsInstalled = ThisPcStates.SamePath(machine.Executable.Path, installedPath),
            ClientOnly = _services.ClientOnly,
            OsSupported = machine.OsSupported,
            SetupRunning = _run != null,
            SetupRemoving = _removing,
            SetupElsewhere = machine.SetupLocked && _run == null,
            RemovalPending = machine.RemovalPending,
            ServerTooOld = _serverTooOld,
            NewerBuild = _newerBuild,
            ServiceStartedAt = machine.ServiceStartedAt,
            Now = _services.Clock.GetUtcNow(),
            BootTime = machine.BootTime,
        };

        // The assessment is derived afresh from the facts on each Publish, and the snapshot is
        // stored before Changed, so listeners that read Current see the same one.
        ThisPcSnapshot snapshot = new(facts, ThisPcStates.Assess(facts));
        _current = snapshot;
        Changed?.Invoke(this, snapshot);
    }

    /// <summary>
    /// The server as it looks in a command line — what setup will be asked with is what the
    /// button already said it would do.
    /// </summary>
    private static string ServerText(Uri server) => server.ToString().TrimEnd('/');

    /// <summary>Reads a value, treating any failure of an observation as that observation's absence.</summary>
    private static T? Safely<T>(Func<T?> read, T? fallback = default)
    {
        try
        {
            // A null result is returned as is rather than replaced by the fallback; callers that
            // want a default for absence add it with ??.
            return read();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Reading the machine must never take the client down: a service that cannot be
            // queried and a figure the OS cannot give are both something this window has to
            // survive.
            return fallback;
        }
    }

    /// <summary>Attempts an action the machine can always refuse, without the client going down.</summary>
    private static void TryDo(Action action)
    {
        try
        {
            // Exception types other than the four caught below reach the caller.
            action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                               or System.Runtime.InteropServices.COMException
                                               or InvalidOperationException)
        {
            // A shortcut that cannot be written is a small loss and not worth undoing the rest
            // of what setup did — the host runs either way, from wherever it now lives.
        }
    }

    /// <summary>Runs an action on the UI thread, unless the controller has been disposed by then.</summary>
    private void PostToUi(Action action)
        => _ui.Post(
            _ =>
            {
                // Checked when the post runs rather than when it is queued, so work queued before
                // Dispose is dropped.
                if (!_disposed)
                {
                    action();
                }
            },
            null);

    /// <summary>Runs work on the UI thread and hands its answer back to the caller.</summary>
    private async Task<T> OnUiThreadAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so the awaiting caller does not resume inline on the
        // UI thread inside TrySetResult.
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));

        // If the token fires first the task is cancelled, but the posted work may still run later;
        // its result is then discarded by TrySetResult.
        _ui.Post(
            _ =>
            {
                try
                {
                    completion.TrySetResult(work());
                }
                catch (Exception exception)
                {
                    // An exception from the work is handed back to the awaiting caller rather than
                    // thrown on the UI context.
                    completion.TrySetException(exception);
                }
            },
            null);

        // ConfigureAwait(false) lets the caller resume off the UI thread, where the engine's
        // callbacks came from.
        return await completion.Task.ConfigureAwait(false);
    }
}
