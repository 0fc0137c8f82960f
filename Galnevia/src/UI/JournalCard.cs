/*
 * Draws one connection-history entry as a scrollable card, or a centred placeholder line when no
 * entry is set. Setting Item or Devices, and resizing, all call Measure and then repaint. Each
 * paint calls Arrange, which stacks the title, time, peer line and detail rows from the top down
 * into text parts with bounds, together with the peer's dot and button rectangles and the total
 * height. OnPaint shifts the drawing by the scroll offset, then draws the rounded card, the dot
 * and each part. The connect button sits in a host panel and only forwards its clicks as
 * ConnectClicked.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;

namespace Galnevia.Client.UI;

/// <summary>
/// One journal entry as a scrollable card: where the connection went and when,
/// its peer with a connect button while the peer is among the devices, and the
/// entry's details underneath.
/// </summary>
internal sealed partial class JournalCard : Panel, IThemed
{
	private JournalItem? _item;
	/// <summary>
	/// The button fills its host with no margin, so the host panel's bounds set where it appears
	/// and how large it is.
	/// </summary>
	private readonly ThemedButton _connect = new(Tr.T("Connect"), ButtonKind.Primary, Glyph.Play)
	{
		Margin = Padding.Empty,
		Dock = DockStyle.Fill
	};
	private readonly Panel _connectHost = new()
	{
		BackColor = Theme.Surface,
		Visible = false
	};

	/// <summary>
	/// Never null, because the setter replaces null with an empty array; PeerOf and Arrange can
	/// therefore enumerate it without checks.
	/// </summary>
	private IReadOnlyList<DeviceRow> _devices = Array.Empty<DeviceRow>();
	private string _emptyText = string.Empty;

	public JournalCard()
	{
		// With UserPaint, AllPaintingInWmPaint and double buffering, OnPaint draws everything
		// without flicker. ResizeRedraw repaints on every size change, since every width and the
		// centred placeholder depend on the client size.
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
			| ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		AutoScroll = true;
		BackColor = Theme.Window;
		_connectHost.Controls.Add(_connect);
		Controls.Add(_connectHost);
		// The click is raised again with the card as sender, so listeners never deal with the
		// inner button.
		_connect.Click += (_, _) => ConnectClicked?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Raised when the peer's connect button is pressed.</summary>
	public event EventHandler? ConnectClicked;

	/// <summary>The known devices with their online states.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public IReadOnlyList<DeviceRow> Devices
	{
		get => _devices;
		set
		{
			_devices = value ?? Array.Empty<DeviceRow>();
			Measure();
			Invalidate();
		}
	}

	/// <summary>The device on the other end of the shown entry, if it is among the devices.</summary>
	public DeviceRow? Peer => _item is { } item ? JournalTexts.PeerOf(item, _devices) : null;

	/// <summary>Whether that peer is to be connected to right now.</summary>
	public bool ConnectEnabled => Peer is { } peer && peer.Online && _connect.Enabled;

	/// <summary>Presses the connect button.</summary>
	internal void PressConnect() => _connect.Press();

	/// <summary>Paints the card as it stands on screen onto the given surface.</summary>
	internal void PaintClient(Graphics graphics) => OnPaint(new PaintEventArgs(graphics, ClientRectangle));

	/// <summary>
	/// The entry's Ids are compared rather than the entries themselves. Setting an entry with the
	/// same Id keeps the scroll position; going from no entry to one resets it; null to null does
	/// not.
	/// </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public JournalItem? Item
	{
		get => _item;
		set
		{
			// A different entry opens scrolled to the top.
			if (value?.Id != _item?.Id)
			{
				AutoScrollPosition = Point.Empty;
			}

			_item = value;
			Measure();
			Invalidate();
		}
	}

	/// <summary>The line shown while no entry is shown.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string EmptyText
	{
		get => _emptyText;
		set
		{
			// Only repaints, because the placeholder is drawn straight into the client area and
			// not into the arranged card.
			_emptyText = value ?? string.Empty;
			Invalidate();
		}
	}

	/// <summary>
	/// Both sizes scale with DPI: at 150% scaling, Pad is 30 pixels and LabelWidth is 186.
	/// </summary>
	private int Pad => LogicalToDeviceUnits(20);
	private int LabelWidth => LogicalToDeviceUnits(124);

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// This needs a window handle. Because OnHandleCreated runs again whenever the handle is
		// re-created, the new handle gets dark scroll bars too.
		NativeMethods.UseDarkScrollBars(Handle);
	}

	protected override void OnResize(EventArgs eventargs)
	{
		// Measure runs before base.OnResize raises the Resize event.
		Measure();
		base.OnResize(eventargs);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics graphics = e.Graphics;
		graphics.Clear(BackColor);
		// The placeholder rectangle is inset two pads on each side and one pad at the top and
		// bottom, with both dimensions clamped to zero in tiny windows.
		if (_item is not { } item)
		{
			// No entry: only the empty text.
			ScrolledText.Draw(graphics, _emptyText, Theme.Font(this, 10.5f), new Rectangle(Pad * 2, Pad, Math.Max(0, ClientSize.Width - Pad * 4), Math.Max(0, ClientSize.Height - Pad * 2)), Theme.Muted, BackColor,
				ScrolledText.TextFormat | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			return;
		}

		// AutoScrollPosition is negative once the card is scrolled, so scrolling down by 100
		// pixels draws everything 100 pixels higher.
		graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
		Arrangement arrangement = Arrange(item);
		// The card's background, then the peer's state dot and the text parts on it.
		RectangleF card = new(Pad, Pad, Math.Max(0, ClientSize.Width - Pad * 2),
			arrangement.Height - Pad * 2);
		// Arrange returns a height two pads below the last line, so the card ends one pad below
		// that line and leaves one more pad of window beneath it.
		Theme.FillRounded(graphics, Theme.Surface, card, LogicalToDeviceUnits(8));
		if (arrangement.Dot is { } dot)
		{
			// The previous smoothing mode is restored so that only the dot is antialiased.
			SmoothingMode previous = graphics.SmoothingMode;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using SolidBrush brush = new(arrangement.DotColour);
			graphics.FillEllipse(brush, dot);
			graphics.SmoothingMode = previous;
		}

		foreach (Part part in arrangement.Parts)
		{
			// The surface colour is passed as the background so the text blends with the card
			// fill.
			ScrolledText.Draw(graphics, part.Text, part.Font, part.Bounds, part.Colour, Theme.Surface, part.Flags);
		}
	}

	/// <summary>Lays the card out: title, time, the peer with its connect button, and the detail lines.</summary>
	private Arrangement Arrange(JournalItem item)
	{
		List<Part> parts = new();
		// The content starts two pads in: one pad is the window margin around the card and the
		// other is the card's inner padding.
		int x = Pad * 2;
		// The content width never drops below 120 logical units, even in narrow windows.
		int width = Math.Max(LogicalToDeviceUnits(120), ClientSize.Width - Pad * 4);
		int y = Pad * 2;

		// The entry's route as the title.
		Font title = Theme.SemiboldFont(this, 15);
		string titleText = JournalTexts.From(item) + "  →  " + JournalTexts.To(item);
		// Measuring at a fixed width with unbounded height gives the full height of a title that
		// wraps.
		int titleHeight = TextRenderer.MeasureText(titleText, title, new Size(width, int.MaxValue), ScrolledText.TextFormat).Height;
		parts.Add(new Part(titleText, title, new Rectangle(x, y, width, titleHeight), Theme.Text, ScrolledText.TextFormat));
		y += titleHeight + LogicalToDeviceUnits(4);

		Font time = Theme.Font(this, 9);
		string timeText = JournalTexts.Way(item.Direction) + " · " + JournalTexts.Stamp(item.Entry.StartedAt);
		int timeHeight = TextRenderer.MeasureText(timeText, time, new Size(width, int.MaxValue), ScrolledText.TextFormat).Height;
		parts.Add(new Part(timeText, time, new Rectangle(x, y, width, timeHeight), Theme.Muted, ScrolledText.TextFormat));
		y += timeHeight + LogicalToDeviceUnits(16);

		// The peer's line and, while it is among the devices, its connect button.
		Rectangle? button = null;
		RectangleF? dot = null;
		Color dotColour = Theme.Offline;
		Font peer = Theme.Font(this, 9);
		if (JournalTexts.PeerOf(item, _devices) is { } link)
		{
			Size preferred = _connect.GetPreferredSize(Size.Empty);
			int buttonHeight = Math.Max(preferred.Height, LogicalToDeviceUnits(36));
			// The button gets 24 logical units more than its preferred width and is at least 36
			// tall.
			button = new Rectangle(x, y, preferred.Width + LogicalToDeviceUnits(24), buttonHeight);
			int diameter = LogicalToDeviceUnits(10);
			int dotX = button.Value.Right + LogicalToDeviceUnits(18);
			// The dot is centred against the button: with a 36-pixel button and a 10-pixel dot, it
			// sits 13 pixels below the top.
			dot = new RectangleF(dotX, y + (buttonHeight - diameter) / 2f, diameter, diameter);
			dotColour = link.Online ? Theme.Online : Theme.Offline;

			int peerX = dotX + diameter + LogicalToDeviceUnits(8);
			// The peer text runs from 8 units right of the dot to the content's right edge, with
			// its width clamped to zero, and is centred vertically against the button.
			parts.Add(new Part(link.Name + " · " + JournalTexts.PeerState(link, DateTimeOffset.UtcNow), peer,
				new Rectangle(peerX, y, Math.Max(0, x + width - peerX), buttonHeight),
				link.Online ? Theme.TextSoft : Theme.Faint, ScrolledText.VerticallyCentred));
			y += buttonHeight + LogicalToDeviceUnits(18);
		}
		else
		{
			string standing = Tr.F("{0} is not among the devices: there is no connecting to it from here", JournalTexts.Title(item));
			int standingHeight = TextRenderer.MeasureText(standing, peer, new Size(width, int.MaxValue), ScrolledText.TextFormat).Height;
			parts.Add(new Part(standing, peer, new Rectangle(x, y, width, standingHeight), Theme.Faint, ScrolledText.TextFormat));
			y += standingHeight + LogicalToDeviceUnits(16);
		}

		// The entry's details, a label and a value per line.
		Font label = Theme.SemiboldFont(this, 7.5f);
		Font body = Theme.Font(this, 9);
		// The value column takes what the label column leaves, but never less than 80 logical
		// units.
		int valueWidth = Math.Max(LogicalToDeviceUnits(80), width - LabelWidth);
		int lineHeight = LogicalToDeviceUnits(22);
		foreach ((string name, string value) in JournalTexts.Lines(item, DateTimeOffset.UtcNow))
		{
			// A row is at least 22 units tall, or the wrapped value's height plus 6. For example,
			// a value measuring 40 pixels gives a 46-pixel row.
			int height = Math.Max(lineHeight, TextRenderer.MeasureText(value, body, new Size(valueWidth, int.MaxValue), ScrolledText.TextFormat).Height + LogicalToDeviceUnits(6));
			parts.Add(new Part(name, label, new Rectangle(x, y, LabelWidth, lineHeight), Theme.Faint,
				TextFormatFlags.TextBoxControl | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter));
			// The value starts 3 units lower to line up with the label centred in its row. Only a
			// failed entry's outcome row is shown in the danger colour, matched against the
			// translated label.
			parts.Add(new Part(value, body, new Rectangle(x + LabelWidth, y + LogicalToDeviceUnits(3), valueWidth, height),
				name == Tr.T("OUTCOME") && item.Entry.State == "failed" ? Theme.DangerText : Theme.TextSoft,
				ScrolledText.TextFormat));
			y += height;
		}

		// The two pads added here are what OnPaint subtracts to size the card.
		return new Arrangement(parts, button, dot, dotColour, y + Pad * 2);
	}

	/// <summary>
	/// One text run, with the font, bounds, colour and flags it is drawn with.
	/// </summary>
	private sealed record Part(string Text, Font Font, Rectangle Bounds, Color Colour, TextFormatFlags Flags);

	/// <summary>
	/// A finished layout for one paint. Button and Dot stay null when the peer is not among the
	/// devices.
	/// </summary>
	private sealed record Arrangement(List<Part> Parts, Rectangle? Button, RectangleF? Dot, Color DotColour, int Height);
}
