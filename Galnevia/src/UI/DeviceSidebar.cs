/*
 * Draws and drives a scrollable, owner-painted list of devices. Rebuild filters the device rows
 * and splits them into this PC, own devices and those added by number, with online ones ahead of
 * offline ones in each group. It lays each out as an Entry whose bounds are in scrolled content
 * coordinates. OnPaint walks those entries to draw the box, headers, hints and rows, and the mouse
 * and key handlers map points and keys back onto the same entries to select, activate, copy or
 * open the menu. The selection is kept only as an id, so it survives new lists while that id
 * exists. Rebuild must run after any change to devices, filter, size or DPI, because painting and
 * hit-testing both read its entries.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Galnevia.Client.Native;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.UI;

/// <summary>The device list: this PC first, then the own devices and those added by number, online ones first, rows having the monitor icon.</summary>
sealed class DeviceSidebar : Panel, IThemed
{
	/// <summary>
	/// Sizes in logical pixels at 96 DPI; every use goes through LogicalToDeviceUnits, so at 144
	/// DPI a RowHeight of 44 becomes 66 device pixels.
	/// </summary>
	private const int TopGap = 8;
	private const int HeaderHeight = 38;
	private const int RowHeight = 44;
	private const int RowGap = 2;
	private const int SideGap = 8;
	/// <summary>
	/// Avatar is both the row circle's diameter and, through NumberTop, how far the this-PC icon
	/// and name sit below the box's top.
	/// </summary>
	private const int Avatar = 32;
	/// <summary>
	/// Rebuild advances 92 after this 86-high box, which leaves a 6-pixel gap before the first
	/// header.
	/// </summary>
	private const int ThisPcHeight = 86;
	private const int CopySize = 28;

	/// <summary>
	/// Laid-out entries in paint and hit-test order; headers and hints have a null Device, and
	/// _hover indexes into this list, so it is reset whenever the list is rebuilt.
	/// </summary>
	private readonly List<Entry> _entries = new();
	/// <summary>
	/// While running, the copy button shows a tick instead of the copy glyph; its Tick handler
	/// stops it, so it fires once, 1.5 seconds after the last copy.
	/// </summary>
	private readonly System.Windows.Forms.Timer _copiedFor = new() { Interval = 1500 };
	/// <summary>
	/// The full unfiltered list; Selected and Select look here rather than at the entries, so a
	/// device hidden by the filter can still be Selected.
	/// </summary>
	private IReadOnlyList<DeviceRow> _devices = [];
	private string _filter = string.Empty;
	/// <summary>
	/// Index into _entries of the device row under the mouse, or -1; header and hint entries never
	/// count.
	/// </summary>
	private int _hover = -1;
	private bool _copyHover;
	/// <summary>
	/// The selection is held as an id, not a row, so a fresh list with new DeviceRow objects keeps
	/// the same device selected.
	/// </summary>
	private string? _selectedId;

	/// <summary>Copies a number to the clipboard; true if it is there.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	internal Func<string, bool> CopyText { get; set; } =
		text => { try { Clipboard.SetText(text); return true; } catch (Exception) { return false; } };

	public DeviceSidebar()
	{
		// UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw everything
		// into one buffer with no separate background erase; Selectable and TabStop let the panel
		// take focus so the key handlers get keys.
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
			| ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
		TabStop = true;
		AutoScroll = true;
		BackColor = Theme.Surface;
		Font = Theme.Font(10.5f);
		AccessibleRole = AccessibleRole.List;
		AccessibleName = Client.Localization.Tr.T("Devices");
		// CopyNumber starts the timer; stopping it here makes it one-shot, and the repaint turns
		// the tick back into the copy glyph.
		_copiedFor.Tick += (_, _) => { _copiedFor.Stop(); Invalidate(); };
	}

	/// <summary>
	/// Raised by Select and SetDevices only when the selected device changes; Activated comes from
	/// Enter, a double-click or the menu's Connect.
	/// </summary>
	public event EventHandler? SelectionChanged;
	public event EventHandler<DeviceRow>? Activated;
	public event EventHandler? AddRequested;
	public event EventHandler<DeviceRow>? RenameRequested;
	public event EventHandler<DeviceRow>? RemoveRequested;

	/// <summary>Activates the "Add a device by number" row.</summary>
	internal void PressAdd() => AddRequested?.Invoke(this, EventArgs.Empty);

	/// <summary>Presses a key, as the keyboard would.</summary>
	internal void PressKey(Keys keyData) => OnKeyDown(new KeyEventArgs(keyData));

	/// <summary>Right-clicks the row of the device — its menu is <see cref="BuildMenu"/>'s.</summary>
	internal bool RightClick(string deviceId)
	{
		// Searches the laid-out entries, so a device hidden by the filter yields false.
		Entry? entry = _entries.FirstOrDefault(entry => entry.Device?.Id == deviceId);
		if (entry == null) return false;
		// Bounds are in content coordinates; adding AutoScrollPosition, which is negative when
		// scrolled, gives client coordinates, which the mouse handlers convert back. A row centred
		// at y 200 with the list scrolled down 120 gives client y 80.
		Point point = new Point(entry.Bounds.Left + entry.Bounds.Width / 2,
			entry.Bounds.Top + entry.Bounds.Height / 2) + new Size(AutoScrollPosition);
		// A down then an up, as a real click: the down selects the row and the up opens its menu
		// through ShowMenu.
		OnMouseDown(new MouseEventArgs(MouseButtons.Right, 1, point.X, point.Y, 0));
		OnMouseUp(new MouseEventArgs(MouseButtons.Right, 1, point.X, point.Y, 0));
		return true;
	}

	/// <summary>Shows the menu in its stead; absent, the menu pops up as usual.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	internal Func<ContextMenuStrip, bool>? MenuPresenter { get; set; }

	/// <summary>The device's right-click menu — Connect, Rename, and Remove for a device added by number.</summary>
	internal ContextMenuStrip BuildMenu(DeviceRow device)
	{
		ArgumentNullException.ThrowIfNull(device);
		// A new menu is built for every opening; ShowMenu disposes it after it closes unless a
		// presenter takes it over.
		ContextMenuStrip menu = new() { ShowImageMargin = false };
		menu.Renderer = Theme.MenuRenderer;
		menu.BackColor = Theme.TooltipBack;
		menu.ForeColor = Theme.TextSoft;
		// This PC has no Connect item; other devices get one that is disabled while they are
		// offline.
		if (!device.ThisPc)
		{
			ToolStripMenuItem connect = new(Client.Localization.Tr.T("Connect")) { Enabled = device.Online };
			// The handler captures this device, so the item acts on the row the menu was built for
			// even if the selection changes meanwhile.
			connect.Click += (_, _) => Activated?.Invoke(this, device);
			menu.Items.Add(connect);
			menu.Items.Add(new ToolStripSeparator());
		}
		ToolStripMenuItem rename = new(Client.Localization.Tr.T("Rename")) { ShortcutKeyDisplayString = "F2" };
		rename.Click += (_, _) => RenameRequested?.Invoke(this, device);
		menu.Items.Add(rename);
		// Only devices added by number can be removed; own devices and this PC can only be
		// renamed.
		if (device.Added)
		{
			ToolStripMenuItem remove = new(SetupTexts.RemoveFromList);
			remove.Click += (_, _) => RemoveRequested?.Invoke(this, device);
			menu.Items.Add(remove);
		}
		return menu;
	}

	/// <summary>Paints as the panel would, for a test.</summary>
	internal void PaintClient(Graphics graphics) =>
		OnPaint(new PaintEventArgs(graphics, ClientRectangle));

	/// <summary>Whether the number shows the copy button's "Copied" for a moment.</summary>
	internal bool ShowsCopied => _copiedFor.Enabled;

	/// <summary>Copies this PC's number, as its button does; false if there is none.</summary>
	internal bool CopyNumber()
	{
		// Searches all devices, not just shown ones, for the first non-added this-PC row, which is
		// the one Rebuild puts in the box.
		DeviceRow? mine = _devices.FirstOrDefault(device => device.ThisPc && !device.Added);
		// No number, or a failed clipboard write, leaves the timer alone, so the tick never shows
		// for a copy that did not happen.
		if (mine is not { Number.Length: > 0 } || !CopyText(NumberOf(mine))) return false;
		// Stopping before starting restarts the full 1.5 seconds when a copy repeats while the
		// tick is still showing.
		_copiedFor.Stop();
		_copiedFor.Start();
		Invalidate();
		return true;
	}

	/// <summary>The list's selected device.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public DeviceRow? Selected => _selectedId == null ? null : _devices.FirstOrDefault(device => device.Id == _selectedId);

	/// <summary>The devices the list shows, this PC first — after the filter.</summary>
	internal IEnumerable<DeviceRow> ShownDevices =>
		_entries.Where(entry => entry.Device is not null).Select(entry => entry.Device!);

	/// <summary>Keeps to the rows whose name holds it; "" puts them all back.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string Filter
	{
		get => _filter;
		// Null counts as empty and spaces are trimmed, so "  " shows everything; the layout is
		// redone at once and the selection is left as it is.
		set { _filter = (value ?? string.Empty).Trim(); Rebuild(); }
	}

	/// <summary>The list. The selection is kept; the first device is chosen otherwise.</summary>
	public void SetDevices(IReadOnlyList<DeviceRow> devices)
	{
		ArgumentNullException.ThrowIfNull(devices);
		// The old selected row is read before the swap so the two can be compared at the end.
		DeviceRow? before = Selected;
		_devices = devices;
		// An id missing from the new list is dropped, so the fallback below picks a new device.
		if (_selectedId != null && devices.All(device => device.Id != _selectedId)) _selectedId = null;
		Rebuild();
		// Falls back to the first device other than this PC in online-then-offline order, else to
		// the first device at all, which can only be a this-PC row; an empty list leaves nothing
		// selected.
		_selectedId ??= (Ordered(devices).FirstOrDefault(device => !device.ThisPc)
			?? Ordered(devices).FirstOrDefault())?.Id;
		Invalidate();
		// The rows are compared with Equals, so whether a changed row with the same id raises
		// SelectionChanged depends on DeviceRow's equality; unlike Select, this never scrolls.
		if (!Equals(before, Selected)) SelectionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Selects a device by its id — how a test does what a click does.</summary>
	public void Select(string deviceId)
	{
		// Null or an id absent from the full list clears the selection rather than throwing.
		string? selected = deviceId is not null && _devices.Any(device => device.Id == deviceId) ? deviceId : null;
		// Returning on the same id keeps SelectionChanged to real changes.
		if (selected == _selectedId) return;
		_selectedId = selected;
		Invalidate();
		// Scrolling looks at the laid-out entries, so a device the filter hides is selected but
		// not scrolled to.
		ScrollToSelected();
		SelectionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The line under a device's name — formatted.</summary>
	internal static string SecondLine(DeviceRow device, DateTimeOffset now)
	{
		if (device.ThisPc) return Client.Localization.Tr.T("This PC");
		if (device.Added)
		{
			// The number is formatted when present, else the id stands in for it. It is dropped
			// when the name already equals it, and the owner is added after a dot. With the name
			// equal to the formatted number and no owner, no parts remain and the line falls back
			// to Online or Offline.
			string number = device.Number is { Length: > 0 } value ? DeviceNumber.Format(value) : device.Id;
			string[] parts = new[] { DeviceNumber.Format(device.Name) == number ? null : number, device.Owner }
				.Where(part => !string.IsNullOrEmpty(part)).ToArray();
			return parts.Length == 0
				? device.Online ? Client.Localization.Tr.T("Online") : Client.Localization.Tr.T("Offline")
				: string.Join(" · ", parts);
		}
		// Own devices show Online, otherwise the time since they were last seen, or Never seen
		// when there is no time.
		if (device.Online) return Client.Localization.Tr.T("Online");
		return device.LastSeen is { } seen ? Client.Localization.Tr.F("Seen {0}", Ago(seen, now))
			: Client.Localization.Tr.T("Never seen");
	}

	/// <summary>How long ago, set down short.</summary>
	internal static string Ago(DateTimeOffset then, DateTimeOffset now) => ListTexts.Ago(then, now);

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// Runs after base so Handle is the created window; it runs again each time the handle is
		// recreated.
		NativeMethods.UseDarkScrollBars(Handle);
	}

	/// <summary>
	/// Claiming these keys makes them reach OnKeyDown, instead of being taken by the form's own
	/// navigation or accept handling.
	/// </summary>
	protected override bool IsInputKey(Keys keyData) =>
		keyData is Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.Enter || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		// Navigation follows the shown rows in on-screen order, this PC first; index is -1 when
		// nothing is selected or the filter hides the selection.
		List<DeviceRow> shown = ShownDevices.ToList();
		int index = shown.FindIndex(device => device.Id == _selectedId);
		switch (e.KeyCode)
		{
			// Up from index -1 or 0 lands on the first row, since Math.Max(0, -2) is 0; Down from
			// -1 also goes to the first row, and from the last row it stays there.
			case Keys.Up when shown.Count > 0:
				Select(shown[Math.Max(0, index - 1)].Id); e.Handled = true; break;
			case Keys.Down when shown.Count > 0:
				Select(shown[index < 0 ? 0 : Math.Min(shown.Count - 1, index + 1)].Id); e.Handled = true; break;
			case Keys.Home when shown.Count > 0:
				Select(shown[0].Id); e.Handled = true; break;
			case Keys.End when shown.Count > 0:
				Select(shown[^1].Id); e.Handled = true; break;
			// Enter activates the selected device even when the filter hides it, since Selected
			// reads the full list.
			case Keys.Return when Selected is { } pick:
				Activated?.Invoke(this, pick); e.Handled = true; break;
			// Ctrl+C copies only when this PC is selected; the key counts as handled even when
			// there is no number to copy.
			case Keys.C when e.Control && Selected is { ThisPc: true }:
				CopyNumber(); e.Handled = true; break;
			case Keys.F2 when Selected is { } renamed:
				RenameRequested?.Invoke(this, renamed); e.Handled = true; break;
			// The menu key and Shift+F10 both open the menu just below the selected row.
			case Keys.Apps when Selected is { } menud:
				ShowMenu(menud, MenuPlace(menud)); e.Handled = true; break;
			case Keys.F10 when e.Shift && Selected is { } menus:
				ShowMenu(menus, MenuPlace(menus)); e.Handled = true; break;
		}
		// Base still runs afterwards, so KeyDown subscribers see every key.
		base.OnKeyDown(e);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		// Taking focus on any click lets the keyboard follow the mouse.
		Focus();
		// Order matters: the copy button lies inside the this-PC entry, so it is tested before the
		// rows; otherwise a click on it would only select this PC. The plus sits on a header with
		// no device, so it is reached only off device rows. A right press only selects; the menu
		// opens on release.
		if (e.Button == MouseButtons.Left && OnCopy(e.Location)) CopyNumber();
		else if (e.Button == MouseButtons.Left && EntryAt(e.Location) is { Device: { } clicked })
			Select(clicked.Id);
		else if (e.Button == MouseButtons.Left && OnPlus(e.Location)) PressAdd();
		else if (e.Button == MouseButtons.Right && EntryAt(e.Location) is { Device: { } contextual })
			Select(contextual.Id);
		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		// Opens on release, after OnMouseDown has selected the row; a right release over the copy
		// button still opens this PC's menu.
		if (e.Button == MouseButtons.Right && EntryAt(e.Location) is { Device: { } device })
			ShowMenu(device, e.Location);
		base.OnMouseUp(e);
	}

	/// <summary>Where a keyboard menu of a device's row is placed.</summary>
	private Point MenuPlace(DeviceRow device)
	{
		// The menu is placed 40 logical pixels in from the row's left edge at its bottom, in
		// client coordinates; a row hidden by the filter gives the panel's top-left corner.
		Entry? entry = _entries.FirstOrDefault(known => known.Device?.Id == device.Id);
		return entry == null ? Point.Empty
			: new Point(entry.Bounds.Left + LogicalToDeviceUnits(40), entry.Bounds.Bottom) + new Size(AutoScrollPosition);
	}

	private void ShowMenu(DeviceRow device, Point at)
	{
		ContextMenuStrip menu = BuildMenu(device);
		// A presenter returning true takes the menu over, and this method neither shows nor
		// disposes it.
		if (MenuPresenter?.Invoke(menu) == true) return;
		// Disposal is deferred with BeginInvoke until the Closed event has finished; without a
		// live handle BeginInvoke cannot run, so the menu is disposed at once.
		menu.Closed += (_, _) =>
		{
			if (IsDisposed || !IsHandleCreated) menu.Dispose();
			else BeginInvoke(new Action(() => menu.Dispose()));
		};
		menu.Show(this, at);
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		// A double-click on the copy button only copies; anywhere else on a device row, this PC's
		// box included, it raises Activated.
		if (e.Button == MouseButtons.Left && !OnCopy(e.Location) && EntryAt(e.Location) is { Device: { } device })
			Activated?.Invoke(this, device);
		base.OnMouseDoubleClick(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		// Over the copy button no row counts as hovered, so the box does not brighten under it;
		// the repaint runs only when either state changes, not on every move.
		bool copy = OnCopy(e.Location);
		Entry? entry = copy ? null : EntryAt(e.Location);
		int hover = entry is { Device: not null } ? _entries.IndexOf(entry) : -1;
		if (hover != _hover || copy != _copyHover)
		{
			_hover = hover;
			_copyHover = copy;
			Invalidate();
		}
		// The hand cursor shows over any device row, the copy button or the plus.
		Cursor = hover >= 0 || copy || OnPlus(e.Location) ? Cursors.Hand : Cursors.Default;
		base.OnMouseMove(e);
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		_hover = -1;
		_copyHover = false;
		Invalidate();
		base.OnMouseLeave(e);
	}

	protected override void OnResize(EventArgs eventargs)
	{
		// Entry widths follow ClientSize, so the layout is redone before base raises Resize.
		Rebuild();
		base.OnResize(eventargs);
	}

	protected override void OnDpiChangedAfterParent(EventArgs e)
	{
		// Every size goes through LogicalToDeviceUnits, so a new DPI needs a fresh layout.
		Rebuild();
		base.OnDpiChangedAfterParent(e);
	}

	protected override void Dispose(bool disposing)
	{
		// The timer belongs to no container, so it is disposed with the panel.
		if (disposing) _copiedFor.Dispose();
		base.Dispose(disposing);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics graphics = e.Graphics;
		graphics.Clear(BackColor);
		// Translating by AutoScrollPosition, negative when scrolled, draws content-coordinate
		// entries at their scrolled place.
		graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
		DateTimeOffset now = DateTimeOffset.UtcNow;
		Font header = Theme.SemiboldFont(this, 8.25f);
		Font small = Theme.Font(this, 8.25f);
		for (int i = 0; i < _entries.Count; i++)
		{
			Entry entry = _entries[i];
			// Hint entries are wrapped faint text with no hover or selection.
			if (entry.Hint)
			{
				ScrolledText.Draw(graphics, entry.Title, small, new Rectangle(entry.Bounds.X + LogicalToDeviceUnits(SideGap), entry.Bounds.Y,
					entry.Bounds.Width - LogicalToDeviceUnits(SideGap * 2), entry.Bounds.Height), Theme.Faint, BackColor,
					TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
				continue;
			}
			DeviceRow? device = entry.Device;
			// A null device marks a group header: its title sits at the bottom of its box,
			// 2×RowGap above the lower edge, and only the added-by-number header gets the plus.
			if (device is null)
			{
				Rectangle titleBox = new(entry.Bounds.X + LogicalToDeviceUnits(SideGap), entry.Bounds.Y,
					entry.Bounds.Width, entry.Bounds.Height - LogicalToDeviceUnits(RowGap * 2));
				ScrolledText.Draw(graphics, entry.Title, header, titleBox, Theme.Faint, BackColor,
					TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
					| TextFormatFlags.EndEllipsis);
				if (entry.Adds) Icons.Draw(graphics, Glyph.Plus, Plus(entry.Bounds), Theme.Gold, 2.2f);
				continue;
			}
			bool selected = device.Id == _selectedId;
			// The this-PC box paints its own hover and selection look.
			if (entry.ThisPc) { DrawThisPc(graphics, entry.Bounds, device, selected, i == _hover); continue; }
			Color back = selected ? Theme.Selected : i == _hover ? Theme.Hover : BackColor;
			if (back != BackColor) Theme.FillRounded(graphics, back, entry.Bounds, LogicalToDeviceUnits(4));

			int circle = LogicalToDeviceUnits(Avatar);
			RectangleF avatar = new(entry.Bounds.X + LogicalToDeviceUnits(SideGap),
				entry.Bounds.Y + (entry.Bounds.Height - circle) / 2f, circle, circle);
			DrawAvatar(graphics, avatar, device, selected, back);

			int left = (int)avatar.Right + LogicalToDeviceUnits(12);
			int width = Math.Max(0, entry.Bounds.Right - left - LogicalToDeviceUnits(SideGap));
			Color title = selected ? Theme.Text : device.Online || device.ThisPc ? Theme.TextSoft : Theme.Disabled;
			Color sub = selected && device.Online && !device.ThisPc ? Theme.Mix(Theme.Muted, Theme.Gold, 0.45)
				: device.Online || device.ThisPc ? Theme.Faint : Theme.Disabled;
			int midline = entry.Bounds.Y + entry.Bounds.Height / 2;
			ScrolledText.Draw(graphics, device.Name, Font, new Rectangle(left, entry.Bounds.Y + LogicalToDeviceUnits(3),
					width, entry.Bounds.Height / 2 - LogicalToDeviceUnits(1)), title, back,
				TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
				| TextFormatFlags.EndEllipsis);
			ScrolledText.Draw(graphics, SecondLine(device, now), small, new Rectangle(left,
					midline + LogicalToDeviceUnits(1), width, entry.Bounds.Height / 2 - LogicalToDeviceUnits(3)),
				sub, back, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
		}
		// All is true on an empty list as well, which is what a filter matching nothing leaves;
		// ResetTransform places the message at the top of the visible area, not of the content.
		if (_filter.Length > 0 && _entries.All(entry => entry.Device is null))
		{
			graphics.ResetTransform();
			ScrolledText.Draw(graphics, Client.Localization.Tr.T("Nothing is called like that."), Theme.Font(this, 9f),
				new Rectangle(0, LogicalToDeviceUnits(16), Width, LogicalToDeviceUnits(24)), Theme.Faint, BackColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
		}
	}

	/// <summary>The box of this PC: its heading, the monitor, the name and the number with its copy button.</summary>
	private void DrawThisPc(Graphics graphics, Rectangle bounds, DeviceRow device, bool selected, bool hover)
	{
		// Hover tints half-way from Base to Hover only when not selected; the selected box gets a
		// gold outline instead.
		Color back = hover && !selected ? Theme.Mix(Theme.Base, Theme.Hover, 0.5) : Theme.Base;
		int radius = LogicalToDeviceUnits(8);
		Theme.FillRounded(graphics, back, bounds, radius);
		if (selected) Outline(graphics, bounds, radius, Theme.Gold);

		int left = bounds.X + LogicalToDeviceUnits(12);
		ScrolledText.Draw(graphics, Client.Localization.Tr.T("THIS PC"), Theme.SemiboldFont(this, 8.25f),
			new Rectangle(left, bounds.Y + LogicalToDeviceUnits(9), bounds.Width - LogicalToDeviceUnits(24),
				LogicalToDeviceUnits(16)), Theme.Faint, back, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

		int circle = LogicalToDeviceUnits(40);
		int numberTop = NumberTop(bounds);
		RectangleF avatar = new(left, numberTop, circle, circle);
		// The avatar is always drawn as selected, so this PC's icon stays gold whether or not its
		// row is the selected one.
		DrawAvatar(graphics, avatar, device, selected: true, back);

		int textLeft = TextLeft(bounds);
		Rectangle? copy = CopyButton(bounds, device);
		// The number column starts one pixel left of the name, and its width ends at the copy
		// button, or 12 pixels from the right edge when there is no button.
		int column = textLeft - LogicalToDeviceUnits(1);
		int width = Math.Max(0, (copy?.Left ?? bounds.Right - LogicalToDeviceUnits(12)) - column);
		ScrolledText.Draw(graphics, device.Name, Theme.Font(this, 9.75f), new Rectangle(textLeft,
				numberTop - LogicalToDeviceUnits(3), Math.Max(0, bounds.Right - textLeft - LogicalToDeviceUnits(12)),
				LogicalToDeviceUnits(20)),
			Theme.TextSoft, back, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
		// With no number yet, NumberOf gives the second-line text instead and CopyButton returns
		// no button.
		ScrolledText.Draw(graphics, NumberOf(device), NumberFont, new Rectangle(column,
				numberTop + LogicalToDeviceUnits(15), width, LogicalToDeviceUnits(CopySize)),
			Theme.Gold, back, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
		if (copy is { } place)
		{
			if (_copyHover) Theme.FillRounded(graphics, Theme.Selected, place, LogicalToDeviceUnits(6));
			int mark = LogicalToDeviceUnits(16);
			RectangleF glyph = new(place.X + (place.Width - mark) / 2f, place.Y + (place.Height - mark) / 2f, mark, mark);
			if (ShowsCopied)
				Icons.Draw(graphics, Glyph.Tick, glyph, Theme.Online, 2.4f);
			else
				Icons.Draw(graphics, Glyph.Copy, glyph, _copyHover ? Theme.Text : Theme.Muted, 2);
		}
	}

	/// <summary>
	/// Painting and CopyButton's measuring share this font, so the button lands right after the
	/// number as drawn.
	/// </summary>
	private Font NumberFont => Theme.SemiboldFont(this, 15f);

	/// <summary>Where the icon, the name and the number start — below the heading.</summary>
	private int NumberTop(Rectangle bounds) => bounds.Y + LogicalToDeviceUnits(Avatar);

	/// <summary>Where the name and the number start — right of the icon.</summary>
	private int TextLeft(Rectangle bounds) => bounds.X + LogicalToDeviceUnits(64);

	/// <summary>The copy button's box, set beside the number; none with no number yet.</summary>
	private Rectangle? CopyButton(Rectangle bounds, DeviceRow device)
	{
		if (device.Number is not { Length: > 0 }) return null;
		int size = LogicalToDeviceUnits(CopySize);
		Size number = TextRenderer.MeasureText(NumberOf(device), NumberFont, Size.Empty,
			TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
		// The button follows the measured number 2 pixels after it but never comes closer than
		// SideGap to the right edge. At 96 DPI with a box from x 8 to 300 and a number 150 wide:
		// min(71 + 150 + 2, 300 − 8 − 28) = min(223, 264) = 223.
		int left = Math.Min(TextLeft(bounds) - LogicalToDeviceUnits(1) + number.Width + LogicalToDeviceUnits(2),
			bounds.Right - LogicalToDeviceUnits(SideGap) - size);
		// Centred vertically on the number's line, which starts 15 pixels below NumberTop.
		int centre = NumberTop(bounds) + LogicalToDeviceUnits(15) + number.Height / 2;
		return new Rectangle(left, centre - size / 2, size, size);
	}

	private bool OnCopy(Point clientPoint)
	{
		// Subtracting AutoScrollPosition turns a client point into content coordinates, the
		// reverse of the paint transform.
		Point point = new(clientPoint.X - AutoScrollPosition.X, clientPoint.Y - AutoScrollPosition.Y);
		// Only the this-PC entry can hold the button, and only when that device has a number.
		return _entries.FirstOrDefault(entry => entry.ThisPc) is { Device: { } mine } entry
			&& CopyButton(entry.Bounds, mine) is { } place && place.Contains(point);
	}

	/// <summary>An outline just inside the bounds.</summary>
	private void Outline(Graphics graphics, Rectangle bounds, int radius, Color colour)
	{
		SmoothingMode mode = graphics.SmoothingMode;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		// A pen is centred on its path, so insetting by half its width keeps the whole stroke
		// inside the bounds.
		float inset = LogicalToDeviceUnits(1) / 2f;
		using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(bounds.X + inset, bounds.Y + inset,
			bounds.Width - inset * 2, bounds.Height - inset * 2), radius))
		using (Pen pen = new(colour, LogicalToDeviceUnits(1)))
			graphics.DrawPath(pen, path);
		// The caller's smoothing mode is restored, since the same Graphics draws the following
		// rows.
		graphics.SmoothingMode = mode;
	}

	/// <summary>
	/// For a device with no number this gives its second line, which for this PC is its fixed
	/// label.
	/// </summary>
	private static string NumberOf(DeviceRow device) =>
		device.Number is { Length: > 0 } value ? DeviceNumber.Format(value) : SecondLine(device, DateTimeOffset.UtcNow);

	/// <summary>The monitor in a circle, with its state in the corner — gold and dark for the selected one.</summary>
	private void DrawAvatar(Graphics graphics, RectangleF circle, DeviceRow device, bool selected, Color back)
	{
		SmoothingMode mode = graphics.SmoothingMode;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		// An offline device other than this PC counts as gone: its circle and glyph are greyed,
		// while a selected device that is not gone gets gold.
		bool gone = !device.Online && !device.ThisPc;
		using (SolidBrush fill = new(selected && !gone ? Theme.Gold : gone ? Theme.Mix(Theme.Divider, BackColor, 0.4) : Theme.Divider))
			graphics.FillEllipse(fill, circle);
		float mark = circle.Width * 0.55f;
		Color glyph = selected && !gone ? Theme.OnGold : gone ? Theme.Disabled : Theme.TextSoft;
		Icons.Draw(graphics, Glyph.Monitor, new RectangleF(circle.X + (circle.Width - mark) / 2f,
			circle.Y + (circle.Height - mark) / 2f, mark, mark), glyph, 2f);

		int size = LogicalToDeviceUnits(10);
		int halo = LogicalToDeviceUnits(3);
		RectangleF dot = new(circle.Right - size + LogicalToDeviceUnits(1), circle.Bottom - size + LogicalToDeviceUnits(1), size, size);
		// A ring in the row's back colour under the state dot cuts the dot out of the circle's
		// edge, which is why callers pass the colour they painted behind it.
		using (SolidBrush ring = new(back)) graphics.FillEllipse(ring, RectangleF.Inflate(dot, halo, halo));
		using (SolidBrush state = new(device.Online ? Theme.Online : Theme.Offline)) graphics.FillEllipse(state, dot);
		graphics.SmoothingMode = mode;
	}

	/// <summary>The small plus on the title row.</summary>
	private RectangleF Plus(Rectangle title)
	{
		// A 14-pixel square 6 pixels in from the header box's bottom-right corner; OnPlus widens
		// it by 6 on each side, making a 26-pixel target.
		int size = LogicalToDeviceUnits(14);
		return new RectangleF(title.Right - size - LogicalToDeviceUnits(6),
			title.Bottom - size - LogicalToDeviceUnits(6), size, size);
	}

	private bool OnPlus(Point clientPoint)
	{
		Point point = new(clientPoint.X - AutoScrollPosition.X, clientPoint.Y - AutoScrollPosition.Y);
		int slack = LogicalToDeviceUnits(6);
		return _entries.Any(entry => entry.Adds && RectangleF.Inflate(Plus(entry.Bounds), slack, slack).Contains(point));
	}

	private Entry? EntryAt(Point clientPoint)
	{
		Point point = new(clientPoint.X - AutoScrollPosition.X, clientPoint.Y - AutoScrollPosition.Y);
		// Returns headers and hints as well, so callers check Device; Rebuild stacks entries
		// without overlap, so at most one matches.
		return _entries.FirstOrDefault(entry => entry.Bounds.Contains(point));
	}

	private void ScrollToSelected()
	{
		Entry? entry = _entries.FirstOrDefault(entry => entry.Device?.Id == _selectedId);
		if (entry == null) return;
		// visible is the content y at the top of the view. A row above it scrolls to sit a header
		// height below the top; a row below the view scrolls so its bottom sits 8 pixels above the
		// view's bottom.
		int visible = -AutoScrollPosition.Y;
		if (entry.Bounds.Top < visible)
			AutoScrollPosition = new Point(0, entry.Bounds.Top - LogicalToDeviceUnits(HeaderHeight));
		else if (entry.Bounds.Bottom > visible + ClientSize.Height)
			AutoScrollPosition = new Point(0, entry.Bounds.Bottom - ClientSize.Height + LogicalToDeviceUnits(8));
	}

	/// <summary>
	/// Online devices first and offline ones after, each half keeping the input order.
	/// </summary>
	private static IEnumerable<DeviceRow> Ordered(IEnumerable<DeviceRow> devices) =>
		devices.Where(device => device.Online).Concat(devices.Where(device => !device.Online));

	/// <summary>Lays the list out: this PC, then the two groups.</summary>
	private void Rebuild()
	{
		// Hover is reset because indices into the old entries no longer match the new ones.
		_entries.Clear();
		_hover = -1;
		// The filter matches the name or PcName, ignoring case; an empty filter keeps every
		// device.
		List<DeviceRow> shown = _devices.Where(device => _filter.Length == 0
			|| device.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)
			|| (device.PcName?.Contains(_filter, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
		int y = LogicalToDeviceUnits(TopGap);
		int left = LogicalToDeviceUnits(SideGap);
		int width = Math.Max(0, ClientSize.Width - left * 2);
		// Only one box: the first non-added this-PC row. Any further this-PC rows fall into My
		// devices.
		DeviceRow? thisPc = shown.FirstOrDefault(device => device.ThisPc && !device.Added);
		List<DeviceRow> mine = Ordered(shown.Where(device => !device.Added && device != thisPc)).ToList();
		List<DeviceRow> added = Ordered(shown.Where(device => device.Added)).ToList();
		if (thisPc is not null)
		{
			_entries.Add(new Entry(new Rectangle(left, y, width, LogicalToDeviceUnits(ThisPcHeight)), thisPc.Name, thisPc, ThisPc: true));
			y += LogicalToDeviceUnits(92);
		}
		foreach ((string label, List<DeviceRow> group, bool adds) in new[]
		{
			(Client.Localization.Tr.T("MY DEVICES"), mine, false),
			(Client.Localization.Tr.T("ADDED BY NUMBER"), added, true),
		})
		{
			// My devices is left out when empty; Added by number keeps its header and plus even
			// when empty, unless a filter is set.
			if (group.Count == 0 && (!adds || _filter.Length > 0)) continue;
			_entries.Add(new Entry(new Rectangle(left, y, width, LogicalToDeviceUnits(HeaderHeight)),
				$"{label} — {group.Count.ToString(CultureInfo.InvariantCulture)}", null, Adds: adds));
			y += LogicalToDeviceUnits(HeaderHeight);
			// Only an empty added-by-number group with no filter reaches here; its hint takes the
			// place of rows.
			if (group.Count == 0)
			{
				_entries.Add(new Entry(new Rectangle(left, y, width, LogicalToDeviceUnits(36)),
					Client.Localization.Tr.T("PCs of other accounts you connect to, by their numbers."),
					null, Hint: true));
				y += LogicalToDeviceUnits(36);
			}
			foreach (DeviceRow row in group)
			{
				_entries.Add(new Entry(new Rectangle(left, y, width, LogicalToDeviceUnits(RowHeight)), row.Name, row));
				// Rows step RowHeight plus RowGap, so neighbouring rows never share a pixel and
				// EntryAt finds at most one.
				y += LogicalToDeviceUnits(RowHeight + RowGap);
			}
		}
		// The scrollable height is the content plus a bottom gap; a width of 0 keeps horizontal
		// scrolling off.
		AutoScrollMinSize = new Size(0, y + LogicalToDeviceUnits(SideGap));
		Invalidate();
	}

	/// <summary>
	/// Bounds are in content coordinates; Adds marks the header with the plus, Hint the explanatory
	/// text and ThisPc the large box, and only device rows carry a Device.
	/// </summary>
	private sealed record Entry(Rectangle Bounds, string Title, DeviceRow? Device, bool Adds = false, bool Hint = false, bool ThisPc = false);
}
