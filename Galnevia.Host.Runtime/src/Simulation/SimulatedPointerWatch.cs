/*
 * Holds one pointer state under a lock and forwards changes to the session's event sink only while
 * started. Start reports the stored state at once, so the sink has a baseline. Simulate updates
 * the stored state even while stopped, so a later Start reports the latest state.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// Simulates the host's pointer watch: it lets a test produce the pointer states a
/// hook or a poll would observe, without any input devices.
/// </summary>
public sealed class SimulatedPointerWatch : IPointerWatch {
	private readonly ISessionEventSink _events;
	private readonly object _gate = new();
	private PointerState _pointer = new(Shown: true, MonitorId: 0, X: 0, Y: 0);
	private bool _started;
	private int _starts;
	private int _stops;

	/// <summary>Binds the simulation to the session loop.</summary>
	public SimulatedPointerWatch(ISessionEventSink events) {
		_events = events ?? throw new ArgumentNullException(nameof(events));
	}

	/// <summary>True between <see cref="Start" /> and <see cref="Stop" />.</summary>
	public bool IsStarted { get { lock (_gate) return _started; } }

	/// <summary>How often watching was started.</summary>
	public int StartCalls => Volatile.Read(ref _starts);

	/// <summary>How often watching was stopped.</summary>
	public int StopCalls => Volatile.Read(ref _stops);

	/// <summary>The pointer the watch last observed or reported.</summary>
	public PointerState Current { get { lock (_gate) return _pointer; } }

	/// <summary>Begins watching; reports the pointer's current state first.</summary>
	public void Start() {
		lock (_gate) {
			_starts++;
			_started = true;
			// The state is reported inside the lock, so a concurrent Simulate cannot report a
			// newer state ahead of this baseline.
			_events.OnPointerStateChanged(_pointer);
		}
	}

	/// <summary>Stops watching; simulates no further observations.</summary>
	public void Stop() {
		lock (_gate) {
			_stops++;
			_started = false;
		}
	}

	/// <summary>
	/// Simulates an observed pointer state; false when the watch is not started.
	/// A state equal to the known one is not reported again.
	/// </summary>
	public bool Simulate(PointerState pointer) {
		lock (_gate) {
			// Record equality compares every field. A repeated state returns whether the watch is
			// started, so it reads as accepted without a second report.
			if (_pointer == pointer)
				return _started;
			_pointer = pointer;
			// While stopped, the new state is kept but not reported. For example, a Simulate
			// before Start returns false, and Start then reports that state.
			if (!_started)
				return false;
			_events.OnPointerStateChanged(pointer);
			return true;
		}
	}
}
