/*
 * Hosts one PC's remote access. The constructor loads the device's configuration and identity key,
 * builds the session parts around one RemoteSessionLink and SessionOrchestrator, and wires the
 * signalling client's and supervisor's events to them. StartAsync must run once before anything is
 * served: it brings up the supervisor link, reconciles trust-placed SSH keys with the record of
 * trust, and only then connects to signalling. StopAsync tears everything down once, part by part.
 * Offers that ask the person at the PC go through AskAsync, which refuses, lets in by standing
 * trust, or asks one question at a time through AskOnceAsync. Every change to trust and its keys
 * holds _trustChanges, and queued changes are flushed to the server only after it is released.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Clipboard;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Host.Runtime.Frames;
using Galnevia.Host.Runtime.Pairs;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Host.Runtime.Trust;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Protocol.Signaling;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime;

/// <summary>
/// The remote access service of one PC: the enrolled device's identity, the signalling it
/// listens on, and every session that clients run against it.
/// </summary>
public sealed partial class HostRuntime : IAsyncDisposable, ITrustHandler
{
    internal const string TicketRefused = "ticket";
    /// <summary>
    /// Taken off the seconds an ask allows, so the question on screen closes about four seconds
    /// before that time runs out; see the wait worked out in AskAsync.
    /// </summary>
    internal static readonly TimeSpan AskAnswerMargin = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Bounds each removal of trust-placed SSH keys in RemoveTrustKeysAsync, counted on _time
    /// rather than the system clock.
    /// </summary>
    private static readonly TimeSpan TrustKeyRemovalTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Verifies session tickets, and holds the server keys that owner proofs are checked against in
    /// OwnerOf.
    /// </summary>
    private readonly TicketVerifier _tickets;
    /// <summary>
    /// The device id decoded from hex; empty when it cannot be decoded, which makes every ticket
    /// and every owner proof come out as a device mismatch.
    /// </summary>
    private readonly byte[] _deviceId;
    private readonly ISupervisorLink _supervisor;
    /// <summary>
    /// Null when the platform cannot show a question; then AskOnceAsync refuses every ask and the
    /// ask features are not announced to the server.
    /// </summary>
    private readonly IConnectAsker? _asker;
    private readonly ISessionLock _lock;
    private readonly IPhysicalMonitors? _monitors;
    /// <summary>
    /// One cancellation source per offer that carries an ask, keyed by session id; Withdraw cancels
    /// it when the server ends that session or signalling goes offline.
    /// </summary>
    private readonly ConcurrentDictionary<SessionId, CancellationTokenSource> _asks = new();
    /// <summary>
    /// 1 while a question is on screen and 0 otherwise; set by compare-exchange in AskOnceAsync, so
    /// at most one question is up at a time.
    /// </summary>
    private int _asking;
    private readonly IdentityKey _identity;
    private readonly ILogger _logger;
    private readonly ILogger _sessions;
    /// <summary>
    /// Cancelled first thing in StopCoreAsync; an external trust change checks it before acting,
    /// and key reconciliation for such a change runs on its token.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Completed by RequestStop or StopCoreAsync; RunContinuationsAsynchronously keeps RunAsync's
    /// continuation off the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _stopRequested =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards _started and _stopTask, and keeps calls to Signaling.SetMonitors from overlapping.
    /// </summary>
    private readonly object _gate = new();
    private Task? _stopTask;
    private bool _started;
    /// <summary>
    /// The refusal given when a question is withdrawn, or cancelled before it is answered.
    /// </summary>
    private const string TakenAway = "the question was taken away";
    private readonly Func<WindowsAccount?>? _consoleAccount;
    private readonly ISshServer? _ssh;
    private readonly TimeProvider _time;
    // The client accounts the person at the PC was asked about lately, until when to ask them again.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _trustPauses =
        new(StringComparer.Ordinal);
    // Trust adds, removals, and key reconciliation never advance together.
    private readonly SemaphoreSlim _trustChanges = new(1);

    /// <summary>
    /// Builds every part in dependency order: the link first, since streams, devices, the
    /// orchestrator, tunnels and clipboard all take it, and Link.Bind once they all exist. Throws
    /// HostConfigException when the identity key file is missing; if anything after the key is
    /// loaded throws, the key and every part already built are disposed before the exception goes
    /// on.
    /// </summary>
    public HostRuntime(
        HostPlatformServices platform,
        IFrameSourceFactory frameSources,
        ISupervisorLink supervisor,
        string dataDirectory,
        HostRuntimeOptions? options = null,
        ILoggerFactory? loggerFactory = null)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(frameSources);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        // Missing options and logger factory fall back to defaults, so only the platform, frame
        // sources, supervisor and data directory must be given.
        options ??= new HostRuntimeOptions();
        loggerFactory ??= Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;

        _logger = loggerFactory.CreateLogger<HostRuntime>();
        _sessions = loggerFactory.CreateLogger("Session");
        var updates = loggerFactory.CreateLogger("Updates");
        _tickets = options.Tickets ?? TicketVerifier.BuiltIn;

        // The config is loaded first: the device id, server URL and every option used below come
        // from it.
        Config = HostConfig.Load(dataDirectory);
        _deviceId = DeviceIdBytes(Config.DeviceId);
        var serverUrl = HostConfig.ParseServerUrl(Config.ServerUrl);
        var identityPath = HostConfig.GetIdentityKeyPath(dataDirectory);
        if (!File.Exists(identityPath))
            throw new HostConfigException(
                $"'{identityPath}' does not exist. Enroll the device first.");
        // Loaded outside the try below, so a failed load leaves nothing to dispose; from here on
        // the key belongs to this runtime and is disposed in StopCoreAsync or in the catch.
        _identity = IdentityKeyFile.Load(identityPath);

        _asker = platform.Asker;
        _ssh = platform.Ssh;
        _lock = platform.Lock;
        _consoleAccount = platform.ConsoleAccount;
        _time = options.TimeProvider ?? TimeProvider.System;
        // Kept as a local so the catch can dispose a store that was built before a later step
        // threw; it stays null until the trust store is made.
        TrustStore? trust = null;

        // The "see my device" mode needs the PC's monitors read, and is offered only while the
        // setting is on and they can be; so it is decided here, once, where both are known.
        _monitors = platform.Monitors;
        OpenModeServed = Config.Options.OpenModeEnabled && _monitors is not null;

        try
        {
        // The remote options are copied with OpenMode set to the decision above, whatever the
        // caller passed.
        var remote = (options.Remote ?? new RemoteSessionOptions())
            with { OpenMode = OpenModeServed };
        var streams = options.Streams;
        // Stream options given by the caller are used as they are; only the defaults pick up the
        // configured encoder.
        if (streams is null)
        {
            streams = new StreamControllerOptions();
            streams = streams with { PreferredEncoder = Config.Options.Encoder ?? streams.PreferredEncoder };
        }
        var session = Config.Options.ApplyTo(options.Session);
        var redirections = Config.Options.ApplyTo(options.Devices ?? new DeviceRedirectorOptions());
        var tunnels = Config.Options.ApplyTo(options.Tunnels ?? new TunnelServiceOptions());
        // Without a platform sink a late-bound one is made; it is bound to the orchestrator once
        // that exists, further down.
        var eventSink = platform.EventSink ?? new LateBoundSessionEventSink();

        Link = new RemoteSessionLink(
            _identity, supervisor, remote, loggerFactory.CreateLogger<RemoteSessionLink>(),
            _sessions);

        Streams = new StreamController(
            frameSources, Link, eventSink, streams, platform.Awake,
            loggerFactory.CreateLogger<StreamController>(),
            loggerFactory.CreateLogger("Stall"), platform.Scene);

        Devices = platform.Devices is null
            ? null
            : new DeviceRedirector(
                platform.Devices, Link, redirections,
                loggerFactory.CreateLogger<DeviceRedirector>(), platform.Lock);

        Orchestrator = new SessionOrchestrator(
            new HostServices(
                platform.Displays, platform.Topology, platform.Lock, platform.Injector,
                platform.Guard, Streams, Link, Devices, platform.Pointer, platform.Placard,
                platform.Monitors, platform.Panel, platform.ConsoleAccount, platform.ConsoleSid),
            session, options.TimeProvider, loggerFactory.CreateLogger<SessionOrchestrator>());

        // Diagnostic recording is set up only where the platform gives an indicator; one capture
        // is shared by the streams, the event sink, the link and the devices.
        if (platform.DiagnosticIndicator is { } diagnosticIndicator)
        {
            var capture = new HostDiagnosticCapture(
                Path.Combine(dataDirectory, "recordings"),
                platform.Lock,
                diagnosticIndicator,
                _time,
                _logger);
            Streams.DiagnosticCapture = eventSink.DiagnosticCapture = capture;
            Link.DiagnosticCapture = capture;
            // Switching the frame source ends a running recording first, with SourceChanged as the
            // reason.
            Streams.BeforeSourceSwitch = () => capture.Stop(DiagnosticMediaStopReason.SourceChanged);
            if (Devices is not null)
                Devices.DiagnosticCapture = capture;
            Orchestrator.StateChanged += change =>
            {
                // A session leaving Running ends its recording: Normal when the next state is
                // Ended, Error for any other next state.
                if (change.Previous == HostSessionState.Active)
                    capture.Stop(
                        change.Current == HostSessionState.Terminating
                            ? DiagnosticMediaStopReason.Normal
                            : DiagnosticMediaStopReason.Error,
                        change.SessionId);
            };
        }

        eventSink.Bind(Orchestrator);
        Tunnels = new TunnelService(
            Link, platform.Ssh,
            tunnels, loggerFactory.CreateLogger<TunnelService>());

        // The clipboard reads the current session id through this local on each use, so it always
        // sees the orchestrator's present session rather than one taken at build time.
        var orchestrator = Orchestrator;
        var outgoingClipboard = platform.Clipboard;
        // Clipboard stays null unless its option is on and the platform has a clipboard.
        if (Config.Options.ClipboardEnabled && outgoingClipboard is not null)
            Clipboard = new ClipboardService(
                Link, outgoingClipboard,
                () => orchestrator.CurrentSessionId,
                orchestrator.AcceptsRemoteInput,
                null,
                loggerFactory.CreateLogger<ClipboardService>());

        // Windows sign-in is handed to the link only while its option is on.
        IWindowsSignIn? signIn = Config.Options.WindowsSignInEnabled ? platform.SignIn : null;
        Pairs = new PairStore(
            dataDirectory, Config.DeviceId, loggerFactory.CreateLogger("Pairs"), _time,
            options.TrustAccess, false);
        // Binding gives the link every service it routes to, this runtime as its trust handler,
        // the pairs lookup and the over-other check.
        Link.Bind(Orchestrator, Streams, Devices, Tunnels, Clipboard, signIn, platform.Keyboard,
                  options.TimeProvider, this,
                  Pairs.AccountsOf,
                  OverOther);

        trust = new TrustStore(dataDirectory, Config.DeviceId,
            loggerFactory.CreateLogger("Trust"), _time, options.TrustAccess);
        Trust = trust;

        // Features are added to a copy made with 'with', and the copy gets a new array, so the
        // caller's options keep their own list; each feature is added only when it is missing.
        var signalingOptions = options.Signaling;
        // An asker announces all three ask features; without one, none of them is announced.
        if (platform.Asker is not null &&
            !signalingOptions.Features.Contains("ask-to-connect"))
        {
            var sent = signalingOptions with { };
            sent = sent with { Features = signalingOptions.Features.Concat(["ask-to-connect"]).ToArray() };
            signalingOptions = sent;
        }

        if (_asker is not null &&
            !signalingOptions.Features.Contains("ask-ssh"))
        {
            var sent = signalingOptions with { };
            sent = sent with { Features = signalingOptions.Features.Concat(["ask-ssh"]).ToArray() };
            signalingOptions = sent;
        }

        if (_asker is not null &&
            !signalingOptions.Features.Contains("ask-trust"))
        {
            var sent = signalingOptions with { };
            sent = sent with { Features = signalingOptions.Features.Concat(["ask-trust"]).ToArray() };
            signalingOptions = sent;
        }

        // The open-mode feature follows OpenModeServed both ways: added when served, and stripped
        // from a caller's list when not, so the server is not told of a mode the PC refuses.
        if (OpenModeServed &&
            !signalingOptions.Features.Contains("open-mode"))
        {
            var sent = signalingOptions with { };
            sent = sent with { Features = signalingOptions.Features.Concat(["open-mode"]).ToArray() };
            signalingOptions = sent;
        }
        else if (!OpenModeServed &&
            signalingOptions.Features.Contains("open-mode"))
        {
            signalingOptions = signalingOptions with
            {
                Features = [.. signalingOptions.Features
                    .Where(feature => feature != "open-mode")],
            };
        }

        Signaling = new HostSignalingClient(
            serverUrl,
            Config.DeviceId,
            Config.DeviceSecret,
            _identity.PublicKey,
            signalingOptions,
            loggerFactory.CreateLogger<HostSignalingClient>());
        // Every offer goes to OnOffer, which records any ask before serving the offer in the
        // background.
        Signaling.OfferReceived += OnOffer;
        Signaling.SessionEnded += end =>
        {
            // The server is done with that session.
            Withdraw(end.SessionId);
            Link.End(end.SessionId, end.Reason ?? "no reason given");
        };
        Signaling.ConnectedChanged += online =>
        {
            // A question cannot outlive the connection that carried it.
            if (!online)
                WithdrawAll();
        };
        // An update request from the server is only passed to the supervisor; the runtime itself
        // keeps running.
        Signaling.UpdateRequested += update =>
        {
            _logger.LogInformation(
                "The server asks for the newest build now (request {RequestId}); the service is told",
                update.RequestId);
            _supervisor.RequestUpdate();
        };
        // Only an 'update-required' rejection asks the supervisor for an update; any other reason
        // is only logged.
        Signaling.Rejected += rejected =>
        {
            if (rejected.Reason != "update-required")
                updates.LogWarning("the server turns this build away: {Reason}", rejected.Reason);
            else
            {
                updates.LogWarning(
                    "the server requires {Minimum}, the newest build is {Latest}; " +
                    "the service is told",
                    rejected.Minimum, rejected.Latest ?? "not known");
                _supervisor.RequestUpdate();
            }
        };
        // A session the link closes on its own is reported back to the server.
        Link.ConnectionClosed += (sessionId, reason) =>
            _ = Signaling.EndSessionAsync(sessionId, reason);
        // A reload of the whole trust record from outside is applied under _trustChanges by
        // ApplyExternalTrustChangeAsync.
        Trust.WholeSnapshotReloaded += ApplyExternalTrustChangeAsync;

        _supervisor.SessionEvent += OnSupervisorSessionEvent;
        _supervisor.StopRequested += OnSupervisorStop;
        // The monitors are published once now, so the server knows them before the first change
        // event arrives.
        if (_monitors is not null)
        {
            _monitors.Changed += OnMonitorsChanged;
            PublishMonitors();
        }
        }
        catch
        {
            // Only the parts made before the failure are disposed here; the identity key is
            // disposed too, since a constructor that throws returns no runtime on which
            // StopCoreAsync could run.
            _supervisor.SessionEvent -= OnSupervisorSessionEvent;
            _supervisor.StopRequested -= OnSupervisorStop;
            if (_monitors is not null)
                _monitors.Changed -= OnMonitorsChanged;
            DisposeAfterFailedBuild("devices", Devices);
            DisposeAfterFailedBuild("tunnels", Tunnels);
            DisposeAfterFailedBuild("clipboard", Clipboard);
            DisposeAfterFailedBuild("connections", Link);
            DisposeAfterFailedBuild("streams", Streams);
            trust?.Dispose();
            _identity.Dispose();
            throw;
        }
    }

    // Disposes a part built before the constructor threw, as StopCoreAsync stops it; a part not
    // yet built is null.
    private void DisposeAfterFailedBuild(string name, IAsyncDisposable? part)
    {
        if (part is not null)
            StopPartAsync(name, () => part.DisposeAsync().AsTask()).GetAwaiter().GetResult();
    }

    public HostConfig Config { get; }
    /// <summary>
    /// Whether this PC serves the "see my device" mode: only while its setting is on and its
    /// monitors can be read.
    /// </summary>
    public bool OpenModeServed { get; }
    /// <summary>
    /// Why this PC gives nobody its screen, or null when it can.
    /// </summary>
    private async ValueTask<string?> ScreenRefusalAsync(CancellationToken cancellationToken)
    {
        // Returns null only when the open mode is served and at least one monitor is known; a
        // cached list is used where there is one, and a fresh read otherwise.
        if (!OpenModeServed)
            return "the PC does not serve the open mode";
        var monitors = _monitors!.Current;
        if (monitors is null)
        {
            try
            {
                // Cancellation passes through to the caller; a failed read or any other exception
                // becomes a refusal with a warning.
                var read = await _monitors.ReadNowAsync(cancellationToken).ConfigureAwait(false);
                if (!read.Succeeded || read.Value is null)
                {
                    _logger.LogWarning(
                        "The monitors of the PC could not be read: {Reason}",
                        read.Error ?? read.Status.ToString());
                    return "the monitors of the PC could not be read";
                }
                monitors = read.Value;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "The monitors of the PC could not be read");
                return "the monitors of the PC could not be read";
            }
        }
        // An empty list, cached or freshly read, is a refusal as well.
        return monitors.Count == 0 ? "the PC has no monitor" : null;
    }

    /// <summary>The orchestrator. Its state machine decides which session is current.</summary>
    public SessionOrchestrator Orchestrator { get; }
    /// <summary>Controls what the current session's client sees.</summary>
    public StreamController Streams { get; }
    /// <summary>The streaming-session link.</summary>
    public RemoteSessionLink Link { get; }
    /// <summary>Redirects the client's own USB peripherals onto the PC; null where the host
    /// has no virtual-device support.</summary>
    public DeviceRedirector? Devices { get; }
    /// <summary>
    /// Carries connections to the PC's own services, such as the SSH server.
    /// </summary>
    public TunnelService Tunnels { get; }
    /// <summary>The client accounts and devices this PC has been trusted for, and the record of
    /// the peers it has seen.</summary>
    public TrustStore Trust { get; }
    /// <summary>The client accounts paired with this device.</summary>
    public PairStore Pairs { get; }
    /// <summary>Shares the clipboard of the PC with the current client; null where the host has
    /// no clipboard or it is turned off.</summary>
    public ClipboardService? Clipboard { get; }
    /// <summary>
    /// The live connection to the signalling server, which carries inbound session offers.
    /// </summary>
    public HostSignalingClient Signaling { get; }
    /// <summary>This device's public identity key.</summary>
    public IdentityPublicKey IdentityKey => _identity.PublicKey;
    /// <summary>The state of the session controlling the PC.</summary>
    public HostSessionState State => Orchestrator.State;

    /// <summary>
    /// Completes when something — <see cref="RequestStop"/>, a cancelled token passed to
    /// <see cref="RunAsync(CancellationToken)"/>, the supervisor link — asks for a stop.
    /// </summary>
    public Task StopRequested => _stopRequested.Task;

    /// <summary>
    /// Runs once: a second call throws InvalidOperationException, and a call after StopAsync began
    /// throws ObjectDisposedException. The supervisor gets a getter for the orchestrator's state to
    /// read later, and trust keys are reconciled before signalling starts.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_stopTask is not null, this);
            if (_started)
                throw new InvalidOperationException("The runtime was already started.");
            _started = true;
        }

        await _supervisor.StartAsync(() => Orchestrator.State, cancellationToken).ConfigureAwait(false);
        await ReconcileTrustAtStartAsync(cancellationToken).ConfigureAwait(false);
        // The signalling connection comes up last: once it is online, an offer may
        // arrive and there must be handlers for it.
        Signaling.Start();
        _logger.LogInformation(
            "Host runtime started for device '{Name}' ({DeviceId}) at {Server}",
            Config.DeviceName, Config.DeviceId, Config.ServerUrl);
    }

    /// <summary>
    /// Starts everything and serves until something asks for a stop — <see cref="RequestStop"/>,
    /// a cancellation, or the supervisor link — then shuts down.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // If starting throws, the exception leaves RunAsync before the wait, and the shutdown
        // below is not reached.
        await StartAsync(cancellationToken).ConfigureAwait(false);
        // Cancelling the token completes StopRequested through RequestStop; the registration is
        // dropped once the wait ends.
        using (cancellationToken.Register(RequestStop))
            await _stopRequested.Task.ConfigureAwait(false);
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Asks RunAsync to stop. Safe from any thread, any number of times – whoever owns the
    /// shutdown still calls StopAsync.
    /// </summary>
    public void RequestStop()
    {
        // The running recording is ended as an error first, because any stop cuts it short.
        Link.DiagnosticCapture?.Stop(DiagnosticMediaStopReason.Error);
        // TrySetResult makes repeated calls harmless.
        _stopRequested.TrySetResult();
    }

    public Task StopAsync()
    {
        lock (_gate)
        {
            // The first call starts the shutdown; every later call, DisposeAsync included, gets
            // the same task.
            _stopTask ??= StopCoreAsync();
            return _stopTask;
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    // One part failing to stop must not keep the parts after it from stopping.
    private async Task StopCoreAsync()
    {
        Link.DiagnosticCapture?.Stop(DiagnosticMediaStopReason.Error);
        // StopCoreAsync is started under _gate in StopAsync; yielding here lets that lock be
        // released before the rest of the shutdown runs.
        await Task.Yield();
        // Completing StopRequested lets a RunAsync that is still waiting go on to StopAsync, which
        // returns this same task.
        _stopRequested.TrySetResult();
        // Cancelling _stopping makes a trust change still waiting for _trustChanges return without
        // acting, and ends a key reconciliation running on its token.
        _stopping.Cancel();
        // Handlers are detached before any part is disposed, so no trust reload, supervisor event
        // or monitor change reaches a part that is going away.
        Trust.WholeSnapshotReloaded -= ApplyExternalTrustChangeAsync;
        _supervisor.SessionEvent -= OnSupervisorSessionEvent;
        _supervisor.StopRequested -= OnSupervisorStop;
        if (_monitors is not null)
            _monitors.Changed -= OnMonitorsChanged;
        // The orchestrator goes first, ending any session with HostShutdown while streams, devices
        // and the link still exist.
        await StopPartAsync("orchestrator", () => Orchestrator.StopAsync(EndReason.HostShuttingDown))
            .ConfigureAwait(false);
        await StopPartAsync("devices", async () =>
        {
            if (Devices is not null)
                await Devices.DisposeAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        await StopPartAsync("tunnels", async () =>
        {
            await Tunnels.DisposeAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        await StopPartAsync("clipboard", async () =>
        {
            if (Clipboard is not null)
                await Clipboard.DisposeAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        await StopPartAsync("connections", async () =>
        {
            await Link.DisposeAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        Trust.Dispose();
        await StopPartAsync("streams", async () =>
        {
            await Streams.DisposeAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        await StopPartAsync("signalling", async () =>
        {
            await Signaling.StopAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        await StopPartAsync("supervisor link", async () =>
        {
            await _supervisor.DisposeAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        // The identity key and _stopping are disposed last, after every part that might still use
        // them has stopped.
        _identity.Dispose();
        _stopping.Dispose();
        _logger.LogInformation("Host runtime stopped");
    }

    /// <summary>
    /// Logs and swallows a part's failure; StopCoreAsync relies on this to go on to the next part.
    /// </summary>
    private async Task StopPartAsync(string name, Func<Task> action)
    {
        try { await action().ConfigureAwait(false); }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Stopping the {Part} failed", name);
        }
    }

    // The physical monitors of the PC changed: the server is told again.
    private void OnMonitorsChanged(IReadOnlyList<PhysicalMonitor> monitors)
    {
        PublishMonitors();
    }

    // The server is told the PC's physical monitors, as far as they are known.
    private void PublishMonitors()
    {
        // The list sent is null when no monitors are known; each known monitor is mapped with
        // ToHostMonitor.
        lock (_gate)
            Signaling.SetMonitors(_monitors?.Current?
                .Select(static monitor => monitor.ToHostMonitor()).ToArray());
    }

    /// <summary>
    /// Returns at once; the offer is served on the thread pool, and the task is not observed here.
    /// </summary>
    private void OnOffer(HostSessionOffer offer)
    {
        if (offer.Signal.Ask is not null)
        {
            // Recorded before the offer is served, under the session's id, so a withdrawal
            // that comes early still finds it.
            _asks[offer.Signal.SessionId] = new CancellationTokenSource();
        }

        _ = Task.Run(() => ServeOfferAsync(offer));
    }

    /// <summary>
    /// Returns the parsed ticket only when it is present, decodes from base64, parses, is judged
    /// Valid against this session, this device's key and id and the server's clock, and names the
    /// same client key as the offer; every other case logs a warning and returns null.
    /// </summary>
    private SessionTicket? CheckTicket(SessionOfferSignal offer)
    {
        var sessionId = offer.SessionId;
        if (offer.Ticket is null)
        {
            _sessions.LogWarning("Session {SessionId}: the offer carries no ticket; it is refused", sessionId);
            return null;
        }
        // Decoding base64 never gives more bytes than the text has characters, so the buffer
        // always fits; only the first 'length' bytes are parsed.
        var buffer = new byte[offer.Ticket.Length];
        if (!Convert.TryFromBase64String(offer.Ticket, buffer, out var length)
            || !SessionTicket.TryParse(buffer.AsSpan(0, length), out var parsed))
        {
            _sessions.LogWarning(
                "Session {SessionId}: the ticket of the offer cannot be read; it is refused", sessionId);
            return null;
        }

        // The clock used is the server's, as the signalling client reports it, not the PC's own.
        var verdict = _deviceId.Length == 0
            ? TicketVerdict.WrongDevice
            : _tickets.Check(
                parsed, sessionId.ToArray(),
                _identity.PublicKey, _deviceId, Signaling.ServerNow, 300);
        if (verdict != TicketVerdict.Ok)
        {
            _sessions.LogWarning(
                "Session {SessionId}: the ticket of the offer is refused: {Verdict}", sessionId, verdict);
            return null;
        }
        // A valid ticket is not enough: the client key in the offer must equal the one the ticket
        // names, or the offer is refused.
        if (!IdentityPublicKey.TryParse(offer.ClientIdentityKey, out var claimed) ||
            claimed != parsed.ClientIdentity)
        {
            _sessions.LogWarning(
                "Session {SessionId}: the offer names another client than its ticket; it is refused",
                sessionId);
            return null;
        }
        return parsed;
    }

    /// <summary>
    /// Reads and checks the owner proof the offer carries, where there is one: its server's
    /// signature against the keys the device trusts, and that it belongs to this session and
    /// this device. Null means the connection is the client's own.
    /// </summary>
    private SessionOwner? OwnerOf(SessionOfferSignal offer, SessionTicket ticket)
    {
        var block = offer.Owner;
        if (block is null)
            return null;
        if (offer.Ask is not null)
        {
            // An offer that asks the person at the PC takes no owner.
            _sessions.LogWarning(
                "Session {SessionId}: the offer asks the person at the PC and names an owner as well; the owner is not taken",
                offer.SessionId);
            return null;
        }
        // The refusal stays null only when the proof parses, checks Valid for this ticket's
        // session and this device against the verifier's keys, and carries a well-formed account
        // key.
        string? refusal;
        if (!OwnerProof.TryParse(Base64OrEmpty(block), out var proof))
            refusal = "the block cannot be read";
        else
        {
            var verdict = _deviceId.Length == 0
                ? OwnerProofVerdict.WrongDevice
                : proof.Check(_tickets.Keys, ticket.SessionId.Span, _deviceId);
            refusal = verdict != OwnerProofVerdict.Ok
                ? verdict.ToString()
                : !TrustRules.IsAccountKey(proof.AccountKeyText)
                    ? "the account key"
                    : null;
        }
        if (refusal is not null || proof is null)
        {
            _sessions.LogWarning(
                "Session {SessionId}: the owner named in the offer is not taken: {Refusal}",
                offer.SessionId, refusal);
            return null;
        }
        // Only the first eight characters of the account key are logged.
        _sessions.LogInformation(
            "Session {SessionId}: the server signs the client as of the owner {Account}",
            offer.SessionId, proof.AccountKeyText[..8]);
        return new SessionOwner(proof.AccountName, proof.AccountKeyText);
    }

    /// <summary>The bytes a base64 block stands for; a block that is not base64 gives none.</summary>
    private static byte[] Base64OrEmpty(string block)
    {
        try { return Convert.FromBase64String(block); }
        catch (FormatException) { return []; }
    }

    private static byte[] DeviceIdBytes(string deviceId)
    {
        try { return Convert.FromHexString(deviceId); }
        // Config validation already guaranteed this is well-formed hex; a failure here
        // means validation was bypassed and the device must refuse every ticket.
        catch (FormatException) { return []; }
    }

    /// <summary>
    /// Decides a connection that asks the person at the PC: refused without a question where it
    /// cannot go in, let in by trust where a standing trust covers it, and otherwise asked about.
    /// A trust request is handed to <see cref="AskForTrustAsync"/> and comes back with its scope.
    /// </summary>
    private async Task<(AskedGrant? Grant, string? Refusal, string? Scope)> AskAsync(
        SessionOfferSignal offer, SessionAsk ask, string purpose, string clientKey,
        CancellationToken cancellationToken)
    {
        (AskedGrant? Grant, string? Refusal, string? Scope) RefuseWithoutQuestion(
            string reason, string? clientReason = null)
        {
            // Logs the full reason and gives the client clientReason where one is passed, so the
            // log can say more than the client is shown.
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' asks to connect, but is refused without "
                    + "a question: {Reason}",
                offer.SessionId, ask.Account, reason);
            return (null, clientReason ?? reason, null);
        }

        // A missing account key becomes empty, which is no account key; an ask without one may
        // only be for the desktop.
        var accountKey = ask.AccountKey ?? string.Empty;
        var isAccountKey = TrustRules.IsAccountKey(accountKey);
        // Unknown purposes are refused outright, and so is any purpose other than the desktop from
        // an ask without a valid account key.
        if (!SessionPurposes.IsKnown(purpose) || (!isAccountKey && purpose != "desktop"))
            return RefuseWithoutQuestion("The PC could not ask the person at it.");
        // Standing trust is looked up only for a valid account key with trust turned on; a key
        // detach never uses it.
        var registry = isAccountKey && Config.Options.TrustEnabled && purpose != "ssh-key-detach"
            ? Trust.Find(accountKey, clientKey)
            : null;
        // ask.Seconds is clamped to 1–600, the margin is taken off, and one second is the floor.
        // For example 30 gives 26 seconds, 3 gives -1 and is raised to 1, and 900 is clamped to
        // 600 and gives 596.
        var wait = TimeSpan.FromSeconds(Math.Clamp(ask.Seconds, 1, 600)) - AskAnswerMargin;
        var question = new ConnectAsk(
            offer.ClientName, ask.Account,
            wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait,
            ConnectAskKind.Desktop, string.Empty, string.Empty, string.Empty, string.Empty,
            null, null);
        // A trust request never yields a grant: it returns the scope that was given, or a refusal,
        // from AskForTrustAsync.
        if (purpose == "trust")
        {
            var (scope, trustRefusal) = await AskForTrustAsync(
                    offer, question, accountKey, clientKey, registry, cancellationToken)
                .ConfigureAwait(false);
            return (null, trustRefusal, scope);
        }

        // Trust over another open Windows account applies only to a desktop, and such a client is
        // only shown the screen.
        var overAnotherAccount = registry is not null &&
            purpose == "desktop" && OverOther(registry);
        if (overAnotherAccount)
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' is let in by trust over another open account of Windows: shown only",
                offer.SessionId, ask.Account);
        // A desktop without trust, or by trust over another account, needs the open mode and a
        // monitor, or it is refused before anybody is asked; in every other case the screen is not
        // checked at all.
        if (purpose == "desktop"
            && (registry is null || overAnotherAccount)
            && await ScreenRefusalAsync(cancellationToken).ConfigureAwait(false) is { } noScreen)
        {
            return RefuseWithoutQuestion(
                noScreen + (registry is null
                    ? ", and without trust a desktop goes only in the open mode"
                    : ", and over another open account of Windows trust gives only the open mode"),
                "The PC does not show its screen: only an account it trusts connects to it. "
                    + "Ask its owner for trust.");
        }
        // The Windows account that trust names, if any; it is cleared below when the client's SSH
        // keys reach further than that account.
        var clientSee = registry?.Entry.WindowsUser;
        SshPublicKeyLine? offeredKey = null;

        if (SessionPurposes.IsSsh(purpose))
        {
            if (!Config.Options.SshByNumberEnabled)
                return RefuseWithoutQuestion(
                    "SSH by number is turned off on the PC.",
                    "SSH by number is not available on this PC: ask its owner.");
            // A null answer means there is no SSH server to connect to.
            var settings = Tunnels.AskedSshInfo();
            if (settings is null)
                return RefuseWithoutQuestion(
                    "The PC has no SSH server.",
                    "SSH by number is not available on this PC: ask its owner.");
            // A detach goes through here without a question and without trust, with an empty
            // Windows user.
            if (purpose == "ssh-key-detach")
            {
                return (new AskedGrant(
                    purpose, accountKey, ask.Account, offer.ClientName, null, string.Empty),
                    null, null);
            }
            if (purpose == "ssh-key")
            {
                // The ask must carry an SSH public key line that parses; its type, fingerprint and
                // comment are shown in the question.
                if (!SshPublicKeyLine.TryParse(ask.SshKey, out offeredKey))
                    return RefuseWithoutQuestion("The PC could not ask the person at it.");
                // The account the key would reach at the PC: the one trust names, or else
                // the one the SSH server is set up for.
                var windowsUser = clientSee ?? settings.User;
                if (string.IsNullOrWhiteSpace(windowsUser))
                    return RefuseWithoutQuestion(
                        "Nobody is signed in at the PC to allow the connection.");
                // A name that SshServerLayout does not take as plain is refused before any
                // question.
                if (!SshServerLayout.IsPlainAccountName(windowsUser))
                    return RefuseWithoutQuestion(
                        "The Windows account at the PC has a name SSH by number cannot use.",
                        "SSH by number is not available on this PC: ask its owner.");
                // An administrator account is refused unless admins are allowed; otherwise it is
                // put in AdminUsers so the question can show it.
                var asAdministrator = Tunnels.IsAdministrator(windowsUser);
                if (asAdministrator && !Config.Options.SshByNumberAdminsEnabled)
                    return RefuseWithoutQuestion(
                        "SSH by number does not lead to an administrator of the PC.",
                        "SSH by number is not available on this PC: ask its owner.");
                question = question with
                {
                    Kind = ConnectAskKind.SshKey,
                    WindowsUser = windowsUser,
                    KeyType = offeredKey.Type,
                    KeyFingerprint = offeredKey.Fingerprint,
                    KeyComment = offeredKey.Comment,
                    AdminUsers = asAdministrator ? [windowsUser] : [],
                };
            }
            else
            {
                // For an SSH connection, the Windows accounts holding keys marked for this account
                // key are listed; data that cannot be read refuses the ask.
                IReadOnlyList<string> users;
                try
                {
                    users = await Tunnels.MarkedUsersOfAsync(accountKey, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (InvalidDataException)
                {
                    return RefuseWithoutQuestion("The PC could not ask the person at it.");
                }
                // A client trusted for one account whose keys lead to others too is asked about.
                if (clientSee is not null
                    && users.Any(user => !string.Equals(
                        user, clientSee, StringComparison.OrdinalIgnoreCase)))
                {
                    _logger.LogInformation(
                        "Session {SessionId}: '{Account}' is trusted for '{WindowsUser}', "
                            + "but its keys lead to other Windows accounts too: the person "
                            + "at the PC is asked",
                        offer.SessionId, ask.Account, clientSee);
                    // Clearing both makes the ask fall through to a question instead of being let
                    // in by trust.
                    registry = null;
                    clientSee = null;
                }
                // With no marked key anywhere there is nothing to connect with, so the client is
                // told to attach one.
                if (users.Count == 0)
                    return RefuseWithoutQuestion("The PC has no key of yours: attach one first.");
                // With trust, only the trusted account is checked for admin rights; without it,
                // every account holding the keys is.
                IReadOnlyList<string> administrators = clientSee is not null
                    ? (Tunnels.IsAdministrator(clientSee) ? [clientSee] : [])
                    : users.Where(Tunnels.IsAdministrator).ToArray();
                if (administrators.Count > 0 && !Config.Options.SshByNumberAdminsEnabled)
                    return RefuseWithoutQuestion(
                        "SSH by number does not lead to an administrator of the PC.",
                        "SSH by number is not available on this PC: ask its owner.");
                question = question with
                {
                    Kind = ConnectAskKind.Ssh,
                    WindowsUser = settings.User,
                    KeyUsers = users,
                    AdminUsers = administrators,
                };
            }
        }
        // Standing trust lets the connection in without a question, except a desktop while another
        // session is running.
        if (registry is not null)
        {
            if (purpose == "desktop"
                && Orchestrator.State != HostSessionState.Idle)
                return RefuseWithoutQuestion("The PC is busy with another connection.");
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' from '{Client}' is let in by trust ({Purpose})",
                offer.SessionId, ask.Account, offer.ClientName, purpose);
            // The grant carries the lease, the client key and whether it came over another
            // account, for the code that serves the offer.
            return (new AskedGrant(
                    purpose, accountKey, ask.Account, offer.ClientName, offeredKey,
                    registry.Entry.WindowsUser)
                { Trust = registry, ClientKey = clientKey, OverOther = overAnotherAccount },
                null, null);
        }
        // Without trust the person at the PC decides; the grant's Windows user is the one the
        // question named, empty for a plain desktop ask.
        var (_, refusal) = await AskOnceAsync(offer, question, cancellationToken)
            .ConfigureAwait(false);
        return refusal is null
            ? (new AskedGrant(
                purpose, accountKey, ask.Account, offer.ClientName, offeredKey,
                question.WindowsUser), null, null)
            : (null, refusal, null);
    }

    /// <summary>
    /// Asks the person at the PC one question and works out the refusal, if any, that follows
    /// from the answer.
    /// </summary>
    private async Task<(AskAnswer Answer, string? Refusal)> AskOnceAsync(
        SessionOfferSignal offer, ConnectAsk ask, CancellationToken cancellationToken)
    {
        // The checks run in order – withdrawn, no asker, session running, PC locked, another
        // question up – and each returns Unavailable with its own refusal before anything is
        // shown.
        var sessionId = offer.SessionId;
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Session {SessionId}: the question about '{Account}' was taken away",
                sessionId, ask.Account);
            return (AskAnswer.Unavailable, TakenAway);
        }
        if (_asker is null)
        {
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' asks to connect, but the PC cannot ask about the offer",
                sessionId, ask.Account);
            return (AskAnswer.Unavailable, "The PC could not ask the person at it.");
        }
        if (Orchestrator.State != HostSessionState.Idle)
        {
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' asks to connect, but the PC is in a session",
                sessionId, ask.Account);
            return (AskAnswer.Unavailable, "The PC is busy with another connection.");
        }
        if (IsLocked())
        {
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' asks to connect, but the PC is locked: nobody is asked",
                sessionId, ask.Account);
            return (AskAnswer.Unavailable,
                "The PC is locked: nobody at it can allow the connection.");
        }
        // Only the caller that moves _asking from 0 to 1 asks; the finally puts it back to 0, and
        // a caller that loses never enters the try, so it never clears another caller's flag.
        if (Interlocked.CompareExchange(ref _asking, 1, 0) != 0)
        {
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' asks to connect while another question is up",
                sessionId, ask.Account);
            return (AskAnswer.Unavailable, "The PC is busy with another connection.");
        }

        try
        {
            // A trust question is not shown again for an account key whose earlier trust question
            // was declined, unanswered or withdrawn within the pause.
            if (ask.Kind == ConnectAskKind.Trust && IsTrustPaused(offer.Ask!.AccountKey!))
                return (AskAnswer.Unavailable,
                    "The person at the PC was asked for trust a short while ago: try again later.");
            _logger.LogInformation(
                "Session {SessionId}: '{Account}' asks to connect from '{Client}'; the person at the PC is asked for {Seconds:0} s",
                sessionId, ask.Account, ask.ClientName, ask.Wait.TotalSeconds);
            var answer = await _asker
                .AskAsync(ask, cancellationToken)
                .ConfigureAwait(false);
            // Only a trust question can be answered with AllowedAccount; for any other kind it
            // counts as Unavailable, which refuses with 'could not ask'.
            if (answer == AskAnswer.AllowedAccount && ask.Kind != ConnectAskKind.Trust)
                answer = AskAnswer.Unavailable;
            _logger.LogInformation(
                "Session {SessionId}: the question about '{Account}' ended: {Answer}",
                sessionId, ask.Account, answer);
            // An answer that comes after the question was withdrawn is dropped: the throw lands in
            // the catch below, and the refusal is TakenAway.
            cancellationToken.ThrowIfCancellationRequested();
            // A declined or unanswered trust question starts the pause for that account key.
            if (ask.Kind == ConnectAskKind.Trust && answer is AskAnswer.Declined or AskAnswer.NotAnswered)
                PauseTrust(offer.Ask!.AccountKey!);
            // Even an allowing answer is refused when a session started while the question was up.
            // NotAnswered is told apart by a fresh lock read: a PC locked in the meantime gets the
            // locked refusal.
            var refusal = answer switch
            {
                AskAnswer.Allowed or AskAnswer.AllowedAccount =>
                    Orchestrator.State != HostSessionState.Idle
                        ? "The PC is busy with another connection."
                        : null,
                AskAnswer.Declined => "The person at the PC declined the connection.",
                AskAnswer.NotAnswered => IsLocked()
                    ? "The PC is locked: nobody at it can allow the connection."
                    : "Nobody at the PC answered in time.",
                AskAnswer.NobodySignedIn => "Nobody is signed in at the PC to allow the connection.",
                _ => "The PC could not ask the person at it.",
            };
            return (answer, refusal);
        }
        catch (OperationCanceledException)
        {
            // A withdrawn trust question pauses as well, so the same account cannot raise it again
            // at once.
            if (ask.Kind == ConnectAskKind.Trust)
                PauseTrust(offer.Ask!.AccountKey!);
            _logger.LogInformation("Session {SessionId}: the question about '{Account}' was taken away",
                sessionId, ask.Account);
            return (AskAnswer.Unavailable, TakenAway);
        }
        catch (Exception exception)
        {
            // Any other failure of the asker is logged and refused with the generic text, without
            // a pause.
            _logger.LogError(exception, "Session {SessionId}: asking the person at the PC failed",
                sessionId);
            return (AskAnswer.Unavailable, "The PC could not ask the person at it.");
        }
        finally
        {
            Volatile.Write(ref _asking, 0);
        }
    }

    // Cancels every question still on screen.
    private void WithdrawAll()
    {
        // Only the keys are walked; ConcurrentDictionary allows this while OnOffer adds entries.
        foreach (var sessionId in _asks.Keys)
            Withdraw(sessionId);
    }

    // A withdrawal may name a connection with no question behind it, or one already
    // answered; then there is nothing to do.
    private void Withdraw(SessionId sessionId)
    {
        // Cancelling a source that was already disposed throws ObjectDisposedException, which is
        // ignored.
        if (_asks.TryGetValue(sessionId, out var question))
        {
            try { question.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    // A question is never asked while the PC is locked. A PC whose lock state cannot be read
    // counts as unlocked.
    private bool IsLocked()
    {
        try { return _lock.GetState().IsLocked; }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The lock state of the PC could not be read");
            return false;
        }
    }

    // Whether a trusted client would come in over an account of Windows other than the one
    // its trust names.
    private bool OverOther(TrustLease lease) =>
        IsKnownUnlocked() != false &&
        Galnevia.Host.Core.WindowsAccounts.Match(
            lease.Entry.WindowsAccount, ConsoleAccount()) != WindowsAccountMatch.Same;

    // Null when it cannot be known.
    private bool? IsKnownUnlocked()
    {
        // A failed read is logged and gives null, which OverOther treats like unlocked.
        try { return _lock.IsKnownUnlocked(); }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The lock state of the PC could not be read");
            return null;
        }
    }

    /// <summary>
    /// Lock and logoff end a running recording normally and tell the orchestrator the session is
    /// locked; unlock and logon tell it the session is unlocked; a console connect or disconnect
    /// ends the recording as an error. Any other kind is ignored.
    /// </summary>
    private void OnSupervisorSessionEvent(SupervisorSessionEvent payload)
    {
        switch (payload.Kind)
        {
            case SupervisorSessionEventKind.Lock:
            case SupervisorSessionEventKind.Logoff:
                Link.DiagnosticCapture?.Stop(DiagnosticMediaStopReason.Normal);
                Orchestrator.OnSessionLocked();
                break;
            case SupervisorSessionEventKind.Unlock:
            case SupervisorSessionEventKind.Logon:
                Orchestrator.OnSessionUnlocked();
                break;
            case SupervisorSessionEventKind.ConsoleConnect:
            case SupervisorSessionEventKind.ConsoleDisconnect:
                Link.DiagnosticCapture?.Stop(DiagnosticMediaStopReason.Error);
                Orchestrator.OnConsoleSessionChanged();
                break;
        }
    }

    /// <summary>
    /// A stop from the supervisor goes through RequestStop, so the owner of RunAsync performs the
    /// shutdown.
    /// </summary>
    private void OnSupervisorStop(SupervisorStopReason reason)
    {
        _logger.LogInformation("Stop requested by the supervisor link ({Reason})", reason);
        RequestStop();
    }

    /// <summary>
    /// Empty when no console account is known or it cannot be read.
    /// </summary>
    private string ConsoleUser() => ConsoleAccount()?.Name ?? string.Empty;

    /// <summary>
    /// A failed read is logged and treated like nobody signed in.
    /// </summary>
    private WindowsAccount? ConsoleAccount()
    {
        try { return _consoleAccount?.Invoke(); }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The account of Windows at the PC could not be read");
            return null;
        }
    }

    /// <summary>
    /// An account whose Sid does not pass WindowsAccounts.IsSid can be given no trust.
    /// </summary>
    private static bool HasSid(WindowsAccount account) =>
        WindowsAccounts.IsSid(account.Sid);

    // The person at the PC is asked which standing trust is given: in one client account on
    // the PC, or in this one device.
    private async Task<(string? Scope, string? Refusal)> AskForTrustAsync(
        SessionOfferSignal offer, ConnectAsk question, string accountKey,
        string clientKey, TrustLease? lease, CancellationToken cancellationToken)
    {
        // The checks run in order: trust off, already covered, store broken, paused, nobody signed
        // in, SID unreadable; only after all of them is the question shown.
        const string unavailable = "The PC could not ask the person at it.";
        if (!Config.Options.TrustEnabled)
            return (null, "The PC gives no trust: its owner turned it off.");
        // A client the standing trust already covers.
        if (lease is not null)
            return (lease.Entry.Scope, null);
        // A broken trust store refuses with the generic 'could not ask' text rather than a reason
        // of its own.
        if (Trust.IsBroken)
            return (null, unavailable);
        if (IsTrustPaused(accountKey))
            return (null, "The person at the PC was asked for trust a short while ago: try again later.");
        var console = ConsoleAccount();
        var windowsUser = console?.Name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(windowsUser))
            return (null, "Nobody is signed in at the PC to allow the connection.");
        if (!HasSid(console!))
        {
            _logger.LogWarning(
                "Session {SessionId}: the SID of the account of Windows at the PC cannot be read: "
                    + "trust is not asked for",
                offer.SessionId);
            return (null, unavailable);
        }
        // The administrator mark is shown only when admins are allowed and an SSH server exists.
        var asAdministrator = Config.Options.SshByNumberAdminsEnabled &&
            _ssh is not null && Tunnels.IsAdministrator(windowsUser);
        // The question becomes a trust question about the console account as it is at this moment.
        var (answer, refusal) = await AskOnceAsync(
                offer, question with
                {
                    Kind = ConnectAskKind.Trust,
                    WindowsUser = windowsUser,
                    AdminUsers = asAdministrator ? [windowsUser] : [],
                },
                cancellationToken)
            .ConfigureAwait(false);
        if (refusal is not null)
            return (null, refusal);
        // The lock is taken only after the answer, so a long question does not hold up other trust
        // changes.
        await _trustChanges.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The console account may have changed while the question was up; the answer holds
            // only for the account it was about.
            cancellationToken.ThrowIfCancellationRequested();
            // For example, if the owner signed out and another account signed in while the
            // question was up, the match is not Exact and the answer is dropped.
            if (Galnevia.Host.Core.WindowsAccounts.Match(console, ConsoleAccount()) !=
                WindowsAccountMatch.Same)
                return (null, unavailable);
            // Allowed gives device scope and AllowedAccount gives account scope; no other answer
            // gets here without a refusal.
            var scope = answer == AskAnswer.AllowedAccount ? "account" : "device";
            // The entry records 'asked' as how trust came, the console's SID, and its domain or
            // null when that is blank; Unchanged counts as success just like Added.
            return Trust.Add(new TrustEntry(
                accountKey, question.Account, question.ClientName, clientKey,
                windowsUser, "asked", _time.GetUtcNow(), scope, console!.Sid,
                string.IsNullOrWhiteSpace(console.Domain) ? null : console.Domain, false)) switch
            {
                TrustAddOutcome.Added or TrustAddOutcome.AlreadyThere => (scope, null),
                TrustAddOutcome.Full =>
                    (null, "The PC trusts as many accounts as it can."),
                _ => (null, unavailable),
            };
        }
        finally
        {
            _trustChanges.Release();
        }
    }

    /// <summary>
    /// Strictly before the stored time: at the very moment the pause ends, the account may be asked
    /// again.
    /// </summary>
    private bool IsTrustPaused(string accountKey) =>
        _trustPauses.TryGetValue(accountKey, out var until) && _time.GetUtcNow() < until;

    /// <summary>
    /// Expired pauses are pruned on each new pause, so the map holds only the accounts paused now
    /// plus this one.
    /// </summary>
    private void PauseTrust(string accountKey)
    {
        var now = _time.GetUtcNow();
        foreach (var pause in _trustPauses)
        {
            if (pause.Value <= now)
                _trustPauses.TryRemove(pause);
        }
        // Setting the pause again restarts it from now.
        _trustPauses[accountKey] = now + TrustRules.DeclinePause;
    }

    // Answers a ticketed peer from the PC's trust store.
    ValueTask<TrustListResultMessage> ITrustHandler.ListAsync(CancellationToken cancellationToken)
    {
        // Answers synchronously. The flags say whether trust is on, admins are allowed, the
        // console name is plain, and whether the console user is an administrator where an SSH
        // server exists.
        cancellationToken.ThrowIfCancellationRequested();
        var snapshot = Trust.Read();
        var console = ConsoleUser();
        var flags = Config.Options.TrustEnabled ? TrustUserFlags.TrustOn : TrustUserFlags.None;
        if (Config.Options.SshByNumberAdminsEnabled)
            flags |= TrustUserFlags.AdminsAllowed;
        if (SshServerLayout.IsPlainAccountName(console))
            flags |= TrustUserFlags.PlainName;
        if (!string.IsNullOrWhiteSpace(console) && _ssh is not null &&
            Tunnels.IsAdministrator(console))
            flags |= TrustUserFlags.Administrator;
        // Trusted entries come first, then the peers seen, newest first; a seen entry has no
        // Windows user or scope and carries its outcome instead.
        var entries = snapshot.Trusted
            .Select(static entry => new TrustListEntry(
                "trusted", entry.AccountKey, entry.Account, entry.Client,
                entry.WindowsUser, entry.How, string.Empty, entry.Given, entry.Scope,
                entry.ClientKey))
            .Concat(snapshot.Seen
                .OrderByDescending(static entry => entry.At)
                .Select(static entry => new TrustListEntry(
                    "seen", entry.AccountKey, entry.Account, entry.Client, string.Empty,
                    entry.Purpose, entry.Outcome, entry.At, string.Empty, entry.ClientKey)));
        // A broken store reports Unavailable and no list; otherwise the entries are formatted with
        // the limit passed to Format.
        return ValueTask.FromResult(new TrustListResultMessage(
            snapshot.Broken ? TrustStatus.Failed : TrustStatus.Done,
            string.Empty,
            ConnectAskWords.Clean(console),
            flags,
            snapshot.Broken ? null : TrustListEntry.Format(entries, 16384)));
    }

    // A trust added from a device of the owner, for the account of Windows signed in at the PC.
    async ValueTask<TrustResultMessage> ITrustHandler.AddAsync(
        string accountKey, string windowsUser, TrustScope scope, string clientKey,
        CancellationToken cancellationToken)
    {
        // Trust turned off is refused before the lock is taken.
        if (!Config.Options.TrustEnabled)
            return Result(TrustStatus.Off);
        await _trustChanges.WaitAsync(cancellationToken).ConfigureAwait(false);
        var queued = false;
        try
        {
            var account = ConsoleAccount();
            var currentUser = account?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(currentUser))
                return Result(TrustStatus.NobodySignedIn);
            // The request names the Windows user it meant; if the console now holds a different
            // one, ignoring case, the answer is AccountMoved.
            if (!string.Equals(currentUser, windowsUser, StringComparison.OrdinalIgnoreCase))
                return Result(TrustStatus.UserChanged);
            if (!HasSid(account!))
            {
                _logger.LogWarning(
                    "Trust from a device of an owner is refused: the SID of the account of Windows "
                    + "at the PC cannot be read");
                return new TrustResultMessage(
                    TrustStatus.Failed, "the account of Windows at the PC cannot be told by its SID",
                    string.Empty, 0, 0);
            }
            var granted = scope == TrustScope.Account ? "account" : "device";
            // AddSeen takes the console account with a blank domain made null, and the client key
            // in lower case; a null outcome reports NotTrusted and Full reports Full.
            var (outcome, record) = Trust.AddSeen(accountKey, account with
            {
                Domain = string.IsNullOrWhiteSpace(account.Domain) ? null : account.Domain,
            }, granted, clientKey.ToLowerInvariant());
            // Only an actual addition is queued to the server; Unchanged is success with nothing
            // to report.
            if (outcome == TrustAddOutcome.Added)
            {
                QueueTrustChange("added", record!);
                queued = true;
            }
            return Result(
                outcome is TrustAddOutcome.Added or TrustAddOutcome.AlreadyThere
                    ? TrustStatus.Done
                    : outcome == TrustAddOutcome.Full
                        ? TrustStatus.Full
                        : outcome is null
                            ? TrustStatus.NotFound
                            : TrustStatus.Failed,
                record?.Account ?? string.Empty);
        }
        finally
        {
            // The flush starts after release, so sending never holds up the next trust change.
            _trustChanges.Release();
            if (queued)
                Signaling.FlushTrustChangesInBackground();
        }
    }

    async ValueTask<TrustResultMessage> ITrustHandler.RemoveAsync(
        string accountKey, TrustScope scope, string clientKey, CancellationToken cancellationToken)
    {
        await _trustChanges.WaitAsync(cancellationToken).ConfigureAwait(false);
        var queued = false;
        try
        {
            var closed = 0;
            // The callback asks the link how many of its connections the removed entry covers;
            // that count goes back in the result.
            var record = Trust.Remove(accountKey, scope == TrustScope.Account ? "account" : "device",
                clientKey.ToLowerInvariant(), change => closed = Link.CountTrusted(change.Entry));
            // NotThere and Failed end the command before any key is touched.
            if (record.Outcome == TrustRemoveOutcome.NotThere)
                return Result(TrustStatus.NotFound);
            if (record.Outcome == TrustRemoveOutcome.Failed)
                return new TrustResultMessage(
                    TrustStatus.Failed, "the record of trust could not be changed: try again",
                    string.Empty, 0, 0);
            var removed = record.Entry!;
            // Keys are taken away without the caller's token, bounded only by the removal's own
            // deadline, so a cancelled command does not stop halfway once the record has changed.
            var keys = await RemoveTrustKeysAsync(
                removed.AccountKey, removed.Scope, removed.ClientKey, CancellationToken.None)
                .ConfigureAwait(false);
            QueueTrustChange("removed", removed);
            queued = true;
            return Result(TrustStatus.Done, removed.Account, closed, keys);
        }
        finally
        {
            _trustChanges.Release();
            if (queued)
                Signaling.FlushTrustChangesInBackground();
        }
    }

    /// <summary>
    /// Counts are clamped to the ushort range, so 70000 becomes 65535; the account name is passed
    /// through ConnectAskWords.Clean.
    /// </summary>
    private static TrustResultMessage Result(
        TrustStatus status, string account = "", int closed = 0, int keys = 0) =>
        new(status, string.Empty, ConnectAskWords.Clean(account),
            (ushort)Math.Min(closed, ushort.MaxValue),
            (ushort)Math.Min(keys, ushort.MaxValue));

    /// <summary>
    /// Runs when the whole trust record was reloaded from outside. It waits for _trustChanges
    /// without a token and does nothing once stopping began; the keys of removed entries are taken
    /// away first, then any leftover marked keys, and only then are the changes queued.
    /// </summary>
    private async Task ApplyExternalTrustChangeAsync(TrustExternalChange change)
    {
        await _trustChanges.WaitAsync().ConfigureAwait(false);
        var queued = false;
        try
        {
            if (_stopping.IsCancellationRequested)
                return;
            foreach (var removed in change.Removed)
            {
                await RemoveTrustKeysAsync(
                        removed.AccountKey, removed.Scope, removed.ClientKey, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            await ReconcileTrustKeysAsync(_stopping.Token).ConfigureAwait(false);
            foreach (var removed in change.Removed)
                QueueTrustChange("removed", removed);
            foreach (var added in change.Added)
                QueueTrustChange("added", added);
            // A flush is started only when there was something to queue.
            queued = change.Removed.Count > 0 || change.Added.Count > 0;
        }
        finally
        {
            _trustChanges.Release();
            if (queued)
                Signaling.FlushTrustChangesInBackground();
        }
    }

    /// <summary>
    /// Runs before signalling starts, under the same lock as every other trust change; the record
    /// is read before the keys are reconciled against it.
    /// </summary>
    private async Task ReconcileTrustAtStartAsync(CancellationToken cancellationToken)
    {
        await _trustChanges.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Trust.Read();
            await ReconcileTrustKeysAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _trustChanges.Release();
        }
    }

    // Takes away the keys put in place by trust that the record of trust no longer covers.
    private async Task ReconcileTrustKeysAsync(CancellationToken cancellationToken)
    {
        // Nothing is done without an SSH server or before a whole snapshot exists; the snapshot is
        // read again after the key listing, since that listing awaits.
        if (_ssh is null || Trust.CurrentWholeSnapshot is null) return;
        try
        {
            var markedKeys = await _ssh.ListMarkedKeysAsync(cancellationToken).ConfigureAwait(false);
            var snapshot = Trust.CurrentWholeSnapshot;
            if (snapshot is null) return;
            var accounts = snapshot.Trusted.Select(static entry => entry.AccountKey)
                .ToHashSet(StringComparer.Ordinal);
            var trusted = snapshot.Trusted.Select(TrustRules.KeyOf).ToHashSet();
            // Only keys marked as placed by trust count; the client key is kept only for device
            // scope, so Distinct folds marks that differ only there into one removal.
            var marks = markedKeys.Where(static entry => entry.Mark.ByTrust)
                .Select(static entry => entry.Mark)
                .Select(static mark => (
                    mark.AccountKey, mark.TrustScope,
                    ClientKey: mark.TrustScope == "device" ? mark.ClientKey : null))
                .Distinct();
            foreach (var mark in marks)
            {
                // A mark without scope stays while its account has any trusted entry; 'account'
                // needs an account-scope entry, and 'device' one for the same client key; any
                // other scope is removed. For example, a device mark for key A and client c stays
                // only while (A, c) is trusted.
                var keep = mark.TrustScope switch
                {
                    null => accounts.Contains(mark.AccountKey),
                    "account" => trusted.Contains((mark.AccountKey, null)),
                    "device" => mark.ClientKey is not null &&
                        trusted.Contains((mark.AccountKey, mark.ClientKey)),
                    _ => false,
                };
                if (!keep)
                    await RemoveTrustKeysAsync(
                            mark.AccountKey, mark.TrustScope, mark.ClientKey, cancellationToken)
                        .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A cancellation from the token is swallowed quietly; every other failure, a
            // cancellation not from the token included, is logged, and the reconciliation ends
            // there.
            _logger.LogWarning(
                exception, "Keys put in place by trust could not be checked against the record of trust");
        }
        catch (OperationCanceledException) { }
    }

    // Its own short deadline keeps the trust command bounded.
    private async ValueTask<int> RemoveTrustKeysAsync(
        string accountKey, string scope, string? clientKey, CancellationToken cancellationToken)
    {
        // The deadline counts on _time; the linked source ends the attempt at the deadline or when
        // the caller cancels, whichever comes first.
        using var deadline = new CancellationTokenSource(TrustKeyRemovalTimeout, _time);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, deadline.Token);
        try
        {
            // WaitAsync stops waiting at the linked token even if the removal itself does not stop
            // for it.
            return await Tunnels
                .RemoveTrustKeysAsync(accountKey, scope, clientKey, attempt.Token)
                .AsTask()
                .WaitAsync(attempt.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Timeout or an unreachable SSH service: the record of trust stays changed.
            _logger.LogWarning(
                exception,
                "Keys put in place by trust for account {AccountKey} could not be taken away",
                accountKey[..Math.Min(accountKey.Length, 8)]);
        }
        catch (OperationCanceledException) { }
        // Zero keys is reported after any failure or cancellation.
        return 0;
    }

    /// <summary>
    /// Only queued here; the callers start the flush once _trustChanges is released.
    /// </summary>
    private void QueueTrustChange(string action, TrustEntry entry) =>
        Signaling.QueueTrustChange(
            action, entry.AccountKey, entry.Account, entry.Client, entry.Scope);

    // Nobody can be asked for an owner's connection, so it is refused.
    internal async Task RejectOfferWithoutGrantAsync(SessionId sessionId)
    {
        // The offer is answered false with the same generic refusal the client gets when the PC
        // cannot ask.
        _logger.LogError("Session {SessionId}: the offer of another account has no grant", sessionId);
        await Signaling.AnswerAsync(sessionId, false, "The PC could not ask the person at it.")
            .ConfigureAwait(false);
    }
}
