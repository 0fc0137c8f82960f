/*
 * The window a connection is made in: what is happening (connecting, the remote PC updating
 * first, waiting for it to come back, asking the person at it, signing in to Windows there) over a
 * line of detail and a moving bar, with one button that cancels. The asking counts the seconds the
 * person has left, once a second. Every call may come from any thread; the window's own thread
 * applies it. It is also the connect flow's waiting popup (IWaiting).
 */
using System.ComponentModel;
using Galnevia.Client.Localization;
using Galnevia.Client.Shell;

namespace Galnevia.Client.UI;

/// <summary>The window shown while a connection to a PC is made.</summary>
internal sealed class ConnectingForm : Form, IWaiting
{
    private readonly string _deviceName;
    private readonly Label _title = new();
    private readonly Label _detail = new();
    private readonly GoldProgressBar _bar = new() { Style = ProgressBarStyle.Marquee };
    private readonly ThemedButton _cancel = new(Tr.T("Cancel"), ButtonKind.Secondary);
    private readonly System.Windows.Forms.Timer _countdown = new() { Interval = 1000 };
    private DateTimeOffset _answerBy;
    private bool _waitingForPc;
    private bool _closing;

    public ConnectingForm(string deviceName)
    {
        _deviceName = deviceName ?? string.Empty;
        Text = "Galnevia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75f);

        var canvas = new Panel { Dock = DockStyle.Fill };
        ProgressLayout.Place(canvas, _title, _detail, _bar);
        var footer = new DialogFooter(_cancel) { Dock = DockStyle.Bottom };
        Controls.Add(canvas);
        Controls.Add(footer);
        ClientSize = new Size(ProgressLayout.Width, ProgressLayout.Height + footer.Height);

        _cancel.Click += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);
        _countdown.Tick += (_, _) => ShowAskingLeft();
        ShowConnecting();
        Theme.Apply(this);
    }

    /// <summary>Cancel was pressed, or the window was closed by the person: the connection is to be given up.</summary>
    public event EventHandler? CancelRequested;

    /// <summary>The title and the detail as they are shown.</summary>
    internal string ShownText => _title.Text + Environment.NewLine + _detail.Text;

    /// <summary>Whether the window says the remote PC is being updated.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool ShowsUpdate { get; private set; }

    /// <summary>Whether the seconds left to answer are counted down.</summary>
    internal bool ShowsAsking => _countdown.Enabled;

    /// <summary>Says the connection is being made.</summary>
    public void ShowConnecting() => OnThread(() => Say(WaitingTexts.Connecting(_deviceName), string.Empty, update: false));

    /// <summary>Says the remote PC is brought to <paramref name="version"/> first.</summary>
    public void ShowRemoteUpdate(string version)
        => OnThread(() => Say(RemotePcUpdateTexts.Title(_deviceName, version), RemotePcUpdateTexts.Fetching, update: true));

    /// <summary>How the update of the remote PC goes.</summary>
    public void SetRemoteUpdateDetail(string text) => OnThread(() => _detail.Text = text);

    /// <summary>Says the window waits for the remote PC to come back online.</summary>
    public void ShowWaitingFor() => OnThread(() => Say(WaitingTexts.WaitingFor(_deviceName), RemotePcUpdateTexts.Away, update: false));

    /// <summary>Says the person at the remote PC is asked to allow the connection, and counts down the time they have.</summary>
    public void ShowAsking(TimeSpan answerIn) => OnThread(() =>
    {
        Say(WaitingTexts.Asking(_deviceName), string.Empty, update: false);
        _waitingForPc = false;
        StartCountdown(answerIn);
    });

    /// <summary>Says this PC signs in to Windows on the remote PC, with the login.</summary>
    public void ShowSigningIn(string user)
        => OnThread(() => Say(WaitingTexts.SigningIn(_deviceName), WaitingTexts.Login(user), update: false));

    /// <inheritdoc />
    public void Show(WaitingState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        OnThread(() =>
        {
            Say(state.Text, state.Detail, update: state.Stage == WaitingStage.UpdatingPc);
            if (state.Left is { } left && state.Stage is WaitingStage.AskingBeforeTaking or WaitingStage.WaitingForDeviceFree)
            {
                _waitingForPc = state.Stage == WaitingStage.WaitingForDeviceFree;
                StartCountdown(TimeSpan.FromSeconds(left));
            }
            if (!Visible && !IsDisposed)
            {
                Show();
            }
        });
    }

    /// <summary>Closes the window: the connection is made or given up.</summary>
    public void CloseNow()
    {
        _closing = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The person's close is the Cancel button: the connection decides when the window goes.
        if (!_closing && e.CloseReason == CloseReason.UserClosing && CancelRequested is not null)
        {
            e.Cancel = true;
            CancelRequested.Invoke(this, EventArgs.Empty);
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _countdown.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Say(string title, string detail, bool update)
    {
        _countdown.Stop();
        _title.Text = title;
        _detail.Text = detail;
        ShowsUpdate = update;
    }

    private void StartCountdown(TimeSpan answerIn)
    {
        if (answerIn <= TimeSpan.Zero)
        {
            _countdown.Stop();
            return;
        }

        _answerBy = DateTimeOffset.UtcNow + answerIn;
        ShowAskingLeft();
        _countdown.Start();
    }

    private void ShowAskingLeft()
    {
        var left = (int)Math.Max(0, Math.Ceiling((_answerBy - DateTimeOffset.UtcNow).TotalSeconds));
        _detail.Text = WaitingTexts.Countdown(_waitingForPc, left);
        if (left == 0)
        {
            _countdown.Stop();
        }
    }

    /// <summary>Runs on the window's thread; a window that is gone takes nothing.</summary>
    private void OnThread(Action action)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The handle went away meanwhile.
            }
            return;
        }
        action();
    }
}
