/*
 * Shows the setup or removal wizard as one page, with a row for each SetupStep value: a StepGlyph
 * beside a label and an optional detail line. The setup flow drives the page through ISetupView.
 * Apply maps each SetupProgress report onto its step's row. ShowCommitted locks the button and the
 * window's close. ShowSuccess, ShowWaitingForTheServer or ShowFailure ends the work through
 * Finish, which settles the rows left over and turns the button into Close. Until that point,
 * declining by the button or by the window's own close raises NotNowRequested at most once. The
 * flags _committed and _finished together decide whether a close is refused, reported or simply
 * let through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.ThisPc;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;

// The first page of the wizard: what Galnevia is about to do, step by step.

namespace Galnevia.Client.UI;

/// <summary>
/// A small control that paints itself entirely from the one StepShown value it holds, at a default
/// size of 22 by 22.
/// </summary>
internal sealed class StepGlyph : Control
{
    // What a step looks like at a glance: a ring while it waits, a ring with
    // a dot while it runs, and a filled circle once it has an outcome - a tick,
    // a dash where nothing was needed, a cross where it failed.
    private static readonly Color Grey = Theme.Faint;
    private static readonly Color Blue = Theme.Gold;
    private static readonly Color Green = Theme.Online;
    private static readonly Color Red = Theme.Danger;

    private StepShown _state;

    public StepGlyph()
    {
        // OnPaint does all the drawing. It is double-buffered to avoid flicker, and it is redrawn
        // whole on resize because every shape scales with the control's size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // The glyph is neither selectable nor a tab stop, so keyboard focus skips the glyphs and
        // reaches the dialog's button.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Size = new Size(22, 22);
        Margin = new Padding(0, 1, 8, 1);
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public StepShown State
    {
        get => _state;
        // The control repaints only on a real change, so reporting the same state again costs
        // nothing.
        set { if (_state != value) { _state = value; Invalidate(); } }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Shapes are laid out on a 22-unit grid and scaled by the shorter side. At 44 by 44 the
        // scale is 2, so the circle is 36 across at (4,4) and the glyph box inside it is 18
        // across.
        float scale = Math.Min(Width, Height) / 22f;
        var circle = new RectangleF(2 * scale, 2 * scale, 18 * scale, 18 * scale);
        // The tick, dash or cross is drawn 4.5 units in from each side of the circle, so at scale
        // 1 it fits a 9-by-9 box centred in the 18-unit circle.
        var glyphBox = RectangleF.Inflate(circle, -4.5f * scale, -4.5f * scale);

        switch (_state)
        {
            case StepShown.Waiting:
                using (var pen = new Pen(Grey, 1.6f * scale))
                    g.DrawEllipse(pen, RectangleF.Inflate(circle, -1 * scale, -1 * scale));
                break;

            case StepShown.Running:
                using (var pen = new Pen(Blue, 2f * scale))
                using (var brush = new SolidBrush(Blue))
                {
                    g.DrawEllipse(pen, RectangleF.Inflate(circle, -1 * scale, -1 * scale));
                    // An inset of 5.5 units on each side leaves a dot 7 units across at the centre
                    // of the ring.
                    g.FillEllipse(brush, RectangleF.Inflate(circle, -5.5f * scale, -5.5f * scale));
                }
                break;

            case StepShown.Done:
                using (var brush = new SolidBrush(Green))
                    g.FillEllipse(brush, circle);
                Icons.Draw(g, Glyph.Tick, glyphBox, Color.White, 3.4f);
                break;

            case StepShown.Skipped:
                using (var brush = new SolidBrush(Theme.Divider))
                    g.FillEllipse(brush, circle);
                Icons.Draw(g, Glyph.Minus, glyphBox, Theme.Muted, 3.4f);
                break;

            case StepShown.Failed:
                using (var brush = new SolidBrush(Red))
                    g.FillEllipse(brush, circle);
                Icons.Draw(g, Glyph.Close, glyphBox, Color.White, 3.4f);
                break;
        }
    }
}

/// <summary>The single page the wizard shows: a line per step, with the
/// outcome beneath the steps once it is known.</summary>
internal sealed class SetupForm : Form, ISetupView
{
    /// <summary>The content column - one width for the lead-in, the status
    /// and the step lines, so every one of them lines up with every other.</summary>
    private const int ContentWidth = 440;

    /// <summary>
    /// This flag picks the wording for the title, lead, changes and step labels, and it is fixed
    /// for the window's life.
    /// </summary>
    private readonly bool _remove;
    /// <summary>
    /// The constructor fills this with one row for every SetupStep value. The test lookups index it
    /// directly and throw for a step that has no row.
    /// </summary>
    private readonly Dictionary<SetupStep, StepRow> _rows = new();
    private readonly Label _lead = DialogText.Title(string.Empty, ContentWidth);
    private readonly Label _changes = DialogText.Hint(string.Empty, ContentWidth);
    private readonly Label _outcome = new()
    {
        AutoSize = true, MaximumSize = new Size(ContentWidth, 0),
        Margin = new Padding(0, 4, 0, 0), Visible = false,
        Font = Theme.SemiboldFont(9.75f), UseMnemonic = false,
    };
    /// <summary>
    /// The button starts as Not now, and Finish renames it Close. As the CancelButton it is also
    /// what Escape presses.
    /// </summary>
    private readonly ThemedButton _button = new(SetupTexts.NotNow, ButtonKind.Secondary, Glyph.None);

    /// <summary>
    /// Only Finish sets this flag, and nothing clears it. Once it is set, _committed stops blocking
    /// a close.
    /// </summary>
    private bool _finished;

    /// <summary>True from the point the work may no longer be declined: the
    /// button is disabled and the window refuses to close until the outcome
    /// is shown.</summary>
    private bool _committed;

    /// <summary>NotNowRequested is raised once, whether the button or the
    /// window's own close came first.</summary>
    private bool _notNowRaised;

    /// <summary>
    /// deviceName must not be null or empty, because it is worked into the lead text.
    /// </summary>
    public SetupForm(string deviceName, bool remove)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceName);
        _remove = remove;
        Text = SetupTexts.SetupTitle(remove);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Scaled by DPI: a monitor at a larger scale-up gets the same window
        // as one at 100%.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75f, FontStyle.Regular);

        _lead.Text = SetupTexts.SetupLead(deviceName, remove);
        _lead.Font = Theme.SemiboldFont(13f);
        _changes.Font = Theme.Font(9f, FontStyle.Regular);
        _changes.Margin = new Padding(0, 6, 0, 0);
        _changes.Text = SetupTexts.SetupChanges(remove, Payload.PayloadStore.CarriesCable);

        var steps = new RoundedCard
        {
            AutoSize = true, ColumnCount = 2,
            Margin = new Padding(0, 16, 0, 12), Padding = new Padding(16, 12, 16, 10),
            BackColor = Theme.Surface,
        };
        steps.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The text column is fixed at 378, just wider than the 370-pixel maximum that StepRow
        // gives its labels.
        steps.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 378));
        // Rows follow the enum's declaration order. RowCount++ yields the index the new row takes,
        // so the third step lands in grid row 2.
        foreach (var step in Enum.GetValues<SetupStep>())
        {
            var row = new StepRow(SetupTexts.StepLabel(step, remove));
            _rows[step] = row;
            int r = steps.RowCount++;
            steps.Controls.Add(row.Glyph, 0, r);
            steps.Controls.Add(row.Text, 1, r);
        }

        DialogLayout.Build(this, new DialogFooter(_button),
            _lead, _changes, steps, _outcome);
        // Escape clicks the same button, so it follows PressButton's rules.
        CancelButton = _button;
        _button.Click += (_, _) => PressButton();
        Theme.Apply(this);
    }

    public event EventHandler NotNowRequested;

    /// <summary>True once the outcome is shown and the button reads Close.</summary>
    internal bool IsFinished => _finished;

    /// <summary>True once the work may no longer be declined and has not yet
    /// finished: neither the button nor the window's own close may end it then.</summary>
    internal bool IsCommitted => _committed && !_finished;

    /// <summary>Whether the button accepts a press - false while its line is
    /// <see cref="SetupTexts.NotNow"/> and the work may no longer be declined.</summary>
    internal bool ButtonEnabled => _button.Enabled;

    /// <summary>Whether this page tears the host down - the mode it was opened for.</summary>
    internal bool IsRemoval => _remove;

    /// <summary>The final status, or empty while the work is still going.</summary>
    internal string OutcomeText => _outcome.Text;

    /// <summary>The kind of the final status, or null while the work is going.</summary>
    internal ThisPcKind? OutcomeKind { get; private set; }

    internal string ButtonText => _button.Text;

    /// <summary>The wording at the top of the window, before anything has been said.</summary>
    internal string LeadText => _lead.Text;

    /// <summary>The plain-speech account of what is about to happen.</summary>
    internal string ChangesText => _changes.Text;

    /// <summary>What a step's line shows now - the lookup a test reads a
    /// transition through, since the grid itself is only reached by position.</summary>
    internal StepShown ShownStep(SetupStep step) => _rows[step].State;

    /// <summary>A step's own wording - the lookup a test uses to find the line
    /// it drew, instead of trusting which position in the list it was built in.</summary>
    internal string StepLabelText(SetupStep step) => _rows[step].Text.Controls[0].Text;

    /// <summary>A step's detail line, empty while it has nothing to say.</summary>
    internal string StepDetailText(SetupStep step) => _rows[step].Text.Controls[1].Text;

    /// <summary>Show one step's progress, the way the other windows' Apply do.</summary>
    public void Apply(SetupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // A step that has no row is ignored rather than throwing.
        if (_rows.TryGetValue(progress.Step, out var row))
        {
            // Any SetupStepState other than Running, Done or Skipped is shown as a failure.
            var shown = progress.State switch
            {
                SetupStepState.Running => StepShown.Running,
                SetupStepState.Done => StepShown.Done,
                SetupStepState.Skipped => StepShown.Skipped,
                _ => StepShown.Failed,
            };
            // The detail goes through StepRow.Show, which decides whether the step's detail line
            // changes.
            row.Show(shown, progress.Detail);
        }
    }

    /// <summary>
    /// The point past which the work may no longer be declined: the button is
    /// disabled and the window stays open until the outcome is shown.
    /// </summary>
    public void ShowCommitted()
    {
        if (_finished) return;   // the outcome's button is Close - not this refusal

        // From now on the window may not be closed until the outcome ends the work.
        _committed = true;
        // Only Finish re-enables the button.
        _button.Enabled = false;
    }

    /// <summary>
    /// The work is done, but the server has still to answer: its own outcome,
    /// neither a success nor a failure.
    /// </summary>
    public void ShowWaitingForTheServer() => Finish(SetupTexts.WaitingForTheServer, ThisPcKind.Neutral, stepsDone: true);

    /// <summary>The page reports the end of what happened beneath its steps.</summary>
    public void ShowSuccess(string text, ThisPcKind kind) => Finish(text, kind, stepsDone: true);

    /// <summary>A failure stays on this page, with the error beneath the steps
    /// and the button reading Close. Any line still marked Running is now crossed.</summary>
    public void ShowFailure(string text) => Finish(text, ThisPcKind.Problem, stepsDone: false);

    /// <summary>What the button does, without the form having to be shown for it.</summary>
    internal void PressButton()
    {
        // During the work the button does nothing.
        if (IsCommitted) return;

        // Before the outcome a press counts as declining. After it, a press only closes the
        // window.
        if (!_finished) RaiseNotNow();
        // This close can come back through OnFormClosing as a user close and ask for the event
        // again. RaiseNotNow's guard keeps it to one.
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A person's close - the title bar's X, Alt+F4 or the button - may not
        // end the window while the work is committed.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            if (IsCommitted)
            {
                // Cancelling the close keeps the window open, and NotNowRequested is not raised.
                e.Cancel = true;
                return;
            }
            // Closing before the outcome counts as declining, the same as pressing Not now.
            if (!_finished) RaiseNotNow();
        }
        base.OnFormClosing(e);
    }

    private void RaiseNotNow()
    {
        // This guard is what keeps the event to one raise when both PressButton and OnFormClosing
        // reach here.
        if (_notNowRaised) return;
        _notNowRaised = true;
        NotNowRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With stepsDone true, rows that are Running or Waiting become Skipped. With it false, Running
    /// rows become Failed and Waiting rows stay as they are. Rows already Done, Skipped or Failed
    /// are left alone. For example, on failure with B running and C waiting, B gets a cross and C
    /// keeps its ring.
    /// </summary>
    private void Finish(string text, ThisPcKind kind, bool stepsDone)
    {
        foreach (var row in _rows.Values)
        {
            if (row.State == StepShown.Running)
                row.Show(stepsDone ? StepShown.Skipped : StepShown.Failed, null);
            else if (row.State == StepShown.Waiting && stepsDone)
                row.Show(StepShown.Skipped, null);
        }

        _outcome.Text = text;
        // Info, and any kind not listed, gets the soft text colour.
        _outcome.ForeColor = kind switch
        {
            ThisPcKind.Good => Theme.Online,
            ThisPcKind.Warning => Theme.Warning,
            ThisPcKind.Problem => Theme.DangerText,
            _ => Theme.TextSoft,
        };
        _outcome.Visible = true;
        OutcomeKind = kind;
        _button.Text = SetupTexts.Close;
        // The button is enabled again even if ShowCommitted disabled it, so the finished window
        // can always be closed from the button.
        _button.Enabled = true;
        // The finished page is the one to close, whatever it was asked for.
        _finished = true;
    }

    /// <summary>interface ISetupView - the setup flow asks these.</summary>
    bool ISetupView.IsDisposed => IsDisposed;
    /// <summary>
    /// The flow closes the window through the same Close the button uses, so OnFormClosing's rules
    /// apply to it as well.
    /// </summary>
    void ISetupView.Close() => Close();

    /// <summary>Status, detail, and the glyph that shows where the step stands.</summary>
    private sealed class StepRow
    {
        /// <summary>
        /// The panel always holds exactly two labels in this order: the step's wording at index 0
        /// and its detail at index 1. Show and the test lookups reach them by that position.
        /// </summary>
        public StepRow(string label)
        {
            Glyph = new StepGlyph();
            Text = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Margin = new Padding(0, 0, 0, 6),
            };
            Text.Controls.Add(new Label
            {
                Text = label, AutoSize = true, MaximumSize = new Size(370, 0),
                Margin = new Padding(0, 3, 0, 0), ForeColor = Theme.TextSoft,
            });
            Text.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(370, 0),
                ForeColor = Theme.Muted, Font = Theme.Font(8.25f, FontStyle.Regular),
                Margin = new Padding(0, 0, 0, 0), Visible = false,
            });
        }

        public StepGlyph Glyph { get; }
        public FlowLayoutPanel Text { get; }
        public StepShown State => Glyph.State;

        public void Show(StepShown state, string detail)
        {
            Glyph.State = state;
            var line = (Label)Text.Controls[1];
            // A failure reported without a detail keeps whatever detail the step last showed, so
            // an earlier reason stays visible. In any other state, a null detail clears the line.
            if (detail is null && state is StepShown.Failed) return;
            line.Text = detail ?? string.Empty;
            // A detail that is only whitespace is stored but hidden.
            line.Visible = !string.IsNullOrWhiteSpace(detail);
        }
    }
}
