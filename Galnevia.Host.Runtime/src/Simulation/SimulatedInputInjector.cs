/*
 * Stands in for input injection by recording each call, in order, as an InjectedInput under a
 * lock. Injected is raised only after the lock is released. ConfigureAsync stores the layout that
 * PointerAbsolute checks against; absolute moves to a monitor outside that layout are refused and
 * not recorded. Every other injection is always accepted. Pointer yielding and InputHeld are plain
 * state that tests set and read back.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>One input event as the simulated injector recorded it.</summary>
public sealed record InjectedInput(InjectedInputKind Kind) {
	/// <summary>The character, for text.</summary>
	public string? Text { get; init; }

	/// <summary>The scan code, for keys.</summary>
	public ushort ScanCode { get; init; }

	/// <summary>Whether the key is extended.</summary>
	public bool Extended { get; init; }

	/// <summary>Whether the key is released; false for pressed.</summary>
	public bool Up { get; init; }

	/// <summary>The monitor, for absolute pointers.</summary>
	public byte MonitorId { get; init; }

	/// <summary>The horizontal position, for pointers.</summary>
	public int X { get; init; }

	/// <summary>The vertical position, for pointers.</summary>
	public int Y { get; init; }

	/// <summary>The button, for button events.</summary>
	public PointerButton Button { get; init; }

	/// <summary>Whether the button is pressed; false for released.</summary>
	public bool Down { get; init; }

	/// <summary>The wheel rotation, for wheel events.</summary>
	public short Delta { get; init; }

	/// <summary>Whether the wheel moved horizontally.</summary>
	public bool Horizontal { get; init; }
}

/// <summary>
/// An input injector which records everything it receives instead of driving a guest.
/// A test can wire <see cref="Injected" /> to an echo to play a guest.
/// </summary>
public sealed class SimulatedInputInjector : IInputInjector {
	private readonly object _gate = new();
	private readonly List<InjectedInput> _events = [];
	private MonitorLayout? _layout;
	private int _configurations;

	/// <summary>Raised for every event after it is recorded.</summary>
	public event Action<InjectedInput>? Injected;

	/// <summary>Everything injected, in order.</summary>
	public IReadOnlyList<InjectedInput> Events { get { lock (_gate) return [.. _events]; } }

	/// <summary>The layout the guest's coordinate space was built from.</summary>
	public MonitorLayout? Layout { get { lock (_gate) return _layout; } }

	/// <summary>How often the injector was configured.</summary>
	public int Configurations { get { lock (_gate) return _configurations; } }

	/// <summary>Forgets recorded events; the configuration is kept.</summary>
	public void Clear() {
		// Only the events are forgotten. The layout and the configuration count stay, so
		// PointerAbsolute keeps accepting the same monitors.
		lock (_gate) _events.Clear();
	}

	/// <summary>Records the configuration.</summary>
	public ValueTask<StepResult> ConfigureAsync(MonitorLayout layout, IReadOnlyList<VirtualDisplay> displays, CancellationToken cancellationToken) {
		lock (_gate) {
			_layout = layout;
			// Every call is counted, including repeats with the same layout.
			_configurations++;
		}
		return ValueTask.FromResult(StepResult.Success);
	}

	/// <inheritdoc />
	public bool Text(string text) => Record(new InjectedInput(InjectedInputKind.Text) { Text = text });

	/// <inheritdoc />
	public bool Key(ushort scanCode, KeyFlags flags) => Record(new InjectedInput(InjectedInputKind.Key) {
		ScanCode = scanCode, Extended = (flags & KeyFlags.Extended) != 0, Up = (flags & KeyFlags.Up) != 0,
	});

	/// <inheritdoc />
	public bool PointerAbsolute(byte monitorId, ushort x, ushort y) {
		// The layout is read once through the locking property. With monitors 0 and 1 configured,
		// monitor 2 returns false and nothing is recorded. Before any ConfigureAsync, every
		// absolute move is refused.
		var layout = Layout;
		if (layout is null || !layout.Monitors.Any(m => m.Id == monitorId))
			return false;
		// The ushort coordinates are widened into the int fields. Relative moves reuse X and Y to
		// hold dx and dy.
		return Record(new InjectedInput(InjectedInputKind.PointerAbsolute) { MonitorId = monitorId, X = x, Y = y });
	}

	/// <inheritdoc />
	public bool PointerRelative(short dx, short dy) => Record(new InjectedInput(InjectedInputKind.PointerRelative) { X = dx, Y = dy });

	/// <inheritdoc />
	public bool Button(PointerButton button, bool down) => Record(new InjectedInput(InjectedInputKind.Button) { Button = button, Down = down });

	/// <inheritdoc />
	public bool Wheel(short delta, bool horizontal) => Record(new InjectedInput(InjectedInputKind.Wheel) { Delta = delta, Horizontal = horizontal });

	/// <inheritdoc />
	public void ReleaseAll() => Record(new InjectedInput(InjectedInputKind.ReleaseAll));

	/// <summary>The guest the pointer was last yielded to.</summary>
	public string? YieldsPointerTo { get; private set; }

	/// <summary>Whether the yield applies while the guest's reports are overdue.</summary>
	public bool YieldsPointerWhenBlind { get; private set; }

	/// <inheritdoc />
	public void YieldPointer(string? guest, bool whenBlind = true) {
		// Only the latest call is remembered, and recording of injected events does not depend on
		// it.
		YieldsPointerTo = guest;
		YieldsPointerWhenBlind = whenBlind;
	}

	/// <summary>The pretense: whether the simulated host believes its user is at the keyboard.</summary>
	public bool InputHeld { get; set; }

	private bool Record(InjectedInput input) {
		lock (_gate)
			_events.Add(input);
		// The handler runs after the lock is released, so a slow handler does not hold up other
		// recording threads, and it already finds its event in Events.
		Injected?.Invoke(input);
		// This always returns true. The only refusal happens in PointerAbsolute, before Record is
		// reached.
		return true;
	}
}
