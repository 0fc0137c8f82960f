/*
 * Asks for a server address and hands the sign-in to its owner through events. Submit trims the
 * field, checks it with SignInValidation, and raises SignInRequested only when no problem comes
 * back. The owner then drives the window through SetBusy, SetWaitingForBrowser, ShowIdentitySignIn
 * or ShowUnknownSignIn, and ShowError. _busy blocks a second submit, _waiting shows Cancel and
 * drops the default button, and _method records what the window was told about the account. With a
 * built-in server the field is hidden but still holds that address, so it goes out through the
 * same Submit path.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>A server address and a request to sign in - inseparable: nothing
/// is signed in to any place but this one, so there is no state in the window
/// in which one exists without the other.</summary>
internal sealed record SignInRequest(string ServerUrl);

/// <summary>The window the tray opens for its own first sign-in and for
/// "Change server". It asks for the server and raises the request; the
/// browser does the signing in.
///
/// A UI over the state: the case logic is <see cref="SignInValidation"/>, so
/// the window owns controls and events only.</summary>
internal sealed class SignInForm : Form
{
    /// <summary>The server address is the form's one thin field, and the
    /// working surface is a column this wide - every control spans it, and the
    /// width follows from the content rather than the other way round.</summary>
    private const int CardWidth = 360;

    private readonly TextBox _server = new()
    {
        PlaceholderText = "https://galnevia.example",
    };
    private readonly FieldBox _serverBox;
    /// <summary>
    /// AutoSize is off so the button keeps its fixed height, and the left and right anchors stretch
    /// it across the whole column.
    /// </summary>
    private readonly ThemedButton _signIn = new(Localization.Tr.T("Sign in"),
        ButtonKind.Primary, Glyph.None)
    {
        AutoSize = false, Height = 44,
        Font = Theme.SemiboldFont(10.5f),
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        Margin = new Padding(0, 22, 0, 0),
    };
    /// <summary>
    /// The button stays hidden until SetWaitingForBrowser(true) shows and enables it, and it is
    /// hidden again when the wait ends.
    /// </summary>
    private readonly ThemedButton _cancel = new(Localization.Tr.T("Cancel"),
        ButtonKind.Secondary, Glyph.None)
    {
        AutoSize = false, Height = 40,
        Margin = new Padding(0, 8, 0, 0),
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        Visible = false,
    };
    private readonly Label _identityNote = Centered(string.Empty,
        Theme.Font(9f, FontStyle.Regular), Theme.Muted, new Padding(0, 10, 0, 0));
    private readonly Label _status = Centered(string.Empty,
        Theme.Font(9f, FontStyle.Regular), Theme.Muted, new Padding(0, 12, 0, 0));
    /// <summary>
    /// Set once in the constructor, this is true only when no built-in server was given.
    /// </summary>
    private readonly bool _asksForServer;
    private readonly Label _serverLabel = DialogText.Section(Localization.Tr.T("Server"));
    /// <summary>
    /// _busy locks the field and Sign in. _waiting marks the browser wait, during which Cancel
    /// works and the wait cursor is off.
    /// </summary>
    private bool _busy;
    private bool _waiting;
    private SignInMethod _method;

    /// <summary><paramref name="serverUrl"/> prefills the field, which stays
    /// editable. <paramref name="builtInServer"/>, when set, is fixed by the
    /// build itself: it is not asked for, and a request carries it unchanged.</summary>
    public SignInForm(string serverUrl, string builtInServer = "")
    {
        Text = Localization.Tr.T("Galnevia - sign in");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = Theme.Font(9.75f, FontStyle.Regular);

        Padding = new Padding(32);

        // builtInServer is read for its length, so it must not be null. When it is empty, the
        // person is asked. Any other value fills the field in place of serverUrl.
        _asksForServer = builtInServer.Length == 0;
        _server.Text = _asksForServer ? serverUrl : builtInServer;
        _serverBox = new FieldBox(_server, CardWidth) { Margin = Padding.Empty };

        _serverLabel.Margin = new Padding(0, 22, 0, 8);
        _identityNote.Visible = false;   // only while there is a note to show
        _status.Visible = false;         // only while there is text to show

        var layout = new RoundedCard
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
            Padding = new Padding(32, 30, 32, 26), Margin = Padding.Empty,
            BackColor = Theme.Window,
        };
        // There is one fixed column of CardWidth. The Centered labels share that MaximumSize, so
        // wrapped text stays inside it.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, CardWidth));
        // Rows stack top to bottom in the order they are added here: logo, welcome, subtitle,
        // note, server label, field, Sign in, Cancel, status.
        AddRow(layout, new LogoMark(64) { Anchor = AnchorStyles.Top, Margin = new Padding(0, 0, 0, 18) });
        AddRow(layout, Centered(Localization.Tr.T("Welcome to Galnevia"), Theme.SemiboldFont(17), Theme.Text, Padding.Empty));
        AddRow(layout, Centered(Localization.Tr.T("Sign in to reach your PCs from here."), Theme.Font(9.75f, FontStyle.Regular), Theme.Muted, new Padding(0, 6, 0, 0)));
        AddRow(layout, _identityNote);
        AddRow(layout, _serverLabel);
        AddRow(layout, _serverBox);
        AddRow(layout, _signIn);
        AddRow(layout, _cancel);
        AddRow(layout, _status);

        // A built-in server is not asked for - no field to type into, so no
        // label over one either.
        _serverLabel.Visible = _asksForServer;
        _serverBox.Visible = _asksForServer;

        // The card is placed by hand at the form's padding rather than docked, and the form's
        // GrowAndShrink sizing fits the window around it.
        layout.Location = new Point(Padding.Left, Padding.Top);
        Controls.Add(layout);

        // Enter presses Sign in, except while SetWaitingForBrowser has removed it as the default.
        AcceptButton = _signIn;
        _signIn.Click += (_, _) => Submit();
        // Unlike PressCancel, this handler does not check _waiting. The button is only visible
        // while waiting.
        _cancel.Click += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);
        Theme.Apply(this);
        // The dark surround (Base token), as the device list's and the dialogs'.
        BackColor = Theme.Base;
    }

    /// <summary>Raised with a valid server address and nothing else: the
    /// account is the browser's to say when the sign-in completes there.</summary>
    public event EventHandler<SignInRequest> SignInRequested;

    /// <summary>Raised when the person withdraws while the browser does the
    /// talking.</summary>
    public event EventHandler CancelRequested;

    /// <summary>How this page's account will be handled, as far as the window knows.</summary>
    internal SignInMethod Method => _method;

    /// <summary>True while a sign-in is waiting on the browser's reply.</summary>
    internal bool IsWaitingForBrowser => _waiting;

    /// <summary>What the window says about the account's own server - empty
    /// until a server has been identified. Test hook.</summary>
    internal string IdentityNoteText => _identityNoteText;

    private string _identityNoteText = string.Empty;

    /// <summary>True while a sign-in is pending: the field and the Sign in
    /// button are locked.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsBusy => _busy;

    /// <summary>
    /// Only the field and Sign in are locked; Cancel is left as it is. A null message leaves the
    /// status alone, while an empty one hides it.
    /// </summary>
    public void SetBusy(bool busy, string message = null)
    {
        _busy = busy;
        foreach (Control control in new Control[] { _server, _signIn })
            control.Enabled = !busy;
        // The wait cursor only while busy and not waiting on the browser.
        UseWaitCursor = busy && !_waiting;
        if (message is not null)
            ShowStatus(message, error: false);
    }

    /// <summary>
    /// Waiting on the browser: busy, with Cancel shown for the wait and no
    /// default button until the wait ends.
    /// </summary>
    public void SetWaitingForBrowser(bool waiting, string message = null)
    {
        // _waiting must be set before SetBusy runs, because SetBusy reads it to decide the cursor.
        _waiting = waiting;
        SetBusy(waiting, message);
        _cancel.Visible = waiting;
        _cancel.Enabled = waiting;
        // With no default button, Enter does nothing during the wait.
        AcceptButton = waiting ? null : _signIn;
    }

    /// <summary>The way the account signs in is not known: no note is shown.</summary>
    public void ShowUnknownSignIn()
    {
        _method = SignInMethod.Unknown;
        ShowNote(note: null);
    }

    /// <summary>The account signs in at an identity host: the note names it,
    /// and the sign-in happens in the browser.</summary>
    public void ShowIdentitySignIn(Uri server, string identityHost)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentException.ThrowIfNullOrEmpty(identityHost);
        _method = SignInMethod.Identity;
        // The server argument is only checked for null. The note is built from identityHost alone.
        ShowNote(Localization.Tr.F("You sign in with your account at {0}. The browser opens for it.", identityHost));
    }

    public void ShowError(string message) => ShowStatus(message, error: true);

    // Test hooks.

    /// <summary>Whether the window asked which server to use - false where a
    /// build fixed the address (the built-in server).</summary>
    internal bool AsksForServer => _asksForServer;

    /// <summary>Type the server and press Sign in - the complete act a person
    /// performs. Test hook.</summary>
    internal void FillAndSubmit(string server)
    {
        _server.Text = server;
        Submit();
    }

    internal string StatusText => _status.Text;

    /// <summary>What the Cancel button does while waiting. Test hook.</summary>
    internal void PressCancel()
    {
        if (_waiting) CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    internal string ServerText => _server.Text;

    private void Submit()
    {
        // While a sign-in is pending, further presses and FillAndSubmit calls are ignored.
        if (_busy) return;

        var request = new SignInRequest(_server.Text.Trim());
        var problem = SignInValidation.ValidateServer(request.ServerUrl);
        // A problem is shown in the error colour, and SignInRequested is not raised.
        if (problem is not null) { ShowError(problem); return; }

        SignInRequested?.Invoke(this, request);
    }

    private void ShowNote(string note)
    {
        // Settled as one change, so the layout takes the note's row into account.
        SuspendLayout();
        // A null note becomes empty text and hides the label. ShowUnknownSignIn uses this to clear
        // the note.
        _identityNoteText = note ?? string.Empty;
        _identityNote.Text = _identityNoteText;
        _identityNote.Visible = note is not null;
        ResumeLayout();
    }

    private void ShowStatus(string message, bool error)
    {
        _status.ForeColor = error ? Theme.DangerText : Theme.Muted;
        _status.Text = message;
        // An empty message hides the status row.
        _status.Visible = message.Length > 0;
    }

    /// <summary>
    /// This is true only when both addresses normalise and the results match. Two identical strings
    /// that fail to normalise still compare as different.
    /// </summary>
    internal static bool SameServer(string one, string other)
        => SignInValidation.TryNormalizeServerUrl(one, out var a)
           && SignInValidation.TryNormalizeServerUrl(other, out var b)
           && a == b;

    private static void AddRow(TableLayoutPanel layout, Control control)
    {
        // RowCount++ yields the new row's index, and each row sizes to its control.
        int row = layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(control, 0, row);
    }

    /// <summary>
    /// The top anchor alone centres the label horizontally in its cell, and MiddleCenter centres
    /// its text when it wraps. With mnemonics off, an ampersand shows as it is.
    /// </summary>
    private static Label Centered(string text, Font font, Color colour,
        Padding margin) => new()
        {
            Text = text, AutoSize = true, MaximumSize = new Size(CardWidth, 0),
            TextAlign = ContentAlignment.MiddleCenter,
            Anchor = AnchorStyles.Top,
            Font = font, ForeColor = colour,
            Margin = margin, UseMnemonic = false,
        };
}
