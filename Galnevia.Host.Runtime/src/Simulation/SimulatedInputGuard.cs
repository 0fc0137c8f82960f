/*
 * Lets tests push physical-input observations into the session's event sink, stamped with
 * Stopwatch time, as a hook thread would report them. The mode set by SetModeAsync gates
 * reporting: while it is Off, simulated input is dropped and the methods return false. Any other
 * mode forwards the observation.
 */
using System.Diagnostics;
using Galnevia.Host.Core;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// Simulates the host's input guard: it lets a test produce the observation a hook
/// thread works out, without any input devices.
/// </summary>
public sealed class SimulatedInputGuard : IInputGuard {
	private readonly ISessionEventSink _events;
	private volatile InputGuardMode _mode;

	/// <summary>Binds the simulation to the session loop.</summary>
	public SimulatedInputGuard(ISessionEventSink events) {
		_events = events ?? throw new ArgumentNullException(nameof(events));
	}

	/// <summary>The current mode.</summary>
	public InputGuardMode Mode => _mode;

	/// <summary>Switches the mode.</summary>
	public ValueTask<StepResult> SetModeAsync(InputGuardMode mode, CancellationToken cancellationToken) {
		_mode = mode;
		return ValueTask.FromResult(StepResult.Success);
	}

	/// <summary>Simulates a genuine key press; false when the guard is off.</summary>
	public bool SimulateKeyPress(int virtualKey = 0) =>
		Report(PhysicalInputObservation.Key(true, Now(), virtualKey));

	/// <summary>Simulates physical pointer movement; false when the guard is off.</summary>
	public bool SimulatePointerMove(int dx, int dy) =>
		Report(PhysicalInputObservation.Move(dx, dy, Now()));

	/// <summary>
	/// Measuring elapsed time from timestamp zero gives the raw monotonic Stopwatch clock as a
	/// TimeSpan, which is comparable only with other readings from this clock.
	/// </summary>
	private static TimeSpan Now() => Stopwatch.GetElapsedTime(0);

	private bool Report(PhysicalInputObservation observation) {
		if (_mode == InputGuardMode.Off)
			return false;
		_events.OnPhysicalInput(observation);
		return true;
	}
}
