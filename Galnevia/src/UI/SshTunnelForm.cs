/*
 * Shows one SSH link to a remote device in a dialog, from the first attempt until the link ends.
 * RunAsync starts the tunnel controller with a cancellation token that the form owns; while it
 * waits, ShowAsking may run a once-a-second countdown of the time the remote person has to allow
 * the link. Once the link is ready, the form shows the command, key and host-key details. The
 * controller's event callback then counts accepted and refused connections, and WatchEndAsync
 * reports when the link ends. Closing the form cancels the token and disposes the controller, and
 * RunAsync and WatchEndAsync check that token before they update the controls.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

internal sealed class SshTunnelForm : Form
{
	private const int ContentWidth = 520;

	private readonly Label _status;

	private readonly TextBox _command;

	private readonly ThemedButton _copy;

	private readonly Label _details;

	private readonly Label _connections;

	private readonly ThemedButton _close;

	/// <summary>
	/// Cancelled only in EndAsync, when the form closes. It stops a StartAsync still running, and
	/// WatchEndAsync does not report an end once it is set.
	/// </summary>
	private readonly global::System.Threading.CancellationTokenSource _cancel = new global::System.Threading.CancellationTokenSource();

	/// <summary>
	/// A Windows Forms timer, so ticks run on the UI thread and can set the status directly.
	/// </summary>
	private readonly System.Windows.Forms.Timer _countdown = new System.Windows.Forms.Timer
	{
		Interval = 1000
	};

	/// <summary>
	/// Set only once the link is ready; after that ShowAsking does nothing, and EndAsync takes it
	/// and clears it.
	/// </summary>
	private global::Galnevia.Client.Sessions.SshTunnelController? _controller;

	/// <summary>
	/// Deadline of the running countdown, in UTC.
	/// </summary>
	private global::System.DateTimeOffset _answerBy;

	/// <summary>
	/// The counters are raised with Interlocked and read with Volatile, and the text is updated
	/// through BeginInvoke, so the event callback may come from any thread.
	/// </summary>
	private int _opened;

	private int _refused;

	/// <summary>
	/// Set when starting fails or is cancelled, or when the link ends; ShowAsking ignores calls
	/// afterwards.
	/// </summary>
	private bool _ended;

	public string DeviceName { get; }

	internal string CommandText => _command.Text;

	internal bool Ended => _ended;

	internal string StatusText => _status.Text;

	internal string DetailsText => _details.Text;

	internal bool CopyEnabled => _copy.Enabled;

	public SshTunnelForm(string deviceName)
	{
		_status = DialogText.Hint(string.Empty, ContentWidth);
		_command = new TextBox
		{
			ReadOnly = true
		};
		_copy = new ThemedButton(global::Galnevia.Client.Localization.Tr.T("Copy"), ButtonKind.Primary, Glyph.None)
		{
			Enabled = false,
			Margin = new global::System.Windows.Forms.Padding(8, 0, 0, 0)
		};
		_details = DialogText.Hint(string.Empty, ContentWidth);
		_connections = DialogText.Hint(string.Empty, ContentWidth);
		_close = new ThemedButton(global::Galnevia.Client.Localization.Tr.T("Close"), ButtonKind.Secondary);
		base.Text = global::Galnevia.Client.Localization.Tr.F("Galnevia - SSH to {0}", deviceName);
		base.StartPosition = FormStartPosition.CenterParent;
		base.AutoScaleDimensions = new global::System.Drawing.SizeF(96f, 96f);
		base.AutoScaleMode = AutoScaleMode.Dpi;
		base.FormBorderStyle = FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.ShowInTaskbar = true;
		Font = Theme.Font(9.75f);
		DeviceName = deviceName;
		_status.Text = global::Galnevia.Client.Localization.Tr.T("Linking...");
		_connections.Text = string.Empty;
		// The command box gets the content width minus the copy button and its 8-unit left margin,
		// so the row spans 520 units: with a 70-unit button the box is 442 wide.
		int copyWidth = _copy.GetPreferredSize(global::System.Drawing.Size.Empty).Width;
		FieldBox commandBox = new FieldBox(_command, ContentWidth - copyWidth - 8)
		{
			Margin = global::System.Windows.Forms.Padding.Empty
		};
		_command.Font = new global::System.Drawing.Font("Consolas", 10.5f);
		global::System.Windows.Forms.FlowLayoutPanel commandRow = new global::System.Windows.Forms.FlowLayoutPanel
		{
			AutoSize = true,
			FlowDirection = global::System.Windows.Forms.FlowDirection.LeftToRight,
			WrapContents = false,
			Margin = new global::System.Windows.Forms.Padding(0, 0, 0, 8)
		};
		commandRow.Controls.Add(commandBox);
		commandRow.Controls.Add(_copy);
		_status.Font = Theme.Font(9.75f);
		_details.Font = Theme.Font(9f);
		DialogLayout.Build(this, new DialogFooter(_close), DialogText.Title(global::Galnevia.Client.Localization.Tr.F("SSH to {0}", deviceName), ContentWidth), _status, DialogText.Section(global::Galnevia.Client.Localization.Tr.T("Command")), commandRow, _details, _connections);
		_copy.Click += delegate
		{
			CopyCommand();
		};
		_close.Click += delegate
		{
			Close();
		};
		_countdown.Tick += delegate
		{
			ShowAskingLeft();
		};
		// Closing starts the teardown without waiting for it; the controller is disposed in the
		// background.
		base.FormClosed += delegate
		{
			EndAsync();
		};
		Theme.Apply(this);
	}

	/// <summary>
	/// Can be called from any thread: off the UI thread it posts itself again, and an
	/// InvalidOperationException from BeginInvoke while the handle goes away is ignored.
	/// </summary>
	public void ShowAsking(global::System.TimeSpan answerIn)
	{
		if (base.IsDisposed)
		{
			return;
		}
		if (base.InvokeRequired)
		{
			try
			{
				BeginInvoke(delegate
				{
					ShowAsking(answerIn);
				});
			}
			catch (global::System.InvalidOperationException)
			{
			}
		}
		else
		{
			if (_ended || _controller != null)
			{
				return;
			}
			// A zero or negative time stops the countdown and returns to the plain linking status;
			// otherwise the deadline is set, the seconds left are shown at once and the timer
			// starts.
			if (answerIn <= global::System.TimeSpan.Zero)
			{
				_countdown.Stop();
				SetStatus(global::Galnevia.Client.Localization.Tr.T("Linking..."));
				return;
			}
			_answerBy = global::System.DateTimeOffset.UtcNow + answerIn;
			ShowAskingLeft();
			_countdown.Start();
		}
	}

	private void ShowAskingLeft()
	{
		// Seconds left are rounded up, so 0 shows only at the deadline: 4.2 s left shows 5, and a
		// passed deadline shows 0 and stops the timer.
		int left = global::System.Math.Max(0, (int)global::System.Math.Ceiling((_answerBy - global::System.DateTimeOffset.UtcNow).TotalSeconds));
		SetStatus(global::Galnevia.Client.Localization.Tr.F("Waiting for the person at {0} to allow the SSH connection: {1} s.", DeviceName, left));
		if (left == 0)
		{
			_countdown.Stop();
		}
	}

	public async global::System.Threading.Tasks.Task RunAsync(global::Galnevia.Client.Sessions.SshTunnelRequest request)
	{
		if (request == null)
		{
			throw new global::System.ArgumentNullException("request");
		}
		// Progress captures the synchronization context current here, so when RunAsync runs on the
		// UI thread the reported texts arrive there.
		global::System.Progress<string> progress = new global::System.Progress<string>(delegate(string text)
		{
			SetStatus(text);
		});
		global::Galnevia.Client.Sessions.SshTunnelController controller;
		try
		{
			controller = await global::Galnevia.Client.Sessions.SshTunnelController.StartAsync(request, progress, _cancel.Token).ConfigureAwait(continueOnCapturedContext: true);
		}
		catch (global::System.OperationCanceledException)
		{
			_ended = true;
			return;
		}
		catch (global::System.Exception error)
		{
			_ended = true;
			// Any other failure ends the attempt and is shown as the status text.
			SetStatus(global::Galnevia.Client.Localization.Tr.F("No SSH link: {0}", global::Galnevia.Client.Sessions.SessionTexts.ConnectFailure(error)));
			return;
		}
		finally
		{
			// The countdown stops on every outcome, unless the form and its timer are already
			// disposed.
			if (!base.IsDisposed)
			{
				_countdown.Stop();
			}
		}
		// The form may have closed just as StartAsync finished. This controller was never stored
		// in _controller, so EndAsync could not dispose it, and it is disposed here.
		if (_cancel.IsCancellationRequested)
		{
			await controller.DisposeAsync().ConfigureAwait(continueOnCapturedContext: true);
			return;
		}
		_controller = controller;
		global::Galnevia.Client.Sessions.SshTunnelReady ready = controller.Ready;
		_command.Text = ready.Command;
		_copy.Enabled = true;
		SetStatus(global::Galnevia.Client.Localization.Tr.F("Ready: port {0} on this PC leads to the SSH server of {1}. Sign in as {2}.", ready.Port, DeviceName, ready.User));
		List<string> parts = new List<string>();
		// Key text in order of preference: an attached key by name, then a key file by its file
		// name only, else the password notice.
		parts.Add((ready.KeyName != null) ? global::Galnevia.Client.Localization.Tr.F("The key {0} is attached to the PC: no password needed.", ready.KeyName) : ((ready.KeyFile != null) ? global::Galnevia.Client.Localization.Tr.F("Your key {0} is in place on the PC: no password needed.", global::System.IO.Path.GetFileName(ready.KeyFile)) : global::Galnevia.Client.Localization.Tr.T("No key was put in place: ssh asks for the password of the Windows account.")));
		parts.Add((ready.KnownHostsFile != null) ? global::Galnevia.Client.Localization.Tr.T("The host key of the server is in known_hosts: ssh asks nothing the first time.") : global::Galnevia.Client.Localization.Tr.T("The host key is not in known_hosts."));
		if (ready.Note != null)
		{
			parts.Add(ready.Note);
		}
		_details.Text = string.Join(" ", parts);
		if (ready.OneConnection)
		{
			Label details = _details;
			details.Text = details.Text + global::System.Environment.NewLine + global::Galnevia.Client.Localization.Tr.T("One connection: the person at the PC allowed one SSH connection.");
		}
		UpdateConnections();
		// The callback is set after the counts text first appears. WatchEndAsync is not awaited,
		// so RunAsync returns as soon as the link is ready.
		controller.Event = OnTunnelEvent;
		WatchEndAsync(controller);
	}

	/// <summary>
	/// Waits for the link to finish. A faulted completion is ignored, and an end after the form has
	/// closed is not reported; otherwise copying is disabled and the end reason is shown.
	/// </summary>
	private async global::System.Threading.Tasks.Task WatchEndAsync(global::Galnevia.Client.Sessions.SshTunnelController controller)
	{
		global::Galnevia.Client.Core.RemoteSessionEnd end;
		try
		{
			end = await controller.Completion.ConfigureAwait(continueOnCapturedContext: true);
		}
		catch (global::System.Exception)
		{
			return;
		}
		if (!_cancel.IsCancellationRequested && !base.IsDisposed)
		{
			_ended = true;
			_copy.Enabled = false;
			SetStatus(global::Galnevia.Client.Localization.Tr.F("{0} Close this window and open the SSH link again.", global::Galnevia.Client.Sessions.SessionTexts.EndedSummary(end.Reason, end.Text)));
		}
	}

	/// <summary>
	/// Only Accepted and Refused change the counts; other kinds return before any UI update.
	/// </summary>
	private void OnTunnelEvent(global::Galnevia.Transport.Tunnels.TunnelListenerEvent e)
	{
		switch (e.Kind)
		{
		case global::Galnevia.Transport.Tunnels.TunnelListenerEventKind.Accepted:
			global::System.Threading.Interlocked.Increment(ref _opened);
			break;
		case global::Galnevia.Transport.Tunnels.TunnelListenerEventKind.Refused:
			global::System.Threading.Interlocked.Increment(ref _refused);
			break;
		default:
			return;
		}
		// An InvalidOperationException from a handle that goes away between the check and
		// BeginInvoke is ignored.
		if (base.IsHandleCreated && !base.IsDisposed)
		{
			try
			{
				BeginInvoke(UpdateConnections);
			}
			catch (global::System.InvalidOperationException)
			{
			}
		}
	}

	private void UpdateConnections()
	{
		int opened = global::System.Threading.Volatile.Read(ref _opened);
		int refused = global::System.Threading.Volatile.Read(ref _refused);
		// For example, 3 accepted and 0 refused gives the count alone, 3 and 1 adds the refused
		// count, and 0 and 0 gives the hint to run the command.
		_connections.Text = ((opened + refused == 0) ? global::Galnevia.Client.Localization.Tr.T("No connection yet. Run the command in a terminal on this PC.") : ((refused <= 0) ? global::Galnevia.Client.Localization.Tr.F("Connections through the link: {0}.", opened) : global::Galnevia.Client.Localization.Tr.F("Connections through the link: {0}, refused by the PC: {1}.", opened, refused)));
	}

	private void CopyCommand()
	{
		// Nothing to copy before the link is ready.
		if (_command.Text.Length == 0)
		{
			return;
		}
		try
		{
			// A failure to set the clipboard is ignored, and the button keeps its Copy text.
			global::System.Windows.Forms.Clipboard.SetText(_command.Text);
			_copy.Text = global::Galnevia.Client.Localization.Tr.T("Copied");
		}
		catch (global::System.Exception)
		{
		}
	}

	/// <summary>
	/// Late progress or end reports may arrive after the form is disposed; they are dropped.
	/// </summary>
	private void SetStatus(string text)
	{
		if (!base.IsDisposed)
		{
			_status.Text = text;
		}
	}

	/// <summary>
	/// Cancels first, so a pending StartAsync stops and RunAsync disposes a controller that
	/// finishes late. The field is cleared before disposal, so this path disposes a given
	/// controller only once.
	/// </summary>
	private async global::System.Threading.Tasks.Task EndAsync()
	{
		_cancel.Cancel();
		global::Galnevia.Client.Sessions.SshTunnelController? controller = _controller;
		_controller = null;
		if (controller != null)
		{
			try
			{
				await controller.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (global::System.Exception)
			{
			}
		}
	}

	/// <summary>
	/// The timer and token source belong to the form and are released with it.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_countdown.Dispose();
			_cancel.Dispose();
		}
		base.Dispose(disposing);
	}
}
