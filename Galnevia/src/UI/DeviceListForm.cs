/*
 * Hosts the signed-in home window. It builds a navigation rail, a left column with the device
 * list, and a main column with the header, strip, message banner, device page and status line. The
 * caller fills the window through the Set and Show methods, and every user action leaves as an
 * event; the form never acts on a device itself. Each selection change runs through ShowSelected,
 * which recomputes which buttons and cards are enabled and shown, then raises DeviceChosen only
 * when the chosen device really changed. The Settings page and the journal are overlays placed
 * right of the rail, each tracked by its own flag, and opening one closes the other.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.UI;

/// <summary>
/// The signed-in home: a navigation rail, the device roster, and the page shown for the selected
/// device. It owns no data of its own — <see cref="SetDevices"/>, <see cref="SetStatus"/>,
/// <see cref="SetChoices"/>, <see cref="SetLogins"/>, <see cref="SetMessage"/>, <see cref="ShowSettings"/>
/// and <see cref="ShowJournal"/> are how the caller fills it in, and the events below are how it
/// reports back.
/// </summary>
internal sealed class DeviceListForm : Form
{
    private readonly NavRail _rail;
    private readonly DeviceCard _card;
    private readonly ConnectChoicesPanel _choices;
    private readonly DevicePage _page;
    private readonly string _identityText;
    /// <summary>
    /// Holds the one Settings page once it has been kept; it stays after the page closes, while
    /// _settingsOpen separately says whether it is on screen.
    /// </summary>
    private SettingsView? _settingsView;
    private bool _settingsOpen;
    private bool _journalOpen;
    /// <summary>
    /// Mirrors _remove.Enabled after each ShowSelected; IsShown reads it for the card and for
    /// FirstControlOutside.
    /// </summary>
    private bool _removeShown;
    /// <summary>
    /// Trust lookup supplied by UseTrust, keyed by a device's Number or, failing that, its Id; null
    /// until UseTrust is called.
    /// </summary>
    private Func<string, bool?>? _trustedOf;

    /// <summary>
    /// Logical widths of the rail and the left column; the overlays are positioned from _rail.Width
    /// so they start just right of the rail.
    /// </summary>
    private const int RailWidth = 72;
    private const int SideWidth = 248;

    private readonly RailButton _devicesTab = new(Glyph.Monitor, Tr.T("Devices"));
    private readonly RailButton _journalTab = new(Glyph.History, Tr.T("Journal of sessions"));
    private readonly RailButton _settings = new(Glyph.Gear, Tr.T("Settings"));
    private readonly IconButton _refresh = new(Glyph.Refresh, Tr.T("Refresh (F5)"));
    private readonly IconButton _signOut = new(Glyph.SignOut, Tr.T("Sign out"));
    private readonly SearchBox _search = new();
    private readonly DeviceSidebar _side = new();
    private readonly MainHeader _header = new();
    private readonly ThisPcStrip _strip = new();
    private readonly Label _message = new()
    {
        AutoSize = false,
        Dock = DockStyle.Top,
        Visible = false,
        Padding = new Padding(16, 8, 16, 8),
        Margin = Padding.Empty,
        UseMnemonic = false
    };
    private readonly Label _status = new()
    {
        AutoSize = false,
        AutoEllipsis = true,
        Dock = DockStyle.Top,
        TextAlign = ContentAlignment.BottomLeft,
        Margin = Padding.Empty,
        Padding = new Padding(24, 0, 24, 0),
        UseMnemonic = false
    };
    private readonly ThemedButton _connect = new(Tr.T("Connect"), ButtonKind.Primary, Glyph.Play) { Enabled = false };
    private readonly ThemedButton _ssh = new("SSH", ButtonKind.Secondary, Glyph.Terminal) { Enabled = false };
    private readonly ThemedButton _askTrust = new(Tr.T("Ask for trust"), ButtonKind.Secondary) { Visible = false };
    private readonly ThemedButton _manageTrust = new(TrustTexts.ManageButton, ButtonKind.Secondary) { Visible = false };
    private readonly ThemedButton _rename = new(Tr.T("Rename"), ButtonKind.Secondary, Glyph.Pencil) { Enabled = false, Visible = false };
    private readonly ThemedButton _remove = new(SetupTexts.RemoveFromList, ButtonKind.Danger, Glyph.Trash) { Enabled = false, Visible = false };
    private readonly WindowsSignInCard _signIn = new();
    private readonly SshAccessCard _sshAccess = new();
    private readonly JournalView _journal = new() { Visible = false };
    private readonly ToolTip _tips = Theme.CreateToolTip();
    /// <summary>
    /// Ticks every five seconds once StartAutoRefresh is called; each tick only raises
    /// RefreshRequested, and only while the form is visible and enabled.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoRefresh = new() { Interval = 5000 };
    /// <summary>
    /// The last list given to SetDevices, empty until then.
    /// </summary>
    private IReadOnlyList<DeviceRow> _devices = [];
    /// <summary>
    /// Id and ThisPc of the selection last reported through DeviceChosen; null while nothing is
    /// selected, so the first ShowSelected with no device raises nothing.
    /// </summary>
    private (string Id, bool ThisPc)? _chosen;

    /// <summary>
    /// Mirrors the banner text; empty whenever the banner is hidden.
    /// </summary>
    internal string MessageText { get; private set; } = string.Empty;

    /// <summary>
    /// Null screens or catalogues fall back to SystemScreens and SystemDeviceCatalogues.Instance
    /// for the choices panel.
    /// </summary>
    public DeviceListForm(string userName, ILocalScreens? screens = null, IDeviceCatalogues? catalogues = null)
    {
        Text = Tr.T("Galnevia - devices");
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.0F);
        MinimumSize = new Size(820, 560);
        ClientSize = new Size(1040, 660);
        _identityText = Tr.F("Signed in as {0}", userName);
        _rail = new NavRail(_devicesTab, _journalTab, _settings) { Dock = DockStyle.Left, Width = RailWidth };
        _card = new DeviceCard(_connect, _ssh, _askTrust, _manageTrust, _rename, _remove)
        {
            EmptyText = SetupTexts.EmptyDeviceList,
            IsShownButton = IsShown
        };
        _choices = new ConnectChoicesPanel(screens ?? new SystemScreens(), catalogues ?? SystemDeviceCatalogues.Instance);
        _page = new DevicePage(_card, _signIn.Card, _sshAccess.Card, _choices);
        // Later-added docked controls are docked first, so the rail takes the far left edge, the
        // side column docks next to it, and the main table fills what remains.
        Controls.Add(BuildMain());
        Controls.Add(BuildSide(userName));
        Controls.Add(_rail);
        // The journal is not docked; ShowJournal sets its bounds, and anchoring on all four sides
        // makes it follow later window resizes.
        _journal.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        Controls.Add(_journal);
        _tips.SetToolTip(_settings, _settings.Hint);
        _tips.SetToolTip(_journalTab, _journalTab.Hint);
        _tips.SetToolTip(_refresh, _refresh.Hint);
        _tips.SetToolTip(_signOut, _signOut.Hint);
        _signOut.Click += (_, _) => SignOutRequested?.Invoke(this, EventArgs.Empty);
        // Settings opens only through the caller: the click raises SettingsRequested, and the page
        // appears once ShowSettings is called; nothing is raised while it is already open.
        _settings.Click += (_, _) =>
        {
            if (_journalOpen)
                HideJournal();
            if (!_settingsOpen)
                SettingsRequested?.Invoke(this, EventArgs.Empty);
        };
        // Asks an open Settings page to close before showing the journal, so the two overlays
        // never sit on screen together.
        _journalTab.Click += (_, _) =>
        {
            if (_settingsOpen)
                _settingsView?.CloseSettings();
            ShowJournal();
        };
        _devicesTab.Click += (_, _) =>
        {
            if (_settingsOpen)
                _settingsView?.CloseSettings();
            if (_journalOpen)
                HideJournal();
        };
        _journal.JournalClosed += (_, _) => HideJournal();
        _journal.RefreshRequested += (_, _) => JournalRequested?.Invoke(this, EventArgs.Empty);
        _journal.ConnectRequested += (_, device) => ConnectRequested?.Invoke(this, device);
        _refresh.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
        _remove.Click += (_, _) => RemoveSelected();
        _rename.Click += (_, _) => RenameSelected();
        _connect.Click += (_, _) => ConnectSelected();
        _ssh.Click += (_, _) => SshSelected();
        // The trust condition is checked again at click time against the current trust answer, not
        // only through the button's state.
        _askTrust.Click += (_, _) =>
        {
            DeviceRow? device = SelectedDevice;
            if (device is not null && device.CanAskForTrust(TrustedOf(device)))
                TrustRequested?.Invoke(this, device);
        };
        _manageTrust.Click += (_, _) =>
        {
            DeviceRow? device = SelectedDevice;
            if (device is not null && device.CanManageTrust)
                TrustedAccountsRequested?.Invoke(this, device);
        };
        // A change of selection rebuilds the whole page, and activating a row connects under the
        // same rule as the Connect button.
        _side.SelectionChanged += (_, _) => ShowSelected();
        _side.Activated += (_, _) => ConnectSelected();
        _side.RenameRequested += (_, device) => RenameRequested?.Invoke(this, device);
        _side.RemoveRequested += (_, _) => RemoveSelected();
        // The filter follows each keystroke in the search box.
        _search.Box.TextChanged += (_, _) => _side.Filter = _search.Box.Text;
        _side.AddRequested += (_, _) => AddRequested?.Invoke(this, EventArgs.Empty);
        _choices.Changed += (_, _) => ChoicesChanged?.Invoke(this, EventArgs.Empty);
        _choices.ResetRequested += (_, _) => ChoicesReset?.Invoke(this, EventArgs.Empty);
        _signIn.LoginChosen += (_, login) => LoginChosen?.Invoke(this, login);
        _signIn.NewRequested += (_, _) => NewLoginRequested?.Invoke(this, EventArgs.Empty);
        _signIn.ChangeRequested += (_, login) => ChangeLoginRequested?.Invoke(this, login);
        _signIn.ManageRequested += (_, _) => ManageLoginsRequested?.Invoke(this, EventArgs.Empty);
        _sshAccess.AttachRequested += (_, key) => AttachSshKeyRequested?.Invoke(this, key);
        _sshAccess.DetachRequested += (_, key) => DetachSshKeyRequested?.Invoke(this, key);
        _sshAccess.NewRequested += (_, _) => NewSshKeyRequested?.Invoke(this, EventArgs.Empty);
        _sshAccess.ManageRequested += (_, _) => ManageSshKeysRequested?.Invoke(this, EventArgs.Empty);
        _sshAccess.ForeignRequested += (_, _) => ForeignSshKeysRequested?.Invoke(this, EventArgs.Empty);
        _autoRefresh.Tick += (_, _) =>
        {
            if (Visible && Enabled)
                RefreshRequested?.Invoke(this, EventArgs.Empty);
        };
        // KeyPreview lets the form see keys before the focused control does; Handled keeps that
        // control from also acting on F5 or Ctrl+F.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            // Shortcuts are ignored while either overlay is on screen.
            if (_settingsOpen || _journalOpen)
                return;
            if (e.KeyCode == Keys.F5)
            {
                RefreshRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F && e.Control)
            {
                _search.Box.Focus();
                e.Handled = true;
            }
        };
        // Runs after every control exists so the theme reaches all of them; ShowSelected then sets
        // the empty, nothing-selected state of buttons and page.
        Theme.Apply(this);
        ShowSelected();
    }

    public event EventHandler? RefreshRequested;

    public event EventHandler<DeviceRow>? ConnectRequested;

    public event EventHandler? AddRequested;

    public event EventHandler<DeviceRow>? SshRequested;

    public event EventHandler<DeviceRow>? RemoveRequested;

    public event EventHandler<DeviceRow>? RenameRequested;

    public event EventHandler? SignOutRequested;

    public event EventHandler? SettingsRequested;

    public event EventHandler? JournalRequested;

    internal JournalView Journal => _journal;

    internal bool JournalOpen => _journalOpen;

    internal RailButton JournalTab => _journalTab;

    /// <summary>The Settings page, if it is the one on screen — null while the device list is.</summary>
    internal SettingsView? SettingsView => _settingsOpen ? _settingsView : null;

    /// <summary>The Settings page whether or not it is on screen — null until <see cref="ShowSettings"/> or
    /// <see cref="PrepareSettings"/> made it.</summary>
    internal SettingsView? KeptSettings => _settingsView;

    internal RailButton DevicesTab => _devicesTab;

    internal RailButton SettingsTab => _settings;

    /// <summary>
    /// The rail button currently marked as open.
    /// </summary>
    internal RailButton OpenTab => _rail.Opened;

    /// <summary>
    /// Only the first view ever kept is shown; a different view passed later is disposed by Keep.
    /// For example, after PrepareSettings(a), ShowSettings(b) disposes b and shows a. When the page
    /// is already open, it only takes focus again.
    /// </summary>
    public void ShowSettings(SettingsView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (_journalOpen)
            HideJournal();
        Keep(view);
        SettingsView current = _settingsView!;
        if (_settingsOpen)
        {
            current.Focus();
            return;
        }
        current.Reopen();
        _settingsOpen = true;
        current.Visible = true;
        current.BringToFront();
        _rail.Open(_settings);
        current.Focus();
    }

    /// <summary>
    /// A second call while the journal is open only raises JournalRequested again so the caller can
    /// reload it. Bounds come from the current client size, and Math.Max keeps the width at zero
    /// rather than negative in a window narrower than the rail. The journal's timer starts here and
    /// stops in HideJournal.
    /// </summary>
    public void ShowJournal()
    {
        if (_journalOpen)
        {
            JournalRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        _journalOpen = true;
        _journal.Bounds = new Rectangle(_rail.Width, 0, Math.Max(0, ClientSize.Width - _rail.Width), ClientSize.Height);
        _journal.Visible = true;
        _journal.BringToFront();
        _rail.Open(_journalTab);
        _journal.StartTimer();
        _journal.Focus();
        JournalRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing when the journal is already hidden; otherwise stops its timer, marks Devices as
    /// open, and returns focus to the device list.
    /// </summary>
    private void HideJournal()
    {
        if (!_journalOpen)
            return;
        _journalOpen = false;
        _journal.StopTimer();
        _journal.Visible = false;
        _rail.Open(_devicesTab);
        _side.Focus();
    }

    /// <summary>Holds the Settings page without showing it.</summary>
    public void PrepareSettings(SettingsView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        Keep(view);
    }

    /// <summary>
    /// The first view wins: passing the same view again changes nothing, and passing a different
    /// one disposes it. The kept view is subscribed to SettingsClosed once, added hidden with the
    /// same bounds and anchoring as the journal, and stays in Controls from then on.
    /// </summary>
    private void Keep(SettingsView view)
    {
        if (_settingsView is not null)
        {
            if (!ReferenceEquals(_settingsView, view))
                view.Dispose();
            return;
        }
        _settingsView = view;
        view.SettingsClosed += (_, _) => HideSettings(view);
        view.Visible = false;
        view.Dock = DockStyle.None;
        view.Bounds = new Rectangle(_rail.Width, 0, Math.Max(0, ClientSize.Width - _rail.Width), ClientSize.Height);
        view.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        Controls.Add(view);
        // Create the window and every control under it now, once this form has its own handle.
        if (IsHandleCreated)
            MakeHandles(view);
    }

    /// <summary>
    /// Reading Handle forces that control's window to exist; the method then walks every child
    /// depth-first.
    /// </summary>
    private static void MakeHandles(Control control)
    {
        _ = control.Handle;
        foreach (Control child in control.Controls)
            MakeHandles(child);
    }

    /// <summary>
    /// Ignores a close that arrives while settings is not open, or from a view other than the kept
    /// one.
    /// </summary>
    private void HideSettings(SettingsView view)
    {
        if (!_settingsOpen || !ReferenceEquals(_settingsView, view))
            return;
        _settingsOpen = false;
        view.Visible = false;
        _rail.Open(_devicesTab);
        _side.Focus();
    }

    public event EventHandler? DeviceChosen;

    public event EventHandler? ChoicesChanged;

    public event EventHandler? ChoicesReset;

    public event EventHandler<string>? LoginChosen;

    public event EventHandler? NewLoginRequested;

    public event EventHandler<WindowsLogin>? ChangeLoginRequested;

    public event EventHandler? ManageLoginsRequested;

    public event EventHandler<SshKey>? AttachSshKeyRequested;

    public event EventHandler<SshKey>? DetachSshKeyRequested;

    public event EventHandler? NewSshKeyRequested;

    public event EventHandler? ManageSshKeysRequested;

    public event EventHandler? ForeignSshKeysRequested;

    public event EventHandler<DeviceRow>? TrustRequested;

    public event EventHandler<DeviceRow>? TrustedAccountsRequested;

    /// <summary>What a known device's trust answer currently is, so the card draws as soon as a device is
    /// chosen and changes the moment that answer does.</summary>
    internal void UseTrust(Func<string, bool?> trustedOf)
    {
        // Stores the lookup and redraws the selected device's trust state at once.
        _trustedOf = trustedOf;
        ShowTrust();
    }

    /// <summary>Null for a device that has not been added to the list.</summary>
    private bool? TrustedOf(DeviceRow device)
        => device.Added ? _trustedOf?.Invoke(device.Number ?? device.Id) : null;

    /// <summary>Put the selected device's trust answer on its card, and decide which of the trust actions
    /// the answer makes worth offering. Separate from <see cref="ShowSelected"/> so a change in the answer
    /// can refresh the card without the rest of the page being rebuilt around it.</summary>
    internal void ShowTrust()
    {
        DeviceRow? device = SelectedDevice;
        _card.Trusted = device is null ? null : TrustedOf(device);
        // Enabled and Visible are set together; comparing with true turns a missing device or a
        // null answer into false, which hides the button.
        _askTrust.Enabled = _askTrust.Visible = device?.CanAskForTrust(_card.Trusted) == true;
        _manageTrust.Enabled = _manageTrust.Visible = device?.CanManageTrust == true;
        _card.Invalidate();
        // The trust actions come and go with the answer, so the buttons are laid out again.
        _page.PerformLayout();
        _card.PerformLayout();
    }

    /// <summary>The strip, for the headless walk-through and tests.</summary>
    internal ThisPcStrip Strip => _strip;

    /// <summary>The two-sided setting the pair below edits — the form reads it to save and to swap it.</summary>
    internal ConnectChoices Choices => _choices.Choices;

    internal QualityStrategy Quality => _choices.Choices.Quality;

    /// <summary>The choices panel itself, for the headless walk-through.</summary>
    internal ConnectChoicesPanel ChoicesPart => _choices;

    /// <summary>The sign-in card, for the headless walk-through and tests.</summary>
    internal WindowsSignInCard SignInPart => _signIn;

    /// <summary>The access card, for the headless walk-through and tests.</summary>
    internal SshAccessCard SshAccessPart => _sshAccess;

    /// <summary>The quality choice, for the headless walk-through and tests.</summary>
    internal SegmentedChoice QualityChoice => _choices.QualityChoice;

    /// <summary>Test hooks — the page's height against what it can show.</summary>
    internal bool ChoicesShown => _page.ChoicesShown;

    /// <summary>
    /// Content is the page's full content height and Area its visible client height; content larger
    /// than area means the page must scroll.
    /// </summary>
    internal (int Content, int Area) PageHeights => (_page.ContentHeight, _page.ClientSize.Height);

    /// <summary>Test hooks — the buttons the card is drawing, in order.</summary>
    internal IReadOnlyList<IReadOnlyList<string>> CardButtons => _card.ButtonRows;

    /// <summary>
    /// The card lines are computed against the current UTC time at each read.
    /// </summary>
    internal IReadOnlyList<(string Name, string Value)> CardLines => _card.Lines(DateTimeOffset.UtcNow);

    /// <summary>The first control laid out outside the window's own rectangle. The strip counts only
    /// while it is shown, and a button only while it is shown.</summary>
    internal string? FirstControlOutside()
    {
        PerformLayout();
        Rectangle client = ClientRectangle;
        (string, Control)[] controls =
        [
            ("Sign out", _signOut),
            ("Settings", _settings),
            ("the strip", _strip),
            ("Rename", _rename),
            ("Remove from list", _remove),
            ("Refresh", _refresh),
            ("SSH", _ssh),
            ("Connect", _connect)
        ];
        foreach ((string name, Control control) in controls)
        {
            if (!ReferenceEquals(control, _strip) || _strip.IsShown)
            {
                if (control is not ThemedButton button || IsShown(button))
                {
                    if (!client.Contains(RectangleToClient(control.RectangleToScreen(control.ClientRectangle))))
                        return name;
                }
            }
        }
        return null;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<DeviceRow> Devices => _devices;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DeviceRow? SelectedDevice => _side.Selected;

    internal string StatusText => _status.Text;

    internal string IdentityText => _identityText;

    /// <summary>
    /// Pushes the list to the sidebar and the journal, then re-runs ShowSelected so buttons follow
    /// any change in the selected row. The status shows the empty-list text for zero devices, else
    /// the local time, for example "Updated 14:03:07".
    /// </summary>
    public void SetDevices(IReadOnlyList<DeviceRow> devices)
    {
        _devices = devices;
        _side.SetDevices(devices);
        _journal.SetDevices(devices);
        ShowSelected();
        SetStatus(devices.Count == 0 ? SetupTexts.EmptyDeviceList : Tr.F("Updated {0}", DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture)));
    }

    public void SetStatus(string text) => _status.Text = text;

    /// <summary>Puts the chosen device's remembered choices on the pair.</summary>
    public void SetChoices(ConnectChoices choices, bool own) => _choices.Show(choices, own);

    internal void ShowOffer(OpenModeOffer offer) => _choices.ShowOffer(offer);

    /// <summary>Puts the device's Windows logins on the card.</summary>
    public void SetLogins(IReadOnlyList<WindowsLogin> logins, string? chosen, DateTimeOffset? refusedAt = null)
        => _signIn.Show(logins, chosen, refusedAt);

    public void SetSshKeys(IReadOnlyList<SshKey> keys, IReadOnlyList<SshAttachedKey> attached,
        bool busy = false, string? error = null, string? waiting = null)
        => _sshAccess.Show(keys, attached, busy, error, waiting);

    /// <summary>
    /// Blank or whitespace text hides the banner and clears both its text and MessageText. Errors
    /// mix 28% of the danger color into the background, while notices mix 12% gold and tint the
    /// text. The height is measured at this call: at 96 DPI, a 1040-wide client gives a wrap width
    /// of 1040 - 320 = 720, text is measured at 720 - 32 = 688 wide, and 16 is added for the
    /// vertical padding. The floors of 100 and 60 keep a narrow window from measuring at a tiny or
    /// negative width.
    /// </summary>
    public void SetMessage(string? text, bool error = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            _message.Visible = false;
            _message.Text = string.Empty;
            MessageText = string.Empty;
            return;
        }
        MessageText = text;
        _message.BackColor = error ? Theme.Mix(Theme.Window, Theme.Danger, 0.28) : Theme.Mix(Theme.Window, Theme.Gold, 0.12);
        _message.ForeColor = error ? Theme.Text : Theme.Mix(Theme.Text, Theme.GoldHover, 0.35);
        _message.Text = text;
        int wrapWidth = Math.Max(100, ClientSize.Width - LogicalToDeviceUnits(320));
        _message.Height = TextRenderer.MeasureText(text, _message.Font, new Size(Math.Max(60, wrapWidth - _message.Padding.Horizontal), int.MaxValue), TextFormatFlags.WordBreak).Height + _message.Padding.Vertical;
        _message.Visible = true;
    }

    public void StartAutoRefresh() => _autoRefresh.Start();

    public void StopAutoRefresh() => _autoRefresh.Stop();

    /// <summary>
    /// The timer and tooltip are not child controls, so they are disposed here; base.Dispose takes
    /// care of the controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _autoRefresh.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Rows are a 48 header with the refresh button, a 46 search box, the device list filling the
    /// rest, and a 56 user panel whose tooltip shows the signed-in text.
    /// </summary>
    private Control BuildSide(string userName)
    {
        TableLayoutPanel table = new() { Dock = DockStyle.Left, Width = SideWidth, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Surface };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48.0F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46.0F));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56.0F));
        Place(table, new SideHeader(_refresh), 0);
        Place(table, _search, 1);
        Place(table, _side, 2);
        UserPanel user = new(userName, _signOut);
        _tips.SetToolTip(user, _identityText);
        Place(table, user, 3);
        return table;
    }

    /// <summary>
    /// The strip and banner rows are AutoSize, so they take no height while hidden; the page takes
    /// the remaining height above a 30 status row.
    /// </summary>
    private Control BuildMain()
    {
        TableLayoutPanel table = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Window };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48.0F));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30.0F));
        _strip.Dock = DockStyle.Top;
        _strip.Margin = Padding.Empty;
        _status.ForeColor = Theme.Faint;
        _status.Font = Theme.Font(8.25F);
        Place(table, _header, 0);
        Place(table, _strip, 1);
        Place(table, _message, 2);
        Place(table, _page, 3);
        Place(table, _status, 4);
        return table;
    }

    /// <summary>
    /// Each cell holds one control docked to its top with no margin.
    /// </summary>
    private static void Place(TableLayoutPanel table, Control control, int row)
    {
        control.Dock = DockStyle.Top;
        control.Margin = Padding.Empty;
        table.Controls.Add(control, 0, row);
    }

    /// <summary>Most buttons show while a device is chosen; SSH and the trust actions show while enabled,
    /// and Remove shows on its own terms because its condition is more specific than "something is selected".</summary>
    private bool IsShown(ThemedButton button)
    {
        if (ReferenceEquals(button, _remove))
            return _removeShown;
        if (ReferenceEquals(button, _ssh)
            || ReferenceEquals(button, _askTrust) || ReferenceEquals(button, _manageTrust))
            return button.Enabled;
        return SelectedDevice is not null;
    }

    /// <summary>
    /// Recomputes every selection-dependent state from SelectedDevice. Connect requires an online
    /// device that is not this PC, and SSH also requires a device that is not a Mac. Remove
    /// requires either an offline device that is not this PC, or an added device. For example, an
    /// offline added device can be removed, while an online device that was never added cannot.
    /// </summary>
    private void ShowSelected()
    {
        DeviceRow? device = SelectedDevice;
        _header.Device = device;
        _connect.Enabled = device?.Online == true && !device.ThisPc;
        _ssh.Enabled = _connect.Enabled && device is { IsMac: false };
        _remove.Enabled = device is not null && ((!device.Online && !device.ThisPc) || device.Added);
        _removeShown = _remove.Enabled;
        _remove.Visible = _removeShown;
        _connect.Visible = device is not null;
        _rename.Enabled = device is not null;
        _rename.Visible = device is not null;
        _ssh.Visible = _ssh.Enabled;
        // SSH key access needs a reachable non-Mac remote, while the foreign-keys link shows only
        // for non-Mac remotes that are not in the user's list.
        _sshAccess.Available = device is not null && device.Online && !device.ThisPc && !device.IsMac;
        _sshAccess.ForeignShown = device is not null && !device.Added && !device.ThisPc && !device.IsMac;
        _card.Device = device;
        ShowTrust();
        _page.ChoicesShown = device is not null && !device.ThisPc;
        // A device without Windows sign-in support gets no sign-in card.
        _page.SignInShown = device is not null && !device.ThisPc && device.SupportsWindowsSignIn;
        _page.SshShown = device is not null && !device.IsMac;
        // Choices start listing only when the page shows them, so this PC never triggers a
        // listing.
        if (_page.ChoicesShown)
            _choices.StartListing();
        (string Id, bool ThisPc)? chosen = device is null ? null : (device.Id, device.ThisPc);
        // Comparing the Id and ThisPc pair means a refresh that keeps the same row selected does
        // not raise DeviceChosen again.
        if (!Nullable.Equals(chosen, _chosen))
        {
            _chosen = chosen;
            DeviceChosen?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Checks the button state and the device conditions, so a call from SelectAndSsh obeys the
    /// same rule as a click.
    /// </summary>
    private void SshSelected()
    {
        if (!_ssh.Enabled)
            return;
        DeviceRow? device = SelectedDevice;
        if (device is not null && device.Online && !device.ThisPc && !device.IsMac)
            SshRequested?.Invoke(this, device);
    }

    /// <summary>
    /// Repeats Connect's enable rule instead of reading the button, so activating a row and
    /// SelectAndConnect follow that same rule.
    /// </summary>
    private void ConnectSelected()
    {
        DeviceRow? device = SelectedDevice;
        if (device is not null && device.Online && !device.ThisPc)
            ConnectRequested?.Invoke(this, device);
    }

    private void RenameSelected()
    {
        DeviceRow? device = SelectedDevice;
        if (device is not null)
            RenameRequested?.Invoke(this, device);
    }

    /// <summary>
    /// Uses the same condition as _remove.Enabled, so the sidebar's remove request cannot bypass
    /// it.
    /// </summary>
    private void RemoveSelected()
    {
        DeviceRow? device = SelectedDevice;
        if (device is not null && ((!device.Online && !device.ThisPc) || device.Added))
            RemoveRequested?.Invoke(this, device);
    }

    internal void Choose(string deviceId) => _side.Select(deviceId);

    internal void PressAdd() => _side.PressAdd();

    internal DeviceSidebar Side => _side;

    internal IEnumerable<DeviceRow> ShownRows => _side.ShownDevices;

    /// <summary>
    /// Acts on whatever SelectedDevice is after the select call; nothing is raised when that device
    /// fails the connect rule.
    /// </summary>
    internal void SelectAndConnect(string deviceId)
    {
        _side.Select(deviceId);
        ConnectSelected();
    }

    internal void SelectAndRemove(string deviceId)
    {
        _side.Select(deviceId);
        RemoveSelected();
    }

    internal bool ConnectEnabled => _connect.Enabled;

    internal bool SshEnabled => _ssh.Enabled;

    internal void SelectAndRename(string deviceId)
    {
        _side.Select(deviceId);
        RenameSelected();
    }

    internal ThemedButton RenameButton => _rename;

    internal DeviceCard Card => _card;

    internal void SelectAndSsh(string deviceId)
    {
        _side.Select(deviceId);
        SshSelected();
    }

    /// <summary>
    /// This PC's name gets the suffix appended, so the list reads as the user sees it.
    /// </summary>
    internal string[] ShownNames => [.. _side.ShownDevices.Select(device => device.ThisPc ? device.Name + SetupTexts.ThisPcSuffix : device.Name)];

    /// <summary>
    /// True between StartAutoRefresh and StopAutoRefresh.
    /// </summary>
    internal bool AutoRefreshing => _autoRefresh.Enabled;

    internal bool RemoveEnabled => _remove.Enabled;

    /// <summary>
    /// Lets the caller turn the sign-out button off and on; the click handler itself does not check
    /// this state.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool SignOutEnabled
    {
        get => _signOut.Enabled;
        set => _signOut.Enabled = value;
    }
}
