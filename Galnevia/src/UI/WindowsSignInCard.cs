/*
 * Shows which saved Windows login the PC signs in with and lets the user pick another from a
 * drop-down list. Show takes the full list, the chosen Id and an optional refusal time. ShowChosen
 * then fills the picker, shows or hides Change, and sets the card's hint to a red refusal line
 * when the login on show is the refused one. Opening the picker builds a fresh LoginList inside a
 * ToolStripDropDown. A pick closes the drop-down first and then runs Pick, which raises
 * LoginChosen, NewRequested or ManageRequested for the host to act on.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Galnevia.Client.Localization;
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>
/// The card on the main window that shows which Windows login the PC signs in with (F25.3).
/// It shows the chosen login in a picker, with a Change button beside it.
/// </summary>
/// <remarks>
/// When Windows refused the password agreed with the chosen login, the card shows a red line
/// that says when (F25.5).
/// </remarks>
internal sealed class WindowsSignInCard
{
    private readonly LoginPicker _picker = new();
    private readonly ThemedButton _change = new(Tr.T("Change the login"), ButtonKind.Secondary);
    private readonly Part _part;
    private IReadOnlyList<WindowsLogin> _logins = [];
    /// <summary>
    /// The drop-down while it is open, null otherwise; OpenList uses it to refuse a second list,
    /// and Show closes it before the logins are replaced.
    /// </summary>
    private ToolStripDropDown? _drop;
    /// <summary>
    /// Id of the login whose password was refused, kept only when Show got a refusal time; it is
    /// compared without regard to case.
    /// </summary>
    private string? _refusedLogin;
    private DateTimeOffset _refusedAt;

    public WindowsSignInCard()
    {
        _part = new Part(_picker, _change);
        Card = new ChoiceCard(Tr.T("WINDOWS SIGN-IN"), _part);

        _picker.OpenRequested += (_, _) => OpenList();
        _change.Click += (_, _) =>
        {
            if (_picker.Login is { } login)
                ChangeRequested?.Invoke(this, login);
        };
        // Starts empty: no logins, nothing chosen, Change hidden and no hint.
        Show([], null);
    }

    /// <summary>Someone chose a login, or withdrew the choice; null when withdrawn.</summary>
    public event EventHandler<string?>? LoginChosen;

    /// <summary>New login was picked; the host opens the add dialog (F25.2).</summary>
    public event EventHandler? NewRequested;

    /// <summary>Manage was picked; the host opens the list.</summary>
    public event EventHandler? ManageRequested;

    /// <summary>Change was pressed for the chosen login (F25.6).</summary>
    public event EventHandler<WindowsLogin>? ChangeRequested;

    /// <summary>The card itself; the host puts it where the tab wants it.</summary>
    public ChoiceCard Card { get; }

    /// <summary>The picker, for tests.</summary>
    internal LoginPicker Picker => _picker;

    /// <summary>The logins on show, for tests.</summary>
    internal IReadOnlyList<WindowsLogin> Logins => _logins;

    /// <summary>Whether Change is shown, for tests.</summary>
    internal bool ChangeShown => _part.ChangeShown;

    /// <summary>Whether the card shows a refusal line (F25.5).</summary>
    internal bool ShowsRefusal => Card.HintIsError;

    /// <summary>Shows the logins and which one is chosen, with a refusal line when its password was refused.</summary>
    public void Show(IReadOnlyList<WindowsLogin> logins, string? chosen, DateTimeOffset? refusedAt = null)
    {
        ArgumentNullException.ThrowIfNull(logins);

        // An open list was built from the old logins, so it is closed before they are replaced.
        _drop?.Close();
        _logins = logins;
        // The refusal is tied to the login chosen now: after Show(logins, "a", t), picking "b"
        // clears the red line and picking "a" again brings it back, since ShowChosen compares each
        // login it shows with this Id.
        _refusedLogin = refusedAt.HasValue ? chosen : null;
        _refusedAt = refusedAt ?? default;
        // A chosen Id that is null or not in the list leaves nothing chosen, which hides Change.
        ShowChosen(logins.FirstOrDefault(login => string.Equals(login.Id, chosen, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The line that says when Windows refused the password agreed with a login (F25.5).
    /// </summary>
    internal static string RefusalLine(WindowsLogin login, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(login);
        // The time is the local 24-hour clock written with invariant digits, so a refusal at 14:05
        // local time reads 14:05 in every language.
        return Tr.F(
            "On {0} at {1} Windows did not take the password of the login {2}",
            LoginLines.Day(at), at.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), login.User);
    }

    internal void Pick(LoginListItem item)
    {
        // None withdraws the choice and Login picks one; both update the card before raising
        // LoginChosen. New and Manage only raise their events and leave the chosen login on show.
        // Any other action does nothing.
        switch (item.Action)
        {
            case LoginListAction.None:
                ShowChosen(null);
                LoginChosen?.Invoke(this, null);
                break;
            case LoginListAction.Login:
                ShowChosen(item.Login);
                LoginChosen?.Invoke(this, item.Login.Id);
                break;
            case LoginListAction.New:
                NewRequested?.Invoke(this, EventArgs.Empty);
                break;
            case LoginListAction.Manage:
                ManageRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private void ShowChosen(WindowsLogin? login)
    {
        _picker.Login = login;
        _part.ShowChange(login is not null);

        // The line is red only when the login now shown is the refused one; when nothing is chosen
        // it never shows.
        var refused = login is not null && string.Equals(login.Id, _refusedLogin, StringComparison.OrdinalIgnoreCase);
        Card.Hint = refused ? RefusalLine(login!, _refusedAt) : string.Empty;
        Card.HintIsError = refused;
        // The hint text may have appeared or gone, so the parent lays out again.
        Card.Parent?.PerformLayout();
    }

    private void OpenList()
    {
        // Returns while a list is already open, and before the picker has a window handle, which
        // showing a drop-down against it needs.
        if (_drop is not null || !_picker.IsHandleCreated) return;

        var list = new LoginList(_logins, _picker.Login?.Id);
        // The list is as wide as the picker and as tall as it says it needs.
        list.Size = new Size(_picker.Width, list.HeightNeeded);

        var hosted = new ToolStripControlHost(list)
        {
            AutoSize = false,
            Size = list.Size,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        var drop = new ToolStripDropDown { Padding = new Padding(1), Renderer = Theme.MenuRenderer, DropShadowEnabled = false, AutoClose = true };
        drop.Items.Add(hosted);
        _drop = drop;

        list.Picked += (_, item) =>
        {
            // Closing runs the Closed handler first, which clears _drop and the picker's open
            // state; Pick is posted to run afterwards, so a host reacting to the events finds the
            // list already gone.
            drop.Close(ToolStripDropDownCloseReason.ItemClicked);
            _picker.BeginInvoke(() => Pick(item));
        };
        list.Dismissed += (_, _) => drop.Close(ToolStripDropDownCloseReason.Keyboard);
        drop.Closed += (_, _) =>
        {
            _drop = null;
            _picker.Open = false;
            // Disposal is posted rather than done inside the drop-down's own Closed event.
            _picker.BeginInvoke(drop.Dispose);
        };

        _picker.Open = true;
        // Opens just under the picker, 4 logical pixels down and scaled for the DPI, and one pixel
        // to the left.
        drop.Show(_picker, new Point(-1, _picker.Height + _picker.LogicalToDeviceUnits(4)));
        // Focus moves to the list so keys reach it; its Dismissed event closes the drop-down with
        // Keyboard as the reason.
        list.Focus();
    }

    /// <summary>The chosen login with Change beside it.</summary>
    private sealed class Part : Panel
    {
        private const int Space = 12;
        private readonly LoginPicker _picker;
        private readonly ThemedButton _change;

        public Part(LoginPicker picker, ThemedButton change)
        {
            BackColor = Theme.Surface;
            _picker = picker;
            _change = change;
            Controls.Add(picker);
            Controls.Add(change);
        }

        /// <summary>Whether Change is shown beside the picker.</summary>
        internal bool ChangeShown { get; private set; }

        internal void ShowChange(bool shown)
        {
            ChangeShown = shown;
            _change.Visible = shown;
            PerformLayout();
        }

        /// <summary>
        /// Keeps whatever width is offered; the height is the picker's alone, as Change is centred
        /// within it.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) =>
            new(proposedSize.Width, _picker.GetPreferredSize(Size.Empty).Height);

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            var height = _picker.GetPreferredSize(Size.Empty).Height;
            var change = ChangeShown ? _change.GetPreferredSize(Size.Empty) : Size.Empty;
            // Change takes its own width plus 12 logical pixels of space on the right. For a
            // 400-pixel part and a 100-pixel button at 96 DPI, the picker gets 288. Max keeps the
            // picker width from going negative when the part is narrower than that.
            var gap = ChangeShown ? change.Width + LogicalToDeviceUnits(Space) : 0;
            _picker.SetBounds(0, 0, Math.Max(0, Width - gap), height);

            if (ChangeShown)
                _change.SetBounds(Width - change.Width, (height - change.Height) / 2, change.Width, change.Height);
        }
    }
}
