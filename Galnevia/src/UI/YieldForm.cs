/*
 * Asks whoever uses this PC whether to give it up, counting down to a deadline set when the window
 * is built from the given wait and the Now clock. After the window shows, a one-second timer calls
 * Tick to refresh the countdown, and a one-shot timer arms both buttons after ArmAfter. Choose
 * records the first armed answer, raises Answered and finishes; Tick at the deadline and Withdraw
 * finish without an answer. Finish stops both timers and sets a flag that lets its own Close
 * through OnFormClosing.
 */
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>The outcome of the ask the PC be given up.</summary>
internal enum YieldAnswer
{
    /// <summary>There was no time for the ask.</summary>
    Unanswered = 0,

    /// <summary>The session ends and the other person has the PC (F26.1).</summary>
    GiveUp = 1,

    /// <summary>The session goes on and the other person is told that the PC is in use.</summary>
    Keep = 2,
}

/// <summary>
/// The window on the PC about to be given up (F26.3): who is asking, the countdown
/// (F26.2), and two buttons, Give it up and Keep it. Closing the window answers Keep it
/// once the buttons are on.
/// </summary>
internal sealed class YieldForm : Form
{
    /// <summary>How long the two buttons stay off after the window shows (F26.3).</summary>
    internal static readonly TimeSpan ArmAfter = TimeSpan.FromSeconds(1.5);

    private const int ContentWidth = 440;

    private readonly System.Windows.Forms.Label _lead;
    private readonly ThemedButton _giveUp = new(Tr.T("Give it up"), ButtonKind.Secondary) { Enabled = false, TabStop = false };
    private readonly ThemedButton _keep = new(Tr.T("Keep it"), ButtonKind.Primary) { Enabled = false, TabStop = false };
    private readonly System.Windows.Forms.Label _countdown = DialogText.Hint(string.Empty, ContentWidth);
    /// <summary>
    /// Deadline on the Now clock, set in the constructor, so time that passes before the window
    /// shows already counts against it.
    /// </summary>
    private readonly DateTime _until;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Fires once, because Arm stops it on its first tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _arm = new() { Interval = (int)ArmAfter.TotalMilliseconds };
    /// <summary>
    /// Set by Finish so the closing it causes is not treated as the user closing the window.
    /// </summary>
    private bool _finishing;

    public YieldForm(TimeSpan wait, Func<DateTime>? now = null)
    {
        // Now can be replaced, so tests can move the clock and call Tick.
        Now = now ?? (() => DateTime.UtcNow);
        _until = Now() + wait;

        Text = Tr.T("Galnevia - another person wants this PC");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75f, FontStyle.Regular);

        var heading = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
        heading.Controls.Add(new LogoMark(44) { Margin = new Padding(0, 0, 14, 0) });
        var title = DialogText.Title(Tr.T("Give this PC up?"), 382);
        title.Margin = new Padding(0, 8, 0, 0);
        heading.Controls.Add(title);

        _lead = new System.Windows.Forms.Label
        {
            Text = Tr.T("Another person who uses this PC wants to connect to it now."),
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            Font = Theme.Font(10.5f, FontStyle.Regular),
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, 10),
            UseMnemonic = false,
        };

        var warning = DialogText.Hint(Tr.T("If you give it up, your session ends. If you keep it, they are told that the PC is in use."), ContentWidth);
        _countdown.Margin = new Padding(0, 6, 0, 0);

        DialogLayout.Build(this, new DialogFooter(_giveUp, _keep), heading, _lead, warning, _countdown);

        _giveUp.Click += (_, _) => Choose(YieldAnswer.GiveUp);
        _keep.Click += (_, _) => Choose(YieldAnswer.Keep);
        _arm.Tick += (_, _) => Arm();
        _timer.Tick += (_, _) => Tick();
        // Fills in the countdown before the window shows. A wait of zero or less finishes at once,
        // and since the window is not yet visible, nothing closes.
        Tick();
        Theme.Apply(this);
    }

    /// <summary>The person answered with one of the two buttons.</summary>
    public event EventHandler<YieldAnswer>? Answered;

    /// <summary>The outcome; Unanswered is that there was no time for the ask.</summary>
    public YieldAnswer Answer { get; private set; }

    /// <summary>What the window shows, for the tests.</summary>
    internal string ShownText => _lead.Text + Environment.NewLine + _countdown.Text;

    /// <summary>Give it up, for the tests.</summary>
    internal ThemedButton GiveUpButton => _giveUp;

    /// <summary>Keep it, for the tests.</summary>
    internal ThemedButton KeepButton => _keep;

    internal Func<DateTime> Now { get; }

    /// <summary>Turns the answer buttons on, which the first seconds do not allow (F26.3).</summary>
    internal void Arm()
    {
        _arm.Stop();
        _giveUp.Enabled = true;
        _keep.Enabled = true;
    }

    /// <summary>One second of the countdown; at its end the window closes without an answer.</summary>
    internal void Tick()
    {
        var remaining = _until - Now();
        if (remaining <= TimeSpan.Zero) { Finish(); return; }
        // Rounded up, so 4.2 seconds left shows 5 and 0.3 shows 1; zero is never shown because the
        // deadline finishes first.
        _countdown.Text = Tr.F("Without an answer the PC goes to them in {0} s.", (int)Math.Ceiling(remaining.TotalSeconds));
    }

    /// <summary>The ask was withdrawn, or it failed or timed out.</summary>
    internal void Withdraw() => Finish();

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // No control starts with focus, and the timers start only once the window is on screen.
        ActiveControl = null;
        _timer.Start();
        _arm.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user closing the window before the buttons are armed is refused; once they are armed,
        // it counts as Keep it. Closes from Finish or for other reasons pass straight on.
        if (!_finishing && e.CloseReason == CloseReason.UserClosing && Answer == YieldAnswer.Unanswered)
        {
            if (_keep.Enabled) { Choose(YieldAnswer.Keep); }
            else { e.Cancel = true; }
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _arm.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Choose(YieldAnswer answer)
    {
        // Only the first answer counts, and none before arming; _keep.Enabled stands for both
        // buttons being on.
        if (Answer != YieldAnswer.Unanswered || !_keep.Enabled)
            return;
        Answer = answer;
        // Answered is raised before the window closes.
        Answered?.Invoke(this, answer);
        Finish();
    }

    private void Finish()
    {
        _timer.Stop();
        _arm.Stop();
        _finishing = true;
        // A window that is not shown is left alone; the timers still stop and the flag is still
        // set.
        if (Visible)
            Close();
    }
}
