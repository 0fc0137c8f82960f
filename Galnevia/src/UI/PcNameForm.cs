/*
 * A dialog that edits a PC's name and, when given a saver, waits for it before closing.
 * SubmitAsync trims the typed name and skips the saver when the name equals the device's current
 * name. Otherwise it holds the window while the saver runs: the controls are disabled, and
 * OnFormClosing cancels any close. A non-null result from the saver is shown in red and the dialog
 * stays open. A null result, or having no saver at all, sets DialogResult to OK and closes. Any
 * edit clears the shown refusal.
 */
using Galnevia.Client.Localization;
using Galnevia.Client.Native;

namespace Galnevia.Client.UI;

/// <summary>What names a PC - and why it cannot, when it cannot be one.</summary>
/// <remarks>
/// Reacts when given the host's refusal: the dialog stays open and says why.
/// </remarks>
internal sealed class PcNameForm : Form
{
    /// <summary>The longest name accepted, and the longest one shown.</summary>
    internal const int MaxName = 64;

    /// <summary>
    /// Width shared by the title, the error label and the field box, so all three line up.
    /// </summary>
    private const int ContentWidth = 420;
    private readonly DeviceRow _device;
    private readonly Func<string, Task<string?>>? _saver;
    private readonly System.Windows.Forms.TextBox _name;
    private readonly Label _error;
    private readonly ThemedButton _save;
    private readonly ThemedButton _cancel;
    /// <summary>
    /// True only between Hold(true) and Hold(false) around the saver call; SubmitAsync and
    /// OnFormClosing both read it to refuse a second save or a close.
    /// </summary>
    private bool _working;

    /// <param name="saver">
    /// What makes a name stick.
    /// Returns <see langword="null"/> when it has been done, or words to show when it
    /// cannot be - in which case the dialog stays open for another try.
    /// </param>
    public PcNameForm(DeviceRow device, Func<string, Task<string?>>? saver = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _saver = saver;

        // Worked out before any control exists, so the HandleCreated handler below always finds it
        // set.
        Placeholder = OwnName(device);

        Text = Tr.T("Galnevia - PC name");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75F);

        _name = new System.Windows.Forms.TextBox { BorderStyle = BorderStyle.None, MaxLength = MaxName };
        // The box starts with the device's current name, which is also what SubmitAsync compares
        // against to decide whether the host needs asking at all.
        _name.Text = device.Name;
        _name.AccessibleName = Tr.T("PC name");

        _error = DialogText.Hint(string.Empty, ContentWidth);
        _error.ForeColor = Theme.DangerText;
        _error.Margin = new Padding(0, 10, 0, 0);

        _save = new ThemedButton(Tr.T("Save"), ButtonKind.Primary);
        _cancel = new ThemedButton(Tr.T("Cancel"), ButtonKind.Secondary);

        DialogLayout.Build(
            this,
            new DialogFooter(_cancel, _save),
            DialogText.Title(Tr.T("Rename the PC"), ContentWidth),
            DialogText.Section(Tr.T("PC name")),
            new FieldBox(_name, ContentWidth) { Margin = Padding.Empty },
            _error);

        AcceptButton = _save;
        CancelButton = _cancel;

        _save.Click += async (_, _) => await SubmitAsync();
        // Typing wipes a shown refusal, so the message never describes a name that is no longer in
        // the box.
        _name.TextChanged += (_, _) => _error.Text = string.Empty;

        // The dialog is shown on a form that already has a handle, where creating the
        // banner any later finds the box still empty.
        _name.HandleCreated += (_, _) => NativeMethods.SetCueBanner(_name.Handle, Placeholder);

        // Selecting everything on first show lets the user replace the old name by simply typing.
        Shown += (_, _) => _name.SelectAll();

        Theme.Apply(this);
    }

    /// <summary>What the host names the PC when nothing else does.</summary>
    internal string Placeholder { get; }

    /// <summary>The prompt actually drawn inside the box, once it has a handle.</summary>
    internal string CueText => NativeMethods.GetCueBanner(_name.Handle);

    /// <summary>What the dialog is saying about the name at the moment.</summary>
    internal string ErrorText => _error.Text;

    /// <summary>What is in the box.</summary>
    internal string NameText => _name.Text;

    /// <summary>What Save reads as.</summary>
    internal string SaveText => _save.Text;

    /// <summary>How many characters the box takes; the rest are never typed.</summary>
    internal int NameLimit => _name.MaxLength;

    /// <summary>Whether a rename is in flight - the window is then held.</summary>
    internal bool Working => _working;

    /// <summary>Whether Save can be clicked right now.</summary>
    internal bool SaveEnabled => _save.Enabled;

    /// <summary>
    /// The name a PC goes by when the host has never been told one - what a fresh start
    /// puts in the box.
    /// </summary>
    internal static string OwnName(DeviceRow device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Prefers PcName, then the formatted Number, then Name. For example, an empty PcName with
        // Number set gives DeviceNumber.Format(Number), and Name is used only when both are empty.
        return string.IsNullOrEmpty(device.PcName)
            ? string.IsNullOrEmpty(device.Number)
                ? device.Name
                : Galnevia.Protocol.Rest.DeviceNumber.Format(device.Number!)
            : device.PcName!;
    }

    /// <summary>
    /// Setting Text raises TextChanged, so filling also clears any refusal shown.
    /// </summary>
    internal void Fill(string name) => _name.Text = name;

    /// <summary>
    /// Asks the host for the name, and only closes once it has taken it. Asking an
    /// unchanged name is not asked at all - that costs a trip to the server for nothing.
    /// </summary>
    internal async Task SubmitAsync()
    {
        // A second click or Enter while a save is pending does nothing.
        if (_working)
        {
            return;
        }

        // The comparison below is ordinal on the trimmed text, so " Office " against a current
        // name of "Office" skips the saver and just closes with OK.
        var name = _name.Text.Trim();

        if (_saver is not null && !string.Equals(name, _device.Name, StringComparison.Ordinal))
        {
            Hold(true);
            string? refusal;
            try
            {
                refusal = await _saver(name);
            }
            finally
            {
                // In a finally so the window is released even if the saver throws; the exception
                // still leaves SubmitAsync.
                Hold(false);
            }

            // The form may have been disposed during the await; return without touching it.
            if (IsDisposed)
            {
                return;
            }

            if (refusal is not null)
            {
                // A refusal ends the submit here, leaving the dialog open for another try.
                Refuse(refusal);
                return;
            }
        }

        // Reached after a successful save, an unchanged name, or when there is no saver.
        DialogResult = DialogResult.OK;

        if (Visible)
        {
            Close();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Any close attempt, such as the title-bar button, is refused while the saver runs.
        if (_working)
        {
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    private void Hold(bool on)
    {
        // The flag is updated before the disposal check, so it is cleared even on a disposed form.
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
        // Focus goes back to the box only when it can take it, ready for a corrected name.
        if (_name.CanFocus)
        {
            _name.Focus();
        }
    }
}
