/*
 * Checks how the panel looks on each tick and, when the window exists but is not seen, asks once
 * for it to be shown again and then looks again. A gone window or a failed show is returned as
 * text, not sent as a notice. A success sends a user notice, capped by a count that this instance
 * never resets.
 */
using System;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// Brings the Disconnect panel back when, on the Default desktop, it is not
/// what is on screen: hidden, cloaked, or off the primary monitor.
/// </summary>
/// <remarks>
/// A panel whose window is gone is not shown again; the reason is returned.
///
/// At most <see cref="MostSaid"/> notices say that the panel was shown again.
/// </remarks>
internal sealed class SessionPanelWatch
{
	/// <summary>The most times this watch says that the panel was shown again.</summary>
	public const int MostSaid = 10;

	private readonly Func<SessionPanelLook> _look;
	private readonly Action _showAgain;
	private readonly Action<SessionPanelNotice> _notice;

	/// <summary>
	/// Counts the user notices about showing the panel again; past MostSaid, it still shows the
	/// panel again but sends no notice.
	/// </summary>
	private int _said;

	public SessionPanelWatch(Func<SessionPanelLook> look, Action showAgain, Action<SessionPanelNotice> notice)
	{
		_look = look ?? throw new ArgumentNullException(nameof(look));
		_showAgain = showAgain ?? throw new ArgumentNullException(nameof(showAgain));
		_notice = notice ?? throw new ArgumentNullException(nameof(notice));
	}

	/// <summary>
	/// Checks the panel, and asks for it back if it is not what it should be.
	/// Returns why it is not when its window is gone or it could not be shown
	/// again; null when it is seen.
	/// </summary>
	public string? Tick()
	{
		var look = _look();
		if (look.Seen)
			return null;

		if (!look.Exists)
			return look.Why;

		_showAgain();

		// Looks again, since asking for the panel to be shown does not itself tell whether it
		// worked.
		var after = _look();
		if (!after.Seen)
			return look.Why + " and could not be shown again" + (after.Why == look.Why || after.Why.Length == 0 ? string.Empty : $" ({after.Why})");

		if (_said < MostSaid)
		{
			_said++;
			_notice(new SessionPanelNotice(Warning: true,
				Text: $"The panel on the Default desktop: {look.Why}; it is shown again"));

			// The notice that reaches the cap is followed by one saying no more will come.
			if (_said == MostSaid)
				_notice(new SessionPanelNotice(Warning: true,
					Text: $"The panel on the Default desktop was shown again {MostSaid} times: that is not said any more until it comes up anew"));
		}

		return null;
	}
}
