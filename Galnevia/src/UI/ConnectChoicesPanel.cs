/*
 * The choices a connection to the chosen PC is made with, under its card: the quality, the screen
 * mode the PC offers, how many monitors and which resolution, scale and frame rate they get, the
 * clipboard and this PC's devices. Show puts a PC's choices (or the settings') in the parts without
 * telling anybody; a change a person makes raises Changed. The offer of the PC decides whether the
 * mode can be chosen, what the card says about it and how many monitors there are to have; it
 * never overwrites what was chosen, so a later offer can give it back. The line under the monitors
 * says what the remote PC gets: the planned monitors with their sizes and rates, or the PC's own
 * monitors when its screen is worked on as it is.
 */
using System.ComponentModel;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.UI;

/// <summary>The connect choices of one PC, or of the settings.</summary>
internal sealed class ConnectChoicesPanel : Panel, IThemed
{
    private const int Gap = 12;

    /// <summary>The quality strategies in the order of the segments: speed first, balanced, quality first.</summary>
    private static readonly QualityStrategy[] Qualities = [QualityStrategy.Low, QualityStrategy.Auto, QualityStrategy.High];

    private readonly ILocalScreens _screens;
    private readonly SegmentedChoice _quality = new(Tr.T("Speed first"), Tr.T("Balanced"), Tr.T("Quality first"));
    private readonly SegmentedChoice _mode = new(Tr.T("Hidden"), Tr.T("Shown"));
    private readonly Label _modeLine = DialogText.Hint(string.Empty, 400);
    private readonly StepSlider _monitors = new(1, 1);
    private readonly Label _monitorsLine = DialogText.Hint(string.Empty, 400);
    private readonly ResolutionChoice _resolution = new();
    private readonly ScaleChoice _scale = new();
    private readonly ToggleSwitch _fpsOfTheMonitor = new(Tr.T("Frames as the monitor"), Tr.T("As many pictures a second as the monitor shows"));
    private readonly NumericUpDown _fps = new() { Minimum = ConnectOptions.MinFps, Maximum = ConnectOptions.MaxFps, Value = 60, BorderStyle = BorderStyle.None };
    private readonly FieldBox _fpsBox;
    private readonly ToggleSwitch _clipboard = new(Tr.T("Share the clipboard"), Tr.T("What is copied here can be pasted there, and back"));
    private readonly DevicesSection _devices;
    private readonly ThemedButton _reset = new(Tr.T("Use the settings"), ButtonKind.Ghost);
    private readonly List<(Label Title, Control Part)> _rows = [];
    private OpenModeOffer _offer = OpenModeOffer.None;
    private ConnectChoices _kept;
    /// <summary>Set while the parts are filled by code, so nothing they raise counts as a person's change.</summary>
    private bool _applying;

    public ConnectChoicesPanel(ILocalScreens screens, IDeviceCatalogues catalogues)
    {
        ArgumentNullException.ThrowIfNull(screens);
        ArgumentNullException.ThrowIfNull(catalogues);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Theme.Window;
        _screens = screens;
        _kept = ConnectChoices.Of(new ClientSettings());
        _devices = new DevicesSection(catalogues, _kept.Devices, null, 420, compact: true);
        _fpsBox = new FieldBox(_fps, 120);

        Row(Tr.T("QUALITY"), _quality);
        Row(Tr.T("SCREEN OF THE PC"), _mode);
        Row(string.Empty, _modeLine);
        Row(Tr.T("MONITORS"), _monitors);
        Row(string.Empty, _monitorsLine);
        Row(Tr.T("RESOLUTION"), _resolution);
        Row(Tr.T("SCALE"), _scale);
        Row(Tr.T("FRAMES A SECOND"), _fpsOfTheMonitor);
        Row(string.Empty, _fpsBox);
        Row(Tr.T("CLIPBOARD"), _clipboard);
        Row(Tr.T("DEVICES OF THIS PC"), _devices);
        Controls.Add(_reset);

        _quality.SelectedIndexChanged += (_, _) => Person(() => _kept = _kept with { Quality = Qualities[Math.Clamp(_quality.SelectedIndex, 0, 2)] });
        _mode.SelectedIndexChanged += (_, _) => Person(() => _kept = _kept with { Mode = _mode.SelectedIndex == 1 ? SessionMode.Open : SessionMode.Hidden });
        _monitors.ValueChanged += (_, _) => Person(() => _kept = _kept with { Monitors = _monitors.Value });
        _resolution.Changed += (_, _) => Person(() => _kept = _kept with { Resolution = _resolution.Resolution });
        _scale.Changed += (_, _) => Person(() => _kept = _kept with { Scale = _scale.Percent });
        _fpsOfTheMonitor.CheckedChanged += (_, _) => Person(() => _kept = _kept with { Fps = _fpsOfTheMonitor.Checked ? ConnectOptions.FpsOfTheMonitor : (int)_fps.Value });
        _fps.ValueChanged += (_, _) =>
        {
            if (!_fpsOfTheMonitor.Checked)
            {
                Person(() => _kept = _kept with { Fps = (int)_fps.Value });
            }
        };
        _clipboard.CheckedChanged += (_, _) => Person(() => _kept = _kept with { Clipboard = _clipboard.Checked });
        _devices.ChoiceChanged += (_, _) => Person(() => _kept = _kept with { Devices = _devices.Settings });
        _devices.Changed += (_, _) => PerformLayout();
        _reset.Click += (_, _) => ResetRequested?.Invoke(this, EventArgs.Empty);

        Fill();
        ShowOffer(OpenModeOffer.None);
    }

    /// <summary>A person changed a choice.</summary>
    public event EventHandler? Changed;

    /// <summary>The person asked for the settings' choices in place of the PC's own.</summary>
    public event EventHandler? ResetRequested;

    /// <summary>The choices as the parts show them; the number of monitors is the one chosen, whatever the PC offers.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ConnectChoices Choices => _kept with { Devices = _devices.Settings };

    /// <summary>Whether the choices shown are the PC's own rather than the settings'.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Own { get; private set; }

    internal SegmentedChoice QualityChoice => _quality;
    internal SegmentedChoice ModeChoice => _mode;
    internal string ModeLine => _modeLine.Text;
    internal StepSlider MonitorSlider => _monitors;
    internal string MonitorsLine => _monitorsLine.Text;
    internal ResolutionChoice ResolutionPart => _resolution;
    internal ScaleChoice ScalePart => _scale;
    internal ToggleSwitch FpsOfTheMonitor => _fpsOfTheMonitor;
    internal NumericUpDown FpsBox => _fps;
    internal ToggleSwitch Clipboard => _clipboard;
    internal DevicesSection DevicesPart => _devices;
    internal ThemedButton ResetButton => _reset;

    /// <summary>Shows <paramref name="choices"/>; <paramref name="own"/> says they are the PC's own. Nobody is told.</summary>
    public void Show(ConnectChoices choices, bool own)
    {
        ArgumentNullException.ThrowIfNull(choices);
        _kept = choices;
        Own = own;
        _reset.Visible = own;
        Apply(() => _devices.Show(choices.Devices));
        Fill();
        ShowOffer(_offer);
    }

    /// <summary>What the PC offers: whether its screen mode can be chosen, and its monitors. What was chosen stays.</summary>
    public void ShowOffer(OpenModeOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        _offer = offer;
        var mode = offer.ModeFor(_kept.Mode);
        Apply(() =>
        {
            _mode.Enabled = offer.Available;
            _mode.SelectedIndex = mode == SessionMode.Open ? 1 : 0;
            _modeLine.Text = offer.HintFor(_kept.Mode);
            var most = offer.Monitors.Count > 0 ? offer.Monitors.Count : Math.Max(1, _screens.GetScreens().Count);
            _monitors.SetRange(1, most);
            _monitors.Value = Math.Clamp(_kept.Monitors, 1, most);
        });
        // The PC's own screen has no resolution or scale of this PC's making.
        var hidden = mode == SessionMode.Hidden;
        SetRowVisible(_resolution, hidden);
        SetRowVisible(_scale, hidden);
        ShowMonitorsLine();
        PerformLayout();
    }

    /// <summary>Starts reading this PC's devices into their lists.</summary>
    public void StartListing() => _ = _devices.LoadAsync();

    /// <summary>The height the panel takes at a width.</summary>
    public int HeightFor(int width) => Arrange(width, place: false);

    public override Size GetPreferredSize(Size proposedSize) => new(proposedSize.Width, HeightFor(Math.Max(1, proposedSize.Width)));

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        Arrange(Width, place: true);
    }

    protected override void OnPaint(PaintEventArgs e) => e.Graphics.Clear(BackColor);

    private void Row(string title, Control part)
    {
        var label = DialogText.Section(title);
        label.Visible = title.Length > 0;
        Controls.Add(label);
        Controls.Add(part);
        _rows.Add((label, part));
    }

    private void SetRowVisible(Control part, bool visible)
    {
        foreach (var (title, row) in _rows.Where(row => ReferenceEquals(row.Part, part)))
        {
            title.Visible = visible && title.Text.Length > 0;
            row.Visible = visible;
        }
    }

    /// <summary>Stacks the rows under one another; returns the height they take.</summary>
    private int Arrange(int width, bool place)
    {
        var gap = LogicalToDeviceUnits(Gap);
        var y = 0;
        foreach (var (title, part) in _rows)
        {
            if (!Shown(part))
            {
                continue;
            }
            if (title.Text.Length > 0)
            {
                var height = title.GetPreferredSize(new Size(width, 0)).Height;
                if (place) title.SetBounds(0, y, width, height);
                y += height + LogicalToDeviceUnits(4);
            }
            var size = part is FieldBox ? part.Size : new Size(width, part.GetPreferredSize(new Size(width, 0)).Height);
            if (place) part.SetBounds(0, y, part is FieldBox ? size.Width : width, size.Height);
            y += size.Height + gap;
        }

        // The button that gives the settings back is there only for a PC's own choices.
        if (Own)
        {
            var size = _reset.GetPreferredSize(Size.Empty);
            if (place) _reset.SetBounds(0, y, size.Width, size.Height);
            y += size.Height + gap;
        }
        return y;
    }

    /// <summary>Whether a part is in sight as far as the panel decides (its own Visible reads false while the panel is hidden).</summary>
    private bool Shown(Control part)
        => !(ReferenceEquals(part, _resolution) || ReferenceEquals(part, _scale)) || _offer.ModeFor(_kept.Mode) == SessionMode.Hidden;

    /// <summary>Puts the kept choices into the parts.</summary>
    private void Fill() => Apply(() =>
    {
        _quality.SelectedIndex = Math.Max(0, Array.IndexOf(Qualities, _kept.Quality));
        var screens = _screens.GetScreens();
        _resolution.Show(_kept.Resolution, screens);
        _scale.Show(_kept.Scale);
        _fpsOfTheMonitor.Checked = _kept.Fps == ConnectOptions.FpsOfTheMonitor;
        if (_kept.Fps != ConnectOptions.FpsOfTheMonitor)
        {
            _fps.Value = Math.Clamp(_kept.Fps, ConnectOptions.MinFps, ConnectOptions.MaxFps);
        }
        _clipboard.Checked = _kept.Clipboard;
    });

    /// <summary>A change of a person: kept, the line said again, and told.</summary>
    private void Person(Action change)
    {
        if (_applying)
        {
            return;
        }

        change();
        // The mode, when it is the one changed, decides which parts are in sight and what the card says.
        var hidden = _offer.ModeFor(_kept.Mode) == SessionMode.Hidden;
        SetRowVisible(_resolution, hidden);
        SetRowVisible(_scale, hidden);
        if (_offer.Available)
        {
            _modeLine.Text = _offer.HintFor(_kept.Mode);
        }
        ShowMonitorsLine();
        PerformLayout();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Apply(Action fill)
    {
        _applying = true;
        try
        {
            fill();
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>Says what the remote PC gets, and what the frames as the monitor come to.</summary>
    private void ShowMonitorsLine()
    {
        var mode = _offer.ModeFor(_kept.Mode);
        if (mode == SessionMode.Open)
        {
            var monitors = _offer.Monitors;
            _monitorsLine.Text = monitors.Count > 0
                ? Tr.Count(Math.Min(_monitors.Value, monitors.Count), "{0} monitor of the PC", "{0} monitors of the PC") + ": "
                    + string.Join(", ", monitors.Take(_monitors.Value).Select(monitor => $"{monitor.Width}×{monitor.Height}"))
                : Tr.Count(_monitors.Maximum, "up to {0} monitor of the PC", "up to {0} monitors of the PC");
            return;
        }

        var options = (_kept with { Monitors = _monitors.Value }).ToOptions() with { Mode = SessionMode.Hidden };
        if (LayoutPlanner.TryPlan(options, _screens.GetScreens(), out var plan, out var error) && plan is not null)
        {
            var remote = plan.Layout.Monitors;
            _monitorsLine.Text = Tr.Count(remote.Count, "{0} monitor", "{0} monitors") + ": "
                + string.Join(", ", remote.Select(monitor => $"{monitor.Width}x{monitor.Height}@{monitor.RefreshHz}"));
            if (_fpsOfTheMonitor.Checked)
            {
                Apply(() => _fps.Value = Math.Clamp((int)plan.Fps, ConnectOptions.MinFps, ConnectOptions.MaxFps));
            }
        }
        else
        {
            _monitorsLine.Text = error;
        }
    }
}
