/*
 * Builds log lines for presses the Disconnect panel refused and passes them to the say callback as
 * notices not meant for the user. Refused either says a line at once or only adds to a counter,
 * depending on when the last line was said. Tick and Close later say that counter as a summary
 * line. Every line goes through Say, which resets the counter and the timestamp together, so a
 * count is never reported twice.
 */
using System;
using System.Collections.Generic;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// Why the panel on Default counts nothing as a press of Disconnect,
/// said as a log line.
/// </summary>
/// <remarks>
/// Each line states which desktop the panel was on.
///
/// A refusal is said when none was said within <see cref="Every"/> before it;
/// one that comes sooner is counted, not said one by one, and
/// <see cref="Tick"/> and <see cref="Close"/> say how many there were.
/// </remarks>
internal sealed class SessionPanelRefusalLog
{
	/// <summary>The flags of the mouse hook that mark an event as injected.</summary>
	private const uint InjectedFlags = 3u;

	/// <summary>The shortest time between two refusals said one by one.</summary>
	public static readonly TimeSpan Every = TimeSpan.FromSeconds(10);

	private readonly string _desktop;
	private readonly TimeProvider _time;
	private readonly Action<SessionPanelNotice> _say;

	/// <summary>
	/// Timestamp from the TimeProvider of the last line said. It is null until the first line, so
	/// the first refusal is always said.
	/// </summary>
	private long? _saidAt;
	/// <summary>
	/// Refusals counted but not said since the last line; Say sets it back to zero.
	/// </summary>
	private int _unsaid;

	public SessionPanelRefusalLog(string desktop, TimeProvider time, Action<SessionPanelNotice> say)
	{
		ArgumentException.ThrowIfNullOrEmpty(desktop);
		_desktop = desktop;
		_time = time ?? throw new ArgumentNullException(nameof(time));
		_say = say ?? throw new ArgumentNullException(nameof(say));
	}

	/// <summary>Says one refusal, or counts it when one was said recently.</summary>
	public void Refused(SessionPanelRefusal refusal)
	{
		ArgumentNullException.ThrowIfNull(refusal);

		// With Every at 10 s: after a line at t=0, refusals at t=3 and t=7 are only counted. One
		// at t=12 is said with the count 2 appended.
		var now = _time.GetTimestamp();
		if (_saidAt is { } said && _time.GetElapsedTime(said, now) < Every)
		{
			// Said recently enough: counted, not said again.
			_unsaid++;
			return;
		}

		var line = Line(_desktop, refusal);
		if (_unsaid > 0)
			line += $"; not counted and not said one by one before this: {_unsaid}";
		Say(line, now);
	}

	/// <summary>Says the refusals counted while not said one by one, if it has been a while.</summary>
	public void Tick()
	{
		var now = _time.GetTimestamp();
		// Waits out the same window as Refused, so a summary never follows a line sooner than
		// Every; with nothing counted, nothing is said.
		if (_unsaid > 0 && (_saidAt is not { } said || _time.GetElapsedTime(said, now) >= Every))
			Say(Unsaid(), now);
	}

	/// <summary>Says the refusals still unsaid, when the panel closes.</summary>
	public void Close()
	{
		// Unlike Tick, this ignores the window, so no count is lost when the panel closes.
		if (_unsaid > 0)
			Say(Unsaid(), _time.GetTimestamp());
	}

	/// <summary>The line one refusal is said with.</summary>
	internal static string Line(string desktop, SessionPanelRefusal refusal)
	{
		// A reason value with no case here is shown by its enum name.
		var because = refusal.Reason switch
		{
			SessionPanelRefusalReason.InjectedMessage => "the message was injected",
			SessionPanelRefusalReason.InjectedByHook => "the hook of the mouse saw it injected",
			SessionPanelRefusalReason.NotFromHardware => "the source is not the hardware",
			SessionPanelRefusalReason.UnknownSource => "Windows did not say where the message came from",
			SessionPanelRefusalReason.TooEarly => $"pressed earlier than {SessionPanelWindow.ArmAfter.TotalSeconds:0.0} s after the panel came up",
			SessionPanelRefusalReason.ReleasedOffButton => "released off the button",
			SessionPanelRefusalReason.NoPressOnButton => "released on the button without a press on it",
			_ => refusal.Reason.ToString()
		};

		return $"The panel on the {desktop} desktop did not count a press of Disconnect: {because}; source: {refusal.Source.Text}; hook of the mouse: {Hook(refusal)}";
	}

	/// <summary>
	/// Whether the mouse hook had the press or the release, and whether it saw
	/// the event injected: what makes "the hook saw it injected" concrete.
	/// </summary>
	private static string Hook(SessionPanelRefusal refusal)
	{
		// When the hook was not running, Press and Release are not looked at.
		if (!refusal.Hooked)
			return "sees no pointer";

		var parts = new List<string>(2);
		if (refusal.Press is { } press)
			parts.Add("press " + Edge(press));
		if (refusal.Release is { } release)
			parts.Add("release " + Edge(release));

		// When both Press and Release are null, the list stays empty.
		return parts.Count > 0 ? string.Join(", ", parts) : "nothing to say";
	}

	/// <summary>
	/// The order of cases matters: an unseen edge reads "not seen" whatever its flags. A seen edge
	/// with flags is tested against InjectedFlags. A seen edge without flags is the case where the
	/// hook saw the event twice.
	/// </summary>
	private static string Edge(SessionPanelHookEdge edge) => edge switch
	{
		{ Seen: false } => "not seen",
		{ Flags: { } flags } => (flags & InjectedFlags) != 0
			? $"seen injected (flags 0x{flags:X})"
			: "seen, not injected",
		_ => "seen twice at that time"
	};

	private string Unsaid()
		=> $"The panel on the {_desktop} desktop did not count more presses of Disconnect, not said one by one: {_unsaid}";

	private void Say(string line, long now)
	{
		_say(new SessionPanelNotice(Warning: false, Text: line));
		// Setting the time here lets Refused and Tick share one throttle window.
		_saidAt = now;
		_unsaid = 0;
	}
}
