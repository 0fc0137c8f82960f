/*
 * Collects a user, password and description for one remote PC and hands them to an optional saver,
 * which returns an error text or null. Whether a login was passed decides the mode: when changing,
 * the password is never filled in and may be left empty to keep the saved one, and the saver then
 * receives null. Submit checks the fields in order, shows the first problem under them and focuses
 * the field it concerns, and any edit clears that message. Fill and Submit also work on a form
 * that was never shown.
 */
using Galnevia.Client.Localization;
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>
/// The Windows login of a remote PC: its user, password and a description. The saver checks and keeps
/// it; the password field is cleared once it is saved.
/// </summary>
internal sealed class WindowsLoginForm : Form
{
    const int ContentWidth = 420;
    /// <summary>
    /// Takes the trimmed user, the password or null to keep the saved one, and the trimmed
    /// description; a non-null result is the error shown to the person.
    /// </summary>
    readonly Func<string, string?, string, string?>? _saver;
    readonly bool _changing;
    readonly TextBox _user;
    readonly TextBox _password;
    readonly TextBox _description;
    readonly Label _error;
    readonly ThemedButton _save;
    readonly ThemedButton _cancel;

    /// <summary>The form of a device login: new when there is nothing to change.</summary>
    public WindowsLoginForm(Func<string, string?, string, string?>? saver = null, WindowsLogin? login = null)
    {
        _user = new TextBox { BorderStyle = BorderStyle.None, MaxLength = 256 };
        _password = new TextBox { BorderStyle = BorderStyle.None, UseSystemPasswordChar = true, MaxLength = 256 };
        _description = new TextBox { BorderStyle = BorderStyle.None, MaxLength = 80 };
        _error = DialogText.Hint(string.Empty, ContentWidth);
        _save = new ThemedButton(Tr.T("Save"), ButtonKind.Primary);
        _cancel = new ThemedButton(Tr.T("Cancel"), ButtonKind.Secondary);
        _saver = saver;
        // Only the user and description of an existing login are shown again; the password box
        // starts empty.
        _changing = login is not null;
        Text = Tr.T("Galnevia - Windows login");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75F, FontStyle.Regular);
        _user.Text = login?.User ?? string.Empty;
        _description.Text = login?.Description ?? string.Empty;
        _password.AccessibleName = Tr.T("Password");
        _user.AccessibleName = Tr.T("User");
        _description.AccessibleName = Tr.T("Description");
        var hint = DialogText.Hint(Tr.T("Only you see it: it tells the logins apart in the list."), ContentWidth);
        hint.Margin = new Padding(0, 6, 0, 0);
        _error.ForeColor = Theme.DangerText;
        _error.Margin = new Padding(0, 10, 0, 0);
        var parts = new List<Control>
        {
            DialogText.Title(_changing ? Tr.T("Change the Windows login") : Tr.T("New Windows login"), ContentWidth),
            DialogText.Hint(Tr.T("The user and the password you sign in to Windows of the remote PC with. For a Microsoft account: its e-mail and password, not the PIN; for a domain: DOMAIN\\name."), ContentWidth),
            DialogText.Section(Tr.T("User")), new FieldBox(_user, ContentWidth) { Margin = Padding.Empty },
            DialogText.Section(Tr.T("Password")), new FieldBox(_password, ContentWidth) { Margin = Padding.Empty },
        };
        // When a login is changed, an empty password keeps the saved one.
        if (_changing)
        {
            var keep = DialogText.Hint(Tr.T("Leave it empty to keep the password."), ContentWidth);
            keep.Margin = new Padding(0, 6, 0, 0);
            parts.Add(keep);
        }
        parts.AddRange([
            DialogText.Section(Tr.T("Description")), new FieldBox(_description, ContentWidth) { Margin = Padding.Empty },
            hint, _error,
        ]);
        DialogLayout.Build(this, new DialogFooter(_cancel, _save), [.. parts]);
        // Enter presses Save, which runs Submit; Save has no DialogResult of its own, so a refused
        // submit leaves the form open.
        AcceptButton = _save;
        CancelButton = _cancel;
        _save.Click += (_, _) => Submit();
        foreach (var box in new[] { _user, _password, _description })
            box.TextChanged += (_, _) => _error.Text = string.Empty;
        Theme.Apply(this);
    }

    internal string ErrorText => _error.Text;

    internal void Fill(string user, string password, string description)
    {
        _user.Text = user;
        _password.Text = password;
        _description.Text = description;
    }

    /// <summary>
    /// Checks the fields and hands them to the saver, an empty password as null; an error it returns is
    /// shown, otherwise the form closes with OK.
    /// </summary>
    internal void Submit()
    {
        var user = _user.Text.Trim();
        if (user.Length == 0) { Refuse(Tr.T("Type the user of Windows."), _user); return; }
        // Only a new login needs a password; when changing, an empty box means keep the saved one.
        if (_password.Text.Length == 0 && !_changing) { Refuse(Tr.T("Type the password of the user."), _password); return; }
        if (_saver is not null)
        {
            // The password is passed as typed, not trimmed, since spaces can be part of a
            // password.
            var error = _saver(user, _password.Text.Length == 0 ? null : _password.Text, _description.Text.Trim());
            // Errors from the saver are shown with the focus on the user box, whichever field they
            // concern.
            if (error is not null) { Refuse(error, _user); return; }
        }
        // The password leaves the box once saved, and clearing it also clears any error text
        // through TextChanged.
        _password.Clear();
        DialogResult = DialogResult.OK;
        // Closes only when shown; a form used through Fill and Submit without being shown just
        // keeps DialogResult OK.
        if (Visible) Close();
    }

    void Refuse(string text, Control box)
    {
        _error.Text = text;
        // A box that is hidden or disabled cannot take focus, so the message is shown without
        // moving the focus.
        if (box.CanFocus) box.Focus();
    }
}
