/*
 * Decides whether system shortcuts are forwarded to the guest and keeps a keyboard hook's
 * forwarding in step with that decision. Policies are stored as words and parsed leniently,
 * anything unknown meaning FullScreen. SystemShortcutSwitch recomputes the decision whenever its
 * policy or situation is set and tells the hook through its apply callback, while Beat and Check
 * withdraw forwarding if the owner stops beating. ThirdLevelLatch drives Right Alt through
 * SessionInput.Key and reads its state back through IsDown.
 */
namespace Galnevia.Client.Input;

/// <summary>Which shortcuts reach the guest.</summary>
/// <remarks>
/// Stored as words rather than numbers, so a settings file stays readable.
/// </remarks>
public static class SystemShortcutPolicies
{
	public const string FullScreen = "fullScreen";

	public const string Always = "always";

	public const string Never = "never";

	/// <summary>The policy a word names, ignoring case.</summary>
	///
	/// <remarks>
	/// Unrecognised words mean <see cref="SystemShortcutPolicy.FullScreen"/>, the default.
	/// </remarks>
	public static SystemShortcutPolicy Parse(string? word)
	{
		// Example: " ALWAYS " gives Always; null or "bogus" gives FullScreen, so
		// Normalize("bogus") returns "fullScreen".
		string? trimmed = word?.Trim();
		if (string.Equals(trimmed, Always, StringComparison.OrdinalIgnoreCase)) return SystemShortcutPolicy.Always;
		if (string.Equals(trimmed, Never, StringComparison.OrdinalIgnoreCase)) return SystemShortcutPolicy.Never;
		return SystemShortcutPolicy.FullScreen;
	}

	/// <summary>The word a policy is stored and listed under.</summary>
	public static string ToWord(SystemShortcutPolicy policy) => policy switch
	{
		SystemShortcutPolicy.Always => Always,
		SystemShortcutPolicy.Never  => Never,
		_                           => FullScreen,
	};

	/// <summary>Normalises a stored word to the canonical spelling.</summary>
	public static string Normalize(string? word) => ToWord(Parse(word));
}

/// <summary>Everything the decision reads about the moment, in one value.</summary>
public readonly record struct SystemShortcutSituation(bool Running, bool Key, bool FullScreen, bool MouseHeld)
{
	/// <summary>True when shortcuts should go to the guest's operating system.</summary>
	///
	/// <remarks>
	/// The session must be running and the keyboard owned. Then <see cref="SystemShortcutPolicy.Always"/> forwards,
	/// <see cref="SystemShortcutPolicy.FullScreen"/> forwards in full screen or while the mouse is held, and anything else does not.
	/// </remarks>
	public bool ToRemote(SystemShortcutPolicy policy) => Running && Key && policy switch
	{
		SystemShortcutPolicy.FullScreen => FullScreen || MouseHeld,
		SystemShortcutPolicy.Always     => true,
		_                               => false,
	};
}

/// <summary>Switches the keyboard hook's forwarding according to the policy and the situation.</summary>
/// <remarks>
/// The owner beats while its thread makes progress. A switch that has forwarded for longer than the stall interval without a beat gives up the
/// forwarding (<see cref="Check"/>), and the next beat applies the situation again.
/// </remarks>
public sealed class SystemShortcutSwitch : IDisposable
{
	/// <summary>
	/// Called with the wanted forwarding; a false return means the hook did not change, and
	/// _toRemote keeps its old value.
	/// </summary>
	private readonly Func<bool, bool> _apply;
	private readonly Func<long> _clock;
	/// <summary>
	/// Clock readings are compared with this value in whole milliseconds, so the clock must count
	/// milliseconds.
	/// </summary>
	private readonly long _stall;
	private readonly object _gate = new();

	private SystemShortcutPolicy _policy;
	private SystemShortcutSituation _situation;
	private long _beat;
	private bool _toRemote;
	/// <summary>
	/// Set only by Check and cleared by Apply; while set, Beat reapplies the situation instead of
	/// just restarting the clock.
	/// </summary>
	private bool _stalled;
	private bool _disposed;

	public SystemShortcutSwitch(Func<bool, bool> apply, Func<long> clock, TimeSpan stall, SystemShortcutPolicy policy = SystemShortcutPolicy.FullScreen)
	{
		ArgumentNullException.ThrowIfNull(apply);
		ArgumentNullException.ThrowIfNull(clock);
		_apply = apply;
		_clock = clock;
		_stall = (long)stall.TotalMilliseconds;
		_policy = policy;
		// The stall clock starts here; no apply is made, so the hook is first told only when
		// Policy or Situation is set.
		_beat = clock();
	}

	/// <summary>The configured policy.</summary>
	public SystemShortcutPolicy Policy
	{
		get { lock (_gate) return _policy; }
		set { lock (_gate) { _policy = value; Apply(); } }
	}

	/// <summary>The current situation.</summary>
	public SystemShortcutSituation Situation
	{
		get { lock (_gate) return _situation; }
		set { lock (_gate) { _situation = value; Apply(); } }
	}

	/// <summary>What the hook has been told.</summary>
	public bool ToRemote
	{
		get { lock (_gate) return _toRemote; }
	}

	/// <summary>Restarts the stall clock, or applies the held situation again after a stall.</summary>
	/// <remarks>
	/// Returns whether forwarding was restored after a stall.
	/// </remarks>
	public bool Beat()
	{
		lock (_gate)
		{
			// Normally a beat only records the time; after Check released the forwarding, it
			// reapplies the held situation and reports whether forwarding came back.
			if (!_stalled) { _beat = _clock(); return false; }
			Apply();
			return _toRemote;
		}
	}

	/// <summary>Recovers when the beats stop; returns whether a stuck forward was released.</summary>
	public bool Check()
	{
		lock (_gate)
		{
			// Example with a 500 ms stall: last beat at 1,000 and clock at 1,600 while forwarding,
			// so the hook is asked to stop; at 1,500, or while not forwarding, nothing happens.
			if (!_toRemote || _clock() - _beat <= _stall) return false;
			if (!_apply(false)) return false; // could not release: keep forwarding, and keep watching

			_toRemote = false;
			_stalled  = true;
			return true;
		}
	}

	/// <summary>Returns the keyboard for good, regardless of the policy.</summary>
	public void Dispose()
	{
		lock (_gate)
		{
			// _disposed is never cleared, so every later Apply, including one from a Policy or
			// Situation set, wants no forwarding.
			_disposed = true;
			Apply();
		}
	}

	/// <remarks>
	/// The apply is inside the lock, so a beat cannot restore the forwarding while dispose is returning the keyboard.
	/// </remarks>
	private void Apply()
	{
		// Every apply counts as a beat and ends any stall, even when the hook refuses the change.
		_beat = _clock();
		_stalled = false;

		bool wanted = !_disposed && _situation.ToRemote(_policy);
		// The hook is called only when the wanted value differs from what it last accepted; after
		// a refusal the next Apply tries again.
		if (wanted != _toRemote && _apply(wanted)) _toRemote = wanted;
	}
}

/// <summary>The on-screen third-level switch, as a small state machine.</summary>
/// <remarks>
/// While the modifiers are held over the window, <see cref="Engage"/> sends Right Alt down, so the keys that follow arrive on the third level;
/// <see cref="Release"/> sends it up again. Whether the latch took is read back from the input's pressed set.
/// </remarks>
public sealed class ThirdLevelLatch
{
	private static readonly PcScanCode s_rightAlt;
	private readonly SessionInput _input;

	static ThirdLevelLatch()
	{
		// A missing code throws from the static constructor, so the type fails on first use.
		if (!PcScanCodes.TryGet(0xe6, out PcScanCode rightAlt))
			throw new InvalidOperationException("There is no scan code for Right Alt.");
		s_rightAlt = rightAlt;
	}

	public ThirdLevelLatch(SessionInput input)
	{
		ArgumentNullException.ThrowIfNull(input);
		this._input = input;
	}

	/// <summary>Whether the modifiers are held over the window. Set only by <see cref="Press"/> and <see cref="Release"/>.</summary>
	public bool Held { get; private set; }

	/// <summary>Whether Right Alt was sent down by this latch.</summary>
	public bool Engaged { get; private set; }

	/// <summary>The modifiers are held.</summary>
	public void Press() => Held = true;

	/// <summary>The modifiers were let go; an engaged Right Alt is sent up.</summary>
	public void Release()
	{
		Held = false;
		if (!Engaged) return;

		Engaged = false;
		// The up goes through Key like any key, so it is dropped there if input is disabled or the
		// id is not recorded as down.
		_input.Key(s_rightAlt.Transition(up: true));
	}

	/// <summary>
	/// Sends Right Alt down while the modifiers are held. Engaged is read back from the input afterwards, so a send that did not take is not
	/// reported as a latch.
	/// </summary>
	public void Engage()
	{
		if (!Held || Engaged) return;

		_input.Key(s_rightAlt.Transition(up: false));
		// If Key did not record the down, because input is disabled, a monitor switch is running
		// or Right Alt is tracked across one, IsDown is false and Engage can be tried again.
		Engaged = _input.IsDown(s_rightAlt.Id);
	}

	/// <summary>Clears both flags without sending anything.</summary>
	public void Forget()
	{
		// Nothing is sent, so an engaged Right Alt gets no up from here.
		Held    = false;
		Engaged = false;
	}
}
