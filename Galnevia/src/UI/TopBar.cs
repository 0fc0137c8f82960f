/*
 * The bar a session window raises at the top of the picture. On the left a dot in the colour of
 * the connection, the remote PC's name and the statistics line (path, frame rate, speed,
 * latency); on the right the session's commands: devices, monitors, Ctrl+Alt+Del, capture the
 * mouse, full screen and disconnect. Pointing at the dot or the frame rate opens the statistics
 * tip; a click on the dot, or Ctrl+Alt+Shift+I, opens the live advice, which shows on a line of
 * its own under the bar, as does the keyboard notice. When the window is too narrow the commands
 * go to a second row, so the height depends on the width the window gives.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;

namespace Galnevia.Client.UI;

/// <summary>The session window's bar.</summary>
internal sealed class TopBar : Control, IThemed
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
    private const string AdviceChord = "Ctrl+Alt+Shift+I";

    private readonly ThemedButton _devices;
    private readonly ThemedButton _monitors;
    private readonly ThemedButton _sas;
    private readonly ThemedButton _capture;
    private readonly ThemedButton _fullScreen;
    private readonly ThemedButton _disconnect;
    private readonly StatisticsTip _tip = new();
    private readonly ToolTip _hint = Theme.CreateToolTip();
    private readonly System.Windows.Forms.Timer _pulse = new();
    private LiveIndicator _live = new();
    private SessionBar? _statistics;
    private string _target = string.Empty;
    private string _keyboardNotice = string.Empty;
    private bool _devicesLent;
    private bool _monitorsShown;
    private Rectangle _dotBounds;
    private Rectangle _targetBounds;
    private Rectangle _fpsBounds;

    public TopBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Visible = false;
        BackColor = Theme.TooltipBack;
        ForeColor = Theme.TextSoft;

        _devices = Command("devices", Tr.T("Devices"), Glyph.Plug, () => DevicesRequested?.Invoke(this, EventArgs.Empty));
        _monitors = Command("monitors", string.Empty, Glyph.Monitor, () => MonitorsRequested?.Invoke(this, EventArgs.Empty));
        _sas = Command("sas", "Ctrl+Alt+Del", Glyph.Keyboard, () => SendSasRequested?.Invoke(this, EventArgs.Empty));
        _capture = Command("capture", SessionTexts.CaptureMouseButton, Glyph.Mouse, () => CaptureMouseRequested?.Invoke(this, EventArgs.Empty));
        _fullScreen = Command("fullscreen", Tr.T("Full screen"), Glyph.FullScreen, () => ToggleFullScreenRequested?.Invoke(this, EventArgs.Empty));
        _disconnect = Command("disconnect", Tr.T("Disconnect"), Glyph.Close, () => DisconnectRequested?.Invoke(this, EventArgs.Empty));
        _disconnect.Kind = ButtonKind.Danger;
        _devices.Visible = false;
        _monitors.Visible = false;
        _pulse.Tick += (_, _) => Invalidate(_dotBounds);
    }

    public event EventHandler? SendSasRequested;
    public event EventHandler? CaptureMouseRequested;
    public event EventHandler? ToggleFullScreenRequested;
    public event EventHandler? DisconnectRequested;
    public event EventHandler? DevicesRequested;
    public event EventHandler? MonitorsRequested;
    /// <summary>What the bar holds changed its size: the window lays the overlays out again.</summary>
    public event EventHandler? ContentChanged;

    /// <summary>The name of the remote PC.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Target
    {
        get => _target;
        set { _target = value ?? string.Empty; Changed(); }
    }

    /// <summary>The statistics of the monitor this window shows; they also feed the live advice.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SessionBar? Statistics
    {
        get => _statistics;
        set
        {
            _statistics = value;
            var open = _live.Open;
            if (value is not null) _live.Refresh(value);
            _hint.SetToolTip(this, _live.Hint(AdviceChord));
            UpdatePulse();
            if (open != _live.Open) Changed(); else Invalidate();
        }
    }

    /// <summary>What the keyboard does now, shown under the bar while it is not empty.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string KeyboardNoticeText
    {
        get => _keyboardNotice;
        set { _keyboardNotice = value ?? string.Empty; Changed(); }
    }

    /// <summary>Whether the window has raised the bar.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsRaised { get; set; }

    /// <summary>Set while a menu of the bar is open: the bar stays up.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool KeepRaised { get; set; }

    /// <summary>Whether the live advice was opened from the keyboard; the bar stays up until it closes.</summary>
    public bool KeyboardAdvice => _live.Open && _live.Keyboard;

    public string StatisticsText => _statistics?.Text ?? string.Empty;
    public bool StatisticsTipOpen => _tip.IsOpen;
    public bool DevicesAreLent => _devicesLent;
    public string DevicesText => _devices.Text;
    public Control DevicesButton => _devices;
    public Control MonitorsButton => _monitors;
    internal Rectangle FpsBounds => _fpsBounds;
    internal Rectangle TargetBounds => _targetBounds;

    /// <summary>The width the bar needs to hold everything on one row.</summary>
    public int PreferredWidth => InfoWidth() + CommandsWidth() + LogicalToDeviceUnits(24);

    /// <summary>The height for a bar of the given width: one row, or two when the commands do not fit beside the line.</summary>
    public int PreferredHeight(int width)
    {
        var rows = width >= PreferredWidth ? Row() : 2 * Row();
        return rows + NoteLines().Count * LineHeight() + (NoteLines().Count > 0 ? LogicalToDeviceUnits(6) : 0);
    }

    public void SetFullScreen(bool fullScreen)
    {
        _fullScreen.Text = fullScreen ? Tr.T("Window") : Tr.T("Full screen");
        _fullScreen.Glyph = fullScreen ? Glyph.Windowed : Glyph.FullScreen;
        Changed();
    }

    /// <summary>Shows the devices button when devices are lent, marked when one of them has a problem.</summary>
    public void SetDevices(bool any, bool problem)
    {
        _devicesLent = any;
        _devices.Visible = any;
        _devices.Text = problem ? Tr.T("Devices") + " (!)" : Tr.T("Devices");
        Changed();
    }

    /// <summary>Shows the monitor choice when the remote PC has more than one monitor to choose from.</summary>
    public void SetMonitors(MonitorSelectionState state)
    {
        _monitorsShown = state.Available;
        _monitors.Visible = state.Available;
        _monitors.Text = SessionMonitorTexts.Button(state);
        _monitors.Enabled = !state.Switching;
        Changed();
    }

    /// <summary>Opens or closes the live advice; <paramref name="requested"/> is the keyboard's request.</summary>
    public void ToggleLiveAdvice(bool requested)
    {
        _live.Toggle(keyboard: requested);
        Changed();
    }

    public void CloseLiveAdvice()
    {
        if (!_live.Open) return;
        _live.Close();
        Changed();
    }

    /// <summary>Forgets what the advice was built from: the session moved on to something the advice does not speak for.</summary>
    public void ResetLiveAdvice()
    {
        var open = _live.Open;
        _live = new LiveIndicator();
        UpdatePulse();
        if (open) Changed();
    }

    /// <summary>Presses the command of that name ("devices", "monitors", "sas", "capture", "fullscreen", "disconnect").</summary>
    internal void PerformClick(string name)
    {
        var command = Controls.OfType<ThemedButton>().FirstOrDefault(button => button.Name == name)
            ?? throw new ArgumentException("The bar has no command " + name, nameof(name));
        command.Press();
    }

    internal void PressDevices() => _devices.Press();

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var gap = LogicalToDeviceUnits(6);
        var pad = LogicalToDeviceUnits(8);
        var twoRows = Width < PreferredWidth;
        var top = twoRows ? Row() : 0;
        var right = Width - pad;
        foreach (var button in Controls.OfType<ThemedButton>().Where(button => button.Visible).Reverse())
        {
            var size = button.GetPreferredSize(Size.Empty);
            var height = Row() - 2 * LogicalToDeviceUnits(4);
            right -= size.Width;
            button.SetBounds(right, top + (Row() - height) / 2, size.Width, height);
            right -= gap;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Color.Black);
        Theme.FillRounded(g, Theme.TooltipBack, new RectangleF(0, -LogicalToDeviceUnits(8), Width - 1, Height + LogicalToDeviceUnits(8) - 1),
            LogicalToDeviceUnits(8));
        var pad = LogicalToDeviceUnits(12);
        var dot = LogicalToDeviceUnits(10);
        var row = Row();

        // The dot: the connection's colour, or the advice's own tone while it has something to say.
        var colour = _live.Tone != BarState.Neutral ? Theme.Of(_live.Tone) : Theme.Of(_statistics?.DotState ?? BarState.Neutral);
        var intensity = _live.Intensity(Environment.TickCount64, reduced: !SystemInformation.IsMenuAnimationEnabled);
        colour = Theme.Mix(Theme.TooltipBack, colour, intensity);
        using (var brush = new SolidBrush(colour))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, pad, (row - dot) / 2f, dot, dot);
        }
        _dotBounds = new Rectangle(0, 0, pad + dot + pad / 2, row);

        var x = pad + dot + pad / 2;
        var bold = Theme.SemiboldFont(this, 9f);
        var name = TextRenderer.MeasureText(g, _target, bold, Size.Empty, Flags);
        _targetBounds = new Rectangle(x, (row - name.Height) / 2, name.Width, name.Height);
        TextRenderer.DrawText(g, _target, bold, _targetBounds, Theme.Text, Flags);
        x = _targetBounds.Right + pad;

        // The statistics line part by part, so the frame rate has a place of its own for its tip.
        var font = Theme.Font(this, 9f, FontStyle.Regular);
        _fpsBounds = Rectangle.Empty;
        var first = true;
        foreach (var (text, state, isFps) in Parts())
        {
            if (!first)
            {
                x = Draw(g, ", ", font, x, row, Theme.Muted).Right;
            }
            first = false;
            var drawn = Draw(g, text, font, x, row, state is { } judged && judged != BarState.Neutral ? Theme.Of(judged) : Theme.TextSoft);
            if (isFps)
            {
                _fpsBounds = drawn;
            }
            x = drawn.Right;
        }

        // The notes under the row: the live advice, then the keyboard.
        var lineTop = Width < PreferredWidth ? 2 * row : row;
        foreach (var line in NoteLines())
        {
            TextRenderer.DrawText(g, line, font, new Rectangle(pad, lineTop, Width - 2 * pad, LineHeight()), Theme.Muted,
                Flags | TextFormatFlags.EndEllipsis);
            lineTop += LineHeight();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_fpsBounds.IsEmpty && _fpsBounds.Contains(e.Location) && _statistics?.Fps is { } fps)
        {
            _tip.Show(fps.Tip, this, new Point(_fpsBounds.Left, Row()));
        }
        else if (_dotBounds.Contains(e.Location) && _statistics is { } statistics && statistics.DotTip.Count > 0)
        {
            _tip.Show(statistics.DotTip, this, new Point(_dotBounds.Left, Row()));
        }
        else
        {
            _tip.Hide();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _tip.Hide();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && _dotBounds.Contains(e.Location))
        {
            ToggleLiveAdvice(requested: false);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tip.Dispose();
            _hint.Dispose();
            _pulse.Dispose();
        }
        base.Dispose(disposing);
    }

    private ThemedButton Command(string name, string text, Glyph glyph, Action pressed)
    {
        var button = new ThemedButton(text, ButtonKind.Ghost, glyph)
        {
            Name = name,
            AutoSize = false,
            Font = Theme.SemiboldFont(9f),
            Margin = Padding.Empty,
            TabStop = false,
        };
        button.Click += (_, _) => pressed();
        Controls.Add(button);
        return button;
    }

    /// <summary>The parts of the statistics line, with the state each is judged by and whether it is the frame rate.</summary>
    private IEnumerable<(string Text, BarState? State, bool IsFps)> Parts()
    {
        if (_statistics is not { } bar)
        {
            yield break;
        }
        if (bar.Path.Length > 0) yield return (bar.Path, null, false);
        if (bar.Fps is { } fps) yield return (fps.Value.Text, fps.Value.State, true);
        if (bar.Bitrate is { } bitrate) yield return (bitrate, null, false);
        if (bar.Latency is { } latency) yield return (latency.Value.Text, latency.Value.State, false);
    }

    private List<string> NoteLines()
    {
        var lines = new List<string>();
        if (_live.Message is { } advice) lines.AddRange(advice.Split('\n'));
        if (_keyboardNotice.Length > 0) lines.Add(_keyboardNotice);
        return lines;
    }

    private Rectangle Draw(Graphics g, string text, Font font, int x, int row, Color colour)
    {
        var size = TextRenderer.MeasureText(g, text, font, Size.Empty, Flags);
        var bounds = new Rectangle(x, (row - size.Height) / 2, size.Width, size.Height);
        TextRenderer.DrawText(g, text, font, bounds, colour, Flags);
        return bounds;
    }

    private int InfoWidth()
    {
        var pad = LogicalToDeviceUnits(12);
        var width = pad + LogicalToDeviceUnits(10) + pad / 2
            + TextRenderer.MeasureText(_target, Theme.SemiboldFont(this, 9f), Size.Empty, Flags).Width + pad;
        var font = Theme.Font(this, 9f, FontStyle.Regular);
        return width + TextRenderer.MeasureText(StatisticsText, font, Size.Empty, Flags).Width;
    }

    private int CommandsWidth()
        => Controls.OfType<ThemedButton>().Where(button => button == _devices ? _devicesLent : button != _monitors || _monitorsShown)
            .Sum(button => button.GetPreferredSize(Size.Empty).Width + LogicalToDeviceUnits(6));

    private int Row() => LogicalToDeviceUnits(44);

    private int LineHeight() => LogicalToDeviceUnits(20);

    private void UpdatePulse()
    {
        _pulse.Interval = _live.RefreshMilliseconds(!SystemInformation.IsMenuAnimationEnabled);
        _pulse.Enabled = _live.Tone != BarState.Neutral;
    }

    private void Changed()
    {
        PerformLayout();
        Invalidate();
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }
}
