/*
 * Shows a status strip built from three inputs: the latest snapshot, the setup step of the current
 * run, and the fix state with its note. Every public call stores one input and calls Render again
 * from all three, so the calls can arrive in any order. Render either withdraws the strip or sets
 * the text, the button, the progress line, the bar and the colours. FitHeight then sizes the strip
 * to the wrapped text. A press raises ActionRequested with the action Render stored, and only
 * while the button is shown.
 */
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Galnevia.Client.Localization;
using Galnevia.Client.ThisPc;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;

namespace Galnevia.Client.UI;

/// <summary>
/// What the window says about this PC, as one strip above it: a line with what is wrong in plain language, and a
/// button that fixes it, several lines, and - for as long as Galnevia itself is getting things ready - what it is
/// doing right now, a bar and the reason for it. It is hidden when everything is all right, so a PC that has nothing
/// to say starts like any other.
///
/// It renders - text, button, colour of the bar - and owns no decision: which words go with which
/// condition is <see cref="SetupTexts"/>, done in one place.
/// </summary>
internal sealed class ThisPcStrip : Panel
{
    private const int AccentWidth = 4;
    private const int SidePadding = 16;
    /// <summary>
    /// The text label is indented by the accent width plus SidePadding; the progress panel uses
    /// AccentWidth + 15 on both of its sides instead.
    /// </summary>
    private const int VerticalPadding = 8;

    private readonly Panel _accent = new() { Dock = DockStyle.Left, Width = AccentWidth };
    private readonly Label _text = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(SidePadding, 0, 0, 0),
        UseMnemonic = false
    };
    private readonly ThemedButton _button = new(string.Empty, ButtonKind.Secondary, Glyph.None)
    {
        Anchor = AnchorStyles.Right,
        Visible = false,
        Margin = new Padding(8, 0, 0, 0)
    };
    private readonly TableLayoutPanel _row = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 1,
        Padding = new Padding(0, VerticalPadding, SidePadding, VerticalPadding)
    };
    /// <summary>
    /// Docked to the bottom, below the text row, and holding the step line above the bar. Its
    /// height is set in FitHeight, not here.
    /// </summary>
    private readonly Panel _progress = new()
    {
        Dock = DockStyle.Bottom,
        Visible = false,
        Padding = new Padding(AccentWidth + 15, 0, AccentWidth + 15, 10)
    };
    private readonly Label _step = new()
    {
        AutoSize = false,
        Dock = DockStyle.Top,
        Height = 20,
        TextAlign = ContentAlignment.MiddleLeft,
        UseMnemonic = false,
        Font = Theme.Font(8.25f)
    };
    private readonly ProgressLine _bar = new() { Dock = DockStyle.Top };

    /// <summary>
    /// Reset to None by Withdraw, so a hidden strip never raises a stale action.
    /// </summary>
    private ThisPcAction _action = ThisPcAction.None;
    /// <summary>
    /// Null until Apply, and again after Clear; while it is null, Render changes nothing.
    /// </summary>
    private ThisPcSnapshot? _snapshot;
    /// <summary>
    /// Null when no run is being watched; Render then falls back to the first step for preparing or
    /// in-progress PCs.
    /// </summary>
    private SetupProgress? _runStep;
    /// <summary>
    /// Kept across snapshots until ShowFix is called again; Render reads it only for PCs being prepared and
    /// for actions Galnevia makes itself.
    /// </summary>
    private StripFix _fix = StripFix.None;
    private string _fixNote = string.Empty;

    public ThisPcStrip()
    {
        // Hidden until the first Render of a PC that has something to say.
        Visible = false;
        Margin = new Padding(0, 0, 0, 8);
        // The text column takes whatever width the auto-sized button column leaves.
        _row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _row.Controls.Add(_text, 0, 0);
        _row.Controls.Add(_button, 1, 0);
        // WinForms docks children from the last added to the first, so _step takes the top and
        // _bar sits under it.
        _progress.Controls.Add(_bar);
        _progress.Controls.Add(_step);
        Controls.Add(_row);
        Controls.Add(_progress);
        // Added last, so the accent is docked first and runs the full height beside both the row
        // and the progress panel.
        Controls.Add(_accent);
        // Gives the strip its neutral fill before any snapshot has arrived.
        ApplyColours(ThisPcKind.Neutral);
        _button.Click += (_, _) => PressButton();
        // A new width can change how many lines the text wraps to, so the height is measured
        // again.
        SizeChanged += (_, _) => FitHeight();
    }

    /// <summary>Raised by a press on the button, with the action the strip offers.</summary>
    public event EventHandler<ThisPcAction>? ActionRequested;

    /// <summary>Whether the strip has anything to say at all right now, so whether the window lays it out.</summary>
    internal bool IsShown { get; private set; }

    /// <summary>What the strip is saying, for the tests.</summary>
    internal string ShownText => _text.Text;
    /// <summary>The button's label for the changes offered here, for the tests.</summary>
    internal string ButtonText => _button.Text;
    /// <summary>Whether there is a button to press.</summary>
    internal bool ButtonShown { get; private set; }
    /// <summary>What the strip said this PC is, for the tests.</summary>
    internal ThisPcKind ShownKind { get; private set; }
    /// <summary>Which changes the button asks of the person.</summary>
    internal ThisPcAction ShownAction => _action;
    /// <summary>The colour of the bar down the left of the strip.</summary>
    internal Color AccentColor => _accent.BackColor;
    /// <summary>What the strip is saying about Galnevia getting things ready, for the tests.</summary>
    internal string StepText => ProgressShown ? _step.Text : string.Empty;
    /// <summary>Whether that line is there at all.</summary>
    internal bool ProgressShown { get; private set; }
    /// <summary>Whether its progress bar is there.</summary>
    internal bool BarShown { get; private set; }
    /// <summary>The bar, 0..1.</summary>
    internal double BarValue => _bar.Value;

    /// <summary>
    /// Whether the button is about the changes Galnevia makes itself, behind a screen the window does not have. For
    /// then the button is not drawn at all: the line it was about is the one to read, and the strip says so.
    /// </summary>
    public static bool FixesItself(ThisPcAction action) => action is ThisPcAction.Enable or ThisPcAction.Repair;

    /// <summary>
    /// What this PC is, said here. <paramref name="snapshot"/> is everything the host can see about it, evaluated as
    /// one assessment; a PC that is suitable shows nothing.
    /// </summary>
    public void Apply(ThisPcSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _snapshot = snapshot;
        Render();
    }

    /// <summary>Tells the strip Galnevia is doing something on this PC, so it says what and shows the bar moving.</summary>
    public void ShowStep(SetupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        _runStep = progress;
        Render();
    }

    /// <summary>The run has ended, one way or another: the line about things being ready, or stuck, stands.</summary>
    public void EndRun()
    {
        // Preparing and Unpreparing PCs now show the first step, and UpdatePending PCs show the step
        // from the host summary.
        _runStep = null;
        Render();
    }

    /// <summary>
    /// Says one thing Galnevia is doing about a problem this strip reports, with an optional note for when it could
    /// not fix it. Neither changes what the button asks of the person.
    /// </summary>
    public void ShowFix(StripFix fix, string? note = null)
    {
        _fix = fix;
        // A null note becomes empty, and an empty note means the Failed branch in Render shows no
        // line at all.
        _fixNote = note ?? string.Empty;
        Render();
    }

    /// <summary>Takes the strip away - the window is somewhere something else is being said.</summary>
    public void Clear()
    {
        // The snapshot is dropped before withdrawing, so a later ShowStep or ShowFix returns early
        // in Render instead of bringing the strip back.
        _snapshot = null;
        Withdraw();
    }

    /// <summary>What pressing the button asks of the person; kept here so the tests can press it too.</summary>
    internal void PressButton()
    {
        // PressButton is also called by tests, so a hidden button raises nothing.
        if (ButtonShown)
        {
            ActionRequested?.Invoke(this, _action);
        }
    }

    private void Render()
    {
        ThisPcSnapshot? snapshot = _snapshot;
        if (snapshot is null)
        {
            return;
        }
        ThisPcAssessment assessment = snapshot.Assessment;
        // None wins over any run step or fix state: the strip withdraws, but it keeps the
        // snapshot.
        if (assessment.State == ThisPcState.None)
        {
            Withdraw();
            return;
        }
        ThisPcState state = assessment.State;
        bool fixesItself = FixesItself(assessment.Action);
        ThisPcKind kind = assessment.Kind;

        _action = assessment.Action;
        // While a fix is running on a broken PC, the line says so rather than what is wrong.
        _text.Text = state == ThisPcState.Preparing && _fix == StripFix.Running
            ? SetupTexts.Fixing
            : SetupTexts.StripText(snapshot);

        // Set even when the button stays hidden, so ButtonText always matches the stored action.
        _button.Text = SetupTexts.ActionText(_action);
        // No button for None, and none for the changes Galnevia makes itself; those are told on the
        // progress line instead.
        ButtonShown = _action != ThisPcAction.None && !fixesItself;
        _button.Visible = ButtonShown;

        // What Galnevia is doing, where that is what is on screen: either the half-done change it is continuing, or the
        // run it is in the middle of. The bar spans the whole of what would need doing and stands where the step
        // being done is, and says which of how many it is.
        string? progressText = null;
        double? barValue = null;
        // Only Preparing, Unpreparing, UpdatePending and Starting get a step and a bar; for other
        // states, the branches below can add just a line.
        if (state is ThisPcState.Preparing or ThisPcState.Unpreparing)
        {
            (string text, double value) = StepOf(_runStep ?? new SetupProgress(SetupStep.Preflight, SetupStepState.Running),
                remove: state == ThisPcState.Unpreparing);
            // For Unpreparing, StepOf asks StepLabel for its remove wording; Preparing uses the plain
            // wording.
            progressText = text;
            barValue = value;
        }
        else if (state == ThisPcState.UpdatePending)
        {
            (string text, double value) = StepOf(
                new SetupProgress(StepOfTheSummary(snapshot.Facts.Summary), SetupStepState.Running),
                remove: false);
            // No run was watched here, so the step is taken from the host summary, which gives
            // the first step when it names none.
            progressText = text;
            barValue = value;
        }
        else if (state == ThisPcState.Starting)
        {
            // What comes next is starting the host; the line stands at that step until the strip goes away with the
            // host's first answer.
            (string text, double value) = StepOf(
                new SetupProgress(SetupStep.Online, SetupStepState.Running), remove: false);
            progressText = text;
            barValue = value;
        }
        else if (fixesItself && _fix == StripFix.Soon)
        {
            // These changes cannot be asked for from the window, so the strip says Galnevia makes them itself.
            progressText = SetupTexts.FixesItself;
            // An empty bar and the Ok colours, so the strip reads as something in hand rather than
            // a warning.
            barValue = 0;
            kind = ThisPcKind.Neutral;
        }
        else if (fixesItself && _fix == StripFix.Failed && _fixNote.Length > 0)
        {
            // The note appears without a bar, because barValue stays null.
            progressText = _fixNote;
        }

        ShownKind = kind;
        ApplyColours(kind);
        // Each flag follows whether a value was chosen, so tests and FitHeight see exactly what is
        // drawn.
        ProgressShown = progressText is not null;
        _progress.Visible = ProgressShown;
        _step.Text = progressText ?? string.Empty;
        BarShown = barValue is not null;
        _bar.Visible = BarShown;
        _bar.Value = barValue ?? 0;
        // IsShown has to be set before FitHeight, which does nothing while it is false.
        IsShown = true;
        Visible = true;
        FitHeight();
    }

    /// <summary>
    /// The line that says where in the run this is, and the fraction of it done - the step standing at half-way
    /// while it is being done, at done once it is not.
    /// </summary>
    private static (string Text, double Value) StepOf(SetupProgress progress, bool remove)
    {
        // The bar counts every value of SetupStep, in value order, as one step of the whole run.
        SetupStep[] steps = Enum.GetValues<SetupStep>();
        // A step that is not found (-1) is treated as the first one rather than giving a negative
        // fraction.
        int index = Math.Max(0, Array.IndexOf(steps, progress.Step));
        bool done = progress.State is SetupStepState.Done or SetupStepState.Skipped;
        // Example with five steps: index 2 while Working gives "3 of 5" and (2 + 0.5) / 5 = 0.5;
        // once Done or Skipped, it gives (2 + 1) / 5 = 0.6.
        return (SetupTexts.StepLine(index + 1, steps.Length, SetupTexts.StepLabel(progress.Step, remove)),
                (index + (done ? 1.0 : 0.5)) / steps.Length);
    }

    /// <summary>What the host's summary says was being done when the run stopped, for when nothing here was watching.</summary>
    private static SetupStep StepOfTheSummary(HostSummary? summary)
    {
        // Only an InProgress phase with a step name counts. The name is parsed ignoring case, and
        // IsDefined rejects numeric strings that parse but name no step; anything else gives
        // the first step.
        return summary is { Phase: HostSetupPhase.InProgress } &&
               summary.InterruptedStep is { } named &&
               Enum.TryParse(named, true, out SetupStep step) && Enum.IsDefined(step)
            ? step
            : SetupStep.Preflight;
    }

    /// <summary>
    /// Resets what the tests and PressButton read. The snapshot, ShownKind, the colours and
    /// _step.Text stay, and StepText still reads empty because ProgressShown is false.
    /// </summary>
    private void Withdraw()
    {
        IsShown = false;
        ButtonShown = false;
        ProgressShown = false;
        BarShown = false;
        _button.Visible = false;
        _progress.Visible = false;
        _action = ThisPcAction.None;
        _text.Text = string.Empty;
        Visible = false;
    }

    private void ApplyColours(ThisPcKind kind)
    {
        (Color accent, double tint) = kind switch
        {
            ThisPcKind.Good => (Theme.Gold, .12),
            ThisPcKind.Warning => (Theme.Warning, .14),
            ThisPcKind.Problem => (Theme.Danger, .20),
            _ => (Theme.Faint, .08)
        };
        // The fill is the window colour mixed with the accent by the tint fraction: 0.08 when Ok,
        // up to 0.20 when Off.
        Color fill = Theme.Mix(Theme.Window, accent, tint);
        BackColor = fill;
        _row.BackColor = fill;
        _text.BackColor = fill;
        _progress.BackColor = fill;
        _step.BackColor = fill;
        // Only Good warms the text toward gold and makes the button Primary; every other kind uses
        // soft text and a Secondary button.
        _text.ForeColor = kind == ThisPcKind.Good ? Theme.Mix(Theme.Text, Theme.GoldHover, .35) : Theme.TextSoft;
        _step.ForeColor = Theme.Muted;
        _accent.BackColor = accent;
        _button.Kind = kind == ThisPcKind.Good ? ButtonKind.Primary : ButtonKind.Secondary;
    }

    /// <summary>
    /// Sets the height from the text wrapping within the width actually given, since a notice can be one line or
    /// three and those three have to all be there. The width of the window is the bound before it has been laid
    /// out, which is when the window asks.
    /// </summary>
    private void FitHeight()
    {
        if (!IsShown)
        {
            return;
        }
        // Before layout, Width is 0, so the form's client width less 24 is used, or 600 − 24 = 576
        // when there is no form yet.
        int width = Width > 0 ? Width : (FindForm()?.ClientSize.Width ?? 600) - 24;
        int buttonWidth = ButtonShown ? _button.PreferredSize.Width + _button.Margin.Horizontal : 0;
        // Example: 576 − 4 accent − 16 row padding − 16 text indent − a 100 px button = 440 px to
        // wrap in, with 120 as the floor.
        int textWidth = Math.Max(120, width - _accent.Width - _row.Padding.Horizontal - _text.Padding.Left - buttonWidth);
        // An unbounded height with WordBreak makes the measured height that of all the wrapped
        // lines.
        int textHeight = TextRenderer.MeasureText(_text.Text, _text.Font, new Size(textWidth, int.MaxValue),
            TextFormatFlags.WordBreak).Height;
        int buttonHeight = ButtonShown ? _button.PreferredSize.Height + _button.Margin.Vertical : 0;
        int progressHeight = 0;
        if (ProgressShown)
        {
            // The line wraps too, sharing the strip: where what Galnevia is doing is longer than the window.
            int barWidth = Math.Max(120, width - _accent.Width - _progress.Padding.Horizontal);
            _step.Height = TextRenderer.MeasureText(_step.Text, _step.Font, new Size(barWidth, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 4;
            progressHeight = _step.Height + (BarShown ? _bar.Height : 0) + _progress.Padding.Vertical;
            _progress.Height = progressHeight;
        }
        // The taller of the text and the button, plus 16 of row padding, 2 spare and the progress
        // block.
        Height = Math.Max(textHeight, buttonHeight) + _row.Padding.Vertical + 2 + progressHeight;
    }
}
