/*
 * Builds the SSH sign-in card: a panel that shows the account and the keys attached for it, an
 * attach button that drops down a list of the remaining keys, and an optional button for keys of
 * other accounts. The owner pushes all state in through Show, which stores the key bank and the
 * attached keys, rebuilds the rows and sets the hint. The card only raises events (attach, detach,
 * new, manage, foreign) and leaves the work to the owner. Available, the busy flag from Show and
 * ForeignShown are combined in ApplyStates, so every path that changes one of them reapplies the
 * button states.
 */
using System.Windows.Forms;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

internal sealed class SshAccessCard
{
	private const int ListWidth = 340;

	/// <summary>
	/// The drop-down that is open, or null. OpenList opens nothing while this is set, and the
	/// drop-down's Closed handler clears it.
	/// </summary>
	private ToolStripDropDown? _drop;
	private bool _available;
	private bool _busy;
	/// <summary>
	/// Panel that paints the account line and hosts the buttons and rows; it is handed to the
	/// ChoiceCard at construction.
	/// </summary>
	private readonly global::Galnevia.Client.UI.SshAccessCard.Part _part = new global::Galnevia.Client.UI.SshAccessCard.Part();
	/// <summary>
	/// _bank holds every known key and _attached the keys already attached; CreateList offers the
	/// bank minus the attached ones.
	/// </summary>
	private global::System.Collections.Generic.IReadOnlyList<global::Galnevia.Client.Core.Ssh.SshKey> _bank = global::System.Array.Empty<global::Galnevia.Client.Core.Ssh.SshKey>();
	private global::System.Collections.Generic.IReadOnlyList<global::Galnevia.Client.UI.SshAttachedKey> _attached = global::System.Array.Empty<global::Galnevia.Client.UI.SshAttachedKey>();

	public ChoiceCard Card { get; }

	public event global::System.EventHandler<global::Galnevia.Client.Core.Ssh.SshKey>? AttachRequested;

	public event global::System.EventHandler<global::Galnevia.Client.Core.Ssh.SshKey>? DetachRequested;

	public event global::System.EventHandler? NewRequested;

	public event global::System.EventHandler? ManageRequested;

	public event global::System.EventHandler? ForeignRequested;

	public SshAccessCard()
	{
		Card = new ChoiceCard(global::Galnevia.Client.Localization.Tr.T("SSH SIGN-IN"), _part, 0);
		_part.AttachButton.Click += delegate
		{
			OpenList();
		};
		_part.ForeignButton.Click += delegate
		{
			this.ForeignRequested?.Invoke(this, global::System.EventArgs.Empty);
		};
		// Rows report detach to the panel, which forwards it here, so the owner subscribes once no
		// matter how often ShowRows rebuilds the rows.
		_part.DetachRequested += delegate(object? _, global::Galnevia.Client.Core.Ssh.SshKey key)
		{
			this.DetachRequested?.Invoke(this, key);
		};
		// Starts with no keys, not busy and no hint, so the card has a defined state before the
		// owner's first Show; Available is still false, so all buttons stay disabled.
		Show(global::System.Array.Empty<global::Galnevia.Client.Core.Ssh.SshKey>(), global::System.Array.Empty<global::Galnevia.Client.UI.SshAttachedKey>(), false, null, null);
	}

	internal bool Available
	{
		get
		{
			return _available;
		}
		set
		{
			// Only a real change acts. Turning availability off also closes an open list, so no
			// key can be picked while the card is unavailable.
			if (_available != value)
			{
				_available = value;
				if (!value)
				{
					_drop?.Close();
				}
				ApplyStates();
			}
		}
	}

	internal bool Busy => _busy;

	internal bool ForeignShown
	{
		get
		{
			return _part.ForeignShown;
		}
		set
		{
			_part.ForeignShown = value;
			ApplyStates();
			// The foreign button changes the panel's preferred height, so the parent lays out
			// again.
			Card.Parent?.PerformLayout();
		}
	}

	/// <summary>
	/// Same fallback text the panel paints when no account is known.
	/// </summary>
	internal string AccountText => _part.Account ?? Tr.T("the one signed in to Windows");

	internal global::System.Collections.Generic.IReadOnlyList<global::Galnevia.Client.UI.SshAttachedRow> Rows => _part.Rows;

	internal ThemedButton AttachButton => _part.AttachButton;

	/// <summary>
	/// Replaces the whole card state at once. The account is the user of the first attached key;
	/// rows for that user carry null, and rows for any other user carry that user's name. For
	/// example, keys attached for alice, alice, bob give Account alice and rows (k1, null), (k2,
	/// null), (k3, bob). An error wins over the waiting text in the hint and marks it as an error;
	/// with neither, the hint is empty.
	/// </summary>
	public void Show(global::System.Collections.Generic.IReadOnlyList<global::Galnevia.Client.Core.Ssh.SshKey> bank, global::System.Collections.Generic.IReadOnlyList<global::Galnevia.Client.UI.SshAttachedKey> attached, bool busy, string? error, string? waiting = null)
	{
		if (bank == null)
		{
			throw new global::System.ArgumentNullException("bank");
		}
		if (attached == null)
		{
			throw new global::System.ArgumentNullException("attached");
		}
		// An open list was built from the old bank and attached keys, so it is closed before they
		// are replaced.
		_drop?.Close();
		_bank = bank;
		_attached = attached;
		_busy = busy;
		string? account = ((attached.Count > 0) ? attached[0].User : null);
		_part.Account = account;
		_part.ShowRows([.. global::System.Linq.Enumerable.Select(attached, delegate(global::Galnevia.Client.UI.SshAttachedKey one)
		{
			string? other = (string.Equals(one.User, account, global::System.StringComparison.Ordinal) ? null : one.User);
			return (one.Key, other);
		})]);
		Card.Hint = error ?? waiting ?? string.Empty;
		Card.HintIsError = error != null;
		ApplyStates();
		// The row count may have changed the panel's preferred height, so the parent lays out
		// again.
		Card.Parent?.PerformLayout();
	}

	/// <summary>
	/// Changes only the hint, as a non-error message, and keeps the keys, rows and busy state from
	/// the last Show.
	/// </summary>
	internal void ShowWaiting(string? text)
	{
		Card.HintIsError = false;
		Card.Hint = text ?? string.Empty;
		Card.Parent?.PerformLayout();
	}

	internal global::Galnevia.Client.UI.SshKeyList CreateList()
	{
		// Keys are matched by Id ignoring case, so a bank key whose Id differs only in case from
		// an attached one is left out of the list.
		global::Galnevia.Client.UI.SshKeyList sshKeyList = new global::Galnevia.Client.UI.SshKeyList([.. global::System.Linq.Enumerable.Where(_bank, (global::Galnevia.Client.Core.Ssh.SshKey key) => !global::System.Linq.Enumerable.Any(_attached, (global::Galnevia.Client.UI.SshAttachedKey one) => string.Equals(one.Key.Id, key.Id, global::System.StringComparison.OrdinalIgnoreCase)))]);
		// The width is 340 logical units scaled for the button's DPI; the list supplies its own
		// height.
		sshKeyList.Size = new global::System.Drawing.Size(_part.AttachButton.LogicalToDeviceUnits(ListWidth), sshKeyList.HeightNeeded);
		return sshKeyList;
	}

	/// <summary>
	/// Right-aligns the list under the attach button. With a 100 by 30 pixel button and a 340 pixel
	/// list at 96 DPI, the offset is (-241, 34): the list's right edge ends one pixel left of the
	/// button's right edge, 4 units below it.
	/// </summary>
	internal global::System.Drawing.Point ListOffset(int listWidth)
	{
		return new global::System.Drawing.Point(_part.AttachButton.Width - listWidth - 1, _part.AttachButton.Height + _part.AttachButton.LogicalToDeviceUnits(4));
	}

	/// <summary>
	/// Turns a list choice into one of the card's events. Key items carry the key; New and Manage
	/// carry nothing, and any other action is ignored.
	/// </summary>
	internal void Pick(global::Galnevia.Client.UI.SshKeyListItem item)
	{
		switch (item.Action)
		{
		case global::Galnevia.Client.UI.SshKeyListAction.Key:
			this.AttachRequested?.Invoke(this, item.Key!);
			break;
		case global::Galnevia.Client.UI.SshKeyListAction.New:
			this.NewRequested?.Invoke(this, global::System.EventArgs.Empty);
			break;
		case global::Galnevia.Client.UI.SshKeyListAction.Manage:
			this.ManageRequested?.Invoke(this, global::System.EventArgs.Empty);
			break;
		}
	}

	/// <summary>
	/// Attach and every detach button need the card available and not busy; the foreign button also
	/// has to be shown. It runs after ShowRows too, because the freshly created rows have not been
	/// through this loop yet.
	/// </summary>
	private void ApplyStates()
	{
		bool enabled = _available && !_busy;
		_part.AttachButton.Enabled = enabled;
		_part.ForeignButton.Enabled = enabled && _part.ForeignShown;
		foreach (global::Galnevia.Client.UI.SshAttachedRow row in _part.Rows)
		{
			row.DetachButton.Enabled = enabled;
		}
	}

	private void OpenList()
	{
		// One list at a time; the button needs a window handle to anchor the drop-down, and a
		// disabled button (unavailable or busy) opens nothing.
		if (_drop != null || !_part.AttachButton.IsHandleCreated || !_part.AttachButton.Enabled)
		{
			return;
		}
		global::Galnevia.Client.UI.SshKeyList list = CreateList();
		// AutoSize off keeps the list at the size CreateList computed, not a size the tool strip
		// picks.
		global::System.Windows.Forms.ToolStripControlHost host = new global::System.Windows.Forms.ToolStripControlHost(list)
		{
			AutoSize = false,
			Size = list.Size,
			Margin = global::System.Windows.Forms.Padding.Empty,
			Padding = global::System.Windows.Forms.Padding.Empty
		};
		ToolStripDropDown drop = new ToolStripDropDown
		{
			Padding = new global::System.Windows.Forms.Padding(1),
			Renderer = Theme.MenuRenderer,
			DropShadowEnabled = false,
			AutoClose = true
		};
		drop.Items.Add(host);
		_drop = drop;
		// The drop-down closes first and Pick is posted with BeginInvoke, so the owner's handler
		// runs after the list's event has returned and the drop-down has closed.
		list.Picked += delegate(object? _, global::Galnevia.Client.UI.SshKeyListItem item)
		{
			drop.Close(global::System.Windows.Forms.ToolStripDropDownCloseReason.ItemClicked);
			_part.BeginInvoke(delegate
			{
				Pick(item);
			});
		};
		list.Dismissed += delegate
		{
			drop.Close(global::System.Windows.Forms.ToolStripDropDownCloseReason.CloseCalled);
		};
		// Closed fires on every way out: a pick, a dismiss, a click elsewhere, Show or Available.
		// Clearing _drop allows the next open, and disposal is posted so the drop-down is not
		// disposed inside its own Closed event.
		drop.Closed += delegate
		{
			_drop = null;
			_part.BeginInvoke(drop.Dispose);
		};
		drop.Show(_part.AttachButton, ListOffset(list.Width));
		list.Focus();
	}

	/// <summary>
	/// Panel that paints the "Account:" header line, puts the attach button at the right end of
	/// that line and the optional foreign button under it, and stacks the attached-key rows below.
	/// </summary>
	private sealed class Part : global::System.Windows.Forms.Panel
	{
		/// <summary>
		/// All sizes here are logical units at 96 DPI and go through LogicalToDeviceUnits before
		/// use.
		/// </summary>
		private const int HeaderHeight = 36;

		private const int RowHeight = 52;

		private const int RowGap = 6;

		private const int RowsGap = 12;

		private string? _account;

		private bool _foreignShown;

		private readonly global::System.Collections.Generic.List<global::Galnevia.Client.UI.SshAttachedRow> _rows = new global::System.Collections.Generic.List<global::Galnevia.Client.UI.SshAttachedRow>();

		public event global::System.EventHandler<global::Galnevia.Client.Core.Ssh.SshKey>? DetachRequested;

		internal ThemedButton AttachButton { get; }

		internal ThemedButton ForeignButton { get; }

		[global::System.ComponentModel.Browsable(false)]
		[global::System.ComponentModel.DesignerSerializationVisibility(global::System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		internal bool ForeignShown
		{
			get
			{
				return _foreignShown;
			}
			set
			{
				_foreignShown = value;
				ForeignButton.Visible = value;
			}
		}

		internal global::System.Collections.Generic.IReadOnlyList<global::Galnevia.Client.UI.SshAttachedRow> Rows => _rows;

		[global::System.ComponentModel.Browsable(false)]
		[global::System.ComponentModel.DesignerSerializationVisibility(global::System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		internal string? Account
		{
			get
			{
				return _account;
			}
			set
			{
				_account = value;
				// Repaints so the header shows the new account or the fallback text.
				Invalidate();
			}
		}

		public Part()
		{
			// Paints itself with double buffering; ResizeRedraw repaints on width changes because
			// the account text is clipped to the space left of the attach button.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Theme.Surface;
			AttachButton = new ThemedButton(Tr.T("Attach a key"), ButtonKind.Secondary, Glyph.Plus);
			Controls.Add(AttachButton);
			ForeignButton = new ThemedButton(Tr.T("Keys of other accounts..."), ButtonKind.Secondary, Glyph.None)
			{
				Visible = false
			};
			Controls.Add(ForeignButton);
		}

		/// <summary>
		/// Disposes every old row and builds new ones. Layout is suspended so the panel lays out
		/// once after all rows are added, not once per change.
		/// </summary>
		internal void ShowRows(global::System.Collections.Generic.IReadOnlyList<(global::Galnevia.Client.Core.Ssh.SshKey, string?)> keys)
		{
			SuspendLayout();
			foreach (global::Galnevia.Client.UI.SshAttachedRow old in _rows)
			{
				Controls.Remove(old);
				old.Dispose();
			}
			_rows.Clear();
			foreach ((global::Galnevia.Client.Core.Ssh.SshKey key, string? user) in keys)
			{
				global::Galnevia.Client.UI.SshAttachedRow row = new global::Galnevia.Client.UI.SshAttachedRow(key, user);
				row.DetachRequested += delegate(object? _, global::Galnevia.Client.Core.Ssh.SshKey detached)
				{
					this.DetachRequested?.Invoke(this, detached);
				};
				_rows.Add(row);
				Controls.Add(row);
			}
			ResumeLayout(true);
			Invalidate();
		}

		/// <summary>
		/// Height is the header plus, when there are rows, a gap and the rows, with gaps only
		/// between rows. At 96 DPI with no foreign button and three rows: 36 + 12 + 3*52 + 2*6 =
		/// 216. The proposed width is returned unchanged.
		/// </summary>
		public override global::System.Drawing.Size GetPreferredSize(global::System.Drawing.Size proposedSize)
		{
			int header = HeaderSize();
			if (_rows.Count == 0)
			{
				return new global::System.Drawing.Size(proposedSize.Width, header);
			}
			int rows = _rows.Count * LogicalToDeviceUnits(RowHeight) + (_rows.Count - 1) * LogicalToDeviceUnits(RowGap);
			return new global::System.Drawing.Size(proposedSize.Width, header + LogicalToDeviceUnits(RowsGap) + rows);
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			int header = LogicalToDeviceUnits(HeaderHeight);
			global::System.Drawing.Size attach = AttachButton.GetPreferredSize(global::System.Drawing.Size.Empty);
			// Attach button at the right edge, centered vertically in the header line.
			AttachButton.SetBounds(Width - attach.Width, (header - attach.Height) / 2, attach.Width, attach.Height);
			if (ForeignShown)
			{
				global::System.Drawing.Size foreign = ForeignButton.GetPreferredSize(global::System.Drawing.Size.Empty);
				// Foreign button sits left-aligned under the header line; HeaderSize counts its
				// height so the rows start below it.
				ForeignButton.SetBounds(0, header + LogicalToDeviceUnits(RowGap), foreign.Width, foreign.Height);
			}
			// Rows use the same offsets as GetPreferredSize, so the measured height matches what
			// is laid out.
			int y = HeaderSize() + LogicalToDeviceUnits(RowsGap);
			foreach (global::Galnevia.Client.UI.SshAttachedRow row in _rows)
			{
				int height = LogicalToDeviceUnits(RowHeight);
				row.SetBounds(0, y, Width, height);
				y += height + LogicalToDeviceUnits(RowGap);
			}
		}

		/// <summary>
		/// Header line height, plus a gap and the foreign button's height when that button is
		/// shown.
		/// </summary>
		private int HeaderSize()
		{
			return LogicalToDeviceUnits(HeaderHeight) + (ForeignShown ? (LogicalToDeviceUnits(RowGap) + ForeignButton.GetPreferredSize(global::System.Drawing.Size.Empty).Height) : 0);
		}

		/// <summary>
		/// Draws the muted label, then the account in semibold from just after it to 12 units
		/// before the attach button, with an ellipsis if it is too long; without an account, the
		/// fallback text is drawn in the faint color.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			global::System.Drawing.Graphics graphics = e.Graphics;
			int header = LogicalToDeviceUnits(HeaderHeight);
			string label = Tr.T("Account:");
			global::System.Drawing.Font font = Theme.Font(this, 9.75f, global::System.Drawing.FontStyle.Regular);
			int labelWidth = TextRenderer.MeasureText(graphics, label, font, global::System.Drawing.Size.Empty, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
			TextRenderer.DrawText(graphics, label, font, new global::System.Drawing.Rectangle(0, 0, labelWidth, header), Theme.Muted, BackColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
			int x = labelWidth + LogicalToDeviceUnits(RowGap);
			// Clamped to zero, so a panel too narrow for the label and the button gives an empty
			// text area, not a negative width.
			int width = global::System.Math.Max(0, AttachButton.Left - x - LogicalToDeviceUnits(RowsGap));
			TextRenderer.DrawText(graphics, _account ?? Tr.T("the one signed in to Windows"), Theme.SemiboldFont(this, 9.75f), new global::System.Drawing.Rectangle(x, 0, width, header), (_account == null) ? Theme.Faint : Theme.Text, BackColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
		}
	}
}
