/*
 * Runs the whole client as a Windows Forms ApplicationContext: the constructor reads settings and
 * this PC's key, starts the run's logs, builds the sign-in form and tray icon, probes a prefilled
 * server and arms the update watch. Signing in always takes the same road: fetch the server's auth
 * config, accept it in ShowMethod only when it names the own identity service, restore or run a
 * browser sign-in, prove access with a device-list request, then hand everything to
 * BecomeSignedIn. A generation counter shared by the probe and the typed sign-in makes late
 * replies drop out. Newer builds arrive through the timer or the signal, are kept in _newerOut,
 * and lead to a handover to the new build followed by ExitThread, which runs Shutdown.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Vault;
using Galnevia.Client.Devices;
using Galnevia.Client.Diagnostics;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Settings;
using Galnevia.Client.Sessions;
using Galnevia.Client.Shell;
using Galnevia.Client.ThisPc;
using Galnevia.Client.Updates;
using Galnevia.Client.UI;
using Galnevia.Host.Service;
using Galnevia.Host.Streamer.Platform;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;

namespace Galnevia.Client;

/// <summary>
/// The client application: the sign-in screen, the device list, and the connections
/// to them. The sign in has three halves: the client asks the server how its users
/// sign in; the own identity service is the only one the client will use, because
/// one the server names is only a suggestion and the windows say so; and it asks the
/// server whether this user may use it, which refuses a user who signs in and changes
/// nothing, because the own identity service answers to a great many applications
/// that are not Galnevia.
/// </summary>
internal sealed partial class ClientShell : ApplicationContext
{
    /// <summary>
    /// Loaded once in the constructor and used again by BecomeSignedIn to save the server address.
    /// </summary>
    private readonly ClientSettingsStore _store;
    /// <summary>
    /// The one settings object for the run; BecomeSignedIn writes ServerUrl into it before saving,
    /// and LoadFailed is read once at start.
    /// </summary>
    private readonly ClientSettings _settings;
    /// <summary>
    /// Opened from the state directory; its public key fingerprint is both the diagnostics identity
    /// and InstallId, and it is disposed only once, inside the guarded part of Shutdown.
    /// </summary>
    private readonly ClientIdentity _identity;
    /// <summary>
    /// Never null after construction: a missing argument becomes a default ClientShellOptions.
    /// </summary>
    private readonly ClientShellOptions _options;
    /// <summary>
    /// Given to the environment report at start; the options may replace the system screens.
    /// </summary>
    private readonly ILocalScreens _screens;
    private readonly SignInForm _signIn;
    private readonly string _stateDirectory;
    private bool _restarting;
    /// <summary>
    /// An empty string means there is no built-in server, in which case the form is prefilled with
    /// the last server used instead.
    /// </summary>
    private readonly string _builtInServer;
    /// <summary>
    /// The issuer every server's named identity service is compared against in ShowMethod; a server
    /// naming anything else is refused.
    /// </summary>
    private readonly string _identityIssuer;

    // The run's writers: the log, the video log, and a check the program runs itself.
    // The log begins first of everything and what it watches end with Dispose.
    private readonly ClientDiagnostics _diagnostics;
    /// <summary>
    /// The "Shell" category; the other categories below come from the same diagnostics loggers.
    /// </summary>
    private readonly ILogger _log;

    /// <summary>
    /// The answer of the server's own check of the connection, or a task that is
    /// already complete when there is no server to ask, or the server would not be
    /// asked. It cannot fail: a server that did not say anything is the same as one
    /// that said nothing right.
    /// </summary>
    internal Task ServerCheck { get; } = Task.CompletedTask;

    // The system clipboard, and whether it has been tried.
    private SystemClipboard? _clipboard;
    private bool _clipboardTried;

    // The writers taken from the run's diagnostics, one log file apiece.
    private readonly ILogger _videoLog;
    /// <summary>
    /// Created once in the constructor and kept for the whole run; they must not be written to
    /// after Shutdown has disposed the diagnostics.
    /// </summary>
    private readonly ILogger _sessionLog;
    private readonly ILogger _updatesLog;

    // The row the open controller is from, and its plan, so a revision of the QoS
    // can say which manner the caller asked for and against which screens it is
    // cut.
    private DeviceRow? _sessionDevice;
    private ConnectPlan? _sessionPlan;
    private IReadOnlyList<string>? _sessionShared;
    private DeviceListForm? _devices;
    /// <summary>
    /// The signed-in API client; BecomeSignedIn disposes any previous one before storing a new one,
    /// and Shutdown disposes it and sets it to null.
    /// </summary>
    private GalneviaApi? _api;
    private Uri? _serverUrl;
    private string _userName = string.Empty;
    /// <summary>
    /// The token source of the signed-in account, also handed to diagnostics; Shutdown only drops
    /// the reference.
    /// </summary>
    private IAccessTokenProvider? _tokens;
    // The authorization the shell began because the built-in server is ours: the
    // system browser, kept here so the form that waits for it can be left open.
    private OidcAuthentication? _identitySignIn;
    /// <summary>
    /// Set by CheckServerAsync while its probe runs and cancelled by SignInAsync, so a typed
    /// sign-in overrides a probe that is still in flight.
    /// </summary>
    private CancellationTokenSource? _checkCancellation;
    /// <summary>
    /// Non-null only while a browser sign-in is awaited; the form's cancel event cancels it, and is
    /// a no-op at any other time.
    /// </summary>
    private CancellationTokenSource? _browserCancellation;

    // Who the window's idea of the sign-in screen is about: a reply that arrives
    // after it has moved on is not about the screen there is.
    private int _signInGeneration;
    private bool _refreshing;
    private bool _readingJournal;

    // The aborting of the open to a device.
    private CancellationTokenSource? _connectCancellation;
    /// <summary>
    /// A non-null session counts as busy for IsBusyForSelfUpdate and holds back the strip's update
    /// offer.
    /// </summary>
    private SessionController? _session;

    // The suspension of the graphics card's own varying while a connection is open.
    private IDisposable? _graphicsHold;

    // The Wi-Fi lease a session made for itself, when the device row asked for one.
    // The client's runtime is the ISessionLifecycle: the controller asks it to turn
    // a Wi-Fi on for the session and to put nothing back at the end, and this is the
    // piece that holds the connection up and holds the hand to the previous one.
    private WifiForSession? _wifi;
    /// <summary>
    /// The "Network" category, created alongside the other loggers in the constructor.
    /// </summary>
    private readonly ILogger _networkLog;

    /// <summary>
    /// The shutdown only happens once; the window closing and the thread ending both
    /// arrive, and the second one must find nothing left to do.
    /// </summary>
    private bool _shutDown;

    private ThisPcController? _thisPc;
    // The open on the PC nobody sits at: the server's token the first time the list
    // is read, and the offers made of it.
    private WindowsPairing? _pairing;
    private SetupForm? _setup;
    // The offer that a newer Galnevia on the server must not ask twice.
    private bool _offeredPreparation;
    // The offer that an older program may not make at all.
    private bool _offeredUpdate;
    // The watch of the finishing of the helper's own fix, and whether it has already
    // been taken.
    private Timer? _fixTimer;
    private bool _fixing;
    private bool _fixDeclined;
    private string? _fixFailure;
    private DateTimeOffset _fixNotBefore;
    // The copy on the PC this program is on, when a newer Galnevia there has been
    // taken over: it is remembered so the program is not taken over again while the
    // server still shows the same device as out of date.
    private bool _tookInstalledCopy;
    /// <summary>
    /// UpdateNowAsync looks this PC's own row up here by device id, ignoring case.
    /// </summary>
    private IReadOnlyList<DeviceInfo>? _lastDevices;
    private string? _markedThisPc;
    /// <summary>
    /// Null when windows are not shown or the interval is zero or negative; Shutdown stops and
    /// disposes it first.
    /// </summary>
    private readonly Timer? _selfUpdateTimer;
    // The signal from the place the startup update is watched at, so these windows
    // learn of a build there is before they are left open for a long time, and
    // update at a moment that is theirs.
    private readonly UpdateSignal? _updateSignal;
    // Whether these windows are in the middle of the update that hands them over.
    private bool _selfUpdating;
    // The build the most recent answer about there is: the truth worth remembering,
    // not only worth showing.
    private BuildVersion? _newerOut;
    // Whether the update before leaving the tray has been asked already, so the
    // question does not come back once the user has declined it.
    private bool _updateAsked;
    private string? _connectOnStart;
    private IWindowsLoginStore? _loginStore;
    // The aborting of the transport's reading and the connection's request, when the
    // window has been closed but the connection has not been made yet.
    private CancellationTokenSource? _sshCancellation;
    /// <summary>
    /// Keyed dictionaries and sets below compare device ids without regard to case, so one device
    /// never gets two entries that differ only in case.
    /// </summary>
    private readonly List<SshTunnelForm> _sshWindows = [];
    // Which devices have a request for a tunnel going on, so the list shows it is
    // busy and is not asked twice of the same device.
    private readonly HashSet<string> _sshBusy = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _sshProblems = new(StringComparer.OrdinalIgnoreCase);
    // The device that last answered the request that this program send it, which is
    // counted more than the keys of some other for a time: the server decides that
    // what that key did not do was caused by that device, and a stray device in the
    // key cupboard is not this device.
    private readonly Dictionary<string, DateTimeOffset> _sshTried = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _sshAnswersBy = new(StringComparer.OrdinalIgnoreCase);
    // The window of what other account has been let in, which the list keeps one of
    // for each device, so that it can be said which of those keys were put on there
    // and which were not.
    private readonly Dictionary<string, ForeignSshKeysForm> _foreignSshWindows = new(StringComparer.OrdinalIgnoreCase);
    // The questions put by another account, which the list keeps one open of each
    // device for, because the answer to what each sentence is in a different form,
    // and which have not been answered this time round.
    private readonly Dictionary<string, TrustRequestForm> _trustRequests = new(StringComparer.OrdinalIgnoreCase);
    // The updating of the account names this account is the owner of, kept for each
    // device, so the window shows what is in the list and the edit to it is taken the
    // moment it is given.
    private readonly Dictionary<string, TrustedAccountsForm> _trustedAccounts = new(StringComparer.OrdinalIgnoreCase);
    // Whether these windows have been taken off the desktop because they were
    // closed, but are in the notification area only and are still connected.
    private bool _inTray;
    /// <summary>
    /// Shutdown gets rid of it through DisposeTray.
    /// </summary>
    private TrayIcon? _tray;
    // Whether the exit has been agreed, so the question is not asked twice for the
    // exit that follows it, and whether the window is already being closed for a
    // reason of the program's own, so that its closing is not asked about as well.
    private bool _exiting;
    private bool _askingToExit;
    // Whether this program turned its own card on because a fix which started it
    // asked it to, so that the connection the fix was started for ends when the end
    // of that run is returned to this program: it is the user's card otherwise, and
    // is not turned off.
    private bool _turnedOnByFix;
    // These windows' part of the exchange with the account's vault, and where its
    // files are; the times of the exchanges that follow the start of this run, on
    // a timer that is taken down when the window is closed.
    private VaultSync? _vault;
    /// <summary>
    /// All vault state is started by StartVault after sign-in and stopped by StopVault in Shutdown.
    /// </summary>
    private FileVaultLocal? _vaultLocal;
    private ILogger? _vaultLog;
    private string? _vaultAccount;
    private CancellationTokenSource? _vaultCancellation;
    private Timer? _vaultTimer;
    private Timer? _vaultSoon;
    private VaultSyncOutcome? _vaultLastOutcome;
    // Whether the account's names have been read, and what needs watching while no
    // account is open: an account opened earlier, or a local file the move of which
    // failed while there was none.
    private bool _vaultListRead;
    private bool _vaultNamesNoAccount;
    // Whether the sign-out that is going on right now was asked for rather than
    // that have been decided by the server underneath the session.
    private bool _signingOut;
    // The PCs this account has added, as the server last listed them.
    private IReadOnlyList<AddedPcInfo> _lastAdded = [];
    /// <summary>
    /// Both start as completed tasks, so waiting on them before any unpairing or setup has run
    /// returns at once.
    /// </summary>
    private Task _unpairing = Task.CompletedTask;
    private Task _setupRun = Task.CompletedTask;

    /// <param name="stateDirectory">
    /// Where the key and the UI settings are kept. Nothing here is shared with the
    /// Windows service.
    /// </param>
    /// <param name="options">
    /// What should be done in place of showing the device list: a connection with its
    /// settings taken from the command line, or the list refreshed and no window. The
    /// default is to show the window.
    /// </param>
    public ClientShell(string stateDirectory, ClientShellOptions? options = null)
    {
        // Everything below reads _options, so the default is put in place first.
        _options = options ?? new ClientShellOptions();
        _screens = _options.Screens ?? new SystemScreens();
        _stateDirectory = stateDirectory;
        // The store and settings are read before diagnostics exist, so a settings read problem can
        // only be logged afterwards through LoadFailed.
        _store = new ClientSettingsStore(stateDirectory);
        _settings = _store.Load();
        _identity = ClientIdentity.Open(stateDirectory);

        // The run is watched from the first statement after the settings are read,
        // and so is every exit: an error at start would be the one to lose.
        _diagnostics = new ClientDiagnostics(stateDirectory, _identity.PublicKey.Fingerprint(),
            () => true, _options.HttpHandler);
        // The loggers are created before Start, so every category exists as soon as files begin to
        // be written.
        _log = _diagnostics.Loggers.CreateLogger("Shell");
        _videoLog = _diagnostics.Loggers.CreateLogger("Video");
        _sessionLog = _diagnostics.Loggers.CreateLogger("Session");
        _updatesLog = _diagnostics.Loggers.CreateLogger("Updates");
        _networkLog = _diagnostics.Loggers.CreateLogger("Network");
        PreferDecoderCard();
        // Starts only after PreferDecoderCard has run and all the loggers exist.
        _diagnostics.Start();
        _log.LogInformation("Galnevia {Version} started, state directory '{Directory}'", _diagnostics.Version, stateDirectory);
        // The warning is written only after Start, since before then there is nowhere to write it.
        if (_settings.LoadFailed)
        {
            _log.LogWarning("client.json could not be read: the program runs on its defaults and writes "
                + "nothing to the file, and leaves the vault of the account alone, until it is started again");
        }
        // Called with the screens chosen above, so a test may supply its own.
        _diagnostics.ReportEnvironmentIfChanged(_screens);

        // The server the client offers: the built-in one where there is one, otherwise
        // the one used last. The own identity service is the only one the client will
        // use: one the server names is a suggestion, and it is the windows that say it is.
        _builtInServer = _options.BuiltInServerUrl ?? BuiltInServer.Url;
        // With a built-in server the field starts empty; without one, the saved ServerUrl (written
        // by BecomeSignedIn) is offered again.
        string serverText = _builtInServer.Length == 0 ? _settings.ServerUrl : string.Empty;
        // The own identity service's issuer unless the options name another; ShowMethod refuses
        // every server whose issuer does not match this.
        _identityIssuer = _options.IdentityIssuer ?? OurIdentityService.Issuer;
        _signIn = new SignInForm(serverText, _builtInServer);
        // The form only raises the request; all validation and the probe happen in SignInAsync.
        _signIn.SignInRequested += OnSignInRequested;
        // Cancels only the browser wait; outside that wait the field is null and the click does
        // nothing.
        _signIn.CancelRequested += (_, _) => _browserCancellation?.Cancel();

        // The notification area first: until it exists, a closed window would leave
        // no part of the program to come back from.
        StartTray();

        // The asking runs beside the connection code's reading and only alongside the
        // revisions it has. It cannot hold anything up, and it changes nothing: the
        // form that is on the desktop below is the one there is until a sign-in
        // happens.
        if (SignInValidation.TryNormalizeServerUrl(_signIn.ServerText, out Uri? server) && server is not null)
        {
            // Started only when the prefilled text is a usable address; otherwise ServerCheck
            // stays the completed task set at declaration.
            ServerCheck = CheckServerAsync(server);
        }

        // Only stored here; the constructor does not connect to it.
        _connectOnStart = _options.ConnectOnStart;

        // The copy on the startup location is asked about at an interval, and again by
        // the watch of that location itself where the watch is started. A startup that
        // has to wait for a user to close a window would not update until then, because
        // a tray application is running all day.
        TimeSpan updatesEvery = _options.SelfUpdateEvery ?? TimeSpan.FromMinutes(30);
        // No timer is made for a run without windows, or when the options set the interval to
        // zero.
        if (_options.ShowWindows && updatesEvery > TimeSpan.Zero)
        {
            // Timer.Interval is an int of milliseconds, so longer intervals are clamped: the
            // default 30 minutes is 1,800,000 ms and fits, while anything above about 24.8 days
            // becomes int.MaxValue.
            _selfUpdateTimer = new Timer { Interval = (int)Math.Min(updatesEvery.TotalMilliseconds, int.MaxValue) };
            // The tick's handler is async; LookForNewerBuildAsync itself returns at once while
            // shut down or in the middle of a self-update, so overlapping ticks do no extra work.
            _selfUpdateTimer.Tick += async (_, _) => await LookForNewerBuildAsync();
            _selfUpdateTimer.Start();

            // The signal is asked of where the restart will be done, so what it was
            // told was newer there is what the next start will find.
            if (StartupUpdate.UpdatesItself)
            {
                Uri? watchAt = StartupUpdate.Server;
                if (watchAt is not null)
                {
                    BuildVersion? built = BuildVersion.OfThisProcess();
                    if (built is not null)
                    {
                        // It compares against this process's build and reports newer ones through
                        // NewerBuildOut, which goes to OnNewerBuildOut.
                        _updateSignal = new UpdateSignal(watchAt, built, _updatesLog, _options.HttpHandler,
                            verifier: _options.BuildVerifier);
                        _updateSignal.NewerBuildOut += (_, version) => OnNewerBuildOut(version);
                        _updateSignal.Start();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whether these windows are in the middle of something that an update must not
    /// interrupt: the sign-in, a connection with its aborting listener, a session, a
    /// setup, or the helper's own change. It is read on the UI thread; the check of
    /// the startup location is off that thread and asks where the work is watched.
    /// </summary>
    internal bool IsBusyForSelfUpdate()
    {
        // Exiting, an open session or a connection being opened all block a self-update outright.
        if (_exiting || _session is not null || _connectCancellation is not null)
        {
            return true;
        }
        // A setup window that has not been disposed, or this PC being prepared, also counts as
        // busy.
        if (_setup is { IsDisposed: false } || (_thisPc?.IsPreparing ?? false))
        {
            return true;
        }
        // The device list, the sign-in and the dialogs of the PC nobody sits at are
        // not above work and may wait for a neater moment.
        return Application.OpenForms.Cast<Form>()
            .Any(form => form.Visible && form is not DeviceListForm and not SignInForm);
    }

    /// <summary>
    /// The build of a later one the signal was told of, or the absence of one: what
    /// the client joins its connection code with, so that a revision asked for a
    /// device with a different nonce is not followed because it is read too early.
    /// Poked on the UI thread only.
    /// </summary>
    internal BuildVersion? NewerBuildOut => _newerOut;

    /// <summary>
    /// A later build was told of. It is remembered whether or not there is anything
    /// to ask now, so that a connection that begins while these windows are busy
    /// can be asked about just then; the watch keeps its own view for the same
    /// reason and is asked again at the interval, so whatever is missed here is
    /// seen again then.
    /// </summary>
    internal void OnNewerBuildOut(BuildVersion version)
    {
        // _newerOut and _updateAsked are read and written only on the UI thread, so this call
        // checks which thread it is on.
        UiThread.Ensure();
        // After Shutdown nothing is remembered and no update is started.
        if (_shutDown)
        {
            return;
        }

        // Only a newer one is remembered: the watch is poked again when its interval
        // comes round, and a shorter answer is published then as well.
        if (_newerOut is null || version.IsNewerThan(_newerOut))
        {
            // An equal or older report leaves the stored build alone; a newer one replaces it.
            _newerOut = version;
            // Clearing the flag lets the strip offer the new build even when an earlier one was
            // already offered or taken.
            _updateAsked = false;
            _log.LogInformation("Galnevia {Version} is out", version.Short);
        }
        // Both run on every report, including an older one, so the strip and the tray update
        // reflect the current state each time.
        OfferUpdateOnStrip();
        UpdateWhenAway();
    }

    /// <summary>
    /// The keep's update button is told what the newer build of Galnevia is, or what
    /// it is not, because that button gives the update away and the client is in the
    /// notification area while it is there at all.
    /// </summary>
    private void OfferUpdateOnStrip()
    {
        // Without a ThisPc controller there is no strip to tell.
        if (_thisPc is null)
        {
            return;
        }
        // The version text is passed only when a newer build is known, not already taken, and no
        // session or connect is going on; otherwise null takes the offer down.
        _thisPc.OfferUpdate(_newerOut is { } newer && !_updateAsked
            && _session is null && _connectCancellation is null ? newer.Short : null);
    }

    /// <summary>
    /// The windows are updated while they are in the notification area and there is
    /// a newer build to move to, so an update to come does not have to wait for a
    /// reason and a window open. The one running the startup location move does the
    /// update itself and carries the connection to ask for into that same build, and
    /// is not the one to be asking here.
    /// </summary>
    private void UpdateWhenAway()
    {
        // Runs only while the windows are in the tray, and only when the signal or the installed
        // startup copy reports something newer.
        if (_inTray && (_newerOut is not null || StartupUpdate.InstalledIfNewer() is not null))
        {
            // Deliberately not awaited; UpdateTheseWindowsAsync guards itself against running
            // twice through _selfUpdating.
            _ = UpdateTheseWindowsAsync();
        }
    }

    /// <summary>
    /// Checks whether there is a newer build of Galnevia and remembers it if there is:
    /// the one place the check of a newer build is asked, so that the interval, the
    /// start of a connection, and the button on the keep all mean the same thing. It
    /// cannot fail to be answered: a build of the version this is is not read as
    /// newer.
    /// </summary>
    private async Task LookForNewerBuildAsync()
    {
        // Skipped while shutting down or while a self-update is already going on.
        if (_shutDown || _selfUpdating)
        {
            return;
        }
        // Not cancellable, so _shutDown is checked again once the answer comes back.
        BuildVersion? newer = await StartupUpdate.NewerBuildOutAsync(CancellationToken.None);
        // A null answer changes nothing; a found build goes down the same path as one reported by
        // the signal.
        if (newer is not null && !_shutDown)
        {
            OnNewerBuildOut(newer);
        }
    }

    /// <summary>
    /// Whether the client updates before it opens a live connection. Opening one on a
    /// build the server has since stopped admitting is the observed failure: the check
    /// of the PC nobody sits at no longer matches one with a nonce stamped into it, and
    /// every plain reading of the screen goes out of date together with it, because
    /// these two cut screens rather than Editor and PC. Having newer bytes where the
    /// startup location points is what the restart follows, so the connection is
    /// carried into them and the restart is asked to make. The answer is not decided
    /// here: a manner that does not give the fresh floor away escapes, which is the
    /// common case, and the ones that do not get the fresh floor first.
    /// </summary>
    /// <returns>
    /// Whether the destination of the connection has been taken over by a restart: the
    /// caller is gone then too.
    /// </returns>
    private bool UpdateBeforeConnecting(DeviceRow device)
    {
        // Returns false straight away, letting the connection go on, when already updating, when
        // nothing newer is known or installed, or when this copy cannot update itself.
        if (_selfUpdating || (_newerOut is null && StartupUpdate.InstalledIfNewer() is null)
            || !StartupUpdate.UpdatesItself)
        {
            return false;
        }

        // The flag keeps the timer and the tray path from starting another update while the
        // handover runs; the finally clears it on every path.
        _selfUpdating = true;
        try
        {
            _log.LogInformation("A newer build of Galnevia is out; these windows update before they connect to {Device}", device.Name);
            // The new build is started with "--connect" and the device id, so it opens the same
            // connection after the restart.
            if (StartupUpdate.UpdateRunningWindows(_inTray, args: ["--connect", device.Id])
                == StartupOutcome.HandedOver)
            {
                _log.LogInformation("The new build takes over and connects to {Device}; these windows close", device.Name);
                // ExitThread ends up in ExitThreadCore and so in Shutdown; the true return tells
                // the caller not to connect.
                ExitThread();
                return true;
            }

            // The restart was not made: the connection goes on with the build there is,
            // which is what it would have done anyway.
            _log.LogWarning("The update before the connection did not happen; the connection goes on with {Version}",
                BuildVersion.OfThisProcess()?.Short);
            // Forgetting the build keeps the next connection from trying the same failed handover
            // until a newer build is reported again.
            _newerOut = null;
            // Called again now that _newerOut is null, which takes the update offer off the strip.
            OfferUpdateOnStrip();
            return false;
        }
        finally
        {
            _selfUpdating = false;
        }
    }

    /// <summary>
    /// The server would not let an older build in: it says what is the oldest a build
    /// may be and what is the newest, and this build is older than both. What is said
    /// is remembered as an answer about there being a newer build, so the update about
    /// to be done of the program at the startup location already has a build to move
    /// to, and the connection about to be carried into it is asked for after the
    /// restart rather than after a reading of the screen that is out of date.
    /// </summary>
    internal void OnUpdateRequired(UpdateRequirement requirement, DeviceRow device)
    {
        // Reads and writes UI-thread state through OnNewerBuildOut and UpdateBeforeConnecting.
        UiThread.Ensure();
        BuildVersion? built = BuildVersion.OfThisProcess();
        _updatesLog.LogWarning("The server does not let Galnevia {Version} in: minimum {Minimum}, latest {Latest}",
            built?.Short, requirement.Minimum, requirement.Latest);

        // Latest is tried first and Minimum only when Latest is null; the parsed build is recorded
        // only when it is newer than this process's build.
        if (BuildVersion.TryParse(requirement.Latest ?? requirement.Minimum, out BuildVersion? newer)
            && newer.IsNewerThan(built))
        {
            OnNewerBuildOut(newer);
        }

        // With a build to move to which overtakes what that is, the connection waits
        // for the restart and is carried into the new build rather than asking what
        // was refused just now. At a location that cannot restart, the connection goes
        // on below it and asks again and refuses again, which is the answer there is
        // to give.
        UpdateBeforeConnecting(device);
    }

    /// <summary>
    /// Updates the PC nobody sits at when there is a copy to take over, otherwise these
    /// windows: the offer of the refresh is the contract of such a PC and the tasks of
    /// its helper, which waits for the moment the user chose to be given up; these
    /// windows are this user's own and are the user's to give up at once. The handover
    /// itself never takes a device of the account this user does not use away, so the
    /// one to update is found on the server's list, and where what it says is not to
    /// be thought of neither refuses nor takes over is asked first.
    /// </summary>
    private async Task UpdateNowAsync()
    {
        // An installed startup copy that is newer takes priority over asking this PC's helper.
        if (StartupUpdate.InstalledIfNewer() is not null)
        {
            // Not the copy that was taken over last time round either: a mark winning
            // over the facts would keep the changed PC out of date for the program's
            // whole life.
            _tookInstalledCopy = false;
            // These windows then update themselves and the helper is not asked.
            await UpdateTheseWindowsAsync();
            return;
        }

        // The row is matched by the ThisPc controller's device id, ignoring case; without a
        // controller or a stored list, null is passed on.
        string? deviceId = _thisPc?.ThisPcDeviceId;
        DeviceInfo? marked = deviceId is null ? null : _lastDevices?.FirstOrDefault(device =>
            string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        // A true answer means the helper took the update, so these windows do not restart.
        if (await AskThisPcToUpdateAsync(marked))
        {
            // Cleared as well so this copy may be taken over again later if it is still shown as
            // out of date.
            _tookInstalledCopy = false;
            // Its change is taken; the Update Galnevia item of this PC's own strip is
            // not owed any more either, and must not be poked back on while the tasks
            // are still going, so it is put down by hand until the program changes.
            _updateAsked = true;
            // With _updateAsked set, this call takes the update item off the strip.
            OfferUpdateOnStrip();
            // Nothing new happens in these windows until the end of the PC's run.
            _devices?.SetMessage(Tr.T("Galnevia on this PC is being updated to the newest version"), error: false);
            // These windows do not restart; their own update is left for a later report.
            return;
        }

        // When the helper declines, these windows update themselves.
        await UpdateTheseWindowsAsync();
    }

    /// <summary>
    /// Updates these windows when there is a copy on the startup location to move to:
    /// this user's own program, used whatever a past refusal or a past decline remember,
    /// because what was asked for now is asked of now. It is not asked again while one
    /// is going on, and the intention may come back through the watch or the button
    /// once a declined or cancelled decision comes out again.
    /// </summary>
    private async Task UpdateTheseWindowsAsync()
    {
        // Checked again after the await below, because a session or dialog may have opened while
        // the server was being asked.
        if (_selfUpdating || _shutDown || IsBusyForSelfUpdate())
        {
            return;
        }
        // The finally puts the flag back on every path, including an early return and a failed
        // handover.
        _selfUpdating = true;
        try
        {
            // Asked of the server again, because the flag is a signal rather than the
            // truth.
            BuildVersion? newer = await StartupUpdate.NewerBuildOutAsync(CancellationToken.None);
            // Asking again means a build that was withdrawn since the signal fired causes no
            // restart.
            if (newer is null || _shutDown || IsBusyForSelfUpdate())
            {
                return;
            }
            // Written before the handover, since once it succeeds the run ends at once.
            _log.LogInformation("A newer build of Galnevia is out; these windows update themselves and start again");
            // The tray state goes with the handover so the new build can start the same way.
            if (StartupUpdate.UpdateRunningWindows(_inTray) == StartupOutcome.HandedOver)
            {
                _log.LogInformation("The new build takes over; these windows close");
                // Called only when the handover succeeded; otherwise the run simply goes on with
                // this build.
                ExitThread();
            }
        }
        finally
        {
            // Cleared even after ExitThread, which is harmless because Shutdown has already set
            // _shutDown.
            _selfUpdating = false;
        }
    }

    /// <summary>
    /// Read-only views of shell state; all are set and cleared on the UI thread.
    /// </summary>
    internal OidcAuthentication? IdentitySignIn => _identitySignIn;

    internal SignInForm SignIn => _signIn;

    /// <summary>
    /// The device list of the open sign-in, or <c>null</c> while there is none: the
    /// frame of the automation, which picks a device out of it.
    /// </summary>
    internal DeviceListForm? DeviceList => _devices;

    /// <summary>
    /// The key of this PC and its own name, which a device is added with.
    /// </summary>
    internal string InstallId => _identity.PublicKey.Fingerprint();

    /// <summary>
    /// Null outside a session, because Shutdown and the session code clear the field.
    /// </summary>
    internal SessionController? Session => _session;
    internal ThisPcController? PcController => _thisPc;
    internal SetupForm? SetupWindow => _setup;

    /// <summary>
    /// The setup of the PC nobody sits at in progress, or a task that has finished:
    /// what the frame's gate waits on after the choice is given, so that the
    /// relaunch does not follow the window to the PC the setup changes, and what the
    /// exit polls until it has gone.
    /// </summary>
    internal Task SetupRun => _setupRun;

    /// <summary>
    /// The local copy of the preparation switch, false for the decision not having
    /// been written.
    /// </summary>
    internal bool AutomaticPreparationSkipped => _settings.SkipAutomaticPreparation;

    /// <summary>
    /// Where the run's log files are written: the diagnostic channel is only of use
    /// if the files can be found.
    /// </summary>
    internal ClientDiagnostics Diagnostics => _diagnostics;

    /// <summary>
    /// The name this client adds PCs under, which is read while a request is built so
    /// that it is always the machine where the connection is made.
    /// </summary>
    private static string ClientName => Environment.MachineName.Length > 0
        ? Environment.MachineName
        : "client";

    /// <summary>
    /// The first part runs on every call; stopping the timer and signal first keeps update checks
    /// from starting while the rest is being taken down.
    /// </summary>
    public void Shutdown()
    {
        // The signal and the watch are disposed before the identity is, and before the
        // channels that announce and write while they are being made: a check still
        // waiting would make one of them against gone things.
        _selfUpdateTimer?.Stop();
        // Dispose alone would stop it as well; the timer is stopped first so no further tick is
        // queued.
        _selfUpdateTimer?.Dispose();
        _updateSignal?.Dispose();
        // The vault and tray come down before any connection is cancelled.
        StopVault();
        DisposeTray();
        // Each operation in progress is cancelled; the code waiting on each one sees _shutDown
        // afterwards and returns.
        _connectCancellation?.Cancel();
        _checkCancellation?.Cancel();
        _browserCancellation?.Cancel();
        _sshCancellation?.Cancel();
        _thisPc?.Dispose();
        _pairing?.Dispose();
        _pairing = null;
        // The field is cleared before the session is closed, so code that runs while it closes no
        // longer sees a live session.
        SessionController? opened = _session;
        _session = null;
        // The session is given a few seconds to close its connection.
        opened?.Shutdown(TimeSpan.FromSeconds(3));
        // The API is disposed only after the session, which may still use it while it closes.
        _api?.Dispose();
        _api = null;
        _tokens = null;
        // The identity sign-in is set to null after disposal so IdentitySignInFor cannot hand out
        // a disposed object.
        _identitySignIn?.Dispose();
        _identitySignIn = null;
        // A window put away keeps the program going, so the files are stopped at the
        // end of the run, once, and the loggers are not used afterwards.
        if (!_shutDown)
        {
            _shutDown = true;
            _log.LogInformation("Galnevia exits");
            _clipboard?.Dispose();
            // The identity is disposed only here, after everything that used its key has stopped.
            _identity.Dispose();
            // The log is written while the run is still there to watch, and it does
            // not get to keep this program from leaving: the wait for it is bounded.
            try
            {
                // Waits at most two seconds for the logs to flush; after the timeout the run goes
                // on and exits anyway.
                _diagnostics.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // The watch is already closed: the run ends without its last figures.
            }
        }
    }

    /// <summary>
    /// ApplicationContext calls this when ExitThread is asked for; Shutdown runs before the message
    /// loop is ended by the base call.
    /// </summary>
    protected override void ExitThreadCore()
    {
        // Said before the shutdown, which may outlast the watcher's patience with a still pulse.
        WindowPulseWriter.SayLeaving();
        Shutdown();
        base.ExitThreadCore();
    }

    /// <summary>
    /// Async void because the form's event signature requires it; the work is in the awaitable
    /// SignInAsync.
    /// </summary>
    private async void OnSignInRequested(object? sender, SignInRequest request)
    {
        await SignInAsync(request);
    }

    /// <summary>
    /// Asks which identity service the server the typed address is of signs its
    /// accounts in with, fills the form in with the only one the client is prepared
    /// to let on to the server, where it knows one, and reads the sign-in that is
    /// already available once the answer comes. The method is probed rather than
    /// assumed, because a client built later may be pointed at either one, and a
    /// server that names anything else grants no account: the form says so where the
    /// account would be typed, and the sign-in those windows go on to make is again
    /// the only one that counts.
    /// </summary>
    private async Task CheckServerAsync(Uri serverUrl)
    {
        // Called from the constructor on the UI thread; it changes the form and _signInGeneration.
        UiThread.Ensure();
        // The generation is claimed before the await, so a reply about an address
        // that is no longer the one being signed in to is recognised.
        int generation = ++_signInGeneration;
        // Disposed in the outer finally; _checkCancellation only holds a reference to it while the
        // probe runs.
        CancellationTokenSource cancellation = new();
        try
        {
            // Stored so a typed sign-in can cancel this probe.
            _checkCancellation = cancellation;

            // The answer of the former method's screen would otherwise outlive the
            // server that gave it, until this one's reply arrives.
            _signIn.ShowUnknownSignIn();
            // Busy is false, so the user can still type and press sign-in while the probe runs.
            _signIn.SetBusy(false, SignInTexts.AskingServer);

            AuthConfigResponse config;
            try
            {
                using GalneviaApi probe = new(serverUrl, _options.HttpHandler);
                // ConfigureAwait(true) keeps the continuation on the UI thread, which every line
                // after it relies on to touch the form.
                config = await probe.GetAuthConfigAsync(cancellation.Token).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is GalneviaApiException or OperationCanceledException or ObjectDisposedException)
            {
                // An error is shown only when this probe is still the latest, was not cancelled,
                // and the form still exists; a probe overtaken by a typed sign-in fails silently.
                if (generation == _signInGeneration && !cancellation.IsCancellationRequested
                    && !_signIn.IsDisposed)
                {
                    _signIn.ShowError(SessionTexts.ConnectFailure(ex));
                }
                return;
            }
            finally
            {
                // Cleared only if it is still this probe's source; a later probe may already have
                // put its own there.
                if (ReferenceEquals(_checkCancellation, cancellation))
                {
                    _checkCancellation = null;
                }
            }

            // The answer can arrive behind: once the device list has been put up the
            // sign-in has come and there is nothing for this to tell it.
            if (generation != _signInGeneration || _shutDown || _devices is not null || _signIn.IsDisposed)
            {
                return;
            }

            // ShowMethod has already put the refusal or error on the form when it returns false.
            if (!ShowMethod(serverUrl, config, out OidcSettings? settings))
            {
                return;
            }
            // An empty status clears the asking-the-server text.
            _signIn.SetBusy(false, string.Empty);

            // The one sign-in there is: the silent part first, so that opening the
            // client on a machine that is already signed in lists the PCs at once.
            OidcAuthentication auth = IdentitySignInFor(settings);
            // Only a restored session carries on; otherwise the form waits for the user to press
            // sign-in.
            if (auth.Restore() is TokenLoadStatus.Loaded)
            {
                // The restored account is listed without opening the browser.
                await SignInWithIdentityAsync(serverUrl, settings, generation, interactive: false);
            }
        }
        finally
        {
            // Disposed after the silent sign-in as well, since the whole method body sits inside
            // this try.
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// Signs in with the address the form's field holds: the open path for the
    /// device list. <paramref name="request"/> has its password cleared by its owner
    /// when this returns.
    /// </summary>
    /// <para>The form is locked and unlocked as needed while the sign-in is made.</para>
    internal async Task SignInAsync(SignInRequest request)
    {
        // Takes a fresh generation and drives the form, both UI-thread only.
        UiThread.Ensure();

        // An address that cannot be normalized stops here, before any network call.
        if (!SignInValidation.TryNormalizeServerUrl(request.ServerUrl, out Uri? serverUrl) || serverUrl is null)
        {
            _signIn.ShowError(Tr.T("Enter the address of the Galnevia server."));
            return;
        }

        // The sign-in supersedes whatever the probe still waits on, and its answer
        // is answered here: a probe answer arriving after this is ignored by its
        // own generation.
        int generation = ++_signInGeneration;
        // Cancelling the probe lets its catch see a cancelled token, so it shows no error over
        // this sign-in.
        _checkCancellation?.Cancel();
        // Busy is true, so the form is locked until one of the branches below unlocks it.
        _signIn.SetBusy(true, SignInTexts.AskingServer);

        // Which method the server uses is read before another attempt is made, so
        // the address has its sign-in before any attempt can be made.
        AuthConfigResponse config;
        try
        {
            using GalneviaApi probe = new(serverUrl, _options.HttpHandler);
            // No ConfigureAwait here, so the continuation comes back on the UI thread by default.
            config = await probe.GetAuthConfigAsync();
        }
        catch (Exception ex)
        {
            // Any failure of the probe unlocks the form and shows the connection error.
            _signIn.SetBusy(false, null);
            _signIn.ShowError(SessionTexts.ConnectFailure(ex));
            return;
        }

        // The refusal text has already been shown; the form only needs to be unlocked.
        if (!ShowMethod(serverUrl, config, out OidcSettings? settings))
        {
            _signIn.SetBusy(false, null);
            return;
        }

        // interactive: true lets the browser open when nothing can be restored.
        await SignInWithIdentityAsync(serverUrl, settings, generation, interactive: true);
    }

    /// <summary>
    /// Puts the answering service's name into the form by where the server is ours
    /// and where the address does not say otherwise, refuses the where the server
    /// names one that is not
    /// ours, and remembers the where the server is not ours and the form has none
    /// of its own. The account of a former method is cut off here rather than only
    /// when the new one is used, because the form that decides what a request goes
    /// to does not ask for the account any more.
    /// </summary>
    private bool ShowMethod(Uri serverUrl, AuthConfigResponse config,
        [NotNullWhen(true)] out OidcSettings? settings)
    {
        // Assigned first so every false return leaves settings null, as NotNullWhen requires.
        settings = null;
        // Only the exact, case-sensitive mode "oidc" is accepted; any other mode is refused as
        // another identity service.
        if (config.Mode != "oidc")
        {
            RefuseServer();
            return false;
        }

        // The server may name an identity service that is not the one the own
        // identity service signs up at: the client does not go to that one, because
        // the name of a server is not checked, and is put down in the most certain
        // name there is of it — where the server is ours and the form has none of its own.
        OidcSettings serverService;
        try
        {
            // A configuration that cannot be turned into settings shows its own message rather
            // than the refusal.
            serverService = OidcSettings.FromServerConfig(config);
        }
        catch (ArgumentException ex)
        {
            _signIn.ShowUnknownSignIn();
            _signIn.ShowError(SignInTexts.UnusableIdentityService(ex.Message));
            return false;
        }

        // Only the issuer is compared; a server naming any other issuer is refused even when its
        // configuration is otherwise valid.
        if (!OurIdentityService.Same(serverService.Issuer, _identityIssuer))
        {
            RefuseServer();
            return false;
        }

        // The server's settings are used as given once the issuer matches.
        settings = serverService;
        _signIn.ShowIdentitySignIn(serverUrl, SignInTexts.IdentityHost(settings));
        return true;
    }

    /// <summary>
    /// Shows that the address's server uses another identity service than the one the
    /// own identity service signs up at: the client goes to the one that is known, and
    /// that is the own one.
    /// </summary>
    private void RefuseServer()
    {
        // The form's method display is reset first so no earlier host name stays on screen beside
        // the refusal.
        _signIn.ShowUnknownSignIn();
        _signIn.ShowError(SignInTexts.NotOurIdentityService(SignInTexts.IdentityHost(_identityIssuer)));
    }

    /// <summary>
    /// Goes on from the identity service's configuration: an account that is already
    /// signed in is listed directly, otherwise the system browser is shown to its page
    /// when a sign-in has been asked for, and the account is listed once that comes
    /// back. The access the server accepts is the identity service's own token, which
    /// the server reads with the same configuration: no separate registration of the
    /// client, and no other language.
    /// </summary>
    private async Task SignInWithIdentityAsync(Uri serverUrl, OidcSettings settings, int generation, bool interactive)
    {
        // The same object is returned for equal settings, so a restore done by the probe is reused
        // here.
        OidcAuthentication auth = IdentitySignInFor(settings);
        // Only when neither an existing sign-in nor a restore works does the browser path run.
        if (!auth.IsSignedIn && auth.Restore() is not TokenLoadStatus.Loaded)
        {
            // The probe's silent path stops here without showing anything.
            if (!interactive)
            {
                return;
            }
            using CancellationTokenSource cancellation = new();
            // Published so the form's cancel button can end the wait.
            _browserCancellation = cancellation;
            _signIn.SetWaitingForBrowser(true, SignInTexts.FinishInBrowser(SignInTexts.IdentityHost(settings)));
            SignInResult result;
            try
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread for the form
                // updates below.
                result = await auth.SignInAsync(cancellation: cancellation.Token).ConfigureAwait(true);
            }
            // Every fault of the way there — the browser not opening, the sign-in being
            // refused, the listener going wrong — is one the form must recover from: it
            // is cut off from the working sign-in when this breaks out, and an answer
            // that arrived behind would find a fresh task in which wrong fields and a
            // wrong account were used.
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Every exception except running out of memory is turned into a failed result
                // carrying its message, so the form always leaves the waiting state.
                result = new SignInResult(SignInOutcome.Failed, null, ex.Message);
            }
            finally
            {
                // Cleared before the result is looked at, so a late cancel click has no effect.
                _browserCancellation = null;
                if (!_signIn.IsDisposed)
                {
                    _signIn.SetWaitingForBrowser(false, null);
                }
            }

            // A form closed during the wait, or a shutdown, ends the sign-in without any message.
            if (_shutDown || _signIn.IsDisposed)
            {
                return;
            }
            if (!result.Succeeded)
            {
                // A cancel is shown as a status rather than an error, and the form is unlocked.
                if (result.Outcome == SignInOutcome.Cancelled)
                {
                    _signIn.SetBusy(false, SignInTexts.BrowserCancelled);
                    return;
                }
                // The result's message goes through the translation lookup before it is shown.
                _signIn.ShowError(Tr.T(result.Message));
                return;
            }
        }

        // The sign-in may have been superseded while the browser was open.
        if (generation != _signInGeneration || _shutDown || _devices is not null
            || !ReferenceEquals(auth, _identitySignIn))
        {
            // A different _identitySignIn means IdentitySignInFor replaced the account for other
            // settings while the browser was open.
            return;
        }

        // Locked while the server is asked to accept the token.
        _signIn.SetBusy(true, Tr.T("Signing in..."));
        // The API uses the identity service's tokens directly; it is kept only when the device
        // request below succeeds.
        GalneviaApi api = new(serverUrl, _options.HttpHandler, auth.Tokens);
        try
        {
            // A device list the server does not accept means the access is not from a
            // user of this server: that is a sign-in too, told in the refusal's own
            // words and with the silent one dropped.
            await api.GetDevicesAsync();
        }
        catch (Exception ex) when (ex is GalneviaApiException or SignedOutException
            or TokenRefreshException or OperationCanceledException or ObjectDisposedException)
        {
            // A refused API is disposed here, since no one else holds it.
            api.Dispose();
            if (_signIn.IsDisposed)
            {
                return;
            }
            _signIn.SetBusy(false, null);
            // 401 or 403 means the server does not accept this account: the stored tokens are
            // forgotten so the next start does not restore them silently.
            if (ex is GalneviaApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
            {
                ForgetIdentityTokens(auth);
                _signIn.ShowError(SignInTexts.NotAccepted(SignInTexts.IdentityHost(settings)));
                return;
            }
            // A sign-out is shown in its own translated words; every other failure is shown as a
            // connection failure.
            _signIn.ShowError(ex is SignedOutException ? Tr.T(ex.Message) : SessionTexts.ConnectFailure(ex));
            return;
        }

        // Checked again after the await, because a newer sign-in may have finished meanwhile; the
        // spare API is then disposed.
        if (generation != _signInGeneration || _shutDown || _devices is not null)
        {
            api.Dispose();
            return;
        }

        // One source for the whole time of this client: the lists and the connection
        // ask it for the token that is asked for then.
        BecomeSignedIn(serverUrl, api, auth.Tokens, auth.Tokens.UserName ?? SignInTexts.UnnamedAccount);
    }

    /// <summary>
    /// Shows the signed-in state: remembers the server, its token source and the
    /// account, and shows the device list.
    /// </summary>
    private void BecomeSignedIn(Uri serverUrl, GalneviaApi api, IAccessTokenProvider tokens, string userName)
    {
        // If the sign-in window's own flow already made one for the open, that one is
        // closed first: there is one connection to the server, not two.
        _api?.Dispose();

        // From here the shell owns the API and disposes it in Shutdown or when a later sign-in
        // replaces it.
        _api = api;
        _serverUrl = serverUrl;
        _tokens = tokens;
        _userName = userName;

        // A trailing slash is removed, so an address ending in "/galnevia/" is saved ending in
        // "/galnevia" and comes back to the form that way.
        _settings.ServerUrl = serverUrl.ToString().TrimEnd('/');
        // Saving is attempted only; the sign-in goes on whatever the result.
        _store.TrySave(_settings);
        // Diagnostics get the server and tokens only after the sign-in has been proved by the
        // device request.
        _diagnostics.SignedIn(serverUrl, tokens);

        _log.LogInformation("Signed in as {User} at {Server}", userName, serverUrl);

        // The vault starts before the list is shown, on the same account.
        StartVault();
        _signIn.SetBusy(false, string.Empty);
        ShowDeviceList();
        // This PC's controller is attached after the list exists.
        AttachThisPc();
    }

    /// <summary>
    /// The one local account per identity service that every visit in this run signs
    /// in through.
    /// </summary>
    private OidcAuthentication IdentitySignInFor(OidcSettings settings)
    {
        // A single OidcAuthentication is kept per run and replaced only when the settings change.
        OidcAuthentication? current = _identitySignIn;
        // Settings that compare equal reuse the existing object, along with any tokens it has
        // restored or obtained.
        if (current is not null && current.Settings == settings)
        {
            return current;
        }

        // The old account is let go before a new one is made, so only one ever exists.
        ForgetIdentitySignIn();
        // The context is captured now, on the UI thread, so the handler below can post back to it
        // from any thread.
        WindowsFormsSynchronizationContext ui = UiThread.Ensure();
        // The local account may notice the sign-out on another thread, so the event
        // is taken onto this thread before the window is addressed.
        OidcAuthentication auth = new(settings, _stateDirectory, _options.Identity);
        // The handler captures this auth, so OnIdentitySignedOut can tell a sign-out of a replaced
        // account from one of the current account.
        auth.SignedOut += (notice) =>
        {
            // The account refusing the stored tokens is recovered from quietly: the
            // silent sign-in already went down the same road and the window does
            // not signal it.
            if (notice.Reason is not SignedOutReason.RefreshRejected)
            {
                // Posted rather than called, so the form is only touched on the UI thread.
                ui.Post(_ => OnIdentitySignedOut(auth, notice), null);
            }
        };
        // Stored last, after the handler is attached, so no sign-out of this account can go
        // unobserved.
        _identitySignIn = auth;
        return auth;
    }
}
