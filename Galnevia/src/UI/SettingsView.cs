/*
 * The settings of the program, as a page of the main window: the navigation on the left, the open
 * page on the right, scrolled on its own. The pages: the connection every PC starts from (the
 * same choices as under a PC's card), the Windows logins and the SSH keys kept here, the
 * shortcuts, the language of the windows, the graphics cards and the upscaler, and the program.
 * Each change is written into the settings at once and told through Changed; the owner saves.
 * The owner acts on the login and key requests and answers back through ShowLogins, ShowSshKeys
 * and SetKeysStatus. Reopen reads the settings into the pages again, for a page shown anew.
 */
using System.ComponentModel;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;
using Galnevia.Client.Rendering;
using Galnevia.Client.Settings;
using Galnevia.Client.Sessions;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client.UI;

/// <summary>The settings page of the main window.</summary>
internal sealed class SettingsView : UserControl, IThemed
{
    private const int RowWidth = 560;
    private const int Margin = 28;

    private readonly ClientSettings _settings;
    private readonly SettingsContext _context;
    private readonly SettingsNav _nav;
    private readonly Panel _host = new() { AutoScroll = true, BackColor = Theme.Window };
    private readonly Dictionary<SettingsPage, FlowLayoutPanel> _pages = [];
    private readonly IconButton _close = new(Glyph.Close, Tr.T("Close the settings"));

    // Connection.
    private readonly ConnectChoicesPanel _choices;

    // Logins and keys.
    private readonly FlowLayoutPanel _loginRows = Column();
    private readonly Label _noLogins = DialogText.Hint(Tr.T("No login is kept. Add one, and a PC you connect to signs in to Windows by itself."), RowWidth);
    private readonly List<LoginRow> _logins = [];
    private readonly FlowLayoutPanel _keyRows = Column();
    private readonly Label _noKeys = DialogText.Hint(Tr.T("No SSH key is kept. Make one, and attach it to the PCs you open SSH to."), RowWidth);
    private readonly Label _keysStatus = DialogText.Hint(string.Empty, RowWidth);
    private readonly List<SshKeyRow> _keys = [];

    // Language.
    private readonly RadioButton _system = new() { Text = Tr.T("As Windows"), AutoSize = true };
    private readonly RadioButton _english = new() { Text = "English", AutoSize = true };
    private readonly RadioButton _russian = new() { Text = "Русский", AutoSize = true };
    private readonly ThemedButton _restart = new(Tr.T("Start again"), ButtonKind.Primary);
    private readonly Label _languageStatus = DialogText.Hint(string.Empty, RowWidth);

    // Graphics.
    private readonly ComboBox _decoding = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = RowWidth };
    private readonly ComboBox _encoding = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = RowWidth };
    private readonly Label _encodingTitle = DialogText.Section(Tr.T("CARD TO ENCODE ON (THIS PC AS A HOST)"));
    private readonly ComboBox _upscaler = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = RowWidth };
    private readonly Label _graphicsStatus = DialogText.Hint(string.Empty, RowWidth);
    private CardLists? _cards;
    private string? _encodingChosen;
    private IReadOnlyList<VideoUpscalerOption> _upscalers = VideoUpscalerChoices.Available([]);

    /// <summary>Set while the pages are filled by code, so nothing they raise counts as a person's change.</summary>
    private bool _applying;

    public SettingsView(ClientSettings settings, SettingsContext context, SettingsPage page = SettingsPage.Connection)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(context);
        _settings = settings;
        _context = context;
        BackColor = Theme.Window;
        Font = Theme.Font(9.75f);

        _nav = new SettingsNav(Tr.F("{0} · Galnevia {1}", context.UserName, context.Version)) { Dock = DockStyle.Left, Width = 220 };
        _host.Dock = DockStyle.Fill;
        Controls.Add(_host);
        Controls.Add(_nav);
        _close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        Controls.Add(_close);
        _close.BringToFront();
        _close.Click += (_, _) => CloseSettings();

        _choices = new ConnectChoicesPanel(context.Screens, context.Catalogues) { Width = RowWidth };
        BuildConnection();
        BuildLogins();
        BuildSshKeys();
        BuildShortcuts();
        BuildLanguage();
        BuildGraphics();
        BuildAbout();

        _nav.SelectedChanged += (_, _) => ShowPage(_nav.Selected);
        Fill();
        Open(page);
        Theme.Apply(this);
    }

    /// <summary>A setting changed; it is written in the settings already.</summary>
    public event EventHandler? Changed;
    /// <summary>The page was closed.</summary>
    public event EventHandler? SettingsClosed;
    /// <summary>The person asked to start the program again, for the language.</summary>
    public event EventHandler? RestartRequested;
    public event EventHandler? OpenLogsRequested;
    public event EventHandler? AddLoginRequested;
    public event EventHandler<WindowsLogin>? ChangeLoginRequested;
    public event EventHandler<WindowsLogin>? RemoveLoginRequested;
    public event EventHandler? NewKeyRequested;
    public event EventHandler<SshKey>? RenameKeyRequested;
    public event EventHandler<SshKey>? RemoveKeyRequested;
    public event EventHandler<SshKeyDetach>? DetachKeyRequested;

    /// <summary>The page that is open.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SettingsPage Page { get; private set; }

    /// <summary>Where the open page stands in its scroller; below zero once it is scrolled down.</summary>
    internal int PageTop => _pages[Page].Top;

    internal StepSlider MonitorSlider => _choices.MonitorSlider;
    internal string MonitorsLine => _choices.MonitorsLine;
    internal ResolutionChoice ResolutionPart => _choices.ResolutionPart;
    internal ScaleChoice ScalePart => _choices.ScalePart;
    internal int ShownFps => (int)_choices.FpsBox.Value;
    internal IReadOnlyList<LoginRow> LoginRows => _logins;
    internal bool SaysNoLogins => _logins.Count == 0 && _noLogins.Visible;
    internal IReadOnlyList<SshKeyRow> KeyRows => _keys;
    internal bool SaysNoKeys => _keys.Count == 0 && _noKeys.Visible;
    internal string KeysStatus => _keysStatus.Text;
    internal bool RestartOffered => _restart.Visible;
    internal bool CardsShown => _cards is not null;
    internal IReadOnlyList<string> DecodingItems => Items(_decoding);
    internal string DecodingShown => _decoding.SelectedItem?.ToString() ?? string.Empty;
    internal bool EncodingOffered => _cards is { CanChooseEncoding: true };
    internal IReadOnlyList<string> EncodingItems => Items(_encoding);
    internal string EncodingShown => _encoding.SelectedItem?.ToString() ?? string.Empty;

    /// <summary>Opens a page, at its top.</summary>
    public void Open(SettingsPage page)
    {
        if (_nav.Selected == page)
        {
            ShowPage(page);
        }
        else
        {
            _nav.Selected = page;
        }
    }

    /// <summary>Reads the settings into the pages again, and the lists the owner keeps.</summary>
    public void Reopen()
    {
        Fill();
        ShowLogins();
        ShowSshKeys();
        Open(Page);
    }

    /// <summary>Closes the page.</summary>
    public void CloseSettings() => SettingsClosed?.Invoke(this, EventArgs.Empty);

    /// <summary>Scrolls the open page to a height, as the wheel would.</summary>
    internal void ScrollPageTo(int y) => _host.AutoScrollPosition = new Point(0, Math.Max(0, y));

    /// <summary>The control showing exactly that text, anywhere in the pages.</summary>
    internal Control? Find(string text) => Descendants(this).FirstOrDefault(control => control.Text == text);

    /// <summary>Shows the logins kept, as the owner lists them now.</summary>
    public void ShowLogins()
    {
        foreach (var row in _logins)
        {
            _loginRows.Controls.Remove(row);
            row.Dispose();
        }
        _logins.Clear();
        foreach (var shown in _context.Logins?.Invoke() ?? [])
        {
            var row = new LoginRow(shown, RowWidth);
            row.ChangeRequested += (_, login) => ChangeLoginRequested?.Invoke(this, login);
            row.RemoveRequested += (_, login) => RemoveLoginRequested?.Invoke(this, login);
            _logins.Add(row);
            _loginRows.Controls.Add(row);
        }
        _noLogins.Visible = _logins.Count == 0;
        _host.PerformLayout();
    }

    /// <summary>Shows the SSH keys kept, as the owner lists them now.</summary>
    public void ShowSshKeys()
    {
        foreach (var row in _keys)
        {
            _keyRows.Controls.Remove(row);
            row.Dispose();
        }
        _keys.Clear();
        foreach (var shown in _context.SshKeys?.Invoke() ?? [])
        {
            var row = new SshKeyRow(shown, RowWidth);
            row.RenameRequested += (_, key) => RenameKeyRequested?.Invoke(this, key);
            row.RemoveRequested += (_, key) => RemoveKeyRequested?.Invoke(this, key);
            row.DetachRequested += (_, chosen) => DetachKeyRequested?.Invoke(this, chosen);
            _keys.Add(row);
            _keyRows.Controls.Add(row);
        }
        _noKeys.Visible = _keys.Count == 0;
        _host.PerformLayout();
    }

    /// <summary>Says under the keys what became of a request; null takes it away.</summary>
    public void SetKeysStatus(string? text)
    {
        _keysStatus.Text = text ?? string.Empty;
        _keysStatus.Visible = _keysStatus.Text.Length > 0;
    }

    /// <summary>Says under the languages what became of the restart.</summary>
    public void SetLanguageStatus(string? text)
    {
        _languageStatus.Text = text ?? string.Empty;
        _languageStatus.Visible = _languageStatus.Text.Length > 0;
    }

    /// <summary>Chooses the card to decode on by the text of its item, as a person picks it.</summary>
    internal void PickDecoding(string text)
    {
        var index = _decoding.Items.Cast<object>().Select(item => item.ToString()).ToList().IndexOf(text);
        if (index >= 0)
        {
            _decoding.SelectedIndex = index;
        }
    }

    /// <summary>Chooses the card to encode on by the text of its item, as a person picks it.</summary>
    internal void PickEncoding(string text)
    {
        var index = _encoding.Items.Cast<object>().Select(item => item.ToString()).ToList().IndexOf(text);
        if (index >= 0)
        {
            _encoding.SelectedIndex = index;
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        _close.Location = new Point(Width - _close.Width - LogicalToDeviceUnits(12), LogicalToDeviceUnits(12));
    }

    private void BuildConnection()
    {
        var page = NewPage(SettingsPage.Connection, Tr.T("Connection"),
            Tr.T("What every PC is connected with, until you choose otherwise under its card."));
        page.Controls.Add(_choices);
        _choices.Changed += (_, _) =>
        {
            var choices = _choices.Choices;
            _settings.Connect = ConnectSettings.From(choices.ToOptions());
            _settings.ShareClipboard = choices.Clipboard;
            _settings.Devices = choices.Devices;
            Told();
        };
    }

    private void BuildLogins()
    {
        var page = NewPage(SettingsPage.Logins, Tr.T("Windows logins"),
            Tr.T("The logins a PC you connect to signs in to Windows with, kept sealed on this PC."));
        var add = new ThemedButton(Tr.T("Add a login"), ButtonKind.Primary, Glyph.Plus);
        add.Click += (_, _) => AddLoginRequested?.Invoke(this, EventArgs.Empty);
        page.Controls.Add(add);
        page.Controls.Add(_noLogins);
        page.Controls.Add(_loginRows);
        ShowLogins();
    }

    private void BuildSshKeys()
    {
        var page = NewPage(SettingsPage.SshKeys, Tr.T("SSH keys"),
            Tr.T("The keys this PC opens SSH to your PCs with, and where each is attached."));
        var make = new ThemedButton(Tr.T("Make a key"), ButtonKind.Primary, Glyph.Key);
        make.Click += (_, _) => NewKeyRequested?.Invoke(this, EventArgs.Empty);
        page.Controls.Add(make);
        _keysStatus.Visible = false;
        page.Controls.Add(_keysStatus);
        page.Controls.Add(_noKeys);
        page.Controls.Add(_keyRows);
        ShowSshKeys();
    }

    private void BuildShortcuts()
    {
        var page = NewPage(SettingsPage.Shortcuts, Tr.T("Shortcuts"), Tr.T("The keys that work in a session window."));
        page.Controls.Add(new ShortcutLine(Tr.T("Capture the mouse, or give it back"), "Ctrl", "Alt", "Shift", "M"));
        page.Controls.Add(new ShortcutLine(Tr.T("Advice on the session"), "Ctrl", "Alt", "Shift", "I"));
        page.Controls.Add(new ShortcutLine(Tr.T("Disconnect"), "Ctrl", "Alt", "Shift", "Q"));
        page.Controls.Add(new ShortcutLine(Tr.T("Switch the keyboard layout of this PC"), "Win", "Space"));
    }

    private void BuildLanguage()
    {
        var page = NewPage(SettingsPage.Language, Tr.T("Language"), Tr.T("The language of the windows. It is taken at the next start."));
        foreach (var choice in new[] { _system, _english, _russian })
        {
            page.Controls.Add(choice);
            choice.CheckedChanged += (_, _) =>
            {
                if (_applying || !choice.Checked)
                {
                    return;
                }
                _settings.Language = ReferenceEquals(choice, _english) ? Tr.EnglishChoice
                    : ReferenceEquals(choice, _russian) ? Tr.RussianChoice : Tr.System;
                ShowRestart();
                Told();
            };
        }
        _restart.Click += (_, _) => RestartRequested?.Invoke(this, EventArgs.Empty);
        page.Controls.Add(_restart);
        _languageStatus.Visible = false;
        page.Controls.Add(_languageStatus);
    }

    private void BuildGraphics()
    {
        var page = NewPage(SettingsPage.Graphics, Tr.T("Graphics card"), Tr.T("Where the pictures of a session are decoded and made larger."));
        page.Controls.Add(DialogText.Section(Tr.T("CARD TO DECODE ON")));
        page.Controls.Add(_decoding);
        page.Controls.Add(_encodingTitle);
        page.Controls.Add(_encoding);
        page.Controls.Add(DialogText.Section(Tr.T("UPSCALER")));
        page.Controls.Add(_upscaler);
        page.Controls.Add(_graphicsStatus);
        _encodingTitle.Visible = _encoding.Visible = false;
        _decoding.SelectedIndexChanged += (_, _) => PickedDecoding();
        _encoding.SelectedIndexChanged += (_, _) => PickedEncoding();
        _upscaler.SelectedIndexChanged += (_, _) =>
        {
            if (!_applying && _upscaler.SelectedIndex >= 0)
            {
                _settings.VideoUpscaler = VideoUpscalerChoices.Word(_upscalers[_upscaler.SelectedIndex].Value);
                Told();
            }
        };
        _ = LoadGraphicsAsync();
    }

    private void BuildAbout()
    {
        var page = NewPage(SettingsPage.About, Tr.T("About Galnevia"), Tr.F("Galnevia {0}", _context.Version));
        page.Controls.Add(DialogText.Hint(Tr.F("Signed in as {0}", _context.UserName), RowWidth));
        var logs = new ThemedButton(Tr.T("Open the logs"), ButtonKind.Secondary, Glyph.History);
        logs.Click += (_, _) => OpenLogsRequested?.Invoke(this, EventArgs.Empty);
        page.Controls.Add(logs);
    }

    /// <summary>A page with its title and lead line.</summary>
    private FlowLayoutPanel NewPage(SettingsPage page, string title, string lead)
    {
        var panel = Column();
        panel.Location = new Point(Margin, Margin);
        panel.Visible = false;
        panel.Controls.Add(DialogText.Title(title, RowWidth));
        panel.Controls.Add(DialogText.Hint(lead, RowWidth));
        _pages[page] = panel;
        _host.Controls.Add(panel);
        return panel;
    }

    private static FlowLayoutPanel Column() => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        BackColor = Theme.Window,
    };

    private void ShowPage(SettingsPage page)
    {
        Page = page;
        foreach (var (key, panel) in _pages)
        {
            panel.Visible = key == page;
        }
        // Every page opens at its top.
        _host.AutoScrollPosition = Point.Empty;
        _pages[page].Location = new Point(LogicalToDeviceUnits(Margin), LogicalToDeviceUnits(Margin));
        _host.PerformLayout();
    }

    /// <summary>Puts the settings into the pages.</summary>
    private void Fill()
    {
        _applying = true;
        try
        {
            _choices.Show(ConnectChoices.Of(_settings), own: false);
            var language = Tr.Normalize(_settings.Language);
            (language == Tr.EnglishChoice ? _english : language == Tr.RussianChoice ? _russian : _system).Checked = true;
            ShowRestart();
            ShowCards();
            ShowUpscaler();
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>A restart is offered while the language chosen is not the one the windows speak.</summary>
    private void ShowRestart() => _restart.Visible = Tr.Of(_settings.Language) != Tr.Language;

    private async Task LoadGraphicsAsync()
    {
        CardLists? cards = null;
        if (_context.Graphics is { } graphics)
        {
            try
            {
                cards = await Task.Run(graphics.Find).ConfigureAwait(true);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                _context.Log?.LogWarning("The graphics cards could not be listed: {Reason}", error.Message);
            }
        }

        if (_context.Upscalers is { } upscalers)
        {
            try
            {
                _upscalers = VideoUpscalerChoices.Available(await upscalers().ConfigureAwait(true));
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                _context.Log?.LogWarning("The upscalers could not be asked: {Reason}", error.Message);
            }
        }

        if (IsDisposed)
        {
            return;
        }

        _cards = cards ?? new CardLists([], null, false, [], null, null);
        _encodingChosen = _cards.EncodingChosen;
        _applying = true;
        try
        {
            ShowCards();
            ShowUpscaler();
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>Fills the card lists and shows the choices kept.</summary>
    private void ShowCards()
    {
        if (_cards is not { } cards)
        {
            return;
        }

        var processor = Tr.T("Processor");
        var mostPowerful = MostPowerful(cards.DecodingMostPowerful);
        _decoding.Items.Clear();
        _decoding.Items.Add(mostPowerful);
        foreach (var card in cards.Decoding)
        {
            _decoding.Items.Add(card);
        }
        _decoding.Items.Add(processor);
        var decoder = VideoDecoderChoice.Normalize(_settings.VideoDecoder);
        var chosen = decoder == VideoDecoderChoice.Software ? processor
            : cards.Decoding.FirstOrDefault(card => string.Equals(card, VideoDecoderChoice.NormalizeCard(_settings.DecoderCard), StringComparison.OrdinalIgnoreCase))
              ?? mostPowerful;
        _decoding.SelectedItem = chosen;

        _encodingTitle.Visible = _encoding.Visible = cards.CanChooseEncoding;
        _encoding.Items.Clear();
        var encodingMost = MostPowerful(cards.EncodingMostPowerful);
        _encoding.Items.Add(encodingMost);
        foreach (var card in cards.Encoding)
        {
            _encoding.Items.Add(card);
        }
        _encoding.SelectedItem = cards.Encoding.FirstOrDefault(card => string.Equals(card, _encodingChosen, StringComparison.OrdinalIgnoreCase)) ?? encodingMost;
    }

    private void ShowUpscaler()
    {
        _upscaler.Items.Clear();
        foreach (var option in _upscalers)
        {
            _upscaler.Items.Add(option.Text);
        }
        var kept = VideoUpscalerChoices.Parse(_settings.VideoUpscaler);
        var index = _upscalers.Select(option => option.Value).ToList().IndexOf(kept);
        _upscaler.SelectedIndex = Math.Max(0, index);
    }

    private void PickedDecoding()
    {
        if (_applying || _cards is null || _decoding.SelectedItem is not string text)
        {
            return;
        }

        if (text == Tr.T("Processor"))
        {
            _settings.VideoDecoder = VideoDecoderChoice.Software;
            _settings.DecoderCard = null;
        }
        else
        {
            _settings.VideoDecoder = VideoDecoderChoice.Auto;
            _settings.DecoderCard = _decoding.SelectedIndex == 0 ? null : text;
        }
        Told();
    }

    private void PickedEncoding()
    {
        if (_applying || _cards is null || _context.Graphics is not { } graphics || _encoding.SelectedItem is not string text)
        {
            return;
        }

        string? card = _encoding.SelectedIndex == 0 ? null : text;
        if (graphics.TryChooseEncoding(card!, out var reason))
        {
            _encodingChosen = card;
            _graphicsStatus.Text = string.Empty;
            return;
        }

        _context.Log?.LogWarning("The card to encode on, {Card}, was not set: {Reason}", text, reason);
        _graphicsStatus.Text = Tr.F("{0} cannot be set: {1}", text, reason ?? string.Empty);
        _applying = true;
        try
        {
            // The list goes back to what is chosen where the host reads it.
            _encoding.SelectedItem = _cards.Encoding.FirstOrDefault(known => string.Equals(known, _encodingChosen, StringComparison.OrdinalIgnoreCase))
                ?? _encoding.Items[0];
        }
        finally
        {
            _applying = false;
        }
    }

    private static string MostPowerful(string? card) => Tr.F("The most powerful ({0})", card ?? Tr.T("Processor"));

    private void Told()
    {
        if (!_applying)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private static IReadOnlyList<string> Items(ComboBox box) => box.Items.Cast<object>().Select(item => item.ToString() ?? string.Empty).ToList();

    private static IEnumerable<Control> Descendants(Control control)
        => control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    /// <summary>A shortcut line, as wide as the page.</summary>
    private sealed class ShortcutLine : Panel
    {
        private readonly ShortcutRow _row;

        public ShortcutLine(string text, params string[] keys)
        {
            _row = new ShortcutRow(text, RowWidth, keys);
            Controls.Add(_row);
            Size = _row.Size;
            Margin = new Padding(0, 0, 0, 4);
        }

        public override Size GetPreferredSize(Size proposedSize) => _row.Size;
    }
}
