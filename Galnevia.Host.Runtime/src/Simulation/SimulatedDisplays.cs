/*
 * Keeps virtual display creation and removal in memory for tests. CreateAsync builds one display
 * per monitor of a layout and stores the list and the layout together. RemoveAllAsync clears both,
 * and each call is tallied for assertions. Current and Layout are read under the same lock that
 * writes them, so a reader sees a list and a layout from the same call.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// Simulates k virtual displays of the Virtual Display Driver.
/// Idempotent as its contract demands; counts its calls for assertions.
/// </summary>
public sealed class SimulatedDisplays : IVirtualDisplayController {
	private readonly object _gate = new();
	/// <summary>
	/// This list is replaced as a whole and never changed in place, so a list already handed out by
	/// Current stays as it was.
	/// </summary>
	private IReadOnlyList<VirtualDisplay> _displays = [];
	private MonitorLayout? _layout;
	/// <summary>
	/// Target ids keep rising across creations and removal does not reset them: two creations of
	/// two monitors give 100 and 101, then 102 and 103.
	/// </summary>
	private uint _nextTargetId = 100;
	private int _created;
	private int _removed;

	/// <summary>The displays the last creation produced.</summary>
	public IReadOnlyList<VirtualDisplay> Current { get { lock (_gate) return _displays; } }

	/// <summary>The layout the displays were created to serve.</summary>
	public MonitorLayout? Layout { get { lock (_gate) return _layout; } }

	/// <summary>How often displays were created.</summary>
	public int CreateCalls => Volatile.Read(ref _created);

	/// <summary>How often displays were removed.</summary>
	public int RemoveCalls => Volatile.Read(ref _removed);

	/// <summary>Simulated displays need no keep-alive.</summary>
	public TimeSpan? KeepAliveInterval => null;

	/// <summary>Creates one simulated display per monitor.</summary>
	public ValueTask<StepResult<IReadOnlyList<VirtualDisplay>>> CreateAsync(MonitorLayout layout, CancellationToken cancellationToken) {
		ArgumentNullException.ThrowIfNull(layout);
		// The call is counted before the lock is taken, whatever the layout holds.
		Interlocked.Increment(ref _created);
		lock (_gate) {
			var displays = new List<VirtualDisplay>(layout.Count);
			// Each display takes its monitor's id, adapter LUID 1 and the next target id. Monitor
			// 2, for example, gets a device name ending in DISPLAY12.
			foreach (var monitor in layout.Monitors)
				displays.Add(new VirtualDisplay(monitor.Id, AdapterLuid: 1, _nextTargetId++,
					DeviceName: $"\\\\.\\DISPLAY{monitor.Id + 10}"));
			_displays = displays;
			_layout = layout;
			return ValueTask.FromResult(StepResult.From<IReadOnlyList<VirtualDisplay>>(displays));
		}
	}

	/// <summary>Removes all displays.</summary>
	public ValueTask<StepResult> RemoveAllAsync(CancellationToken cancellationToken) {
		Interlocked.Increment(ref _removed);
		lock (_gate) {
			_displays = [];
			_layout = null;
		}
		return ValueTask.FromResult(StepResult.Success);
	}

	/// <summary>A no-op; there is nothing to keep alive.</summary>
	public void KeepAlive() { }
}
