/*
 * Turns local keyboard, pointer, wheel and text events into calls on IRemoteInput, with one lock
 * guarding the shared bookkeeping. Keys pass through Key, which records what is down in press
 * order and pulls out the three Ctrl+Alt+Shift shortcuts, raising their events outside the lock;
 * ReleaseAll later uses that record to send the ups. Absolute pointer moves are rate-limited by a
 * one-shot timer whose FlushPointer also runs before every button and wheel step. Setting
 * ChangingMonitor or Relative drops the remembered position, and during a monitor switch held keys
 * and buttons are tracked apart until their release arrives.
 */
using System.Diagnostics;

using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>The capture and the wire, joined.</summary>
/// <remarks>
/// Some key presses are shortcuts rather than input for the guest: Ctrl+Alt+Shift+Q ends the session, Ctrl+Alt+Shift+M toggles the capture and
/// Ctrl+Alt+Shift+I asks for advice. They are acted on when their key goes down, and the matching up is swallowed.
///
/// Pointer motion is coalesced to one send per <see cref="PointerCadence"/>; the latest position is always sent eventually. Clicks and wheel
/// steps flush the pending position first, so order is preserved.
/// </remarks>
public sealed class SessionInput
{
	// Distinct keys rather than VKs because the generic ones cannot say which Ctrl or Alt is held.
	private const int LeftControl = 0x1d;
	private const int LeftAlt = 0x38;
	private const int LeftShift = 0x2a;
	private const int RightShift = 0x36;

	/// <summary>
	/// Bit added to a scan code to form a key id, as KeyTransition.Id does; ControlDown and AltDown
	/// use it to find the right-hand Ctrl and Alt.
	/// </summary>
	private const int Extended = 256;

	/// <summary>
	/// Virtual key codes are compared only to spot shortcuts; SendKey receives just the scan code
	/// and extension.
	/// </summary>
	private const int VirtualKeyQ = 0x51;
	private const int VirtualKeyM = 0x4d;
	private const int VirtualKeyI = 0x49;

	private readonly IRemoteInput _remote;
	/// <summary>
	/// Guards the sets, the button flags and the pointer fields; the volatile flags are also read
	/// without it for a quick early exit.
	/// </summary>
	private readonly object _gate = new();
	/// <summary>
	/// Ids in the order they went down, each once, since an id is appended only when _pressed.Add
	/// succeeds; ReleaseAll sends ups in reverse of this order.
	/// </summary>
	private readonly List<int> _pressOrder = new();
	private readonly HashSet<int> _pressed = new();
	/// <summary>
	/// Ids of shortcut letters whose down was consumed; their auto-repeated downs are dropped, and
	/// the matching up is dropped and removes the id.
	/// </summary>
	private readonly HashSet<int> _swallowedUps = new();
	/// <summary>
	/// One flag per PointerButton value below five, set by Button and read by ReleaseAll to send
	/// ups for what is still down.
	/// </summary>
	private readonly bool[] _buttons = new bool[5];

	private volatile bool _enabled = true;

	/// <summary>Pointer positions are sent at most once per this interval; newer ones are coalesced.</summary>
	public TimeSpan PointerCadence { get; set; } = TimeSpan.FromMilliseconds(4);

	/// <summary>
	/// Last absolute position sent, as monitor, x, y; null means no position is known in the
	/// current mode, so the next move cannot count as a repeat.
	/// </summary>
	private (byte, ushort, ushort)? _lastPointer;

	/// <summary>The most recent position seen in the current mode, not yet sent.</summary>
	private (byte, ushort, ushort)? _pendingPointer;
	private System.Threading.Timer? _pointerTimer;
	/// <summary>
	/// Stopwatch timestamp of the last absolute send; resetting it to 0 lets the next move go out
	/// at once.
	/// </summary>
	private long _pointerSentAt;

	/// <summary>Set while the monitor shown is being changed.</summary>
	/// <remarks>
	/// While it is set, keys and buttons are only tracked, not sent, except the up of one the guest holds. A key or button that was held when the switch began keeps being tracked until it
	/// is released.
	/// </remarks>
	public bool ChangingMonitor
	{
		get => _changingMonitor;
		set
		{
			lock (_gate)
			{
				if (value == _changingMonitor) return;
				_changingMonitor = value;

				// A position cached from the previous monitor is meaningless on the next one.
				_pendingPointer = _lastPointer = null;
				_pointerSentAt = 0;

				// Whatever is held stays held across the switch.
				if (value)
				{
					// Held keys and buttons are copied into the switch's own records; Key and
					// Button route their later events there until the up arrives, even after the
					// switch ends.
					_heldAcrossSwitch.UnionWith(_pressed);
					for (int b = 0; b < _buttons.Length; b++)
						if (_buttons[b]) _heldButtons |= 1 << b;
				}
			}
		}
	}
	private volatile bool _changingMonitor;

	/// <summary>The keys that were held when the switch began, by id, and are still held.</summary>
	private readonly HashSet<int> _heldAcrossSwitch = new();

	/// <summary>Buttons held across the switch, whose up has not arrived.</summary>
	private int _heldButtons;

	public SessionInput(IRemoteInput remote)
	{
		ArgumentNullException.ThrowIfNull(remote);
		this._remote = remote;
	}

	/// <summary>Types text, letting the guest find the keys.</summary>
	public void Text(string text)
	{
		// Text rejected by TextInputMessage is dropped without sending, as is any text during a
		// switch.
		if (!_enabled || _changingMonitor || !TextInputMessage.IsValidText(text)) return;
		Send(() => this._remote.SendText(text));
	}

	/// <summary>Shortcut: Ctrl+Alt+Shift+Q.</summary>
	public event Action? DisconnectRequested;

	/// <summary>Shortcut: Ctrl+Alt+Shift+M.</summary>
	public event Action? CaptureToggleRequested;

	/// <summary>Shortcut: Ctrl+Alt+Shift+I, asking for advice on demand.</summary>
	public event Action? LiveAdviceRequested;

	/// <summary>The advice handler, when the shortcut may be taken -- only while enabled and not in relative mode.</summary>
	internal Action? AdviceShortcut => !_enabled || _relative ? null : LiveAdviceRequested;

	/// <summary>Relative mode: the pointer deflects by <see cref="PointerDelta"/> rather than moving to absolute positions.</summary>
	/// <remarks>
	/// Switching in or out clears the remembered position, since the two modes' positions are unrelated.
	/// </remarks>
	public bool Relative
	{
		get => _relative;
		set
		{
			if (value == _relative) return;
			lock (_gate)
			{
				_lastPointer = null;
				_pendingPointer = null;
				_relative = value;
			}
		}
	}
	private volatile bool _relative;

	/// <summary>Switches sending on and off; while off, nothing goes out.</summary>
	public bool Enabled
	{
		get => _enabled;
		set => _enabled = value;
	}

	/// <summary>How many keys are down right now.</summary>
	public int PressedKeyCount
	{
		get
		{
			lock (_gate)
				return this._pressed.Count;
		}
	}

	/// <summary>Whether the key with that id is down right now.</summary>
	public bool IsDown(int keyId)
	{
		lock (_gate)
			return this._pressed.Contains(keyId);
	}

	/// <summary>Sends a key by scan code, unless it is a shortcut or held across a monitor switch.</summary>
	public void Key(KeyTransition key)
	{
		// Disabled input is dropped before the lock, shortcuts included, so no shortcut event
		// fires while sending is off.
		if (!_enabled) return;

		// The shortcut detection and the set bookkeeping must see the same state at once, so both happen under the lock.
		bool disconnect = false;
		bool toggle     = false;
		Action? advice  = null;

		lock (_gate)
		{
			int id = key.Id;

			// During the switch a key is tracked, not sent.
			if (_changingMonitor || _heldAcrossSwitch.Contains(id))
			{
				// Only this set changes and nothing is sent, save the up of a key the guest holds;
				// the id leaves it on its up, after which the key's events take the normal path again.
				if (key.Up)
				{
					_heldAcrossSwitch.Remove(id);
					if (this._pressed.Remove(id)) { this._pressOrder.Remove(id); Send(() => this._remote.SendKey(key.ScanCode, key.Extended, true)); }
				}
				else _heldAcrossSwitch.Add(id);
				return;
			}

			// An up is sent only for a key recorded as down: a swallowed shortcut up is consumed,
			// and an up with no recorded down returns without sending.
			if (key.Up) { if (_swallowedUps.Remove(id)) return; if (!this._pressed.Remove(id)) return; this._pressOrder.Remove(id); }
			else
			{
				if (_swallowedUps.Contains(id)) return; // repeated down of a shortcut key
				if (key.VirtualKey == VirtualKeyQ && ControlDown() && AltDown() && ShiftDown()) { _swallowedUps.Add(id); disconnect = true; }
				else if (key.VirtualKey == VirtualKeyM && ControlDown() && AltDown() && ShiftDown()) { _swallowedUps.Add(id); toggle = true; }
				else if (key.VirtualKey == VirtualKeyI
						 && !_pressed.Contains(id)
						 && ControlDown() && AltDown() && ShiftDown()
						 && AdviceShortcut is { } request)
					{ _swallowedUps.Add(id); advice = request; }
				else if (this._pressed.Add(id)) this._pressOrder.Add(id);
			}
		}

		// Outside the lock: the handlers may send input themselves.
		if (advice is not null)
		{
			// Each shortcut branch returns before Send, so the letter's down never reaches the
			// guest.
			advice();
			return;
		}

		if (disconnect) { DisconnectRequested?.Invoke(); return; }
		if (toggle) { CaptureToggleRequested?.Invoke(); return; }
		Send(() => this._remote.SendKey(key.ScanCode, key.Extended, key.Up));
	}

	/// <summary>Pointer position, absolute, on a monitor.</summary>
	public void PointerMoved(byte monitorId, ushort x, ushort y)
	{
		if (!_enabled || _changingMonitor || _relative) return; // relative mode sends deltas, not positions
		lock (_gate)
		{
			// Rechecked now that the lock excludes the switch's clearing.
			if (!_enabled || _changingMonitor || _relative) return;

			// With nothing pending, a position equal to the last sent one is not sent again.
			if (_pendingPointer is null && _lastPointer is (var em, var ex, var ey) && em == monitorId && ex == x && ey == y) return;

			// floor converts the cadence from TimeSpan ticks to Stopwatch ticks: 4 ms at a
			// frequency of 10,000,000 gives 40,000. A zero cadence makes floor 0, and every new
			// position is then sent at once.
			long now   = Stopwatch.GetTimestamp();
			long floor = PointerCadence.Ticks * Stopwatch.Frequency / TimeSpan.TicksPerSecond;
			if (floor > 0 && now - _pointerSentAt < floor)
			{
				// Too soon after the last send: hold it. The flush runs before any button or
				// wheel step, so nothing overtakes this position.
				_pendingPointer = (monitorId, x, y);
				// One timer per instance, created disarmed with due time and period of -1 and made
				// one-shot by Change; its callback runs FlushPointer, which takes the lock itself.
				_pointerTimer ??= new System.Threading.Timer(static state => ((SessionInput)state!).FlushPointer(), this, -1, -1);

				// Fires when the current period ends.
				long waitMilliseconds = (floor - (now - _pointerSentAt)) * 1000 / Stopwatch.Frequency;
				// Continuing the example, a move 1 ms after the last send waits (40,000 − 10,000)
				// × 1000 / 10,000,000 = 3 ms; a remainder under a millisecond truncates to 0, so
				// the wait is raised to 1. A later move in the same period replaces the pending
				// position and re-arms the timer.
				_pointerTimer.Change(Math.Max(1, waitMilliseconds), -1);
				return;
			}

			_pendingPointer = null;
			_lastPointer    = (monitorId, x, y);
			_pointerSentAt  = now;
			Send(() => this._remote.SendPointerAbs(monitorId, x, y));
		}
	}

	/// <summary>Sends the coalesced pointer position, if it is still pending and still means something.</summary>
	internal void FlushPointer()
	{
		(byte monitorId, ushort x, ushort y) pending;
		lock (_gate)
		{
			// Called by the timer, Button and Wheel; Button calls it while already holding _gate,
			// which works because the lock is re-entrant on the same thread.
			if (_pendingPointer is { } p) pending = p; else return;
			_pendingPointer = null;

			// Nothing is sent if the mode has since changed, or the position equals the last one sent.
			if (!_enabled || _changingMonitor || _relative) return;
			if (_lastPointer is (var m, var px, var py) && m == pending.monitorId && px == pending.x && py == pending.y) return;
			_lastPointer   = pending;
			// A flushed send restarts the cadence period, so a move right after it is held again.
			_pointerSentAt = Stopwatch.GetTimestamp();
			Send(() => this._remote.SendPointerAbs(pending.monitorId, pending.x, pending.y));
		}
	}

	/// <summary>One raw motion delta; sums beyond the block's range leave as several blocks, losing none.</summary>
	public void PointerDelta(int dx, int dy)
	{
		if (!_enabled || _changingMonitor || !_relative) return;
		// Example: dx = 40,000 and dy = 0 send (32,767, 0), then (7,233, 0), and the loop ends
		// when both reach 0.
		while (dx != 0 || dy != 0)
		{
			// Clamped, not cast: a cast would wrap and reverse the direction.
			short ddx = (short)Math.Clamp(dx, short.MinValue, short.MaxValue);
			short ddy = (short)Math.Clamp(dy, short.MinValue, short.MaxValue);
			dx -= ddx; dy -= ddy;
			// Unlike Send, a closed transport ends the loop, so the remaining blocks are not sent.
			try { _remote.SendPointerRel(ddx, ddy); }
			catch (ObjectDisposedException) { return; }
		}
	}

	public void Button(PointerButton button, bool down)
	{
		// Buttons outside the five tracked slots are ignored.
		if (!_enabled || (int)button >= _buttons.Length) return;
		lock (_gate)
		{
			int bit = 1 << (int)button;
			// During a switch, or while a button held from before it is still down, only its bit
			// changes, save the up of a button the guest holds; the up clears the bit and that
			// button's later events are sent normally.
			if (_changingMonitor || (_heldButtons & bit) != 0)
			{
				if (down) _heldButtons |= bit; else _heldButtons &= ~bit;
				if (!down && _buttons[(int)button]) { _buttons[(int)button] = false; Send(() => this._remote.SendButton(button, false)); }
				return;
			}

			FlushPointer(); // the click must land on the position that preceded it
			// The tracked state is updated before sending so ReleaseAll sees it; in absolute mode
			// the last sent position, if any, rides with the button, otherwise a bare button event
			// goes out.
			_buttons[(int)button] = down;

			// In absolute mode the button carries the position it is pressed at.
			if (!_relative && _lastPointer is (var cm, var cx, var cy))
				Send(() => this._remote.SendButtonAt(cm, cx, cy, button, down));
			else
				Send(() => this._remote.SendButton(button, down));
		}
	}

	/// <summary>One wheel step, vertical or horizontal.</summary>
	public void Wheel(short delta, bool horizontal)
	{
		if (!_enabled || _changingMonitor || delta == 0) return;
		// Unlike Button, this flush runs outside the lock; FlushPointer takes it itself.
		FlushPointer(); // the scroll follows the pointer
		Send(() => this._remote.SendWheel(delta, horizontal));
	}

	/// <summary>Ctrl+Alt+Del as one thing: see <see cref="IRemoteInput.SendSas"/>.</summary>
	public void SendSas()
	{
		if (!_enabled || _changingMonitor) return;
		Send(_remote.SendSas);
	}

	/// <summary>Lets the window start the disconnect, as Ctrl+Alt+Shift+Q does.</summary>
	public void RequestDisconnect()
	{
		// Raises the same event as the shortcut without touching the pressed or swallowed sets.
		if (_enabled) DisconnectRequested?.Invoke();
	}

	/// <summary>Lets the window toggle the capture -- the counterpart of <see cref="CaptureToggleRequested"/>, as <see cref="RequestDisconnect"/> is of that event.</summary>
	public void RequestCaptureToggle()
	{
		if (_enabled) CaptureToggleRequested?.Invoke();
	}

	/// <remarks>
	/// Clears the sets before sending the ups. Held mouse buttons go up first, then the keys, in reverse order of pressing.
	/// </remarks>
	public void ReleaseAll()
	{
		int[] keys;
		List<PointerButton> buttons = new();
		lock (_gate)
		{
			// The press order is copied under the lock and the ups are sent after it is released.
			keys = this._pressOrder.ToArray();
			this._pressOrder.Clear();
			this._pressed.Clear();
			// With _swallowedUps cleared, the later up of a consumed shortcut letter finds no
			// record in Key and is dropped, like every up after this reset.
			this._swallowedUps.Clear();

			// The switch owns these while it runs.
			if (!_changingMonitor)
			{
				_heldAcrossSwitch.Clear();
				_heldButtons = 0;
			}

			for (int i = 0; i < _buttons.Length; i++)
				if (_buttons[i]) { buttons.Add((PointerButton)i); _buttons[i] = false; }
			this._lastPointer = null;
			_pendingPointer = null;
			_pointerSentAt  = 0;
		}

		// The bookkeeping is cleared even while disabled; only the sending is skipped.
		if (!_enabled) return;

		foreach (PointerButton b in buttons)
		{
			PointerButton captured = b;
			Send(() => this._remote.SendButton(captured, false));
		}
		for (int i = keys.Length - 1; i >= 0; i--)
		{
			int id = keys[i];
			// The id is split back into scan code, its low eight bits, and extension, its 256 bit,
			// as KeyTransition.Id built it.
			Send(() => this._remote.SendKey((ushort)(id & 0xff), (id & Extended) != 0, true));
		}
	}

	/// <summary>Ctrl is either variant of it.</summary>
	private bool ControlDown() => _pressed.Contains(LeftControl) || _pressed.Contains(LeftControl | Extended);

	/// <summary>Alt is either variant of it.</summary>
	private bool AltDown() => _pressed.Contains(LeftAlt) || _pressed.Contains(LeftAlt | Extended);

	/// <summary>Shift is either variant of it.</summary>
	private bool ShiftDown() => _pressed.Contains(LeftShift) || _pressed.Contains(RightShift);

	/// <summary>
	/// Every send except PointerDelta's goes through here; a closed transport is ignored, and any
	/// other exception reaches the caller.
	/// </summary>
	private static void Send(Action action)
	{
		try { action(); }
		catch (ObjectDisposedException)
		{ // The transport closed: the session ends elsewhere.
		}
	}
}
