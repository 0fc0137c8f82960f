/*
 * Defines the host's stream controller contract. Five required members drive the stream lifecycle
 * and keyframes. Every other member has a default body, so a minimal controller needs no more:
 * source switching fails with a message, cause-aware keyframe and repair requests fall back to a
 * plain keyframe, and input, stall and link notes are ignored.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

public interface IStreamController
{
    ValueTask<StepResult<IReadOnlyList<StartedMonitor>>> StartAsync(StreamStartRequest request, CancellationToken cancellationToken);
    ValueTask<StepResult> PauseAsync(CancellationToken cancellationToken);
    ValueTask<StepResult> ResumeAsync(CancellationToken cancellationToken);
    ValueTask<StepResult> StopAsync(CancellationToken cancellationToken);
    void RequestKeyframe(byte streamId);

    // Whether SwitchSourceAsync can actually retarget the encoder.
    bool CanSwitchSource => false;

    // Retarget the live encoder onto a fresh set of displays without renegotiating the session.
    ValueTask<StepResult<SwitchedStream>> SwitchSourceAsync(StreamStartRequest request, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult<SwitchedStream>.Failure("source switching is unavailable"));

    /// <summary>
    /// The default drops the cause, so a controller that does not track why keyframes are requested
    /// only implements the one-argument overload.
    /// </summary>
    void RequestKeyframe(byte streamId, KeyframeCause cause) => RequestKeyframe(streamId);

    // Answer to a reported gap, decided by whether the client's assembler discarded
    // the lost frame's packets. Discarded means a keyframe is the only way forward.
    void RequestRepair(byte streamId, RepairFlags flags, uint frameId) =>
        RequestKeyframe(streamId);

    /// <summary>
    /// Empty by default, so a controller that does not react to input traffic needs no override.
    /// </summary>
    void NoteInput(SessionMessage message) { }

    // Client says its display froze (in-flight stage overflowed).
    void NoteClientStall(byte streamId) { }

    // One completed link report from the client.
    void ReportLink(LinkReportMessage report) { }

    // Optional features this host implemented and announced at session start.
    // Clients negotiate down against it - an absent host bit means the
    // controller no-ops the request, so callers MUST gate on this before sending.
    HostFeatures Features => HostFeatures.None;
}

/// <summary>
/// Holds everything the controller needs to begin streaming. Callers that omit the trailing
/// parameters get no quality strategy, no client features, and a stream that is neither resizable
/// nor scalable.
/// </summary>
public sealed record StreamStartRequest(
    SessionId SessionId,
    SessionProfile Profile,
    byte Fps,
    uint BitrateKbps,
    MonitorLayout Layout,
    IReadOnlyList<VirtualDisplay> Displays,
    QualityStrategy? Quality = null,
    bool Resizable = false,
    ClientFeatures Features = ClientFeatures.None,
    bool Scalable = false);

// A committed source switch together with the frame id the encoder will use for the forced
// IDR that advertises the new extent.
public readonly record struct SwitchedStream(StartedMonitor Monitor, uint FirstFrameId);
