using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>
/// A scale the host is told to apply to one of its monitors.
/// </summary>
/// <param name="Display">The display being scaled.</param>
/// <param name="Percent">The scale, in hundreds of a percent (<c>10000</c> covers ±100%).</param>
public sealed record DisplayScale(VirtualDisplay Display, int Percent);

/// <summary>
/// The host's display configuration, expressed in its own terms. Two coordinate systems meet
/// here and neither may cross into the protocol: the consumer works in real video pixels; the
/// OS works in the logical space its scaling produces (1600×1000 at 125%). Everything above
/// this interface uses before/after encoders that convert at the edge.
/// </summary>
public interface IDisplayTopology
{
    /// <summary>The candidate paths the OS is handed, in preference order, each with the modes every
    /// monitor would have in it. Only consulted when the cheap <c>QueryConfig</c> readback disagrees
    /// with the current target — see the OS frame's module comment. Maximum three entries: the wanted
    /// configuration, and, when the host is scaled and the session wants the host's real size, a scale-100%
    /// route and the pixel-only fallbacks behind it.</summary>
    ValueTask<StepResult<IReadOnlyList<DisplayPath>>> QueryAsync(CancellationToken cancellationToken);

    /// <summary>
    /// <c>SDC_TOPOLOGY_SUPPLIED</c> alone: save the persisted virtual-only topology. Deliberately
    /// not applying it — on the back of a structural change Windows runs its interaction-triggered
    /// persistence and overwrites whatever was applied; activation makes it boot-reversion-free.
    /// Returns the kernel's NTSTATUS (or the Layer-2 <c>SHARED_PATHS_ARE_PRESENT</c> milestone the
    /// caller escalates on).
    /// </summary>
    ValueTask<StepResult> ApplyVirtualOnlyAsync(
        MonitorLayout layout,
        IReadOnlyList<VirtualDisplay> displays,
        CancellationToken cancellationToken);

    /// <summary>
    /// <c>SDC_USE_SUPPLIED_DISPLAY_CONFIG</c>, no enumeration: reactivate the physical monitor
    /// captured at session setup. Returns the NTSTATUS.
    /// </summary>
    ValueTask<StepResult> ApplyPhysicalAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Session setup only: record the physical monitor's path/mode blob so
    /// <see cref="ApplyPhysicalAsync"/> can reactivate it mid-session with no enumeration. Runs
    /// while the physical monitor is still present; setup picks the primary, else the largest (a
    /// mode is a rate too, so a mono-rate screen is still the "best" capture). <c>Failure</c>
    /// when no eligible monitor is attached.
    /// </summary>
    public ValueTask<StepResult> RecordPhysicalAsync(CancellationToken cancellationToken)
        => ValueTask.FromResult(StepResult.Success);

    /// <summary>
    /// The placard: one clip the host draws itself, a dark frame with the client's name.
    /// Only meaningful in virtual-only; by the time anyone sees it the route has been walked
    /// past the persistence dialog, so the consent race never applies.
    /// </summary>
    public ValueTask<StepResult> ApplyPlacardAsync(VirtualDisplay placard, CancellationToken cancellationToken)
        => ValueTask.FromResult(StepResult.Failure("this topology cannot show a placard"));

    /// <summary>
    /// Toggles per-monitor DPI scaling for the given displays through the Shell's DPI-preference
    /// store, then settles the config with the no-enumeration path restore — the one kind of
    /// configuration change SDC_APPLY accepts without a monitor sleeping. Tolerant per display:
    /// a DWM surface rejects the preference and the node stays as it is.
    /// </summary>
    public ValueTask<StepResult> ApplyScaleAsync(
        IReadOnlyList<DisplayScale> scales,
        CancellationToken cancellationToken)
        => ValueTask.FromResult(StepResult.Failure("this topology cannot scale its monitors"));
}
