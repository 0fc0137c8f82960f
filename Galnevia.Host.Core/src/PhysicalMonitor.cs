using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>
/// The mutable identity of a monitor driven from its physical position. A monitor moving to
/// different physical coordinates moves its serial-derived display id with it, rather than
/// looking up an older mapping.
/// </summary>
/// <param name="AdapterLuid">The adapter's 64-bit LUID, the owning adapter's stable identity.</param>
/// <param name="TargetId">The stable per-adapter target ordinal within a monitor topology.</param>
/// <param name="DeviceName">The GDI device name, such as <c>\\.\DISPLAY1</c>.</param>
/// <param name="X">The monitor's X coordinate in the compositor logical virtual desktop.</param>
/// <param name="Y">The monitor's Y coordinate in the compositor logical virtual desktop.</param>
/// <param name="Width">The monitor's compositor logical width; never the guest's HiDPI-aware replayed width.</param>
/// <param name="Height">The monitor's compositor logical height.</param>
/// <param name="RefreshHz">The monitor's refresh rate in whole hertz.</param>
/// <param name="Primary">True for the primary monitor.</param>
/// <param name="Rotated">True when the monitor is rotated.</param>
public sealed record PhysicalMonitor(
    long AdapterLuid, uint TargetId, string DeviceName, int X, int Y, int Width, int Height, int RefreshHz, bool Primary, bool Rotated)
{
    /// <summary>The protocol description announced at SESSION_READY.</summary>
    public HostMonitor ToHostMonitor() => new(Width, Height, RefreshHz, X, Y, Primary);
}

/// <summary>
/// The placard's content: the client's name, and how long the client has been connected. The
/// renderer owns how this is spelled and drawn; nothing here carries pixels or strings meant
/// for a mode line.
/// </summary>
public sealed record PlacardContent(string ClientName, DateTimeOffset Since);

/// <summary>
/// The host's callbacks into the state machine, which is the sole owner of that state. Every
/// method is invokable from any thread at any time — the two pump threads, the hook threads, the
/// watchdog — and implementations must queue rather than act.
/// </summary>
public interface ISessionEventSink
{
    /// <summary>
    /// Admits a remote client asking to connect; closing it on canonical <c>vmName</c>
    /// disagreement, a loopback-mode mismatch, cross-family disagreement, or a local reservation
    /// conflict. No other connect-time identity or capability check exists in v1.
    /// </summary>
    void OnRemoteConnect(RemoteSessionRequest request);

    /// <summary>Tears the remote client's session down.</summary>
    void OnRemoteDisconnect(SessionId sessionId, EndReason reason = EndReason.ClientRequested);

    /// <summary>The single remote-to-local privacy edge for one authoritative span-owner observation.</summary>
    void OnPhysicalInput(PhysicalInputObservation observation);

    /// <summary>The desktop the stream captures has gone away.</summary>
    void OnSessionLocked();

    /// <summary>The desktop is back.</summary>
    void OnSessionUnlocked();

    /// <summary>
    /// A console arrival or removal retargets the capture and atomically settles the reconciled routing
    /// commit epoch. The callback cannot know whether the removed session was current, but the epoch is
    /// unconditional and no host remains in partial commit.
    /// </summary>
    void OnConsoleSessionChanged();

    /// <summary>
    /// The capture died and could not be reacquired. The owner gets failure details and the stream stops;
    /// any loss of capture in the card frame tears the whole stream down.
    /// </summary>
    void OnStreamFailed(string error);

    /// <summary>A <see cref="StreamTargetKind.Virtual"/> sizing event on the wire; see the protocol module header.</summary>
    /// <param name="monitor">The monitor that changed.</param>
    void OnStreamResized(StartedMonitor monitor);

    /// <summary>Absolute pointer effective state while the stream is the active delivery target.</summary>
    void OnPointerStateChanged(PointerState pointer);

    /// <summary>
    /// STREAM_SCALED, the one sizing fact the monitor-descriptor tier carries (see
    /// <see cref="StreamScaledMessage"/>). The post-crop frame's <c>ffmpeg</c> scale is applied;
    /// delivering a DIFFERENT scale forces the fresh-forward sessionless switch to it, because an
    /// in-place switch cannot change the dimensions the encoder already opened. Field-sliced
    /// tolerant toward v1; one source SDR frame, encoded once.
    /// </summary>
    /// <param name="picture">The picture that changed.</param>
    public void OnStreamScaled(StartedMonitor picture) { }

    /// <summary>
    /// STREAM_STALLED: no product on a card frame from its target for the CURRENT stall report's
    /// age. Real product and client input both buy a fresh independent report; a retained cached
    /// product is epoch context and does not. Neither confers target-alive authority. The delivery
    /// owner freezes picture-dependent output, delayed runtime release, and production compatibility
    /// until withdrawal or terminal far pairwise decay. An empty/current-looking frame does not clear
    /// the local freeze; teardown/release is separate from and may retain the apparent picture.
    /// </summary>
    /// <param name="stall">The stall that changed.</param>
    public void OnStreamStalled(StreamStalledMessage stall) { }

    /// <summary>Absolute non-activating pointer shape mutation for the in-progress guest session.</summary>
    public void OnPointerShapeChanged(PointerShapeMessage shape) { }
}
