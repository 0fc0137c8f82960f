/*
 * Lists the SSH keys that other accounts have attached to a remote PC, one row per key, and lets
 * the user remove them. RunAsync opens a link through a supplied start function and lists over it,
 * and only then stores the link in _link, which TakeAwayAsync needs. Every removal disables the
 * whole list, waits for the host's answer, and lists again on success. Failures only change the
 * status line. One CancellationTokenSource covers the form's whole life. Dispose cancels it and
 * ends the link, and each await checks the token afterwards so no control is touched once the form
 * is gone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.UI;

/// <summary>
/// Shows what other accounts have attached to a PC and lets you take those keys away.
/// One row per key, naming the account, the device it came from, the key itself (its type, its
/// fingerprint, its comment), the user it enters under and the day it was attached. This is the
/// client's surface only, the session to the host and the flow are
/// <see cref="ForeignSshKeysController" />. It opens as a fixed dialogue centred on its parent.
/// </summary>
internal sealed class ForeignSshKeysForm : Form
{
    // The width the list and the status line are given.
    private const int ContentWidth = 760;
    private const int ListHeight = 246;                         // about four rows, then it scrolls

    // The link the listing runs on, set once RunAsync has opened it; the token cancels whatever
    // is still in flight when this closes.
    private IForeignSshKeysLink? _link;
    /// <summary>
    /// The status line starts out with the linking text, so something shows while the link is
    /// opening. ShowStatus replaces that text later.
    /// </summary>
    private readonly Label _status = DialogText.Hint(Tr.T("Linking..."), ContentWidth);
    private readonly FlowLayoutPanel _rows = new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Width = ContentWidth,
        Margin = Padding.Empty,
        Visible = false      // until there are keys (ShowEntries), so an empty list has no blank hole in it
    };
    private readonly ThemedButton _close = new(Tr.T("Close"), ButtonKind.Secondary);
    /// <summary>
    /// Cancelled only in Dispose. Once it is cancelled, every pending step returns without touching
    /// controls.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    /// <summary>
    /// Builds the dialogue for one device.
    /// </summary>
    /// <param name="deviceName">The device, for the title.</param>
    public ForeignSshKeysForm(string deviceName)
    {
        Text = Tr.F("Galnevia - keys of other accounts on {0}", deviceName);
        StartPosition = FormStartPosition.CenterParent;
        // Layout numbers are written for 96 DPI and scaled by the screen's DPI. At 144 DPI, for
        // example, they grow by 1.5.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        Font = Theme.Font(9.75f, FontStyle.Regular);
        _status.Font = Theme.Font(9.75f, FontStyle.Regular);
        _status.MinimumSize = new Size(ContentWidth, 0);
        // The status font and minimum width are set before Build, so the autosized column measures
        // the label at its final size.
        DialogLayout.Build(this, new DialogFooter(new Control[] { _close }), _status, _rows);
        _close.Click += (_, _) => Close();
        // Runs after Build, so it covers the controls Build added to the form.
        Theme.Apply(this);
    }

    /// <summary>
    /// The status line, for a test: set while the flow is going and once it has something to say,
    /// empty while a listing is there.
    /// </summary>
    internal string StatusText => _status.Text;

    /// <summary>
    /// The rows as they stand now, each with its take-away control stripped away (the account
    /// first, then the device, the key and the user), for a test to check without anything being
    /// painted.
    /// </summary>
    internal IReadOnlyList<string> Lines
    {
        get
        {
            // Controls[0] is the label, because MakeRow adds the label before its button.
            return [.. _rows.Controls.Cast<Control>().Select(row => row.Controls[0].Text)];
        }
    }

    /// <summary>
    /// Opens the link, lists what is attached, and, while it is open, takes keys away; closing the
    /// form ends the link too. A failure to open or to list it tells the reason here, in its place.
    /// </summary>
    public Task RunAsync(SshKeyRequest request)
    {
        return RunAsync(async token => await ForeignSshKeysController.StartAsync(request, token));
    }

    /// <summary>
    /// The flow with the link supplied, for the tests that cover the form: the way <see cref="RunAsync(SshKeyRequest)" />
    /// opens the real one.
    /// </summary>
    internal async Task RunAsync(Func<CancellationToken, Task<IForeignSshKeysLink>> start)
    {
        CancellationToken token = _cancel.Token;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            IForeignSshKeysLink link = await start(token).ConfigureAwait(true);
            // If the form closed while the link was opening, Dispose found _link still null and
            // could not end it. This branch ends it instead.
            if (token.IsCancellationRequested)
            {
                await EndAsync(link).ConfigureAwait(true);
                return;
            }
            // The link is stored only now, so TakeAwayAsync, which returns while _link is null,
            // cannot run before a link exists.
            _link = link;
            await ListAsync(link, token).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // After the form has closed, errors come from the cancellation and there is nowhere
            // left to show them, so they are dropped.
            if (!token.IsCancellationRequested)
            {
                ShowStatus(Tr.F("Could not list the keys: {0}", SessionTexts.ConnectFailure(exception)), error: true);
            }
        }
    }

    // The listing, shared by the first opening and by each take-away after it; a failure lands
    // in the status line and leaves the list as it was.
    private async Task ListAsync(IForeignSshKeysLink link, CancellationToken token)
    {
        try
        {
            SshKeyListResult listed = await link.ListAsync(token).ConfigureAwait(true);
            // The form may have been disposed while the list was in flight, so this returns before
            // touching any control.
            if (token.IsCancellationRequested)
            {
                return;
            }
            if (listed.IsDone)
            {
                ShowEntries(listed.Entries);
            }
            else
            {
                // A refusal from the host carries its reason in listed.Text, which is passed
                // through the translator.
                ShowStatus(Tr.F("Could not list the keys: {0}", Tr.T(listed.Text)), error: true);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!token.IsCancellationRequested)
            {
                ShowStatus(Tr.F("Could not list the keys: {0}", SessionTexts.ConnectFailure(exception)), error: true);
            }
        }
    }

    // The rows are shown in the order the host lists them.
    private void ShowEntries(IReadOnlyList<SshKeyListEntry> entries)
    {
        _rows.SuspendLayout();
        try
        {
            // The old rows are copied out first, because Controls.Clear removes them without
            // disposing them.
            Control[] previous = [.. _rows.Controls.Cast<Control>()];
            _rows.Controls.Clear();
            foreach (Control control in previous)
            {
                control.Dispose();
            }
            int stack = 0;
            foreach (SshKeyListEntry entry in entries)
            {
                Control row = MakeRow(entry);
                _rows.Controls.Add(row);
                // Each row adds its preferred height plus its 10-unit bottom margin. Three rows 40
                // high give 3 × 50 = 150.
                stack += row.GetPreferredSize(Size.Empty).Height + row.Margin.Vertical;
            }
            // Enough rows for what there is, not a fixed size with a hole under a short list, and
            // at most the room the list is given.
            _rows.Height = Math.Min(LogicalToDeviceUnits(ListHeight), stack);
            _rows.Visible = entries.Count > 0;
        }
        finally
        {
            _rows.ResumeLayout();
        }
        // An empty status hides the status line while rows are shown.
        ShowStatus(entries.Count == 0
            ? Tr.T("No key of another account is attached to this PC.")
            : string.Empty);
    }

    // The row as it is said out loud (the account's words first, naming it), the button being what
    // takes the key away.
    private Control MakeRow(SshKeyListEntry entry)
    {
        // The parse result is ignored. If the line does not parse, key stays null and the type and
        // fingerprint go to the format as null, but the row is still made.
        SshPublicKeyLine.TryParse(entry.PublicKey, out SshPublicKeyLine? key);
        string spoken = Tr.F("{0} from {1}: {2} {3} \"{4}\", for {5}, {6}",
            entry.Account, entry.Client, key?.Type, key?.Fingerprint, entry.Comment, entry.User,
            entry.AttachedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
        ThemedButton remove = new(Tr.T("Take away"), ButtonKind.Secondary)
        {
            Margin = new Padding(12, 0, 0, 0)
        };
        // The label gets what is left beside the button. For example, 760 − 24 − a 100-wide button
        // − its 12-unit left margin gives 624.
        int wrap = _rows.ClientSize.Width
            - LogicalToDeviceUnits(24)                          // the panel's own sideways padding
            - remove.GetPreferredSize(Size.Empty).Width
            - remove.Margin.Horizontal;
        Label label = DialogText.Hint(spoken, wrap);
        // A minimum equal to the wrap width gives every label the same width, so the buttons line
        // up in one column.
        label.MinimumSize = new Size(wrap, 0);
        label.Font = Theme.Font(9.75f);
        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 10),
            AccessibleRole = AccessibleRole.ListItem,
            AccessibleName = spoken,
            Controls = { label, remove }
        };
        // The lambda captures this row's entry, so each button removes only its own key.
        remove.Click += async (_, _) => await TakeAwayAsync(entry).ConfigureAwait(true);
        Theme.Apply(row);
        return row;
    }

    // Taking one away, then the listing again, since only the list from the host shows what is
    // still attached. A failure leaves the list as it was, with the reason.
    internal async Task TakeAwayAsync(SshKeyListEntry entry)
    {
        IForeignSshKeysLink? link = _link;
        // Returns when there is no link yet, or when a removal is already running (the list is
        // disabled), so a second click does nothing.
        if (link is null || !_rows.Enabled)
        {
            return;
        }
        CancellationToken token = _cancel.Token;
        // Disabling the panel disables every row's button along with it.
        _rows.Enabled = false;          // away until the answer comes
        try
        {
            SshKeysResult result = await link.TakeAwayAsync(entry, token).ConfigureAwait(true);
            if (token.IsCancellationRequested)
            {
                return;
            }
            if (!result.IsDone)
            {
                // An empty reason from the host gets the message without a colon and detail.
                ShowStatus(result.Text.Length > 0
                    ? Tr.F("The PC could not do it: {0}", Tr.T(result.Text))
                    : Tr.T("The PC could not do it."), error: true);
                return;
            }
            // ListAsync handles its own failures, so a failed relist leaves the old rows in place
            // and shows the reason.
            await ListAsync(link, token).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!token.IsCancellationRequested)
            {
                ShowStatus(Tr.F("The PC could not do it: {0}", SessionTexts.ConnectFailure(exception)), error: true);
            }
        }
        finally
        {
            // Once the form is closed its controls are disposed, so the list is re-enabled only
            // while it is still open.
            if (!token.IsCancellationRequested)
            {
                _rows.Enabled = true;
            }
        }
    }

    private void ShowStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.Visible = text.Length > 0;      // no empty paragraph reserved for when nothing is to show
        // The colour follows the error flag, so a later plain message clears the danger colour.
        _status.ForeColor = error ? Theme.DangerText : Theme.Muted;
    }

    /// <summary>
    /// Static and run without the UI context, so it can finish after the form is gone. It swallows
    /// every error, which means the discarded task in Dispose never faults.
    /// </summary>
    private static async Task EndAsync(IForeignSshKeysLink link)
    {
        try
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // the link is being dropped either way.
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The cancellation check makes this block run only once, even if Dispose is called again.
        if (disposing && !_cancel.IsCancellationRequested)
        {
            _cancel.Cancel();
            _cancel.Dispose();
            IForeignSshKeysLink? link = _link;
            if (link is not null)
            {
                // _link is cleared before ending the link, so a removal that starts late sees null
                // and returns.
                _link = null;
                _ = EndAsync(link);
            }
        }
        base.Dispose(disposing);
    }
}
