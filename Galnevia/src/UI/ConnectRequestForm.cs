/*
 * The question the service puts to the person at this PC before somebody connects to it, opens
 * SSH to it, attaches a key or asks for its trust: who asks, from where, what it lets them do, the
 * warning that matters, and the seconds left. It is answered only by a person: Allow arms after a
 * second and a half, and even then only a left click that the hardware made counts (a mouse or
 * touchpad click with no injected flag on its press or release, or a touch or a pen), never a
 * posted or synthesised click, a key or the button pressed by code. Decline, Escape and closing
 * the window say no; the time running out is silence. The exit code tells the service.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;
using Galnevia.Host.Runtime;

namespace Galnevia.Client.UI;

/// <summary>The window that asks whether a connection to this PC is allowed.</summary>
internal sealed class ConnectRequestForm : Form
{
    /// <summary>How long Allow stays off after the window shows.</summary>
    internal static readonly TimeSpan AllowAfter = TimeSpan.FromMilliseconds(1500);

    private const int ContentWidth = 460;
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
    private const uint LLMHF_INJECTED = 0x01, LLMHF_LOWER_IL_INJECTED = 0x02;

    /// <summary>The device an input message came from, as Windows tells it.</summary>
    internal enum InputDevice { Unavailable = 0, Keyboard = 1, Mouse = 2, Touch = 4, Pen = 8, Touchpad = 16 }

    /// <summary>Where an input message came from, as Windows tells it.</summary>
    internal enum InputOrigin { Unavailable = 0, Hardware = 1, Injected = 2, System = 4 }

    /// <summary>The low-level flags of a mouse press or release.</summary>
    [Flags]
    internal enum MouseFlags { None = 0, Injected = 1, LowerIntegrityInjected = 2 }

    private readonly ParsedConnectAsk _ask;
    private readonly Action? _prepareThisPc;
    private readonly Label _lead;
    private readonly Label _countdown = DialogText.Hint(string.Empty, ContentWidth);
    private readonly ThemedButton _allow = new(Tr.T("Allow"), ButtonKind.Primary) { Enabled = false };
    private readonly ThemedButton _decline = new(Tr.T("Decline"), ButtonKind.Secondary);
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _arm = new() { Interval = (int)AllowAfter.TotalMilliseconds };
    private readonly DateTime _until;
    private readonly List<Label> _texts = [];
    private IntPtr _hook;
    private NativeMethods.LowLevelHookProc? _hookProc;
    private MouseFlags? _downFlags;
    private MouseFlags? _upFlags;
    private bool _finishing;

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT_MESSAGE_SOURCE
    {
        public int DeviceType;
        public int OriginId;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCurrentInputMessageSource(out INPUT_MESSAGE_SOURCE source);

    /// <param name="ask">The question, as the service's arguments gave it.</param>
    /// <param name="now">The clock the seconds left are counted on; the system's when null.</param>
    /// <param name="prepareThisPc">Where given, the window offers to prepare this PC for remote access.</param>
    public ConnectRequestForm(ParsedConnectAsk ask, Func<DateTime>? now = null, Action? prepareThisPc = null)
    {
        ArgumentNullException.ThrowIfNull(ask);
        _ask = ask;
        _prepareThisPc = prepareThisPc;
        Now = now ?? (() => DateTime.UtcNow);
        _until = Now() + ask.Wait;

        var (caption, title, lines) = Words(ask);
        Text = caption;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Font(9.75f, FontStyle.Regular);

        var heading = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
        heading.Controls.Add(new LogoMark(44) { Margin = new Padding(0, 0, 14, 0) });
        var titleLabel = DialogText.Title(title, ContentWidth - 58);
        titleLabel.Margin = new Padding(0, 8, 0, 0);
        heading.Controls.Add(titleLabel);

        _lead = new Label
        {
            Text = Tr.F("{0} asks from {1}.", ask.Account, ask.From),
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            Font = Theme.Font(10.5f, FontStyle.Regular),
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, 10),
            UseMnemonic = false,
        };

        var parts = new List<Control> { heading, _lead };
        foreach (var line in lines)
        {
            var label = DialogText.Hint(line, ContentWidth);
            label.Margin = new Padding(0, 0, 0, 8);
            _texts.Add(label);
            parts.Add(label);
        }
        _countdown.Margin = new Padding(0, 6, 0, 0);
        parts.Add(_countdown);

        var buttons = new List<Control>();
        if (prepareThisPc is not null)
        {
            var prepare = new ThemedButton(Tr.T("Prepare this PC..."), ButtonKind.Ghost);
            prepare.Click += (_, _) => { _prepareThisPc?.Invoke(); Finish(); };
            buttons.Add(prepare);
        }
        buttons.Add(_decline);
        buttons.Add(_allow);
        DialogLayout.Build(this, new DialogFooter([.. buttons]), [.. parts]);

        // Escape says no; Enter says nothing, so no key can allow.
        AcceptButton = null;
        CancelButton = _decline;
        _decline.Click += (_, _) => Choose(AskAnswer.Declined);
        // Allow's own click is no answer: only the person's click below is.
        _allow.MouseUp += (_, e) => ClickAllow(e.Button, Source(out var origin), origin, _downFlags, _upFlags, false);
        _arm.Tick += (_, _) => Arm();
        _timer.Tick += (_, _) => Tick();
        Tick();
        Theme.Apply(this);
    }

    /// <summary>The answer: declined until a person allows, silence when the time runs out.</summary>
    public AskAnswer Answer { get; private set; } = AskAnswer.Declined;

    /// <summary>What the window says, for the tests.</summary>
    internal string ShownText => _lead.Text + Environment.NewLine
        + string.Join(Environment.NewLine, _texts.Select(label => label.Text)) + Environment.NewLine + _countdown.Text;

    internal ThemedButton AllowButton => _allow;
    internal ThemedButton DeclineButton => _decline;

    /// <summary>The control that has the focus first: Decline, so a stray key lands on no.</summary>
    internal Control FirstFocus => _decline;

    internal Func<DateTime> Now { get; }

    /// <summary>The exit code of an answer, as the service reads it.</summary>
    public static int ExitCodeOf(AskAnswer answer) => ConnectAskWords.ExitCodeOf(answer);

    /// <summary>
    /// Whether a click of this device from this origin, with these flags on its press and its release, is a
    /// person's: a mouse or touchpad click from the hardware with no injected flag seen on either half, or a
    /// touch or pen from the hardware.
    /// </summary>
    internal static bool AllowsClick(InputDevice device, InputOrigin origin, MouseFlags? down, MouseFlags? up) => device switch
    {
        InputDevice.Mouse or InputDevice.Touchpad => origin == InputOrigin.Hardware && down == MouseFlags.None && up == MouseFlags.None,
        InputDevice.Touch or InputDevice.Pen => origin == InputOrigin.Hardware,
        _ => false,
    };

    /// <summary>A click on Allow; it allows only when armed, with the left button, and when <see cref="AllowsClick"/> says it is a person's.</summary>
    internal void ClickAllow(MouseButtons button, InputDevice device, InputOrigin origin, MouseFlags? down, MouseFlags? up, bool keyboard)
    {
        if (!_allow.Enabled || keyboard || button != MouseButtons.Left || !AllowsClick(device, origin, down, up))
        {
            return;
        }
        Choose(AskAnswer.Allowed);
    }

    /// <summary>Starts the countdown and the arming, as showing the window does.</summary>
    internal void StartTimers()
    {
        _timer.Start();
        _arm.Start();
    }

    /// <summary>One second of the countdown; at its end the window closes as silence.</summary>
    internal void Tick()
    {
        var remaining = _until - Now();
        if (remaining <= TimeSpan.Zero)
        {
            Answer = AskAnswer.NotAnswered;
            Finish();
            return;
        }
        _countdown.Text = Tr.F("Without an answer nobody is let in, in {0} s.", (int)Math.Ceiling(remaining.TotalSeconds));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ActiveControl = _decline;
        _decline.Focus();
        WatchMouse();
        StartTimers();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _timer.Stop();
        _arm.Stop();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _arm.Dispose();
        }
        if (_hook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
        base.Dispose(disposing);
    }

    private void Arm()
    {
        _arm.Stop();
        _allow.Enabled = true;
    }

    private void Choose(AskAnswer answer)
    {
        if (_finishing)
        {
            return;
        }
        Answer = answer;
        Finish();
    }

    private void Finish()
    {
        _timer.Stop();
        _arm.Stop();
        _finishing = true;
        if (Visible)
        {
            Close();
        }
    }

    /// <summary>Where the message being handled came from; unavailable where Windows cannot tell.</summary>
    private static InputDevice Source(out InputOrigin origin)
    {
        try
        {
            if (GetCurrentInputMessageSource(out var source))
            {
                origin = (InputOrigin)source.OriginId;
                return (InputDevice)source.DeviceType;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        origin = InputOrigin.Unavailable;
        return InputDevice.Unavailable;
    }

    /// <summary>Watches the left button's low-level flags while the window is up, to know an injected click.</summary>
    private void WatchMouse()
    {
        if (_hook != IntPtr.Zero)
        {
            return;
        }
        _hookProc = (code, wParam, lParam) =>
        {
            if (code >= 0 && ((int)wParam == WM_LBUTTONDOWN || (int)wParam == WM_LBUTTONUP))
            {
                var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                var flags = ((data.Flags & LLMHF_INJECTED) != 0 ? MouseFlags.Injected : MouseFlags.None)
                    | ((data.Flags & LLMHF_LOWER_IL_INJECTED) != 0 ? MouseFlags.LowerIntegrityInjected : MouseFlags.None);
                if ((int)wParam == WM_LBUTTONDOWN)
                {
                    _downFlags = flags;
                    _upFlags = null;
                }
                else
                {
                    _upFlags = flags;
                }
            }
            return NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
        };
        _hook = NativeMethods.SetWindowsHookEx(WH_MOUSE_LL, _hookProc, IntPtr.Zero, 0);
    }

    /// <summary>The caption, the question and the lines of each kind of request.</summary>
    private static (string Caption, string Title, IReadOnlyList<string> Lines) Words(ParsedConnectAsk ask)
    {
        switch (ask.Kind)
        {
            case ConnectAskKind.Ssh:
            {
                var lines = new List<string>
                {
                    ask.KeyUsers.Count == 0
                        ? Tr.T("It has no key on this PC, so it cannot sign in.")
                        : Tr.F("With its key it can sign in to this Windows account: {0}.", string.Join(", ", ask.KeyUsers)),
                };
                if (ask.AdminUsers.Count > 0)
                {
                    lines.Add(Tr.F("Administrators of this PC among them: {0}. By SSH it can do anything here, and keep a way in without asking.",
                        string.Join(", ", ask.AdminUsers)));
                }
                lines.Add(Tr.T("Through Galnevia it signs in with its key only."));
                return (Tr.T("Galnevia - SSH connection to this PC"), Tr.T("Allow an SSH connection?"), lines);
            }
            case ConnectAskKind.SshKey:
            {
                var lines = new List<string>
                {
                    ask.KeyComment.Length == 0
                        ? Tr.F("Key: {0} {1}.", ask.KeyType, ask.KeyFingerprint)
                        : Tr.F("Key: {0} {1}, named \"{2}\".", ask.KeyType, ask.KeyFingerprint, ask.KeyComment),
                };
                if (ask.AdminUsers.Contains(ask.WindowsUser, StringComparer.OrdinalIgnoreCase))
                {
                    lines.Add(Tr.F("{0} is an administrator of this PC: by SSH its holder can do anything here, and keep a way in without asking.",
                        ask.WindowsUser));
                }
                lines.Add(Tr.F("It is attached to the Windows account {0}. Allow it only if you know who this is.", ask.WindowsUser));
                return (Tr.T("Galnevia - an SSH key for this PC"), Tr.T("Attach an SSH key?"), lines);
            }
            case ConnectAskKind.Trust:
            {
                var lines = new List<string>
                {
                    Tr.F("Trusted, {0} can connect to this PC without this question, hidden from the person at it.", ask.Account),
                };
                if (ask.AdminUsers.Contains(ask.WindowsUser, StringComparer.OrdinalIgnoreCase))
                {
                    lines.Add(Tr.F("{0} is an administrator of this PC: what is trusted here can do anything on it.", ask.WindowsUser));
                }
                lines.Add(Tr.T("The trust can be taken back in Galnevia at any time. Allow it only if you know who this is."));
                return (Tr.T("Galnevia - trust for this PC"), Tr.T("Trust this account?"), lines);
            }
            default:
                return (Tr.T("Galnevia - connection to this PC"), Tr.T("Let them see and use this screen?"),
                [
                    Tr.T("Allowed, they see this screen as you do and use the mouse and the keyboard together with you until the connection ends. They may also hear the sound of this PC and get what is copied here."),
                    Tr.T("Allow it only if you know who this is. The PC does not lock: they see this screen at once, as it is, and everything you do here. The bar at the top of the screen shows who is connected, and its Disconnect ends the connection: when you move your mouse, the pointer and the keyboard are yours for a few seconds, and their mouse only shows a place on the screen."),
                ]);
        }
    }
}
