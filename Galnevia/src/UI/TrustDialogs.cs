/*
 * Two dialogs around the trust of accounts on a remote device. TrustedAccountsForm only draws what
 * its controller holds: each Changed event rebuilds both lists, and a row's button hands its entry
 * back to the controller. Add first asks TrustQuestionForm which scope to trust. TrustRequestForm
 * runs one request and turns the time-left reports it receives into a deadline that a one-second
 * timer counts down. Closing that form cancels the token the request was given, and the reports
 * reach the form through the Progress created in RunAsync, on the context that call runs in.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.UI;

/// <summary>
/// The list of the trusted accounts of a remote device, and of those that asked or connected. Each row
/// has a button that adds the account or takes it off.
/// </summary>
internal sealed class TrustedAccountsForm : Form
{
    const int ContentWidth = 640;
    const int ListHeight = 154;
    /// <summary>
    /// Owns the list, status and busy state that ShowList reads; it is disposed when the form
    /// closes.
    /// </summary>
    readonly TrustedAccountsController _controller = new();
    readonly Label _status = DialogText.Hint(Tr.T("Linking..."), ContentWidth);
    readonly Label _help = DialogText.Hint(TrustTexts.Help, ContentWidth);
    readonly Label _trustedTitle = DialogText.Section(Tr.T("Trusted"));
    readonly Label _seenTitle = DialogText.Section(Tr.T("Asked or connected"));
    readonly FlowLayoutPanel _trusted = MakeList();
    readonly FlowLayoutPanel _seen = MakeList();
    readonly ThemedButton _close = new(Tr.T("Close"), ButtonKind.Secondary);

    public TrustedAccountsForm(string device)
    {
        Text = TrustTexts.Title(device);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = Theme.Font(9.75F, FontStyle.Regular);

        DialogLayout.Build(this,
            new DialogFooter(_close),
            _help, _status, _trustedTitle, _trusted, _seenTitle, _seen);
        CancelButton = _close;
        _close.Click += (_, _) => Close();
        // Every change of the controller redraws the whole form, so no row outlives a change.
        _controller.Changed += ShowList;
        FormClosed += (_, _) => _controller.Dispose();
        ShowList();
        Theme.Apply(this);
    }

    internal string StatusText => _status.Text;
    internal IReadOnlyList<string> TrustedLines => Lines(_trusted);
    internal IReadOnlyList<string> SeenLines => Lines(_seen);

    /// <summary>Whether Add may be pressed now.</summary>
    internal bool AddEnabled => _seen.Controls.Cast<Control>().Any(row => row.Controls.OfType<ThemedButton>().Any(button => button.Enabled));

    /// <summary>
    /// Hands the function that opens the link to the controller; the form itself only redraws when
    /// the controller raises Changed.
    /// </summary>
    internal Task RunAsync(Func<CancellationToken, Task<ITrustLink>> start)
        => _controller.RunAsync(start);

    static FlowLayoutPanel MakeList() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Width = ContentWidth,
        Margin = Padding.Empty,
    };

    static IReadOnlyList<string> Lines(FlowLayoutPanel list)
    {
        var lines = new List<string>();
        // Rows carry their account text as AccessibleName; the empty-list hint has none, so its
        // Text is taken instead.
        lines.AddRange(list.Controls.Cast<Control>().Select(row => row.AccessibleName ?? row.Text));
        return lines.AsReadOnly();
    }

    void ShowList()
    {
        _status.Text = _controller.Status;
        _status.Visible = _controller.Status.Length > 0;
        // The lists and help appear only once a list has arrived with status Done; before that, or
        // with any other status, only the status line can show.
        var shown = _controller.List is { Status: TrustStatus.Done };
        _help.Visible = _trustedTitle.Visible = _trusted.Visible = _seenTitle.Visible = _seen.Visible = shown;
        _trusted.Enabled = _seen.Enabled = !_controller.Busy;
        // While busy, the old rows stay in place, disabled, and are rebuilt on the next change
        // that is not busy.
        if (!shown || _controller.Busy) return;

        Fill(_trusted, _controller.Trusted, Tr.T("Nobody is trusted."), add: false);
        Fill(_seen, _controller.Seen, Tr.T("Nobody asked yet."), add: true);
    }

    /// <summary>Fills a list with one row per account, or with a line saying that it is empty.</summary>
    void Fill(FlowLayoutPanel list, IReadOnlyList<TrustListEntry> entries, string empty, bool add)
    {
        // Disposing a control also takes it out of its parent's Controls, which is why taking
        // index 0 until the count is zero empties the list.
        list.SuspendLayout();
        try
        {
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            if (entries.Count == 0)
            {
                // A full-width line, not a thin column squeezed by the height the rest took.
                list.Controls.Add(DialogText.Hint(empty, list.Width));
            }
            else foreach (var entry in entries) list.Controls.Add(Row(entry, list.Width, add));
            // The list grows with its rows up to ListHeight, scaled to the screen's DPI, and
            // scrolls beyond it; at 96 DPI three rows of 30 pixels plus an 8-pixel bottom margin
            // each sum to 114, under 154, so the list is 114 high.
            list.Height = Math.Min(LogicalToDeviceUnits(ListHeight),
                list.Controls.Cast<Control>().Sum(row => row.GetPreferredSize(Size.Empty).Height + row.Margin.Vertical));
        }
        finally { list.ResumeLayout(); }
    }

    /// <summary>One row: the account, and the action it leads to.</summary>
    Control Row(TrustListEntry entry, int width, bool add)
    {
        var label = TrustTexts.Entry(entry);
        // Add is enabled only when the controller allows adding; Take off is always enabled.
        var action = new ThemedButton(add ? TrustTexts.AddButton : Tr.T("Take off"), ButtonKind.Secondary)
        {
            Margin = new Padding(12, 0, 0, 0),
            Enabled = !add || _controller.CanAdd,
        };
        // The wrapping beside the button cannot take the flow's full width, or the button is cut off.
        var textWidth = width - LogicalToDeviceUnits(24) - action.GetPreferredSize(Size.Empty).Width - action.Margin.Horizontal;
        // At 96 DPI, with a 640-wide list and a 100-wide button, the text gets 640 - 24 - 100 - 12
        // = 504; the minimum size keeps short labels at that width, so the buttons of all rows
        // line up.
        var text = DialogText.Hint(label, textWidth);
        text.MinimumSize = new Size(textWidth, 0);
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 8),
            AccessibleRole = AccessibleRole.ListItem,
            AccessibleName = label,
            Controls = { text, action },
        };
        // ConfigureAwait(true) keeps the rest of the handler on the UI thread; the add path passes
        // ConfirmAsync so the controller can ask which scope to trust.
        action.Click += async (_, _) => await (add ? _controller.AddAsync(entry, ConfirmAsync) : _controller.RemoveAsync(entry)).ConfigureAwait(true);
        Theme.Apply(row);
        return row;
    }

    /// <summary>The question under Add: trust only this device, the whole account, or nothing.</summary>
    Task<TrustScope?> ConfirmAsync(string text)
    {
        // The question is modal, so the task is already complete when returned; Scope is read
        // before using disposes the form, and it stays null when the person cancels or closes the
        // window.
        using var form = new TrustQuestionForm(text);
        form.ShowDialog(this);
        return Task.FromResult(form.Scope);
    }

    /// <summary>
    /// Modal question with three buttons; only the first two set Scope, so Cancel, Escape or the
    /// close box leave it null.
    /// </summary>
    internal sealed class TrustQuestionForm : Form
    {
        public TrustQuestionForm(string text)
        {
            Text = "Galnevia";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Theme.Font(9.75F, FontStyle.Regular);
            var device = new ThemedButton(Tr.T("Only this device"), ButtonKind.Secondary) { TabIndex = 0 };
            var account = new ThemedButton(Tr.T("The whole account"), ButtonKind.Secondary) { TabIndex = 1 };
            var cancel = new ThemedButton(Tr.T("Cancel"), ButtonKind.Secondary) { TabIndex = 2, DialogResult = DialogResult.Cancel };
            device.Click += (_, _) => Choose(TrustScope.Device);
            account.Click += (_, _) => Choose(TrustScope.Account);
            var label = DialogText.Hint(text, 500);
            label.MinimumSize = new Size(500, 0);
            DialogLayout.Build(this, new DialogFooter(device, account, cancel), label);
            CancelButton = cancel;
            Theme.Apply(this);
        }

        internal TrustScope? Scope { get; private set; }

        /// <summary>
        /// Enter is reported as handled before the base processing, so it never triggers the
        /// dialog's own Enter handling; other keys go to the base.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) => keyData == Keys.Enter || base.ProcessDialogKey(keyData);

        void Choose(TrustScope scope)
        {
            Scope = scope;
            // Setting DialogResult ends the modal ShowDialog that ConfirmAsync is waiting on.
            DialogResult = DialogResult.OK;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The controller is disposed here as well as on FormClosed, so a form disposed without
        // ever being shown also releases it.
        if (disposing) _controller.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// The wait for the answer to a trust request, with a countdown of the time that is left. Closing the
/// form stops the request.
/// </summary>
internal sealed class TrustRequestForm : Form
{
    const int ContentWidth = 420;
    readonly string _device;
    readonly Label _status = DialogText.Hint(string.Empty, ContentWidth);
    readonly ThemedButton _close = new(Tr.T("Close"), ButtonKind.Secondary);
    /// <summary>
    /// Cancelled when the form closes or is disposed; its token is what RunAsync passes to the
    /// request.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    readonly System.Windows.Forms.Timer _countdown = new() { Interval = 1000 };
    /// <summary>
    /// Deadline in Environment.TickCount64 milliseconds, so changes of the wall clock do not move
    /// the countdown.
    /// </summary>
    long _answerBy;
    /// <summary>
    /// Set once the request has returned or thrown, so time reports still queued after that are
    /// ignored.
    /// </summary>
    bool _finished;
    /// <summary>
    /// Guards the timer and the token source against use after Dispose.
    /// </summary>
    bool _disposed;

    public TrustRequestForm(string device)
    {
        _device = device;
        Text = Tr.T("Galnevia - asking for trust");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75F, FontStyle.Regular);
        _status.MinimumSize = new Size(ContentWidth, 0);
        DialogLayout.Build(this, new DialogFooter(_close), DialogText.Title(TrustTexts.Asking(device), ContentWidth), _status);
        CancelButton = _close;
        _close.Click += (_, _) => Close();
        _countdown.Tick += (_, _) => ShowRemaining();
        // Closed while it is still asking, it stops asking.
        FormClosed += (_, _) => _stop.Cancel();
        Theme.Apply(this);
    }

    internal string StatusText => _status.Text;

    internal async Task RunAsync(Func<Action<TimeSpan>, CancellationToken, Task<TrustRequestOutcome>> request)
    {
        var token = _stop.Token;
        // Progress posts each report to the context captured here, so ShowAsking runs there,
        // possibly after the request has already returned.
        IProgress<TimeSpan> timing = new Progress<TimeSpan>(ShowAsking);
        try
        {
            var outcome = await request(timing.Report, token).ConfigureAwait(true);
            // A result that comes back after the form was closed is not shown.
            if (!token.IsCancellationRequested) _status.Text = TrustTexts.Outcome(_device, outcome);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Closed on its own. The form is already going.
        }
        finally
        {
            // Set before the timer stops so that any report still queued does nothing; if the form
            // was disposed, the timer is already gone.
            _finished = true;
            if (!_disposed) _countdown.Stop();
        }
    }

    void ShowAsking(TimeSpan left)
    {
        // The last report arrives when the turn ends; the form may well be closing by then.
        if (_disposed || _stop.IsCancellationRequested || _finished) return;
        // For 30 seconds left, reported at tick 1,000,000, the deadline is 1,030,000; a timer tick
        // at 1,012,400 then shows 17.6 seconds, in whatever form TrustTexts.Waiting gives it.
        _answerBy = Environment.TickCount64 + (long)left.TotalMilliseconds;
        ShowRemaining();
        // A period that is already out of time has no second to count down.
        if (left > TimeSpan.Zero) _countdown.Start();
    }

    void ShowRemaining()
    {
        // Clamped at zero, so a deadline that has passed shows zero and stops the timer instead of
        // counting below it.
        var left = TimeSpan.FromMilliseconds(Math.Max(0L, _answerBy - Environment.TickCount64));
        _status.Text = TrustTexts.Waiting(left);
        if (left == TimeSpan.Zero) _countdown.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // Set first so that reports and the finally block in RunAsync no longer touch the
            // timer or the token source.
            _disposed = true;
            _stop.Cancel();
            _stop.Dispose();
            _countdown.Dispose();
        }
        base.Dispose(disposing);
    }
}
