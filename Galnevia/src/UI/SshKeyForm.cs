/*
 * Collects a name for an SSH key, trims it and refuses an empty one inline. When a saver delegate
 * is given, it awaits the saver: a null answer accepts the name and closes with OK, and a non-null
 * answer is shown as the refusal. While the save runs, Hold disables every control and
 * OnFormClosing cancels any close, so the dialog cannot be dismissed or submitted twice. The
 * internal members let the form be filled and submitted, and its state read, without any clicks.
 */
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// Asks for the name a key goes by, for a new key or for renaming one.
/// </summary>
internal sealed class SshKeyForm : Form
{
    /// <summary>
    /// Shared width for the title, error hint and name field so the column lines up.
    /// </summary>
    private const int ContentWidth = 420;

    /// <summary>
    /// Caps how many characters can be typed into the name box.
    /// </summary>
    private const int MaxName = 80;

    private readonly TextBox _name;

    private readonly Label _error;

    private readonly ThemedButton _save;

    private readonly ThemedButton _cancel;

    /// <summary>
    /// Receives the trimmed name and returns null to accept it or a reason to refuse it; without
    /// it, any non-empty name is accepted.
    /// </summary>
    private readonly Func<string, Task<string?>>? _saver;

    /// <summary>
    /// True only between Hold(true) and Hold(false) around an awaited save; it blocks repeat
    /// submits and closing.
    /// </summary>
    private bool _working;

    /// <summary>
    /// Keeps the name the key already has, for renaming it.
    /// </summary>
    public SshKeyForm(Func<string, Task<string?>>? saver = null, SshKey? key = null)
    {
        _name = new TextBox();
        _name.BorderStyle = BorderStyle.None;
        _name.MaxLength = MaxName;

        _error = DialogText.Hint(string.Empty, ContentWidth);
        _cancel = new ThemedButton(Tr.T("Cancel"), ButtonKind.Secondary);

        _saver = saver;

        // Whether a key was passed decides the Save/Create button text and the title, and whether
        // the box starts filled.
        var existing = key is not null;

        _save = new ThemedButton(existing ? Tr.T("Save") : Tr.T("Create"), ButtonKind.Primary);

        Text = Tr.T("Galnevia - SSH key");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75F);

        _name.Text = key?.Name ?? string.Empty;
        _name.AccessibleName = Tr.T("Key name");

        _error.ForeColor = Theme.DangerText;
        _error.Margin = new Padding(0, 10, 0, 0);

        DialogLayout.Build(this, new DialogFooter(_cancel, _save),
            DialogText.Title(existing ? Tr.T("Rename the key") : Tr.T("New SSH key"), ContentWidth),
            DialogText.Section(Tr.T("Key name")),
            new FieldBox(_name, ContentWidth) { Margin = Padding.Empty },
            _error);

        AcceptButton = _save;
        CancelButton = _cancel;

        // AcceptButton routes Enter through this same click, so the _working guard in SubmitAsync
        // is what drops a second press during a save.
        _save.Click += async (_, _) => await SubmitAsync();
        // Any edit clears an earlier refusal so it never sits beside a changed name.
        _name.TextChanged += (_, _) => _error.Text = string.Empty;

        Theme.Apply(this);
    }

    /// <summary>
    /// What the form tells the person about what was wrong.
    /// </summary>
    internal string ErrorText => _error.Text;

    /// <summary>
    /// The name the form would save.
    /// </summary>
    internal string NameText => _name.Text;

    /// <summary>
    /// How the save button reads.
    /// </summary>
    internal string SaveText => _save.Text;

    /// <summary>
    /// Whether the form is waiting for an answer.
    /// </summary>
    internal bool Working => _working;

    /// <summary>
    /// Whether the save button can be clicked.
    /// </summary>
    internal bool SaveEnabled => _save.Enabled;

    /// <summary>
    /// Writes a name in, the way the person would.
    /// </summary>
    internal void Fill(string name) => _name.Text = name;

    /// <summary>
    /// Tries the name the person gave. A wrong name stops at the form with the reason on it; a good name is saved, and
    /// the form closes once the save has no objection. While the save is being asked, a click does nothing.
    /// </summary>
    internal async Task SubmitAsync()
    {
        if (_working)
        {
            return;
        }

        // Padding is dropped before checking and saving: "  " is refused as empty, and " work " is
        // saved as "work".
        var name = _name.Text.Trim();

        if (name.Length == 0)
        {
            Refuse(Tr.T("Type a name for the key."));

            return;
        }

        if (_saver is not null)
        {
            Hold(true);

            string? answer;

            // The finally re-enables the controls even if the saver throws; the exception still
            // leaves SubmitAsync.
            try
            {
                answer = await _saver(name);
            }
            finally
            {
                Hold(false);
            }

            // The form can be disposed while the save is awaited, and then it must not be touched
            // again.
            if (IsDisposed)
            {
                return;
            }

            if (answer is not null)
            {
                Refuse(answer);

                return;
            }
        }

        DialogResult = DialogResult.OK;

        // A form that was never shown, for example one driven only through Fill and SubmitAsync,
        // only gets its result set.
        if (Visible)
        {
            Close();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The form stays open while a save is still being asked.
        if (_working)
        {
            // The close box and Alt+F4 still raise closing while the buttons are disabled.
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    private void Hold(bool on)
    {
        // The flag is set before the disposed check, so the guard is correct even on a disposed
        // form.
        _working = on;

        if (IsDisposed)
        {
            return;
        }

        _save.Enabled = !on;
        _cancel.Enabled = !on;
        _name.Enabled = !on;
    }

    private void Refuse(string text)
    {
        _error.Text = text;

        // CanFocus is false on a hidden or disabled box, such as on a form that was never shown.
        if (_name.CanFocus)
        {
            _name.Focus();
        }
    }
}
