/*
 * Shows the download of an update and can be driven from any thread. ShowProgress, Finish and Fail
 * re-post themselves to the form's thread with BeginInvoke, and they return quietly once the form
 * is disposed. The bar starts as a marquee and switches to a 0 to 1000 scale at the first report.
 * Closing by the person is refused; only Finish, or Fail after its four-second pause, sets the
 * flag that lets the form close, with DialogResult OK or Cancel.
 */
using Galnevia.Client.Localization;
using Galnevia.Updates;

namespace Galnevia.Client.UI;

/// <summary>The texts of the update window.</summary>
internal static class UpdateTexts
{
    public static string Updating(string version) => Tr.F("Updating Galnevia to {0}", version);
    public static string Connecting => Tr.T("Asking the server...");

    /// <summary>
    /// A Total of zero or less means the size is unknown, so only the received amount is shown.
    /// </summary>
    public static string Progress(UpdateProgress progress) => progress.Total > 0
        ? Tr.F("{0} of {1} MB", Megabytes(progress.Received), Megabytes(progress.Total))
        : Tr.F("{0} MB received", Megabytes(progress.Received));

    public static string Starting => Tr.T("Starting the new version...");
    public static string Failed(string reason) => Tr.F("The update did not happen: {0}", reason);

    /// <summary>
    /// Whole megabytes of 1,048,576 bytes each: 3,900,000 bytes is 3.72 and shows as 4.
    /// </summary>
    static string Megabytes(long bytes) => (bytes / 1048576.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// The window shown while an update is downloaded: which version it is, a progress bar that runs as a
/// marquee until the first progress arrives, and a line with how much has been received.
/// </summary>
internal sealed class UpdateForm : Form
{
    readonly Label _title;
    readonly ProgressBar _progress;
    readonly Label _detail;
    bool _closeAllowed;

    public UpdateForm(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        Text = "Galnevia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // The person cannot close it while the update runs.
        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75F, FontStyle.Regular);
        ClientSize = new Size(460, 112);
        _title = new Label { Text = UpdateTexts.Updating(version) };
        _progress = new GoldProgressBar { Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Marquee };
        _detail = new Label { Text = UpdateTexts.Connecting };
        ProgressLayout.Place(this, _title, _detail, _progress);
        Theme.Apply(this);
    }

    internal string ShownText => _title.Text + Environment.NewLine + _detail.Text;

    /// <summary>Shows what is being done. It may be called from anywhere; the form's own thread applies it.</summary>
    public void ShowProgress(UpdateProgress progress)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => ShowProgress(progress))); return; }
        if (_progress.Style != ProgressBarStyle.Continuous) _progress.Style = ProgressBarStyle.Continuous;
        // Parts per thousand: 3,900,000 received of 10,000,000 gives 390; the clamp keeps a
        // Received above Total at 1000, and an unknown Total leaves the bar empty.
        _progress.Value = progress.Total <= 0 ? 0 : (int)Math.Clamp(progress.Received * 1000L / progress.Total, 0, 1000);
        _detail.Text = UpdateTexts.Progress(progress);
    }

    /// <summary>Marks the update as done and closes the form.</summary>
    public void Finish()
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(Finish); return; }
        _detail.Text = UpdateTexts.Starting;
        DialogResult = DialogResult.OK;
        // Must be set before Close, or OnFormClosing would refuse it.
        _closeAllowed = true;
        Close();
    }

    /// <summary>Shows why, for four seconds, and then closes the form as cancelled.</summary>
    public void Fail(string reason)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => Fail(reason))); return; }
        _progress.Style = ProgressBarStyle.Continuous;
        _detail.ForeColor = Theme.DangerText;
        _detail.Text = UpdateTexts.Failed(reason);
        // The timer disposes itself on its only tick; by then the form may have been disposed,
        // hence the check.
        var linger = new System.Windows.Forms.Timer { Interval = 4000 };
        linger.Tick += (_, _) =>
        {
            linger.Dispose();
            if (!IsDisposed) { DialogResult = DialogResult.Cancel; _closeAllowed = true; Close(); }
        };
        linger.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Close also reports UserClosing, so even the form's own Close is held back until the flag
        // is set; closing for other reasons, such as Windows shutting down, goes through.
        if (!_closeAllowed && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }
}
