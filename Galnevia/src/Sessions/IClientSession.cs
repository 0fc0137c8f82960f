/*
 * Gathers what the client window needs from one remote session behind a single type: state,
 * pointer and monitor data, the events that report changes, the yield answer, Windows sign-in and
 * teardown. Input forwarding and devices come from the base interfaces, and disposal comes from
 * IAsyncDisposable. Most of the later members have defaults that mean "not offered": no physical
 * monitors, no peer address, no recording or layouts, no statistics snapshot. The revision
 * overload of SelectPhysicalMonitor selects only when its revision equals that of
 * PhysicalMonitors, so a choice made on a stale list is refused before the plain overload is
 * called.
 */
using System.Net;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Input;
using Galnevia.Client.Redirection;
using Galnevia.Protocol.Session;
using Galnevia.Transport;

namespace Galnevia.Client.Sessions;

/// <summary>
/// A remote session as the window sees it: the lifecycle
/// (<see cref="Current"/>, <see cref="Completion"/>), live monitoring,
/// forwarding of entries, and the teardown. The session services of the
/// hosts implement it, and the window of remote sessions acts on them
/// through this interface, without knowing which of them it has in hand.
/// </summary>
/// <remarks>
/// The forwarding of entries is the abstraction of <see cref="IRemoteInput"/>
/// — it is not typed anew here.
/// </remarks>
internal interface IClientSession : IRemoteInput, ISessionDevices, IAsyncDisposable
{

    /// <summary>The monitors of the remote session, the source monitor first.
    /// </summary>
    IReadOnlyList<StartedMonitor> Monitors { get; }

    /// <summary>How the client reaches the host of the session.</summary>
    ConnectionPath Path { get; }

    /// <summary>The identifier of the session.</summary>
    string SessionId { get; }

    /// <summary>The last report of the lifecycle of the session done.
    /// </summary>
    RemoteSessionStateChange Current { get; }

    /// <summary>The last report of the pointer received, or
    /// <see langword="null"/> before any.</summary>
    PointerState? Pointer { get; }

    /// <summary>The features of the host of the session, or
    /// <see langword="null"/> while they are not known.</summary>
    HostFeatures? Host { get; }

    /// <summary>The last shape of the pointer received, or
    /// <see langword="null"/> before any.</summary>
    PointerShapeMessage? PointerShape { get; }

    /// <summary>A report of the lifecycle: starts, disconnection,
    /// reconnections and endings of the session.</summary>
    event Action<RemoteSessionStateChange>? StateChanged;

    /// <summary>A report of the current network statistics.</summary>
    event Action<RemoteSessionStatistics>? StatisticsUpdated;

    /// <summary>A cursor received from the host: its position and its
    /// visibility.</summary>
    event Action<PointerState>? PointerStateChanged;

    /// <summary>A shape of the pointer received from the host.</summary>
    event Action<PointerShapeMessage>? PointerShapeChanged;

    /// <summary>The host of the session notes a bad quality of the stream.
    /// </summary>
    event Action<StreamStalledMessage>? StreamStalled;

    /// <summary>The host asks which of two sessions of its login must keep
    /// control; answered through <see cref="AnswerYieldAsync"/>.</summary>
    event Action<TimeSpan>? YieldAsked;

    /// <summary>The remote session until its end.</summary>
    Task<RemoteSessionEnd> Completion { get; }

    /// <summary>Answers the question of
    /// <see cref="YieldAsked"/>.</summary>
    Task AnswerYieldAsync(bool yield);

    /// <summary>Signs in to Windows on the host of the session with the
    /// account and its password in UTF-8.</summary>
    Task<WindowsSignInStatus> SignInToWindowsAsync(
        string user,
        byte[] passwordUtf8,
        CancellationToken cancellationToken);

    /// <summary>Orderly teardown, stop signal included, whenever
    /// possible.</summary>
    Task DisconnectAsync();

    /// <summary>The physical monitors the session may choose from; none by
    /// default.</summary>
    MonitorSelectionState PhysicalMonitors => MonitorSelectionState.Empty;

    /// <summary>The physical monitors changed; never raised by default.
    /// </summary>
    event Action? PhysicalMonitorsChanged
    {
        // The default add accessor discards the handler, so a subscription is never stored and the
        // event never fires. An implementation that changes PhysicalMonitors must declare its own
        // accessors for subscribers to hear of it.
        add
        {
        }

        // The remove accessor also does nothing, which matches the discarding add. C# requires
        // both accessors once either is written out, so it cannot be omitted.
        remove
        {
        }
    }

    /// <summary>Selects a physical monitor; whether it was selected.</summary>
    bool SelectPhysicalMonitor(byte monitorId) => false;

    /// <summary>Selects a physical monitor only when
    /// <paramref name="revision"/> is the one of
    /// <see cref="PhysicalMonitors"/>; whether it was selected.</summary>
    bool SelectPhysicalMonitor(byte monitorId, uint revision) =>
        revision == PhysicalMonitors.Revision && SelectPhysicalMonitor(monitorId);

    /// <summary>The address of the live peer, or <see langword="null"/>.
    /// </summary>
    IPAddress? LivePeer => null;

    /// <summary>The diagnostic recording of the session, or
    /// <see langword="null"/>.</summary>
    ClientDiagnosticRecording? DiagnosticRecording => null;

    /// <summary>The keyboard layouts kept in step with the host, or
    /// <see langword="null"/>.</summary>
    KeyboardLayoutSync? KeyboardLayouts => null;

    /// <summary>The pointer motion of the client, or
    /// <see langword="null"/>.</summary>
    ClientPointerMotion? PointerMotion => null;

    /// <summary>False unless the session service says otherwise.</summary>
    bool ByTrust => false;

    /// <summary>The statistics of the session now, or
    /// <see langword="null"/> where the service keeps none.</summary>
    RemoteSessionStatistics? SnapshotStatistics() => null;
}
