/*
 * Sizes the card's scrolling to the laid-out entry and puts the connect button where Arrange
 * placed it, moved with the scroll; the button is there only while the peer is among the devices
 * and can be pressed only while the peer is online.
 */
using System.Windows.Forms;

namespace Galnevia.Client.UI;

internal sealed partial class JournalCard
{
	/// <summary>Lays the entry out again for the current width, then sets the scroll size and the button.</summary>
	private void Measure()
	{
		if (_item is not { } item)
		{
			AutoScrollMinSize = Size.Empty;
			_connectHost.Visible = false;
			return;
		}

		Arrangement arrangement = Arrange(item);
		AutoScrollMinSize = new Size(0, arrangement.Height);
		if (arrangement.Button is { } button)
		{
			// The host is a child control, so it is placed in client coordinates: the layout's
			// place moved by the scroll offset, which is negative once scrolled.
			button.Offset(AutoScrollPosition);
			_connectHost.Bounds = button;
			_connect.Enabled = Peer is { Online: true };
			_connectHost.Visible = true;
		}
		else
		{
			_connectHost.Visible = false;
		}
	}

	protected override void OnScroll(ScrollEventArgs se)
	{
		base.OnScroll(se);
		Measure();
		Invalidate();
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		base.OnMouseWheel(e);
		Measure();
		Invalidate();
	}
}
