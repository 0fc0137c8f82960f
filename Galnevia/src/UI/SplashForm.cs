/*
 * Builds the splash window: ProgressLayout places the title, the detail and a marquee
 * GoldProgressBar, and then Theme is applied. Say changes the text, and OnFormClosing cancels a
 * close by the user unless CloseForGood has set _closeAllowed first. Like any form, it must be
 * used from the thread that created it.
 */
namespace Galnevia.Client.UI;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The splash window: a title, a detail line and a marquee progress bar.
/// <para>The user cannot close it. Only <see cref="CloseForGood"/> closes it.</para>
/// </summary>
internal sealed class SplashForm : Form
{
    private readonly Label _title;
    private readonly Label _detail;

    private bool _closeAllowed;

    public SplashForm(string title, string detail)
    {
        Text = "Galnevia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With no control box the title bar has no buttons, but Alt+F4 still arrives as
        // UserClosing and is cancelled in OnFormClosing.
        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        // The layout is sized for 96 DPI, and Dpi scaling enlarges it: at 144 DPI the 460×112
        // client area becomes 690×168.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        Font = Theme.Font(9.75f);

        ClientSize = new Size(460, 112);

        _title = new Label { Text = title };
        var progress = new GoldProgressBar { Style = ProgressBarStyle.Marquee };
        _detail = new Label { Text = detail };
        ProgressLayout.Place(this, _title, _detail, progress);
        Theme.Apply(this);
    }

    /// <summary>The text that is shown, as set by Say.</summary>
    internal string ShownText => _title.Text + Environment.NewLine + _detail.Text;

    public void Say(string title, string detail)
    {
        _title.Text = title;
        _detail.Text = detail;
    }

    /// <summary>
    /// Closes the form, which the user's own close is not allowed to do.
    /// </summary>
    public void CloseForGood()
    {
        _closeAllowed = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only UserClosing is blocked. Closes for other reasons, such as Windows shutting down, go
        // through even without CloseForGood.
        if (!_closeAllowed && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }
}
