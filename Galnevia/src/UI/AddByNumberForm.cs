/*
 * A dialog that adds a PC to the account by its nine-digit number, with an optional name of the
 * person's own. SubmitAsync reads the number without the spaces and dashes people type between
 * the groups; a text that is not nine digits is answered with what a number looks like and asks
 * nobody. Otherwise the window is held while the adder runs: a PC it added closes the window; the
 * words of a refusal are shown in red under the fields and the window stays for another try.
 */
using Galnevia.Client.Localization;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.UI;

/// <summary>The window that adds a PC by its number.</summary>
internal sealed class AddByNumberForm : Form
{
    private const int ContentWidth = 420;

    private readonly Func<string, string?, Task<string?>>? _adder;
    private readonly TextBox _number;
    private readonly TextBox _label;
    private readonly Label _message;
    private readonly ThemedButton _add;
    private readonly ThemedButton _close;
    private bool _working;

    /// <param name="adder">
    /// Adds the PC with a number and a name (or null for none); returns null when it was added, or the words to
    /// show when it cannot be.
    /// </param>
    /// <param name="number">The number the box starts with.</param>
    /// <param name="label">The name the box starts with.</param>
    public AddByNumberForm(Func<string, string?, Task<string?>>? adder, string number = "", string label = "")
    {
        _adder = adder;
        Text = Tr.T("Galnevia - add a PC");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75F);

        _number = new TextBox { BorderStyle = BorderStyle.None, MaxLength = 32, Text = number ?? string.Empty, AccessibleName = Tr.T("Number of the PC") };
        _number.PlaceholderText = DeviceNumber.Format("482913657");
        _label = new TextBox { BorderStyle = BorderStyle.None, MaxLength = PcNameForm.MaxName, Text = label ?? string.Empty, AccessibleName = Tr.T("Name") };
        _message = DialogText.Hint(string.Empty, ContentWidth);
        _message.ForeColor = Theme.DangerText;
        _message.Margin = new Padding(0, 10, 0, 0);
        _add = new ThemedButton(Tr.T("Add"), ButtonKind.Primary);
        _close = new ThemedButton(Tr.T("Close"), ButtonKind.Secondary);

        DialogLayout.Build(
            this,
            new DialogFooter(_close, _add),
            DialogText.Title(Tr.T("Add a PC by its number"), ContentWidth),
            DialogText.Hint(Tr.T("The number is shown on the PC, under Galnevia's name in its window."), ContentWidth),
            DialogText.Section(Tr.T("Number")),
            new FieldBox(_number, ContentWidth) { Margin = Padding.Empty },
            DialogText.Section(Tr.T("Name (only you see it)")),
            new FieldBox(_label, ContentWidth) { Margin = Padding.Empty },
            _message);

        AcceptButton = _add;
        CancelButton = _close;
        _add.Click += async (_, _) => await SubmitAsync();
        _close.Click += (_, _) => Close();
        // Typing takes a shown refusal away, so it never speaks of what is no longer in the box.
        _number.TextChanged += (_, _) => _message.Text = string.Empty;
        _label.TextChanged += (_, _) => _message.Text = string.Empty;

        Theme.Apply(this);
    }

    /// <summary>The number of the PC added last, nine digits; null while none was.</summary>
    internal string? Added { get; private set; }

    /// <summary>What the window says went wrong; empty when nothing did.</summary>
    internal string ErrorText => _message.Text;

    /// <summary>Puts a number and a name in the boxes, as a person types them.</summary>
    internal void Fill(string number, string label)
    {
        _number.Text = number;
        _label.Text = label;
    }

    /// <summary>Adds the PC in the boxes, once; a second press while it is added does nothing.</summary>
    internal async Task SubmitAsync()
    {
        if (_working)
        {
            return;
        }

        var number = DeviceNumber.Normalize(_number.Text);
        if (number is null)
        {
            _message.Text = Tr.F("A PC's number has nine digits, such as {0}.", DeviceNumber.Format("482913657"));
            return;
        }

        var label = _label.Text.Trim();
        if (_adder is null)
        {
            return;
        }

        Hold(true);
        try
        {
            var refusal = await _adder(number, label.Length == 0 ? null : label);
            if (IsDisposed)
            {
                return;
            }

            if (refusal is not null)
            {
                _message.Text = refusal;
                return;
            }

            Added = number;
            DialogResult = DialogResult.OK;
            if (Visible)
            {
                _working = false;
                Close();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or OperationCanceledException)
        {
            if (!IsDisposed)
            {
                _message.Text = ex.Message;
            }
        }
        finally
        {
            Hold(false);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The window is held while the PC is added.
        if (_working)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    private void Hold(bool on)
    {
        _working = on;
        if (IsDisposed)
        {
            return;
        }
        _add.Enabled = !on;
        _close.Enabled = !on;
        _number.Enabled = !on;
        _label.Enabled = !on;
    }
}
