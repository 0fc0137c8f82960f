/*
 * Wraps a connected remote session and its signalling link as one client session object.
 * ConnectAsync opens the signalling link first, builds session parameters from the connect plan,
 * and then connects the remote session over that link. The constructor re-raises the session's
 * events through this object's own events and stamps the plan's mode onto every statistics value.
 * Input, monitor, device and sign-in calls pass straight through to the remote session. The object
 * owns the signalling link, the session and the clipboard bridge, and it releases them once, in
 * reverse order of creation.
 */
using System.Net;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Input;
using Galnevia.Client.Layout;
using Galnevia.Client.Redirection;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using Galnevia.Transport.Clipboard;

namespace Galnevia.Client.Sessions;

/// <summary>
/// The client side of an outgoing session, built on the client core library. Which kind it is comes from the
/// connection plan it was opened with.
/// </summary>
internal sealed class CoreClientSession : IClientSession, IRemoteInput, ISessionDevices, IAsyncDisposable
{
    private readonly RemoteSession _session;
    private readonly ClientSignaling _signaling;
    private readonly ClipboardBridge? _clipboard;
    /// <summary>
    /// Mode taken from the connect plan; it is copied onto every statistics value this class hands
    /// out and replaces whatever Mode the session set.
    /// </summary>
    private readonly SessionMode _mode;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call; any later call sees 1 and returns without doing
    /// anything.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Stays 0 until the host reports that it cannot redirect devices, then becomes 1; nothing sets
    /// it back.
    /// </summary>
    private int _hostKnowsNoDevices;

    private CoreClientSession(RemoteSession session, ClientSignaling signaling, ISystemClipboard? clipboard, SessionMode mode)
    {
        _session = session;
        _signaling = signaling;
        _mode = mode;
        // No bridge is made without a system clipboard, and disposal then skips it through the
        // null-conditional call.
        _clipboard = clipboard is null ? null : new ClipboardBridge(session, clipboard);

        // Each handler reads this object's event when it runs, so subscribers added after
        // construction still get the session's events; with no subscriber the event is dropped.
        _session.StateChanged += change => StateChanged?.Invoke(change);
        _session.StatisticsUpdated += statistics => StatisticsUpdated?.Invoke(statistics with { Mode = _mode });
        _session.PointerStateChanged += pointer => PointerStateChanged?.Invoke(pointer);
        _session.PointerShapeChanged += shape => PointerShapeChanged?.Invoke(shape);
        _session.StreamStalled += stall => StreamStalled?.Invoke(stall);
        _session.PhysicalMonitorsChanged += () => PhysicalMonitorsChanged?.Invoke();
        _session.YieldAsked += wait =>
        {
            // The delegate is copied once so the null check and the call see the same subscribers;
            // if nobody listens, the request is answered with yield at once and the returned task
            // is not awaited.
            var asked = YieldAsked;
            if (asked is not null)
                asked(wait);
            else
                _ = _session.AnswerYieldAsync(@yield: true);
        };

        // Device events are forwarded the same way, and ForwardDeviceEvents also keeps the
        // unsupported-devices flag.
        ForwardDeviceEvents();
    }

    public event Action<RemoteSessionStateChange>? StateChanged;

    public event Action<RemoteSessionStatistics>? StatisticsUpdated;

    public RemoteSessionStatistics SnapshotStatistics()
        => _session.SnapshotStatistics() with { Mode = _mode };

    public event Action<PointerState>? PointerStateChanged;

    public event Action<PointerShapeMessage>? PointerShapeChanged;

    public event Action<StreamStalledMessage>? StreamStalled;

    public MonitorSelectionState PhysicalMonitors => _session.PhysicalMonitors;

    public event Action? PhysicalMonitorsChanged;

    public bool SelectPhysicalMonitor(byte monitorId) => _session.SelectPhysicalMonitor(monitorId);

    public bool SelectPhysicalMonitor(byte monitorId, uint revision)
        => _session.SelectPhysicalMonitor(monitorId, revision);

    public event Action<TimeSpan>? YieldAsked;

    public PointerState? Pointer => _session.PointerKnown ? _session.Pointer : null;

    public HostFeatures? Host => _session.Host;

    public ClientDiagnosticRecording DiagnosticRecording => _session.DiagnosticRecording;

    public KeyboardLayoutSync KeyboardLayouts => _session.KeyboardLayouts;

    public ClientPointerMotion PointerMotion => _session.PointerMotion;

    public PointerShapeMessage? PointerShape => _session.PointerShape;

    public IReadOnlyList<StartedMonitor> Monitors => _session.Monitors;

    public ConnectionPath Path => _session.Path;

    public IPAddress? LivePeer => _session.LivePeer;

    public string SessionId => _session.SessionId.ToString();

    /// <summary>
    /// A new value is built on each read from the session's current state, reason and reason text.
    /// </summary>
    public RemoteSessionStateChange Current => new(_session.State, _session.Reason, _session.ReasonText);

    public Task<RemoteSessionEnd> Completion => _session.Completion;

    public bool ByTrust => _session.ByTrust;

    public static async Task<CoreClientSession> ConnectAsync(
        Uri serverUrl, IAccessTokenProvider tokens, ClientIdentity identity, string clientName, string deviceId,
        ConnectPlan plan, IFrameSink sink, CancellationToken cancellationToken,
        RemoteSessionOptions? options = null, DeviceRedirectionOptions? devices = null,
        ISystemClipboard? clipboard = null, string? thisDevice = null,
        IKeyboardLayoutSource? keyboard = null)
    {
        // Declared outside the try so the catch can close the signalling link if a later step
        // fails; it stays null if that connect itself throws.
        ClientSignaling? signaling = null;
        try
        {
            signaling = await ClientSignaling.ConnectAsync(serverUrl, tokens, identity.PublicKey, clientName,
                new ClientSignalingOptions { ThisDevice = thisDevice }, cancellationToken)
                .ConfigureAwait(false);

            // The clipboard flag only records whether a system clipboard was given; the trace
            // callback comes from the options and is null when no options were passed.
            var parameters = ParametersFor(plan, devices, clipboard is not null, keyboard, options?.SessionTrace);

            // A missing options object is replaced by defaults here, after ParametersFor has
            // already received a null trace for it.
            var remote = await RemoteSession
                .ConnectAsync(signaling, identity, deviceId, parameters, sink, options ?? new RemoteSessionOptions(), cancellationToken)
                .ConfigureAwait(false);

            // From here the new object owns the signalling link and closes it in DisposeAsync.
            return new CoreClientSession(remote, signaling, clipboard, plan.Mode);
        }
        catch
        {
            // Closes the link opened above and then rethrows the original exception, so the caller
            // sees why the connect failed.
            if (signaling is not null)
                await signaling.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public void SendKey(ushort scanCode, bool extended, bool up) => _session.SendKey(scanCode, extended, up);

    public void SendKeyboardIndicators(LockKeys known, LockKeys on) => _session.SendKeyboardIndicators(known, on);

    public void SendText(string text) => _session.SendText(text);

    public void SendPointerAbs(byte monitorId, ushort x, ushort y) => _session.SendPointerAbs(monitorId, x, y);

    public void SendPointerRel(short dx, short dy) => _session.SendPointerRel(dx, dy);

    public void SendButton(PointerButton button, bool down) => _session.SendButton(button, down);

    public void SendButtonAt(byte monitorId, ushort x, ushort y, PointerButton button, bool down)
        => _session.SendButtonAt(monitorId, x, y, button, down);

    public void SendWheel(short delta, bool horizontal) => _session.SendWheel(delta, horizontal);

    public void SendSas() => _session.SendSas();

    public Task DisconnectAsync() => _session.DisconnectAsync();

    public Task AnswerYieldAsync(bool @yield) => _session.AnswerYieldAsync(@yield);

    public Task<WindowsSignInStatus> SignInToWindowsAsync(string user, byte[] passwordUtf8, CancellationToken cancellationToken)
        => _session.SignInToWindowsAsync(user, passwordUtf8, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the old value, so only the first of any number of repeated or
        // concurrent calls gets past this check.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Released in reverse order of creation: first the clipboard bridge built over the
        // session, then the session, then the signalling link the session was connected through.
        _clipboard?.Dispose();

        await _session.DisposeAsync().ConfigureAwait(false);
        await _signaling.DisposeAsync().ConfigureAwait(false);
    }

    internal static SessionParameters ParametersFor(
        ConnectPlan plan, DeviceRedirectionOptions? devices, bool clipboard, IKeyboardLayoutSource? keyboard,
        Action<string>? trace)
    {
        // The plan is resolved first, so layout, frame rate, quality, scales and mode all come
        // from the resolved plan rather than the one passed in.
        plan = SpeedResolution.ForSession(plan, trace);
        // The plan's quality is sent as the quality strategy the session asks for; the profile
        // and the 8000 value are the same for every plan.
        return new SessionParameters(plan.Layout, SessionProfile.Work, plan.Fps, 8000, devices,
            Quality: plan.Quality)
        {
            Clipboard = clipboard,
            Mode = plan.Mode,
            Scales = plan.Scales,
            Keyboard = keyboard,
        };
    }

    public event Action<DeviceStatus>? DeviceStatusChanged;

    public event Action<DeviceOccupantResult>? DeviceOccupantRequestEnded;

    public event Action<string>? DeviceRedirectionUnsupported;

    public IReadOnlyList<DeviceStatus> Devices => _session.Devices;

    public DevicesReport DeviceReport => _session.GetDeviceStatistics().Outcomes;

    /// <summary>
    /// Written and read through Volatile so that a read on any thread sees the flag once the host's
    /// note has arrived.
    /// </summary>
    public bool HostKnowsNoDevices => Volatile.Read(ref _hostKnowsNoDevices) != 0;

    public bool CloseDevice(byte redirectId) => _session.CloseDevice(redirectId);

    public bool CloseDeviceOccupant(byte redirectId, uint token, bool force)
        => _session.CloseDeviceOccupant(redirectId, token, force);

    private void ForwardDeviceEvents()
    {
        _session.DeviceStatusChanged += status => DeviceStatusChanged?.Invoke(status);
        _session.DeviceOccupantRequestEnded += result => DeviceOccupantRequestEnded?.Invoke(result);

        // The host cannot redirect devices: record that and pass the note on.
        _session.DeviceRedirectionUnsupported += text =>
        {
            // The flag is set before subscribers are told, so a handler that reads
            // HostKnowsNoDevices already sees true.
            Volatile.Write(ref _hostKnowsNoDevices, 1);
            DeviceRedirectionUnsupported?.Invoke(text);
        };
    }
}
