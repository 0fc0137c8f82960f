/*
 * Hosts the remote picture view and the overlays drawn on it: the top bar, a status banner, a
 * keyboard banner and timed notices. It also implements ICaptureWindow, so mouse capture code can
 * read the picture's geometry and ask whether the pointer may be shown or held. Hovering the
 * view's top edge raises the bar, and a 150 ms timer hides it once the cursor has stayed away for
 * 800 ms. Open device or monitor menus, keyboard advice or a monitor switch keep the bar up. A
 * user close is cancelled and reported through UserClosing, and CloseNow lets a close through.
 * Edge drags are held to the remote aspect in WndProc, and PictureCoverChanged fires only when
 * banner activity or the minimized state flips.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Redirection;
using Galnevia.Client.Input;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;
using Galnevia.Client.Rendering;
using Galnevia.Client.Sessions;
using Galnevia.Protocol;
using Galnevia.Client.Core;

namespace Galnevia.Client.UI;

internal sealed class SessionWindow : Form, ICaptureWindow
{
    /// <summary>
    /// Measured from _barNearTicks, and checked only on each 150 ms tick of _barTimer, so the bar
    /// disappears between 800 and about 950 ms after the cursor leaves.
    /// </summary>
    private const int BarHideDelayMs = 800;

    private readonly string _target;
    private readonly SessionView _view;
    private readonly TopBar _bar = new();
    private readonly BannerOverlay _banner = new(keyboard: false);
    /// <summary>
    /// FitKeyboardBanner places this banner beside the main banner when both are active, so the two
    /// never overlap.
    /// </summary>
    private readonly BannerOverlay _keyboardBanner = new(keyboard: true);
    private readonly System.Windows.Forms.Timer _barTimer = new() { Interval = 150 };
    /// <summary>
    /// One-shot in effect: the Tick handler calls HideKeyboardBanner, which stops the timer, so the
    /// banner is hidden 6 seconds after it is shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _keyboardBannerTimer = new() { Interval = 6000 };
    /// <summary>
    /// Environment.TickCount64 in milliseconds at the moment the cursor was last near the bar or
    /// something last held it up.
    /// </summary>
    private long _barNearTicks;
    private bool _fullScreen;
    /// <summary>
    /// The minimized state last reported, which OnResize compares so that PictureCoverChanged fires
    /// only on a real change.
    /// </summary>
    private bool _minimized;
    /// <summary>
    /// Set only by CloseNow; while false, OnFormClosing turns a user close into the UserClosing
    /// event.
    /// </summary>
    private bool _closeAllowed;
    /// <summary>
    /// Windowed bounds to return to when full screen is left.
    /// </summary>
    private Rectangle _restoreBounds;
    private readonly NoticeOverlay _notices = new();
    /// <summary>
    /// Until SetMonitors supplies a state, Title falls back to MonitorId.
    /// </summary>
    private MonitorSelectionState _monitorSelection = MonitorSelectionState.Empty;
    private DeviceBoard? _devices;
    private ContextMenuStrip? _openMenu;
    private ContextMenuStrip? _monitorMenu;

    bool ICaptureWindow.CanShowPointer => CanShowPointer;
    bool ICaptureWindow.CanHoldPointer => CanHoldPointer;
    bool ICaptureWindow.IsClosed => IsDisposed;
    IntPtr ICaptureWindow.PictureHandle => _view.Handle;
    Rectangle ICaptureWindow.PictureOnScreen => _view.RectangleToScreen(_view.ClientRectangle);
    Size ICaptureWindow.PictureSize => _view.ClientSize;
    Size ICaptureWindow.RemoteSize => _view.RemoteSize;
    bool ICaptureWindow.PointerHeld { set => _view.PointerHeld = value; }
    Point ICaptureWindow.PictureToScreen(Point point) => _view.PointToScreen(point);
    void ICaptureWindow.HideBarNow() => HideBarNow();
    /// <summary>
    /// Every capture notice is shown as a session notice, with its text from TextOf.
    /// </summary>
    void ICaptureWindow.ShowNotice(CaptureNotice notice, TimeSpan time)
        => ShowNotice(NoticeKind.Session, TextOf(notice), time);

    /// <summary>
    /// A notice value not listed here throws, so each new CaptureNotice needs its own text.
    /// </summary>
    private static string TextOf(CaptureNotice notice) => notice switch
    {
        CaptureNotice.Captured => SessionTexts.MouseCaptured,
        CaptureNotice.Released => SessionTexts.MouseReleased,
        CaptureNotice.CapturedByItself => SessionTexts.MouseCapturedByItself,
        _ => throw new ArgumentOutOfRangeException(nameof(notice))
    };

    public SessionWindow(string target, byte monitorId, Size remoteSize,
        FrameMailbox mailbox, SessionInput input, bool waitForVerticalBlank, WindowsKeyInput? keyboard = null)
    {
        MonitorId = monitorId;
        // A null target becomes empty, so the title and bar always get a string.
        _target = target ?? string.Empty;
        BackColor = Color.Black;
        KeyPreview = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        _view = new SessionView(mailbox, input, monitorId, remoteSize, waitForVerticalBlank, keyboard);
        Text = Title();

        // The title includes the remote size, so it is rebuilt whenever that size changes.
        _view.RemoteSizeChanged += (_, _) => Text = Title();
        _view.TopEdgeHovered += (_, _) => ShowBar();
        _view.RenderFailed += (_, reason) => ShowBanner(BannerKind.Ended,
            Tr.F("The picture cannot be drawn: {0}\nThe session itself is still running; you can disconnect from the bar.", reason));
        // In Windows Forms the control added first lies on top, so the overlays are raised
        // explicitly below with BringToFront.
        Controls.Add(_view);
        Controls.Add(_bar);
        Controls.Add(_banner);
        Controls.Add(_keyboardBanner);
        InitializeDevices();
        InitializeMonitors();
        _bar.Target = _target;
        // The order of raising leaves the banner topmost, then the bar, then the notices raised in
        // InitializeDevices.
        _bar.BringToFront();
        _banner.BringToFront();

        // These bar actions are only forwarded as window events; full screen is the one action
        // handled here.
        _bar.SendSasRequested += (_, _) => SendSasRequested?.Invoke(this, EventArgs.Empty);
        _bar.CaptureMouseRequested += (_, _) => CaptureMouseRequested?.Invoke(this, EventArgs.Empty);
        _bar.ToggleFullScreenRequested += (_, _) => ToggleFullScreen();
        _bar.DisconnectRequested += (_, _) => DisconnectRequested?.Invoke(this, EventArgs.Empty);
        _bar.ContentChanged += (_, _) => LayoutOverlays();
        // The timer runs only while the bar is raised: ShowBar starts it and every hiding path
        // stops it.
        _barTimer.Tick += (_, _) => UpdateBarVisibility();
        _keyboardBannerTimer.Tick += (_, _) => HideKeyboardBanner();
    }

    public event EventHandler? SendSasRequested;
    public event EventHandler? CaptureMouseRequested;
    public event EventHandler? DisconnectRequested;
    public event EventHandler? UserClosing;
    public event EventHandler? FocusLeft;
    public event EventHandler? FocusEntered;
    public event EventHandler? PictureCoverChanged;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public byte MonitorId { get; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Size RemoteSize => _view.RemoteSize;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsFullScreen => _fullScreen;

    /// <summary>The Windows pointer may be frozen and hidden only when it cannot
    /// be confused with a local control the user is trying to operate.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool CanHoldPointer => CanShowPointer && !_banner.IsActive;

    /// <summary>Whether the mouse pointer may appear over this window.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool CanShowPointer =>
        !IsDisposed && IsHandleCreated && _view.IsHandleCreated &&
        WindowState != FormWindowState.Minimized &&
        _view.ClientSize is { Width: > 0, Height: > 0 };

    internal SessionView View => _view;
    internal TopBar Bar => _bar;
    internal BannerOverlay Banner => _banner;
    internal BannerOverlay KeyboardBanner => _keyboardBanner;

    /// <summary>
    /// Full-screen setup before the first show. It also computes a centred windowed rectangle on
    /// the same monitor with no cascade, so a later ToggleFullScreen has somewhere to return to.
    /// </summary>
    public void PrepareFullScreen(Rectangle monitorBounds)
    {
        _fullScreen = true;
        FormBorderStyle = FormBorderStyle.None;
        // Normal state first, so the form is not maximized when Bounds is set to the monitor
        // rectangle.
        WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Bounds = monitorBounds;
        _bar.SetFullScreen(true);
        _restoreBounds = DefaultWindowBounds(monitorBounds, 0);
    }

    /// <summary>
    /// cascade shifts each further window 32 pixels right and down (see DefaultWindowBounds).
    /// </summary>
    public void PrepareWindowed(Rectangle workArea, int cascade)
    {
        _fullScreen = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        _bar.SetFullScreen(false);
        Bounds = DefaultWindowBounds(workArea, cascade);
        _restoreBounds = Bounds;
    }

    public void ToggleFullScreen()
    {
        if (_fullScreen)
        {
            _fullScreen = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = _restoreBounds;
            // The remote size may have changed during full screen, so the height is recomputed
            // from the restored width.
            FixAspect();
        }
        else
        {
            // A maximized or minimized form does not report its normal rectangle through Bounds,
            // so Form.RestoreBounds is saved instead.
            _restoreBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _fullScreen = true;
            // Full screen fills the screen that Screen.FromControl picks for the window, which is
            // the one holding most of it.
            var screen = Screen.FromControl(this);
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            Bounds = screen.Bounds;
        }
        _bar.SetFullScreen(_fullScreen);
        LayoutOverlays();
        // Focus returns to the picture so that keystrokes keep going to the remote session.
        _view.Focus();
    }

    /// <summary>Creates the native handles of the window and of the picture rectangle
    /// inside it, so that raw mouse input for them can be registered.</summary>
    internal void CreateHandles()
    {
        // Reading Handle forces the native window to be created.
        _ = Handle;
        _ = _view.Handle;
    }

    public void SetStatistics(SessionBar bar)
        => _bar.Statistics = bar;

    public void SetKeyboardNotice(string text)
    {
        // The same text is ignored, so repeating a notice neither re-shows the banner nor restarts
        // the 6-second timer; empty text only hides it.
        if (_bar.KeyboardNoticeText == text) return;
        _bar.KeyboardNoticeText = text;
        HideKeyboardBanner();
        if (text.Length != 0)
        {
            _keyboardBanner.ShowMessage(BannerKind.Info, text, ClientSize);
            FitKeyboardBanner();
            _keyboardBannerTimer.Start();
        }
    }

    internal void HideKeyboardBanner()
    {
        _keyboardBannerTimer.Stop();
        _keyboardBanner.HideMessage();
    }

    /// <summary>
    /// Replacing the text of a banner that is already active does not fire PictureCoverChanged;
    /// only the inactive-to-active step does. Any kind except Stalled also resets the bar's live
    /// advice.
    /// </summary>
    public void ShowBanner(BannerKind kind, string text)
    {
        var wasActive = _banner.IsActive;
        if (kind != BannerKind.Stalled) _bar.ResetLiveAdvice();
        _banner.ShowMessage(kind, text, ClientSize);
        FitKeyboardBanner();
        if (!wasActive)
            PictureCoverChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mirrors ShowBanner: PictureCoverChanged fires only if a banner was actually showing.
    /// </summary>
    public void HideBanner()
    {
        var wasActive = _banner.IsActive;
        _banner.HideMessage();
        FitKeyboardBanner();
        if (wasActive)
            PictureCoverChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void HideBarNow()
    {
        _bar.CloseLiveAdvice();
        // The live advice always closes, but a bar kept raised by an open menu stays visible.
        if (_bar.IsRaised && !_bar.KeepRaised)
        {
            _bar.IsRaised = false;
            _bar.Visible = false;
            _barTimer.Stop();
        }
    }

    /// <summary>Closes the window without running the user-confirmed close path.</summary>
    public void CloseNow()
    {
        // Skips the cancellation in OnFormClosing, so the close goes through.
        _closeAllowed = true;
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Done after the first show, when the real frame size is known, so the client height
        // matches the remote aspect.
        FixAspect();
        LayoutOverlays();
        _view.Focus();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _view.Focus();
        // Activation focuses the picture and raises FocusEntered; OnDeactivate below does the
        // reverse and also closes live advice.
        RaiseFocusEntered();
    }

    internal void RaiseFocusEntered()
        => FocusEntered?.Invoke(this, EventArgs.Empty);

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        _bar.CloseLiveAdvice();
        RaiseFocusLeft();
    }

    internal void RaiseFocusLeft()
        => FocusLeft?.Invoke(this, EventArgs.Empty);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutOverlays();
        // Compares the stored flag with the current state, so ordinary resizes do not fire
        // PictureCoverChanged. This pairs with CanShowPointer, which also refuses a minimized
        // window.
        if (_minimized != (WindowState == FormWindowState.Minimized))
        {
            _minimized = !_minimized;
            PictureCoverChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only CloseReason.UserClosing is intercepted; the UserClosing handler decides, and other
        // reasons such as a system shutdown close normally.
        if (!_closeAllowed && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            UserClosing?.Invoke(this, EventArgs.Empty);
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Posts a request to switch to the next or previous keyboard layout. When it is posted to a
    /// SessionWindow, WndProc below catches it by the HKL_NEXT or HKL_PREV value.
    /// </summary>
    internal static void PostLayoutSwitch(IntPtr window, bool backwards)
    {
        const int WM_INPUTLANGCHANGEREQUEST = 0x0050;
        const int INPUTLANGCHANGE_FORWARD = 0x0002;
        const int INPUTLANGCHANGE_BACKWARD = 0x0004;
        var scheme = backwards ? INPUTLANGCHANGE_BACKWARD : INPUTLANGCHANGE_FORWARD;
        var layout = backwards ? NativeMethods.HKL_PREV : NativeMethods.HKL_NEXT;
        NativeMethods.PostMessage(window, WM_INPUTLANGCHANGEREQUEST, scheme, layout);
    }

    /// <summary>Keeps the visible window in the same aspect as the remote desktop,
    /// when the user drags an edge (Windows Remote Desktop behaviour).</summary>
    protected override void WndProc(ref Message m)
    {
        const int WM_INPUTLANGCHANGEREQUEST = 0x0050;
        const uint KLF_SETFORPROCESS = 0x0100;
        // Only requests carrying HKL_NEXT or HKL_PREV are handled here, by activating the layout
        // for the whole process without passing the message on; other layout requests take the
        // default path.
        if (m.Msg == WM_INPUTLANGCHANGEREQUEST &&
            (m.LParam == NativeMethods.HKL_NEXT || m.LParam == NativeMethods.HKL_PREV))
        {
            NativeMethods.ActivateKeyboardLayout(m.LParam, KLF_SETFORPROCESS);
            m.Result = IntPtr.Zero;
            return;
        }
        const int WM_SIZING = 0x0214;
        // For WM_SIZING, LParam points to the dragged window rectangle and WParam tells which edge
        // is moving. The frame is outer size minus client size, so the aspect applies to the
        // picture area, with a client minimum of 320 by 180. Returning 1 tells Windows the
        // rectangle was changed.
        if (m.Msg == WM_SIZING && !_fullScreen)
        {
            var rectangle = Marshal.PtrToStructure<NativeMethods.RECT>(m.LParam);
            Size frame = new(Width - ClientSize.Width, Height - ClientSize.Height);
            Marshal.StructureToPtr(AspectResize.Constrain(rectangle, (int)m.WParam,
                frame, RemoteSize, new Size(320, 180)), m.LParam, false);
            m.Result = (IntPtr)1;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timers are not in Controls, so the form disposes them itself.
            _barTimer.Dispose();
            _keyboardBannerTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private string Title()
    {
        Size size = RemoteSize;
        // With monitor selection available, the title names the selected monitor instead of the
        // one the window was opened for.
        byte monitor = _monitorSelection.Available ? _monitorSelection.Selected : MonitorId;
        return SessionTexts.WindowTitle(_target, monitor, size.Width, size.Height);
    }

    /// <summary>
    /// The frame is a fixed estimate, not the measured frame. AspectResize gets the area left after
    /// the frame and a factor of 0.8, the result is centred, and then it is shifted by the cascade.
    /// For example, a 1920 by 1040 area at 0,0 with a client of 1280 by 720 gives left
    /// (1920−1280−16)/2 = 312 and top (1040−720−39)/2 = 140; cascade 1 moves it to 344,172, with
    /// size 1296 by 759.
    /// </summary>
    private Rectangle DefaultWindowBounds(Rectangle area, int cascade)
    {
        // Frame space for the title bar and the resize frame.
        Size frame = new(16, 39);
        Size client = AspectResize.InitialClientSize(RemoteSize,
            new Size(area.Width - frame.Width, area.Height - frame.Height), 0.8);
        const int step = 32;
        // Math.Max keeps an oversized window from starting left of or above the area; the cascade
        // offset can still push it past the right or bottom edge.
        int left = area.Left + Math.Max(0, (area.Width - client.Width - frame.Width) / 2) + step * cascade;
        int top = area.Top + Math.Max(0, (area.Height - client.Height - frame.Height) / 2) + step * cascade;
        return new Rectangle(left, top, client.Width + frame.Width, client.Height + frame.Height);
    }

    private void FixAspect()
    {
        // Keeps the width and derives the height. For example, width 1280 with a 1920 by 1080
        // remote gives 1280·1080/1920 = 720. It is skipped in full screen and while the remote
        // size is unknown; Math.Max stops a zero height.
        if (_fullScreen || RemoteSize.Width <= 0 || RemoteSize.Height <= 0)
            return;
        var width = ClientSize.Width;
        ClientSize = new Size(width, Math.Max(1,
            (int)Math.Round((double)width * RemoteSize.Height / RemoteSize.Width)));
    }

    private void LayoutOverlays()
    {
        // The bar is centred at the top, no wider than the client area, and its height depends on
        // the width it gets.
        var barWidth = Math.Min(ClientSize.Width, _bar.PreferredWidth);
        _bar.SetBounds(Math.Max(0, (ClientSize.Width - barWidth) / 2), 0,
            barWidth, _bar.PreferredHeight(barWidth));
        if (_banner.IsActive)
            _banner.Fit(ClientSize);
        FitKeyboardBanner();
    }

    private void FitKeyboardBanner()
    {
        if (!_keyboardBanner.IsActive) return;
        _keyboardBanner.Fit(ClientSize);
        if (_banner.IsActive)
        {
            // When both banners are active, the keyboard banner goes 8 logical pixels below the
            // main banner if it fits, otherwise above it, but not above the top edge. For example,
            // at 96 dpi with the banner bottom at 300, a 60-pixel keyboard banner and a client
            // height of 400, it sits at 308, since 368 ≤ 400.
            int gap = LogicalToDeviceUnits(8);
            int below = _banner.Bottom + gap;
            _keyboardBanner.Top = below + _keyboardBanner.Height <= ClientSize.Height
                ? below
                : Math.Max(0, _banner.Top - gap - _keyboardBanner.Height);
            // The main banner, and then a raised bar, stay above the keyboard banner.
            _banner.BringToFront();
        }
        if (_bar.IsRaised) _bar.BringToFront();
    }

    private void ShowBar()
    {
        // Every hover refreshes the timestamp, even when the bar is already up, which postpones
        // hiding.
        _barNearTicks = Environment.TickCount64;
        if (!_bar.IsRaised)
        {
            LayoutOverlays();
            _bar.IsRaised = true;
            _bar.Visible = true;
            _bar.BringToFront();
        }
        if (!_barTimer.Enabled) _barTimer.Start();
    }

    private void UpdateBarVisibility()
    {
        // The cursor is compared in screen coordinates with the bar enlarged by 8 pixels on each
        // side and with a 5-pixel strip along the top of the client area.
        var cursor = Cursor.Position;
        var barArea = _bar.RectangleToScreen(_bar.ClientRectangle);
        barArea.Inflate(8, 8);
        var topEdge = RectangleToScreen(new Rectangle(0, 0, ClientSize.Width, 5));
        if (barArea.Contains(cursor) || topEdge.Contains(cursor)
            || _bar.KeepRaised || _bar.KeyboardAdvice || _monitorSelection.Switching)
        {
            _barNearTicks = Environment.TickCount64;
            return;
        }
        if (Environment.TickCount64 - _barNearTicks > BarHideDelayMs)
        {
            _bar.IsRaised = false;
            _bar.Visible = false;
            _barTimer.Stop();
        }
    }

    internal NoticeOverlay Notices => _notices;

    /// <summary>The device lines of the session. Assigning refreshes the devices
    /// shown on the bar.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal DeviceBoard? Devices
    {
        get => _devices;
        set
        {
            // Unsubscribing from the old board first means a replaced board no longer refreshes
            // this bar. The refresh that follows clears the device button when the value is null.
            if (_devices is not null) _devices.Changed -= RefreshDevices;
            _devices = value;
            if (value is not null) value.Changed += RefreshDevices;
            RefreshDevices();
        }
    }

    /// <summary>How the open menu is placed. When it returns true, the menu has been
    /// shown elsewhere and this window does not show it.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<ContextMenuStrip, bool>? MenuPresenter { get; set; }

    /// <summary>How the close confirmations are shown.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<string, QuestionBox, bool?>? ConfirmPresenter { get; set; }

    /// <summary>
    /// Notices are laid out for the current client size.
    /// </summary>
    public void ShowNotice(NoticeKind kind, string text, TimeSpan time)
        => _notices.Add(kind, text, time, ClientSize);

    private void InitializeDevices()
    {
        Controls.Add(_notices);
        _notices.BringToFront();
        _bar.DevicesRequested += (_, _) => ShowDevicesMenu();
        Disposed += (_, _) =>
        {
            // Detaching on dispose stops the board's Changed event from calling into a disposed
            // window.
            if (_devices is not null) { _devices.Changed -= RefreshDevices; _devices = null; }
            _openMenu?.Dispose();
            _openMenu = null;
        };
    }

    /// <summary>
    /// The devices button appears when the board has any lines, marked when one of them has a
    /// problem.
    /// </summary>
    private void RefreshDevices()
        => _bar.SetDevices(_devices is { Any: true }, _devices?.HasProblem ?? false);

    private void ShowDevicesMenu()
    {
        DeviceBoard? board = _devices;
        if (board is null || !board.Any) return;
        // A fresh menu is built on each request. When MenuPresenter shows it, the window does none
        // of the bookkeeping below.
        var menu = DevicesMenu.Build(board.Lines, board.SwitchOff, AskToClose);
        if (MenuPresenter?.Invoke(menu) == true) return;
        _bar.KeepRaised = true;
        // A previous menu still held is disposed before it is replaced.
        _openMenu?.Dispose();
        _openMenu = menu;
        menu.Closed += (_, _) =>
        {
            // A newer menu may already have replaced this one, so the field is cleared only if it
            // still holds this menu.
            if (ReferenceEquals(_openMenu, menu)) _openMenu = null;
            if (IsDisposed || !IsHandleCreated)
            {
                // BeginInvoke needs a window handle, so without one the menu is disposed at once.
                menu.Dispose();
                return;
            }
            _bar.KeepRaised = false;
            // Resetting the timestamp makes the bar's hide delay start from the closing of the
            // menu.
            _barNearTicks = Environment.TickCount64;
            _view.Focus();
            // Disposal is deferred until after the menu's own Closed event has finished.
            BeginInvoke(() => menu.Dispose());
        };
        menu.Show(_bar.DevicesButton, new Point(0, _bar.DevicesButton.Height));
    }

    /// <summary>Asks whether to tell the remote program to close, and does it when the
    /// user agrees.</summary>
    internal void AskToClose(DeviceLine line, OccupyingProgram program)
    {
        // Nothing happens without a board and a redirect id. A program that cannot close on
        // request gets the end question instead, and force asks the board to end it.
        if (_devices is not { } board || line.RedirectId is not { } id) return;
        bool force = !program.CanClose;
        var question = force ? SessionDeviceTexts.EndProgramQuestion(line, program, false, null)
            : SessionDeviceTexts.CloseProgramQuestion(line, program);
        if (Confirm(question, QuestionBox.AfterAClick))
            board.CloseProgram(id, program, force);
    }

    /// <summary>Offers to end a remote program that would not close on request;
    /// if the program has gone, there is nothing to ask.</summary>
    internal void OfferToEnd(byte redirectId, uint token, string said)
    {
        // Looks up the line by redirect id and the program by token. If either is gone, or the
        // program cannot be ended, it returns without asking.
        var line = _devices?.Lines.FirstOrDefault(known => known.RedirectId == redirectId);
        if (line?.Occupants?.Find(token) is not { CanEnd: true } program) return;
        if (Confirm(SessionDeviceTexts.EndProgramQuestion(line, program, true, said), QuestionBox.Unprompted))
            _devices!.CloseProgram(redirectId, program, force: true);
    }

    private bool Confirm(string question, QuestionBox box)
    {
        // A non-null answer from ConfirmPresenter wins. Otherwise a message box asks, and a hidden
        // window counts as a no without asking.
        if (ConfirmPresenter?.Invoke(question, box) is { } answer) return answer;
        return Visible && MessageBox.Show(this, question, "Galnevia", box.Buttons, MessageBoxIcon.Question,
            box.Default) == box.Yes;
    }

    public event Action<byte, uint>? MonitorSelected;

    public void SetMonitors(MonitorSelectionState state)
    {
        // An open monitor menu belongs to the old state, so it is closed.
        _monitorMenu?.Close();
        // A notice appears only when the new state has result text that differs from the previous
        // state's, so repeated states stay silent.
        if (SessionMonitorTexts.Result(state) is { } result
            && SessionMonitorTexts.Result(_monitorSelection) != result)
            ShowNotice(NoticeKind.Monitors, result, TimeSpan.FromSeconds(5));
        _monitorSelection = state;
        _bar.SetMonitors(state);
        Text = Title();
    }

    private void InitializeMonitors()
    {
        _bar.MonitorsRequested += (_, _) => ShowMonitorMenu();
        Disposed += (_, _) =>
        {
            _monitorMenu?.Dispose();
            _monitorMenu = null;
        };
    }

    private void ShowMonitorMenu()
    {
        var state = _monitorSelection;
        // There is no menu while monitors are unavailable or a switch is in progress.
        if (!state.Available || state.Switching) return;
        var menu = new ContextMenuStrip
        {
            ShowImageMargin = false,
            Renderer = Theme.MenuRenderer,
            BackColor = Theme.TooltipBack,
            ForeColor = Theme.TextSoft
        };
        foreach (var monitor in state.Monitors)
        {
            // Doubling & shows it literally instead of as a menu mnemonic. The current monitor is
            // checked and disabled.
            var item = new ToolStripMenuItem(SessionMonitorTexts.Item(monitor).Replace("&", "&&",
                StringComparison.Ordinal))
            {
                Checked = monitor.Id == state.Selected,
                Enabled = monitor.Id != state.Selected
            };
            // Each handler holds the state it was built from and sends that state's revision with
            // the chosen id.
            item.Click += (_, _) =>
            {
                // A click from a menu built for an older selection state is dropped.
                if (ReferenceEquals(_monitorSelection, state)
                    && state.CanSelect(monitor.Id, state.Revision))
                    MonitorSelected?.Invoke(monitor.Id, state.Revision);
            };
            menu.Items.Add(item);
        }
        if (MenuPresenter?.Invoke(menu) == true) return;
        _monitorMenu?.Dispose();
        _monitorMenu = menu;
        _bar.KeepRaised = true;
        menu.Closed += (_, _) =>
        {
            // Unlike the devices menu, KeepRaised is released even when the window is already
            // gone.
            if (ReferenceEquals(_monitorMenu, menu)) _monitorMenu = null;
            _bar.KeepRaised = false;
            if (!IsDisposed && IsHandleCreated)
            {
                _barNearTicks = Environment.TickCount64;
                _view.Focus();
                BeginInvoke(() => menu.Dispose());
            }
            else menu.Dispose();
        };
        menu.Show(_bar.MonitorsButton, new Point(0, _bar.MonitorsButton.Height));
    }

    internal void ToggleLiveAdvice()
    {
        // The request is ignored while the pointer is held, while a menu keeps the bar raised, or
        // after disposal; otherwise the bar is raised before the advice is toggled.
        if (IsDisposed || _view.PointerHeld || _bar.KeepRaised) return;
        ShowBar();
        _bar.ToggleLiveAdvice(requested: true);
    }
}
