/*
 * One control per host monitor. It owns an HwndRenderer that presents frames from a FrameMailbox
 * into its window, and it turns Windows mouse, wheel and key messages into calls on SessionInput
 * and WindowsKeyInput. The renderer lives as long as the window handle: it starts when the handle
 * is created, resizes with the client area, and stops when the handle is destroyed or the control
 * is disposed. Its failure and picture-size reports arrive on its own thread; only the current
 * renderer's reports count, and they are passed to the UI thread with BeginInvoke. Pointer
 * positions are scaled to host coordinates by PointerMapper, and a point outside this view may be
 * handed to the nearest peer in SessionViews.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Input;
using Galnevia.Client.Native;
using Galnevia.Client.Rendering;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace Galnevia.Client.UI;

// The monitor's drawing surface. Opaque and black: the swap chain fills the whole client
// area and resizes with it; no GDI background ever repaints over the picture (which would
// blank the presented frame and flicker).
//
// The host owns the pointer: over the picture a local cursor stands for the host's
// (SetRemotePointer). Pointer motion, buttons, wheel and keys are forwarded to the host;
// in relative mode raw mouse input drives the host instead of WM_MOUSEMOVE.
internal sealed partial class SessionView : Control
{
    // A move within this many client pixels of the top edge raises TopEdgeHovered.
    public const int TopEdgeZone = 3;

    private readonly FrameMailbox _mailbox;
    private readonly SessionInput _input;
    private readonly WindowsKeyInput _keyboard;
    private readonly byte _monitorId;

    private HwndRenderer? _renderer;
    private VideoUpscaler? _upscaler;
    // The host's picture size, packed width<<32 | height: the renderer's worker thread
    // reports it, the UI thread reads it.
    private long _remoteSizePacked;

    // Mouse handling - while the pointer is over the picture the local cursor stands for
    // the host's (see LocalCursor).
    private nint _remoteCursor;       // host's cursor handle; IntPtr.Zero => local stand-in
    private bool _pointerLeftOut;     // host reports its pointer away from this monitor

    /// <summary>The other views of the session: a pointer outside this view goes to the
    /// nearest of them.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<SessionView> SessionViews { get; set; } = [];

    /// <summary>
    /// The mailbox and input are required; without a keyboard handler, one is built over the same
    /// SessionInput.
    /// </summary>
    public SessionView(FrameMailbox mailbox, SessionInput input, byte monitorId, Size remoteSize, bool waitForVerticalBlank, WindowsKeyInput? keyboard = null)
    {
        ArgumentNullException.ThrowIfNull(mailbox); ArgumentNullException.ThrowIfNull(input);
        _mailbox = mailbox; _input = input; _keyboard = keyboard ?? new WindowsKeyInput(input);
        _monitorId = monitorId;
        RemoteSize = remoteSize; _waitForVerticalBlank = waitForVerticalBlank;
        // Opaque and selectable; double buffering off: the swap chain presents, and a GDI
        // back-buffer blit per frame would cost more than it saves.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.Opaque | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, false);
        // TabStop and the Selectable style let the view take focus, which it needs to receive key
        // messages.
        TabStop = true;
        BackColor = Color.Black;
        Dock = DockStyle.Fill;
    }

    public event EventHandler? TopEdgeHovered; // a move reached the top edge of the picture
    /// <summary>
    /// The arguments are the raising view, the raw mouse flags, the x and y motion, and whether
    /// more raw input is already waiting.
    /// </summary>
    public event Action<SessionView, ushort, int, int, bool>? RawMouseMoved;
    public event EventHandler<string>? RenderFailed; // the renderer failed
    /// <summary>The host's picture changed size (<see cref="RemoteSize"/>, already updated).</summary>
    public event EventHandler? RemoteSizeChanged;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public byte MonitorId => _monitorId;
    // Width and height travel together in one long so a reader on another thread never
    // pairs one dimension with the other's old value.
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Size RemoteSize
    {
        // The high 32 bits hold the width and the low 32 bits the height; 1920 x 1080 is stored as
        // 1920 << 32 | 1080 and read back by a shift and a truncating cast.
        get { var packed = Interlocked.Read(in _remoteSizePacked); return new Size((int)(packed >> 32), (int)packed); }
        // The height goes through uint so a set sign bit cannot spread into the width's half.
        set => Interlocked.Exchange(ref _remoteSizePacked, ((long)value.Width << 32) | (uint)value.Height);
    }
    // Applied to the running renderer and to any renderer started later.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Galnevia.Client.Core.VideoUpscaler? Upscaler
    {
        get => _upscaler;
        // Setting it changes the running renderer at once; StartRenderer hands the stored value to
        // any renderer created later.
        set { _upscaler = value; if (_renderer is { } renderer) renderer.Upscaler = value ?? VideoUpscaler.Linear; }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool PointerHeld { get; set; }
    /// <remarks>
    /// The cursor shown over the picture: the host's shape when it sent one, the default
    /// arrow while the host's pointer is away, the dot otherwise.
    /// </remarks>
    internal nint LocalCursor => _remoteCursor != IntPtr.Zero ? _remoteCursor : _pointerLeftOut ? Cursors.Default.Handle : DotCursor.Handle;
    internal bool PointerLeftOut => _pointerLeftOut;

    /// <summary>
    /// Host's pointer changed on this monitor's side (its shape or whether it is away)
    /// — shown right away when the pointer is over the picture, otherwise by the next
    /// WM_SETCURSOR.
    /// </summary>
    /// <param name="leftOut">The host's pointer is away from this monitor.</param>
    /// <param name="cursor">
    /// Cursor handle of the host's shape; 0 shows the client's own cursor instead.
    /// </param>
    internal void SetRemotePointer(bool leftOut, nint cursor)
    {
        _pointerLeftOut = leftOut; _remoteCursor = cursor;
        // A held pointer stays hidden here; the stored shape is shown by WM_SETCURSOR once the
        // pointer is no longer held.
        if (IsHandleCreated && !PointerHeld && ClientRectangle.Contains(PointToClient(Cursor.Position)))
            NativeMethods.SetCursor(LocalCursor);
    }

    /// <summary>
    /// Both counters read 0 while no renderer exists.
    /// </summary>
    internal long FramesDrawn => _renderer?.FramesDrawn ?? 0;
    internal long LastDrawnNumber => _renderer?.LastNumber ?? 0;

    /// <summary>Whether the renderer exists.</summary>
    internal bool HasRenderer => _renderer != null;
    /// <summary>The keyboard layout changed while this window has focus: WM_INPUTLANGCHANGE
    /// reaches the focused control first, so this is the form's one place to hear it.</summary>
    internal event Action? InputLanguageChanged;
    /// <summary>
    /// Empty while no renderer exists.
    /// </summary>
    internal string RendererSurface => _renderer?.Surface ?? string.Empty;
    #region Mouse / keyboard forwarding
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The renderer presents into the window handle, so it can only start once the handle
        // exists.
        StartRenderer();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // The renderer is stopped first, while the handle it draws into still exists.
        StopRenderer();
        base.OnHandleDestroyed(e);
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        // Before the handle exists there is no renderer, and the resize does nothing.
        _renderer?.Resize(ClientSize);
    }

    // No background erase: the opaque swap chain covers the whole client.
    protected override void OnPaintBackground(PaintEventArgs pevent) { }

    /// <summary>
    /// Nothing is drawn with the Graphics; the renderer is only asked to present again.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) => _renderer?.RequestRepaint();

    // Every key reaches the handlers below before the window's own processing.
    protected override bool IsInputKey(Keys keyData) => true;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        _keyboard.HandleKeyMessage(in msg) || base.ProcessCmdKey(ref msg, keyData); // true → consumed (not passed to form)

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        HandleMouseMove(e.Location);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click gives the view focus so the keys that follow reach it.
        if (!Focused)
            Focus();
        HandleMouseButton(e.Button, true, e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        HandleMouseButton(e.Button, false, e.Location);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Only the vertical wheel arrives here; the horizontal wheel comes through WndProc.
        HandleWheel(e.Delta, horizontal: false);
    }

    // WM_MOUSEHWHEEL: WParam's high word is the wheel delta (120 per notch right).
    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP:
                // A key-up the handler takes returns 0 and never reaches the base.
                if (_keyboard.HandleKeyMessage(in m)) { m.Result = IntPtr.Zero; return; } // consumed
                break;
            case NativeMethods.WM_CHAR or NativeMethods.WM_SYSCHAR or NativeMethods.WM_DEADCHAR or NativeMethods.WM_SYSDEADCHAR:
                // The character is the low 16 bits of WParam, whatever the pointer size.
                _keyboard.HandleCharacter(m.Msg, (char)unchecked((long)(ulong)(nuint)m.WParam));
                m.Result = IntPtr.Zero;
                return;
            case NativeMethods.WM_INPUTLANGCHANGE: base.WndProc(ref m); InputLanguageChanged?.Invoke(); return; // after its DefWindowProc
            case NativeMethods.WM_MOUSEHWHEEL:
                // The shift brings the high word of the low 32 bits down, and the short cast
                // restores its sign, so one notch left gives -120.
                HandleWheel(unchecked((short)((long)m.WParam >> 16)), horizontal: true);
                m.Result = IntPtr.Zero;
                return;
            // Over the client area the cursor is ours: none while the pointer is held,
            // otherwise the local stand-in for the host's pointer.
            case NativeMethods.WM_SETCURSOR when ((int)(long)m.LParam & 0xFFFF) == NativeMethods.HtClient:
                NativeMethods.SetCursor(PointerHeld ? IntPtr.Zero : LocalCursor);
                m.Result = (IntPtr)1; // handled: no DefWindowProc default shape overriding ours
                return;
            // Raw motion drives the host while the pointer is held.
            case NativeMethods.WM_INPUT when PointerHeld && NativeMethods.TryReadRawMouse(m.LParam, out var flags, out var dx, out var dy):
                RaiseRawMouse(flags, dx, dy, NativeMethods.RawInputIsWaiting());
                break; // DefWindowProc still gets WM_INPUT
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing stops the renderer even if the handle was not destroyed first; a repeated call
        // finds no renderer and disposes nothing.
        if (disposing) StopRenderer();
        base.Dispose(disposing);
    }
    #endregion
    private readonly bool _waitForVerticalBlank;

    /// <summary>
    /// Builds a message with no window and the virtual key in WParam, so key messages can be fed in
    /// without a real window message.
    /// </summary>
    internal bool HandleKeyMessage(int message, nint lParam, int virtualKey)
        => _keyboard.HandleKeyMessage(Message.Create(IntPtr.Zero, message, (nint)virtualKey, lParam));
    internal void RaiseRawMouse(ushort flags, int x, int y, bool moreWaiting) => RawMouseMoved?.Invoke(this, flags, x, y, moreWaiting);

    internal void HandleMouseMove(Point client)
    {
        // In relative mode raw motion drives the host; WM_MOUSEMOVE is ignored.
        if (_input.Relative) return;
        // The point may belong to a neighbouring view, which then forwards it and may raise its
        // own TopEdgeHovered.
        var (view, position) = ViewUnder(client);
        view.ForwardPointer(position);
        // With TopEdgeZone at 3, y from 0 to 3 raises the event, and so does a negative y when no
        // peer lies nearer above.
        if (position.Y <= TopEdgeZone) view.TopEdgeHovered?.Invoke(view, EventArgs.Empty);
    }

    internal void HandleMouseButton(MouseButtons buttons, bool down, Point client)
    {
        // The pointer's position goes first, so the button acts where it was pressed.
        var (view, position) = ViewUnder(client);
        view.ForwardPointer(position);
        // A button TryMapButton cannot map still moves the pointer but sends no button.
        if (TryMapButton(buttons, out var button)) _keyboard.Button(button, down);
    }

    /// <summary>
    /// Clamping first keeps the short cast from wrapping, so a delta of 40000 becomes 32767, not a
    /// negative value.
    /// </summary>
    internal void HandleWheel(int delta, bool horizontal) => _keyboard.Wheel(unchecked((short)Math.Clamp(delta, -32768, 32767)), horizontal);

    internal void ForwardPointer(Point client)
    {
        // RemoteSize is read once, atomically, so the scaling never mixes an old width with a new
        // height.
        var (x, y) = PointerMapper.ToRemote(client.X, client.Y, ClientSize, RemoteSize);
        _input.PointerMoved(_monitorId, x, y);
    }

    // Outside this view's client area the pointer belongs to the nearest of the session's
    // views.
    private (SessionView view, Point position) ViewUnder(Point client)
    {
        // With fewer than two views, no handle, or a point inside this view, there is nothing to
        // search.
        if (SessionViews.Count < 2 || !IsHandleCreated || ClientRectangle.Contains(client)) return (this, client);
        var screen = PointToScreen(client);
        // This view starts as the best candidate, at its own squared distance to the point, so a
        // peer wins only when strictly nearer.
        var (view, point, distance) = (this, client, PointerMapper.DistanceSquared(client, ClientRectangle));
        foreach (var peer in SessionViews)
        {
            // Peers without a handle or with an empty size are skipped, since their client mapping
            // would mean nothing.
            if (ReferenceEquals(peer, this) || !peer.IsHandleCreated || peer.Width <= 0 || peer.Height <= 0) continue;
            // The screen point is converted into each peer's client coordinates, so the returned
            // position is already in the winner's own coordinates.
            var peerClient = peer.PointToClient(screen);
            var peerDistance = PointerMapper.DistanceSquared(peerClient, peer.ClientRectangle);
            if (peerDistance < distance) (view, point, distance) = (peer, peerClient, peerDistance);
        }
        return (view, point);
    }

    private void StartRenderer()
    {
        // At most one renderer runs at a time, and only once a handle exists.
        if (_renderer is not null || !IsHandleCreated) return;
        var renderer = new HwndRenderer(Handle, ClientSize, _mailbox, _waitForVerticalBlank, _upscaler ?? VideoUpscaler.Linear);
        // Each monitor has its own renderer; only the current one's reports count.
        renderer.Failed += reason => ReportRenderFailure(renderer, reason);
        renderer.PictureSizeChanged += size => ReportPictureSize(renderer, size);
        _renderer = renderer;
        // Gives the mailbox a getter for this renderer's VideoProcessing; StopRenderer later
        // passes null and the last value back.
        _mailbox.FollowVideoProcessing(() => renderer.VideoProcessing, null);
        // The renderer starts last, after its handlers and the field are set, so a report raised
        // at once already matches _renderer.
        renderer.Start();
    }

    private void ReportPictureSize(HwndRenderer renderer, Size size)
    {
        // Runs on the renderer's thread. A report from a replaced renderer is dropped; otherwise
        // the size is stored at once, and RemoteSizeChanged is raised on the UI thread only if the
        // size differs.
        try { if (IsHandleCreated && !IsDisposed && ReferenceEquals(renderer, _renderer)) { var changed = RemoteSize != size; RemoteSize = size; if (changed) BeginInvoke(() => RemoteSizeChanged?.Invoke(this, EventArgs.Empty)); } }
        catch (InvalidOperationException) { }
    }

    internal void FollowPicture(Size size)
    {
        // Empty or unchanged sizes are ignored; unlike ReportPictureSize, this raises the event on
        // the calling thread.
        if (size.Width <= 0 || size.Height <= 0 || size == RemoteSize) return;
        RemoteSize = size; RemoteSizeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ReportRenderFailure(HwndRenderer renderer, string reason)
    {
        // As with sizes, only the current renderer's failures reach RenderFailed, and they arrive
        // on the UI thread.
        try { if (IsHandleCreated && !IsDisposed && ReferenceEquals(renderer, _renderer)) BeginInvoke(() => RaiseRenderFailed(reason)); }
        catch (InvalidOperationException) { }
    }
    internal void RaiseRenderFailed(string reason) => RenderFailed?.Invoke(this, reason);

    private void StopRenderer()
    {
        // The field is cleared before Dispose, so reports the renderer makes while it shuts down
        // fail the current-renderer check.
        var renderer = _renderer; _renderer = null; renderer?.Dispose();
        // The stopped renderer's last VideoProcessing is handed back, or the mailbox's own value
        // when there was no renderer.
        _mailbox.FollowVideoProcessing(null, renderer?.VideoProcessing ?? _mailbox.VideoProcessing);
    }
}
