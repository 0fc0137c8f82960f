/*
 * Builds a topology from the state of SimulatedDisplays. QueryAsync always reports one physical
 * 1920x1080 display, then one virtual path for each current display, and a single virtual-only
 * flag decides which side is active and primary. ApplyVirtualOnlyAsync sets the flag only while
 * displays exist, ApplyScaleAsync requires the flag, and ApplyPhysicalAsync clears it. Tests must
 * therefore create displays, switch to virtual-only, and only then apply scales.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// Simulates the host's display topology, tracking what the last application claimed.
/// </summary>
public sealed class SimulatedTopology : IDisplayTopology {
	private readonly SimulatedDisplays _displays;
	private volatile bool _virtualOnly;
	/// <summary>
	/// Each scale application swaps in a new dictionary rather than changing this one, so a reader
	/// of Scales never sees a half-filled map.
	/// </summary>
	private volatile IReadOnlyDictionary<byte, int> _scales = new Dictionary<byte, int>();

	/// <summary>Wraps a display simulation.</summary>
	public SimulatedTopology(SimulatedDisplays displays) {
		_displays = displays ?? throw new ArgumentNullException(nameof(displays));
	}

	/// <summary>True when a virtual-only application is in effect.</summary>
	public bool IsVirtualOnly => _virtualOnly;

	/// <summary>The current topology.</summary>
	public ValueTask<StepResult<IReadOnlyList<DisplayPath>>> QueryAsync(CancellationToken cancellationToken) {
		// The flag is read once so that the physical and virtual paths agree about which side is
		// active, even if another thread switches it meanwhile.
		var virtualOnly = _virtualOnly;
		var layout = _displays.Layout;
		var paths = new List<DisplayPath> {
			// The host's own physical display.
			new(AdapterLuid: 0, TargetId: 1, DeviceName: @"\\.\DISPLAY1", FriendlyName: "Simulated monitor",
				Kind: DisplayPathKind.Physical, Active: !virtualOnly, X: 0, Y: 0,
				Width: 1920, Height: 1080, RefreshHz: 60, Primary: !virtualOnly),
		};
		foreach (var display in _displays.Current) {
			// The descriptor is looked up by monitor id. If the layout is null or lacks that
			// monitor, position, size and refresh fall back to zero and the path is never primary.
			var descriptor = layout?.Monitors.FirstOrDefault(m => m.Id == display.MonitorId);
			paths.Add(new DisplayPath(display.AdapterLuid, display.TargetId, display.DeviceName,
				FriendlyName: $"Virtual display {display.MonitorId}", DisplayPathKind.Virtual, Active: virtualOnly,
				X: descriptor?.X ?? 0, Y: descriptor?.Y ?? 0,
				Width: descriptor?.Width ?? 0, Height: descriptor?.Height ?? 0,
				RefreshHz: descriptor?.RefreshHz ?? 0, Primary: virtualOnly && (descriptor?.Primary ?? false)));
		}
		return ValueTask.FromResult(StepResult.From<IReadOnlyList<DisplayPath>>(paths));
	}

	/// <summary>Simulates the atomic virtual-only switch.</summary>
	public ValueTask<StepResult> ApplyVirtualOnlyAsync(MonitorLayout layout, IReadOnlyList<VirtualDisplay> displays, CancellationToken cancellationToken) {
		// The switch fails while no display exists, such as before CreateAsync or after
		// RemoveAllAsync.
		if (_displays.Current.Count == 0) return ValueTask.FromResult(StepResult.Failure("there are no virtual displays"));
		_virtualOnly = true;
		return ValueTask.FromResult(StepResult.Success);
	}

	/// <summary>What the last scale application set, per monitor, in percent.</summary>
	public IReadOnlyDictionary<byte, int> Scales => _scales;

	/// <summary>
	/// Simulates setting per-monitor scale, keeping the last request.
	/// </summary>
	public ValueTask<StepResult> ApplyScaleAsync(IReadOnlyList<DisplayScale> scales, CancellationToken cancellationToken) {
		if (!_virtualOnly)
			return ValueTask.FromResult(StepResult.Failure("the virtual displays are not on"));
		// A duplicate MonitorId among the scales makes ToDictionary throw, and the previous map is
		// then kept.
		_scales = scales.ToDictionary(scale => scale.Display.MonitorId, scale => scale.Percent);
		return ValueTask.FromResult(StepResult.Success);
	}

	/// <summary>Simulates leaving virtual-only.</summary>
	public ValueTask<StepResult> ApplyPhysicalAsync(CancellationToken cancellationToken) {
		_virtualOnly = false;
		return ValueTask.FromResult(StepResult.Success);
	}
}
