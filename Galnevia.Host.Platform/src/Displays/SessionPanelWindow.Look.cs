/*
 * Holds four flags of the panel window; Seen needs all four to be right, and Why names the first
 * failing check.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// How the Disconnect panel's window looks: whether it is there at all, whether
/// anything has hidden it from the screen, and whether it is on the primary monitor.
/// </summary>
internal readonly record struct SessionPanelLook(
	bool Exists,
	bool Visible,
	bool Cloaked,
	bool OnPrimary)
{
	/// <summary>
	/// Whether the panel is what the user sees: up, shown, not cloaked, and on
	/// the primary monitor.
	/// </summary>
	public bool Seen => Exists && Visible && !Cloaked && OnPrimary;

	/// <summary>Why it is not, in words; empty when it is what the user sees.</summary>
	public string Why
	{
		get
		{
			// The checks run in this order, so a window both hidden and cloaked is reported as
			// hidden.
			if (!Exists)
				return "the panel window is gone";
			if (!Visible)
				return "the panel window was hidden";
			if (Cloaked)
				return "the panel window was cloaked";
			if (!OnPrimary)
				return "the panel window was moved off the primary monitor";

			// Reached only when all four checks pass, so Why is empty exactly when Seen is true.
			return string.Empty;
		}
	}
}
